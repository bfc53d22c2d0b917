using System.Windows.Forms;
using APSCommon.Utils;
using APSCommonUtils.Interfaces;

namespace APSCommon.Drivers
{
    /// <summary>
    /// An interface that allow the use of a keyboard emulator.
    /// </summary>
    public interface IKbeDriver : IDeviceComponent
    {
        /// <summary>
        /// Reset the KBE emulator.
        /// </summary>
        void ResetKbe();
        
        /// <summary>
        /// Sends a text to the KBE emulator.
        /// </summary>
        /// <param name="text">The text to be sent.</param>
        /// <param name="delayBetweenChars">An optional delay between each character insertion.</param>
        void SendText(string text, int delayBetweenChars = 0);

        /// <summary>
        /// Sends an array of characters to the KBE emulator.
        /// </summary>
        /// <param name="text">The characters to be sent.</param>
        /// <param name="delayBetweenChars">An optional delay between each character insertion.</param>
        void SendText(char[] text, int delayBetweenChars = 0);
        
        /// <summary>
        /// Indicate whether the specified key is pressed.
        /// </summary>
        /// <param name="key">The key to check.</param>
        /// <returns>True if the key was pressed; false otherwise.</returns>
        bool IsPressed(Keys key);

        /// <summary>
        /// Gets the Num, Caps and Scroll keys current state.
        /// </summary>
        /// <returns>
        /// A Keys array contains Keys.NumLock, Keys.CapsLock, Keys.Scroll, each represents key state. 
        /// if the key is pressed that key will appear in the array, otherwise, the key will not appear in the array.
        /// </returns>
        Keys[] GetLedState(); 

        /// <summary>
        /// Press the specified key.
        /// </summary>
        /// <param name="key">The key to press.</param>
        void HoldKey(Keys key);

        /// <summary>
        /// Release the specified key.
        /// The key must be held before invoking this method.
        /// </summary>
        /// <param name="key">The key to release.</param>
        void ReleaseKey(Keys key);

        /// <summary>
        /// Press a key and then release it.
        /// </summary>
        /// <param name="key">The key to press.</param>
        /// <param name="pressDelay">Optional delay between the press and the release stages.</param>
        void TapKey(Keys key, int pressDelay = 0);

        /// <summary>
        /// Press a key while another key is pressed, 
        /// then release the keys.
        /// </summary>
        /// <param name="keys">An array of keys that defines the combination to be pressed.</param>
        /// <param name="delay">An optional delay between the key press and release stages.</param>
        /// <example>
        /// <code>
        ///     PressKeyCombination(new Keys[] { Keys.LWin, Keys.D }); 
        ///     // This function press and hold the "Left Windows" key, 
        ///     // then press and release the "D" key 
        ///     // and then releases the "Left Windows" key.
        /// </code>
        /// </example>
        void PressKeyCombination(Keys[] keys, int delay = 0);
    }
}
