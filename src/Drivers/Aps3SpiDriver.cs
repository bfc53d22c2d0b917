/*
 * Runs SPI flash operations (erase, blank check, verify, burn, dump, batch and a raw write-read)
 * by queuing one SPI command per chip on a service connection manager and reading back a result
 * byte array. A call for a single chip sends one command. A call for allChips loops over the
 * individual chips and gives each chip its own image file name. Those names are either the
 * caller's files, one per chip, or temporary files made by splitting one given file into equal
 * parts before the loop. After the loop, temporary files are joined back into the given file if it
 * is missing, and then deleted. Every command carries the flash id, which is derived from the
 * platform version, as its first argument.
 */
#region Using

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Collections.Concurrent;
using System.Management;

using APSCommon.General;
using APSCommon.Utils;

using APSCommonUtils;
using APSCommonUtils.Interfaces;

using Intel.SSR.Data.PlatformObject;

using log4net;

using PowerDataStructure;
using StateSignalMapping;

#endregion

namespace APSCommon.Drivers
{
    internal class Aps3SpiDriver : MarshalByRefObject, ISpiDriver,IDeviceComponent
    {
        #region Const
        /// <summary>
        /// The flag byte for true result
        /// </summary>
        private const int TRUE_VALUE = 1; 
        #endregion
        #region Fields
        /// <summary>
        /// Static, so one manager is shared by every instance of this driver, and each constructor
        /// call replaces it.
        /// </summary>
        private static ServiceConnectionMngr _serviceConnectionMngr;
        private string _deviceId;
        private PlatformVersion _platformVersion;
        /// <summary>
        /// Write-only property; the constructor uses it to keep _flashId in step with the platform
        /// version.
        /// </summary>
        private PlatformVersion PlatformVersion
        {
            set
            {
                // The flash id is looked up again only when the version changes. Setting the same
                // version twice keeps the cached id.
                if (value != _platformVersion)
                {
                    _flashId = SpiUtils.GetFlashId(value.ToString());
                }
                _platformVersion = value;
            }
        }
        private uint _flashId; 
        #endregion
        #region Methods
        /// <summary>
        /// Runs a command on each chip in turn. If any chip throws, it deletes the split files and
        /// rethrows, so the given file is never rebuilt from partial output.
        /// </summary>
        private void ExecuteSpiCommandToWholeChip(SPIOptions option, string[] imageFileName)
        {
            string[] tempFilesName;
            // This is one fewer than the number of FlashChip members, since allChips is not a chip
            // itself. Loop index i maps to the member named FlashChipItemName followed by i+1, so
            // index 0 is chip "1". An index with no such member is skipped.
            var numberOfChips = Enum.GetValues(typeof (SpiUtils.FlashChip)).Length - 1;
            PreSpiOperationHandleFiles(imageFileName, out tempFilesName, numberOfChips);

            for (int chipNum = 0; chipNum < numberOfChips; chipNum++)
            {
                SpiUtils.FlashChip chip;
                if (! Enum.TryParse(SpiUtils.FlashChipItemName + (chipNum + 1), true, out chip))
                {
                    continue;
                }
                try
                {
                    // Each chip gets the file at its own index. That entry is null when no files
                    // were given, as for erase.
                    ExecuteSpiCommand(option, tempFilesName[chipNum], chip);
                }
                catch
                {
                    DeleteSplitFiles(imageFileName, tempFilesName);
                    throw;
                }
            }
            PostSpiOperationHandleFiles(imageFileName, tempFilesName);
        }

