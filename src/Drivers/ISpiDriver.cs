using System;
using APSCommon.Utils;
using static APSCommonUtils.SpiUtils;
using APSCommonUtils.Interfaces;

namespace APSCommon.Drivers
{
    /// <summary>
    /// A delegate that is used to report the current processing 
    /// (percentage) out during extensive operations. 
    /// This allows us to monitor the current progress. 
    /// </summary>
    /// <param name="processPercentage">An integer that represents the 
    /// processing percentage made so far. This value is ranged between
    /// 0 - 100 and can be used directly to show the percentage made by 
    /// a console or UI application.
    /// </param>
    public delegate void ProcessPercentageDelegate(int processPercentage);
    
    /// <summary>
    /// An interface that Exposes the operations that can be made on a SPI device.
    /// </summary>
    public interface ISpiDriver : IDeviceComponent
    {
        /// <summary>
        /// Executes a configuration file against a SPI chip.
        /// </summary>
        /// <param name="selectedChip">The selected chip on which the batch file will be applied.</param>
        /// <param name="path">The path of the folder that contains the .spi files.</param>
        void Batch(FlashChip selectedChip, params string[] path);

        /// <summary>
        /// Erases a SPI chip.
        /// </summary>
        /// <param name="selectedChip">The chip to erase.</param>
        void Erase(FlashChip selectedChip);

        /// <summary>
        /// Checks if a chip is blank.
        /// </summary>
        /// <param name="selectedChip">The chip to be checked.</param>
        /// <returns>True if the chip is empty; false otherwise.</returns>
        bool IsBlank(FlashChip selectedChip);

        /// <summary>
        /// Verifies that a SPI chip is identical to the specified image.
        /// </summary>
        /// <param name="selectedChip">The chip to be tested.</param>
        /// <param name="imageFileName">The image path and filename.</param>
        /// <returns>True iff the chip is verified.</returns>
        bool Verify(FlashChip selectedChip, params string[] imageFileName);

        /// <summary>
        /// Burns an image into a SPI chip.
        /// </summary>
        /// <param name="selectedChip">The chip to burn.</param>
        /// <param name="imageFileName">The image path and filename.</param>
        void Burn(FlashChip selectedChip, params string[] imageFileName);

        /// <summary>
        /// Reads the content of a chip into a file.
        /// </summary>
        /// <param name="selectedChip">The chip to read.</param>
        /// <param name="imageFileName">The path and file name.</param>
        void Dump(FlashChip selectedChip, params string[] imageFileName);

        /// <summary>
        /// Performs a write and read operation on the SPI chip.
        /// </summary>
        /// <param name="writeBytes">The bytes to be written.</param>
        /// <param name="readBytes">In/Out arguments that will hold the read bytes information.</param>
        /// <param name="chipSelect">Specify the chip on which the read and write operation should be applied.</param>
        void WriteReadBytes(byte[] writeBytes, byte[] readBytes, FlashChip chipSelect);

        /// <summary>
        /// Executes a burning operation on a SPI chip that does not require erasing.
        /// </summary>
        /// <param name="selectedChip">The selected chip on which the image will be burned.</param>
        /// <param name="imageFileName">The path of the folder that contains the image file.</param>
        [Obsolete("This method deprecated, use the Batch method instead")]
        void OptimizationBurn(FlashChip selectedChip, params string[] imageFileName);

        /// <summary>
        /// This event reports the process progress level. It may contain up to 3 levels of progress
        /// reports in the following order: <br/>
        /// 1. Erase SPI count.<br/>
        /// 2. Erase SPI progress.<br/>
        /// 3. File process progress. E.g. Burn, Verify etc. <br/>
        /// In order to understand the current level one must perform all subscriptions before invoking
        /// each operation (besides the Batch operation that runs on the same thread so subscribing before 
        /// invoking any method on this interface will do the trick). 
        /// </summary>
        event ProcessPercentageDelegate ReportProcessPercentage;
    }
}