        /// <summary>
        /// Runs the command on each chip in turn and stops at the first chip whose result byte is
        /// not TRUE_VALUE. The temporary split files are cleaned up on that early return too.
        /// </summary>
        private bool ExecuteSpiCommandToWholeChipReturnBool(SPIOptions option, string[] imageFileName)
        {
            string[] tempFilesName;
            var numberOfChips = Enum.GetValues(typeof(SpiUtils.FlashChip)).Length - 1;
            PreSpiOperationHandleFiles(imageFileName, out tempFilesName, numberOfChips);
            for (int chipNum = 0; chipNum < numberOfChips; chipNum++)
            {
                SpiUtils.FlashChip chip;
                if (!Enum.TryParse(SpiUtils.FlashChipItemName + (chipNum + 1), true, out chip))
                {
                    continue;
                }
                byte[] result;
                try
                {
                    ExecuteSpiCommand(option, tempFilesName[chipNum], chip, null, null, out result);
                }
                catch
                {
                    DeleteSplitFiles(imageFileName, tempFilesName);
                    throw;
                }
                // A first result byte other than 1 means this chip failed the check, so the
                // remaining chips are not tried.
                if (result[0] != TRUE_VALUE)
                {
                    PostSpiOperationHandleFiles(imageFileName, tempFilesName);
                    return false;
                }
            }
            PostSpiOperationHandleFiles(imageFileName, tempFilesName);
            return true;
        }
        private void ExecuteSpiCommand(SPIOptions option, string imageFileName, SpiUtils.FlashChip chipSelect)
        {
            byte[] resultsByte;
            ExecuteSpiCommand(option, imageFileName, chipSelect, null, null, out resultsByte);
        }
        /// <summary>
        /// Sends one SPI command and waits for its result bytes. For example, with args {16} the
        /// command gets {_flashId, 16}, and with null args just {_flashId}.
        /// </summary>
        private void ExecuteSpiCommand(SPIOptions option, string imageFileName, SpiUtils.FlashChip chipSelect, byte[] buffer, uint[] args, out byte[] result)
        {
            uint[] commandArgs = new uint[args == null ? 1 : args.Length + 1];//convention in which the 1st arg is the flashId
            commandArgs[0] = _flashId;
            if (args != null)
            {
                Array.Copy(args, 0, commandArgs, 1, args.Length);
            }

            try
            {
                if (buffer == null)
                {
                    // With no caller buffer, a 5-byte buffer is sent instead, as Erase, IsBlank,
                    // Verify, Burn, Dump and Batch do.
                    buffer = new byte[5];
                }
                _serviceConnectionMngr.Add(SPICommand.CreateCommand(_deviceId, APSCommandType.SPI, option, imageFileName, chipSelect, buffer, commandArgs));
                // The timeout is raised to 10 minutes only for this execution. The finally block
                // puts back the 1-minute value even when execution throws.
                _serviceConnectionMngr.ConnectionTimeOut = new TimeSpan(0, 0, 10, 0);
                _serviceConnectionMngr.ExecuteAllCommands(out result);
            }
            finally
            {
                //revert back to the default
                _serviceConnectionMngr.ConnectionTimeOut = new TimeSpan(0, 0, 1, 0);
            }
        }
        /// <summary>
        /// Gives tempFilesName one entry per chip. With no files, every entry is null. With exactly
        /// one file per chip, the names are used as given. With one file, each chip gets a name
        /// next to it. Any other count throws.
        /// </summary>
        private static void PreSpiOperationHandleFiles(string[] givenFilesName, out string[] tempFilesName,
             int targetFilesNumber)
        {
            tempFilesName = new string[targetFilesNumber];
            if (givenFilesName == null || givenFilesName.Length == 0)
            {
                for (int i = 0; i < tempFilesName.Length; i++)
                    tempFilesName[i] = null;
                return;
            }
            if (givenFilesName.Length == targetFilesNumber)
            {
                for (int i = 0; i < tempFilesName.Length; i++)
                    tempFilesName[i] = givenFilesName[i];
                return;
            }
            if(givenFilesName.Length != 1)
            {
                throw new ArgumentException("The number of the files isn't suit the supported options");
            }
            // For example, "C:\img\bios.bin" with two chips gives "C:\img\biostemp0.bin" and
            // "C:\img\biostemp1.bin".
            var extention = Path.GetExtension(givenFilesName[0]);
            var fileStemName = Path.GetFileNameWithoutExtension(givenFilesName[0]);
            for (int i = 0; i < tempFilesName.Length; i++)
                tempFilesName[i] = Path.Combine(Path.GetDirectoryName(givenFilesName[0]),
                    String.Format("{0}temp{1}{2}", fileStemName, i, extention));
            // For a dump the given file was deleted beforehand, so only the names are prepared and
            // the chips' output fills them.
            if (! File.Exists(givenFilesName[0]))
                return;
            SplitFiles(givenFilesName[0], tempFilesName);
        }

        /// <summary>
        /// Undoes the single-file mapping made by PreSpiOperationHandleFiles. With no given files,
        /// or with one file per chip, no temporary files exist and nothing is done.
        /// </summary>
        private static void PostSpiOperationHandleFiles(string[] targetFiles, string[] sourceFiles)
        {
            if (targetFiles == null || targetFiles.Length == 0)
                return;
            if (sourceFiles.Length == targetFiles.Length)
                return;
            // The given file exists only when it was an input, as for burn or verify. In that case
            // the parts are just deleted. When it is missing, as after a dump, the per-chip files
            // are concatenated into it first.
            if (!File.Exists(targetFiles[0]))
                AppendFiles(targetFiles[0], sourceFiles);
            foreach (var file in sourceFiles)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Deletes the files split from a single given file, without joining them, when a chip
        /// command fails.
        /// </summary>
        private static void DeleteSplitFiles(string[] givenFilesName, string[] tempFilesName)
        {
            // Uses the same rule as PostSpiOperationHandleFiles to decide that no temporary files
            // were made.
            if (givenFilesName == null || givenFilesName.Length == 0 || givenFilesName.Length == tempFilesName.Length)
                return;
            foreach (var file in tempFilesName)
            {
                File.Delete(file);
            }
        }

        /// <summary>
        /// Cuts the source into equal consecutive parts, one per target name, in order. For
        /// example, an 8 MiB file and two targets give two 4 MiB files.
        /// </summary>
        private static void SplitFiles(string sourceFileName, string[] targetFilesName)
        {
            try
            {
                using (var sourceFileStream = File.OpenRead(sourceFileName))
                {
                    var buffer = new byte[sourceFileStream.Length / targetFilesName.Length];
                    foreach (var targetFileName in targetFilesName)
                    {
                        using (var targetFileStream = File.OpenWrite(targetFileName))
                        {
                            // File.OpenWrite does not truncate an existing file, so the length is
                            // reset to drop any older, longer content.
                            targetFileStream.Position = 0;
                            targetFileStream.SetLength(0);

                            sourceFileStream.Read(buffer, 0, buffer.Length);
                            targetFileStream.Write(buffer, 0, buffer.Length);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Faild in split files", ex);
            }
        }

        /// <summary>
        /// Concatenates the source files in the order given. Passing the per-chip names in chip
        /// order rebuilds the single image.
        /// </summary>
        private static void AppendFiles(string targetFilesName, IEnumerable<string> sourceFilesName)
        {
            try
            {
                using (var targetStream = File.OpenWrite(targetFilesName))
                {
                    foreach (var sourceFileName in sourceFilesName)
                    {
                        using (var sourceStream = File.OpenRead(sourceFileName))
                        {
                            sourceStream.CopyTo(targetStream);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Faild in append files", ex);
            }
        }

        /// <summary>
        ///validation that given files exist.
        /// </summary>
        private void VerifyValidFiles(string[] files)
        {
            // Null or empty input and any missing path both throw ArgumentException before any
            // command is sent.
            if (files == null || files.Length == 0)
                throw new ArgumentException("Need file(s) Parameter");
            foreach (var file in files)
            {
                if (!File.Exists(file))
                    throw new ArgumentException("Need exist file(s), the file " + file + " isn't exist");
            }
        }
        #endregion
        #region Ctors
        /// <summary>
        /// An empty or null deviceId is stored as string.Empty. InitializeComponent(string) can
        /// replace it later.
        /// </summary>
        public Aps3SpiDriver(PlatformVersion platformVersion, string deviceId = null)
        {
            _serviceConnectionMngr = new ServiceConnectionMngr();
            PlatformVersion = platformVersion;
            _deviceId = string.IsNullOrEmpty(deviceId) ? string.Empty : deviceId;
        } 
        #endregion
        #region Spi functions
        public void Erase(SpiUtils.FlashChip selectedChip)
        {
            // allChips splits the work per chip. Any other value is sent as the chip selection
            // directly.
            if (selectedChip == SpiUtils.FlashChip.allChips)
            {
                ExecuteSpiCommandToWholeChip(SPIOptions.SPI_ERASE_CMD, null);
            }
            else
            {
                ExecuteSpiCommand(SPIOptions.SPI_ERASE_CMD, null, selectedChip);
            }
        }

        public bool IsBlank(SpiUtils.FlashChip selectedChip)
        {
            if (selectedChip == SpiUtils.FlashChip.allChips)
            {
                return ExecuteSpiCommandToWholeChipReturnBool(SPIOptions.SPI_BLANK_CHECK_CMD, null);
            }
            else
            {
                byte[] result;
                // No image file is passed for a blank check, only the chip selection and the flash
                // id.
                ExecuteSpiCommand(SPIOptions.SPI_BLANK_CHECK_CMD, null, selectedChip, null, null, out result);
                //checkBlank returns a number 
                return result[0] == TRUE_VALUE;
            }

        }
        public bool Verify(SpiUtils.FlashChip selectedChip, params string[] imageFileName)
        {
            // Missing files throw before any chip is touched.
            VerifyValidFiles(imageFileName);
            if (selectedChip == SpiUtils.FlashChip.allChips)
            {
                return ExecuteSpiCommandToWholeChipReturnBool(SPIOptions.SPI_VERIFY_CMD, imageFileName);
            }
            else
            {
                byte[] result;
                // Only the first file name is used for a single chip. Any further names are
                // ignored.
                ExecuteSpiCommand(SPIOptions.SPI_VERIFY_CMD, imageFileName[0], selectedChip, null, null, out result);
                return result[0] == TRUE_VALUE;
            }
                    
        }

        public void Burn(SpiUtils.FlashChip selectedChip, params string[] imageFileName)
        {
            VerifyValidFiles(imageFileName);
            if (selectedChip == SpiUtils.FlashChip.allChips)
            {
                ExecuteSpiCommandToWholeChip(SPIOptions.SPI_BURN_CMD, imageFileName);
            }
            else
            {
                ExecuteSpiCommand(SPIOptions.SPI_BURN_CMD, imageFileName[0], selectedChip);
            }
        }
        
        public void Dump(SpiUtils.FlashChip selectedChip, params string[] imageFileName)
        {
            // The names given are output files, so they are checked only for presence, not for
            // existence on disk.
            if (imageFileName == null || imageFileName.Length == 0)
                throw new ArgumentException("Need File(s) Parameter");
            foreach (var file in imageFileName)
            {
                // Removes old output first, so that PostSpiOperationHandleFiles sees the target as
                // missing and joins the per-chip parts into it.
                File.Delete(file);
            }
            if (selectedChip == SpiUtils.FlashChip.allChips)
            {
                ExecuteSpiCommandToWholeChip(SPIOptions.SPI_DUMP_CMD, imageFileName);
            }
            else
            {
                ExecuteSpiCommand(SPIOptions.SPI_DUMP_CMD, imageFileName[0], selectedChip);
            }
        }

        /// <summary>
        /// Works on one chip only. The requested read length goes as the argument after the flash
        /// id. The bytes read are copied into readBytes.
        /// </summary>
        public  void WriteReadBytes(byte[] writeBytes, byte[] readBytes, SpiUtils.FlashChip chipSelect)
        {
            if( chipSelect == SpiUtils.FlashChip.allChips)
            {
                throw new Exception("WriteRead operation doesn't support allChips option");
            }

            // A null readBytes becomes an empty array, so the requested read length sent is 0.
            if(readBytes == null)
            {
                readBytes = new byte[0];
            }

            if(writeBytes == null)
            {
                writeBytes = new byte[0];
            }
            
            byte[] result;
            ExecuteSpiCommand(SPIOptions.SPI_WRITE_READ_BYTES, null, chipSelect, writeBytes, new uint[] { (uint)readBytes.Length }, out result);
            // Copies only as many bytes as both arrays hold. A shorter result leaves the rest of
            // readBytes unchanged.
            Array.Copy(result, readBytes, Math.Min(result.Length, readBytes.Length));
        }

        /// <summary>
        /// Sends the same SPI_BATCH_CMD as Batch.
        /// </summary>
        public void OptimizationBurn(SpiUtils.FlashChip selectedChip, params string[] imageFileName)
        {
            Batch(selectedChip, imageFileName);
        }

        public void Batch(SpiUtils.FlashChip selectedChip, params string[] imageFileName)
        {
            VerifyValidFiles(imageFileName);
            if (selectedChip == SpiUtils.FlashChip.allChips)
            {
                ExecuteSpiCommandToWholeChip(SPIOptions.SPI_BATCH_CMD, imageFileName);
            }
            else
            {
                ExecuteSpiCommand(SPIOptions.SPI_BATCH_CMD, imageFileName[0], selectedChip);
            }
       
        }
        #endregion
        #region IDeviceComponent implementations
        public bool InitializeComponent()
        {
            return true;
        }

        public void CloseComponent()
        {

        }

        public bool InitializeComponent(string deviceID)
        {
            _deviceId = deviceID;
            return true;
        }

        /// <summary>
        /// Handlers are attached to a static event on ServiceConnectionMngr, so they receive
        /// progress from commands sent by any instance. Wrapping with value.Invoke on both add and
        /// remove works because delegates over the same target and method compare equal.
        /// </summary>
        public event ProcessPercentageDelegate ReportProcessPercentage
        {
            add
            {
                if (value != null)
                {
                    // A null handler is ignored, both here and on removal.
                    ServiceConnectionMngr.evtUpdateProgress += value.Invoke;
                }
            }
            remove
            {
                if (value != null)
                {
                    ServiceConnectionMngr.evtUpdateProgress -= value.Invoke;
                }
            }
        }
        #endregion IDeviceComponent implementations
    } 
}
