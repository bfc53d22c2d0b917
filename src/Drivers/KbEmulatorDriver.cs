/*
 * Emulates a keyboard by turning Windows Forms key values and text characters into the device's
 * key codes and sending them as USB commands through a ServiceConnectionMngr. Public entry points
 * check the key with VerifyKey and map it with TryParseSystemKeyToApsKeys or the two character
 * tables. They then go through PressKey, HoldKeys or ReleaseKeys, and all three end in WriteToAps.
 * The two _holden fields record which keys the driver has told the device to hold: HoldKeys
 * releases them before holding new ones, and ReleaseKeys clears the slots it releases. Every
 * command carries _deviceID, which stays null until an InitializeComponent overload sets it.
 */
#region Using

using System;
using System.Collections.Generic;
using System.Threading;
using System.Windows.Forms;
using APSCommon.General;
using APSCommon.Utils;
using APSCommonUtils;
using APSCommonUtils.Interfaces;
using log4net;

#endregion

namespace APSCommon.Drivers
{
    /// <summary>
    /// Derives from MarshalByRefObject, so callers in another application domain reach an instance
    /// by reference rather than by a copy.
    /// </summary>
    internal class KbEmulatorDriver : MarshalByRefObject, IKbeDriver, IDeviceComponent
    {
        #region Constants

        /// <summary>
        /// Opcodes 3 to 6 go out as Write commands through WriteToAps, each with a three-byte
        /// payload.
        /// </summary>
        private const byte PRESS_RELEASE_KEY_COMMAND_OPCODE = 3;
        private const byte HOLD_KEY_COMMAND_OPCODE = 4;
        private const byte REALESE_FIRST_KEY_COMMAND_OPCODE = 5;
        private const byte REALESE_SECOND_KEY_COMMAND_OPCODE = 6;
        /// <summary>
        /// Reads the lock-key LEDs: bit 0 Num Lock, bit 1 Caps Lock, bit 2 Scroll Lock.
        /// </summary>
        private const byte READ_LEDS_COMMAND_OPCODE = 0x86;

        #endregion

        #region Fields

        private readonly ILog _logger = LogManager.GetLogger(typeof (KbEmulatorDriver));
        /// <summary>
        /// Key recorded in the first hold slot, or NONE. HoldKeys sets it and ReleaseKeys clears
        /// it, and IsPressed reads it instead of querying the device.
        /// </summary>
        private ApsKbeKeys _holdenFirstKey;
        private ApsKbeKeys _holdenSecondKey;
        /// <summary>
        /// Characters typed with Shift held, each mapped to its unshifted key. ConvertSymbolToKey
        /// checks this table first, so uppercase letters come from here.
        /// </summary>
        private Dictionary<char, ApsKbeKeys> _shiftedKeys;
        private Dictionary<char, ApsKbeKeys> _specialCharactersKeys;
        /// <summary>
        /// Queues a command with Add and sends it with ExecuteAllCommands. Every use sits inside
        /// lock(this), so each queued command runs with its own execute call.
        /// </summary>
        private ServiceConnectionMngr _serviceConnectionMngr;
        private string _deviceID;

        #endregion

        #region IKbeDriver implementation

        /// <summary>
        /// Builds both character tables once per instance and starts with nothing recorded as held.
        /// </summary>
        public KbEmulatorDriver()
        {
            _holdenFirstKey = ApsKbeKeys.NONE;
            _holdenSecondKey = ApsKbeKeys.NONE;
            _shiftedKeys = GetShiftedKeys();
            _specialCharactersKeys = GetSpecialCharactersKeys();

            _serviceConnectionMngr = new ServiceConnectionMngr();
        }

        /// <summary>
        ///   Method to enable automation of method find through Reflection
        /// </summary>
        /// <returns> </returns>
        public bool InitializeComponent()
        {
            _deviceID = string.Empty;
            return true;
        }        

        public void CloseComponent()
        {}

        ///<summary>
        ///  Method to enable automation of method find through Reflection
        ///</summary>
        ///<param name="deviceID"> </param>
        ///<returns> </returns>
        public bool InitializeComponent(string deviceID)
        {
            _deviceID = deviceID;
            return true;
        }

        /// <summary>
        /// Holds one key in the first slot. The case-sensitive name match is tried first; the
        /// fallback mapper throws rather than returning for keys it cannot map.
        /// </summary>
        public void HoldKey(Keys key)
        {
            VerifyKey(key);
            ApsKbeKeys ApsKey;
            if (Enum.TryParse(key.ToString(), out ApsKey))
            {
                HoldKeys(ApsKey, ApsKbeKeys.NONE, ApsKbeKeys.NONE);
                return;
            }

            if (TryParseSystemKeyToApsKeys(key, out ApsKey))
            {
                HoldKeys(ApsKey, ApsKbeKeys.NONE, ApsKbeKeys.NONE);
                return;
            }
        }

        /// <summary>
        /// NONE goes in as the second key, so besides the slot holding this key, any empty slot
        /// also gets its release command.
        /// </summary>
        public void ReleaseKey(Keys key)
        {
            VerifyKey(key);
            ApsKbeKeys ApsKey;
            if (TryParseSystemKeyToApsKeys(key, out ApsKey))
            {
                ReleaseKeys(ApsKey, ApsKbeKeys.NONE);
                return;
            }
        }

        /// <summary>
        /// Sends one press-and-release command, followed by PressKey's fixed 60 ms pause.
        /// </summary>
        public void TapKey(Keys key, int pressDelay)
        {
            VerifyKey(key);
            ApsKbeKeys ApsKey;
            if (TryParseSystemKeyToApsKeys(key, out ApsKey))
            {
                PressKey(ApsKey, ApsKbeKeys.NONE, ApsKbeKeys.NONE);
                return;
            }
        }

        public void PressKeyCombination(Keys[] keys, int delay = 0)
        {
            // Every key is checked and mapped before any command is sent, so an unsupported or
            // unmappable key throws with nothing pressed.
            var parsedKeys = true;
            var ApsKeys = new ApsKbeKeys[keys.Length];

            for (var i = 0; i < keys.Length && parsedKeys; i++)
            {
                VerifyKey(keys[i]);
                parsedKeys = TryParseSystemKeyToApsKeys(keys[i], out ApsKeys[i]);
            }
            if (!parsedKeys)
                throw new APSException("informative message");

            // Works out how many keys are held in pairs before the last one to three are sent. For
            // 5 keys, 4 - 4%3 = 3, and the loop holds keys 0-1 and then 2-3, leaving keyIndex at 4
            // and one key for the switch. A pair is held only when both its keys come before that
            // count, so for 4 keys only keys 0-1 are held and two keys are left for the switch.
            // For 1 to 3 keys, the result is 0 and no pair loop runs. For an empty array,
            // -1 - (-1 % 3) = 0 and the switch matches nothing, so no command is sent.
            var pairedKeysLimit = keys.Length - 1;
            pairedKeysLimit -= pairedKeysLimit%3;

            var keyIndex = 0;

            // For 5 keys the limit is 3, so a single pass holds keys 0 and 1 and leaves keyIndex
            // at 2. The switch then handles three keys.
            while (keyIndex + 1 < pairedKeysLimit)
            {
                // Arguments are evaluated left to right, so the two post-increments pass keys
                // keyIndex and keyIndex+1 and move keyIndex on by two.
                HoldKeys(ApsKeys[keyIndex++], ApsKeys[keyIndex++], ApsKbeKeys.NONE);
            }

            switch (keys.Length - keyIndex)
            {
                case 1:
                    // A lone key becomes one press-and-release command, with delay slept after it.
                    PressKey(ApsKeys[keyIndex], ApsKbeKeys.NONE, ApsKbeKeys.NONE);
                    Thread.Sleep(delay);
                    break;
                case 2:
                    // The first key fills the first hold slot and the other goes as the third
                    // byte, which HoldKeys does not record. The release then clears the first slot
                    // and, because NONE matches the empty second slot, sends the second-slot
                    // release too.
                    HoldKeys(ApsKeys[keyIndex], ApsKbeKeys.NONE, ApsKeys[keyIndex + 1]);
                    Thread.Sleep(delay);
                    ReleaseKeys(ApsKeys[keyIndex], ApsKbeKeys.NONE);
                    break;
                case 3:
                    // Two keys fill both hold slots and the third goes as the third byte. The
                    // release clears both recorded slots.
                    HoldKeys(ApsKeys[keyIndex], ApsKeys[keyIndex + 1], ApsKeys[keyIndex + 2]);
                    Thread.Sleep(delay);
                    ReleaseKeys(ApsKeys[keyIndex], ApsKeys[keyIndex + 1]);
                    break;
            }

            // Walks back through the held pairs, last pair first. It stops once keyIndex reaches
            // 0, so a combination of three or fewer keys releases nothing here.
            while (keyIndex > 0)
            {
                // With left-to-right evaluation, keyIndex 2 releases keys 1 and 0. ReleaseKeys
                // acts only on slots whose recorded key matches one of them.
                ReleaseKeys(ApsKeys[--keyIndex], ApsKeys[--keyIndex]);
            }
        }

        public void SendText(string text, int delayBetweenChars = 0)
        {
            // A null text throws NullReferenceException from ToCharArray.
            SendText(text.ToCharArray(), delayBetweenChars);
        }

        /// <summary>
        /// Releases the keys recorded as held.
        /// </summary>
        public void ResetKbe()
        {
            // Each field always equals itself inside ReleaseKeys, so both release commands are
            // always sent, even when nothing is recorded.
            ReleaseKeys(_holdenFirstKey, _holdenSecondKey);
        }

        public bool IsPressed(Keys key)
        {
            // Answers from the recorded slots, not from the device. Keys sent only as a third byte
            // are never recorded, and NONE (from Keys.NoName) is never reported as pressed.
            VerifyKey(key);
            ApsKbeKeys apsKey;
            TryParseSystemKeyToApsKeys(key, out apsKey);
            return apsKey != ApsKbeKeys.NONE && (apsKey == _holdenFirstKey || apsKey == _holdenSecondKey);
        }

        public Keys[] GetLedState()
        {
            byte[] readBuffer;
            // Shares the lock with WriteToAps, so this read and writes from other threads on this
            // instance run one at a time.
            lock (this)
            {
                _serviceConnectionMngr.Add(USBCommand.CreateCommand(_deviceID, APSCommandType.Data, USBOptions.ReadEP, READ_LEDS_COMMAND_OPCODE, null));
                _serviceConnectionMngr.ExecuteAllCommands(out readBuffer);
            }
            var ledState = new List<Keys>();
            // Only the first byte is read. For example, 0x05 sets bits 0 and 2 and yields NumLock
            // and Scroll.
            if ((readBuffer[0] & 1) != 0)
                ledState.Add(Keys.NumLock);
            if ((readBuffer[0] & 2) != 0)
                ledState.Add(Keys.CapsLock);
            if ((readBuffer[0] & 4) != 0)
                ledState.Add(Keys.Scroll);
            return ledState.ToArray();
        }

        #endregion

        #region Methods

        /// <summary>
        /// Types each character in turn. Shifted characters hold LShiftKey in the first slot with
        /// the character as the third byte, then release Shift. delayBetweenChars adds to the fixed
        /// 60 ms pauses.
        /// </summary>
        public void SendText(char[] text, int delayBetweenChars)
        {
            for (int i = 0; i < text.Length; i++)
            {
                bool isShiftNeeded;
                var key = ConvertSymbolToKey(text[i], out isShiftNeeded);
                if (isShiftNeeded)
                {
                    HoldKeys(ApsKbeKeys.LShiftKey, ApsKbeKeys.NONE, key);
                    ReleaseKeys(ApsKbeKeys.LShiftKey, ApsKbeKeys.NONE);
                }
                else
                    PressKey(key, ApsKbeKeys.NONE, ApsKbeKeys.NONE);

                Thread.Sleep(delayBetweenChars);
            }
        }


        /// <summary>
        /// Sends up to three keys in one press-and-release command, then pauses 60 ms.
        /// </summary>
        private void PressKey(ApsKbeKeys key1, ApsKbeKeys key2, ApsKbeKeys key3)
        {
            WriteToAps(PRESS_RELEASE_KEY_COMMAND_OPCODE, new[] {(byte)key1, (byte)key2, (byte)key3}, true);
            Thread.Sleep(60);
        }

        private void HoldKeys(ApsKbeKeys firstHoldenKey, ApsKbeKeys secondHoldenKey, ApsKbeKeys key)
        {
            // Releases whatever is recorded first, so at most one pair is ever recorded.
            ReleaseKeys(_holdenFirstKey, _holdenSecondKey);

            WriteToAps(HOLD_KEY_COMMAND_OPCODE, new[] {(byte)firstHoldenKey, (byte)secondHoldenKey, (byte)key}, true);

            // Recorded only after the write returns. If it throws, the slots stay as the release
            // left them.
            _holdenFirstKey = firstHoldenKey;
            _holdenSecondKey = secondHoldenKey;

            Thread.Sleep(60);
        }

        private void ReleaseKeys(ApsKbeKeys firstHoldenKey, ApsKbeKeys secondHoldenKey)
        {
            // NONE compares equal to NONE. For example, ReleaseKeys(LShiftKey, NONE) with the
            // second slot empty still sends the second-slot release.
            if (_holdenFirstKey == firstHoldenKey || _holdenFirstKey == secondHoldenKey)
            {
                _holdenFirstKey = ApsKbeKeys.NONE;
                WriteToAps(REALESE_FIRST_KEY_COMMAND_OPCODE, new byte[] {0xFF, 0xFF, 0xFF}, true);
                Thread.Sleep(60);
            }

            if (_holdenSecondKey == firstHoldenKey || _holdenSecondKey == secondHoldenKey)
            {
                _holdenSecondKey = ApsKbeKeys.NONE;
                WriteToAps(REALESE_SECOND_KEY_COMMAND_OPCODE, new byte[] {0xFF, 0xFF, 0xFF}, true);
                Thread.Sleep(60);
            }
        }

        /// <summary>
        /// Reverses the payload in place when the first flag is true. Every caller passes true, so
        /// {key1, key2, key3} goes out as {key3, key2, key1}; callers build a new array for each
        /// call.
        /// </summary>
        private void WriteToAps(byte opcode, byte[] dataBits, params bool[] isBigEndian)
        {
            lock (this)
            {
                if (isBigEndian.Length > 0 && isBigEndian[0])
                    Array.Reverse(dataBits);
                try 
                { 
                    // Get and post command
                    _serviceConnectionMngr.Add(USBCommand.CreateCommand(_deviceID, APSCommandType.Write, USBOptions.None, opcode, dataBits));
                    byte[] outBuffer;
                    _serviceConnectionMngr.ExecuteAllCommands(out outBuffer);
                }
                catch (Exception ex)
                {
                    // Logs the failure, then rethrows it wrapped in a plain Exception whose inner
                    // exception is the original.
                    _logger.Error("Error on Intel® APS", ex);
                    throw new Exception("Intel® APS", ex);
                }
            }
        }

        /// <summary>
        /// Checks shifted characters first, then unshifted punctuation, digits, space and newline.
        /// Any other character goes to the fallback, which parses a key name.
        /// </summary>
        private ApsKbeKeys ConvertSymbolToKey(char symbol, out bool isShiftNeeded)
        {
            isShiftNeeded = false;

            if (_shiftedKeys.ContainsKey(symbol))
            {
                isShiftNeeded = true;
                return _shiftedKeys[symbol];
            }

            if (_specialCharactersKeys.ContainsKey(symbol))
                return _specialCharactersKeys[symbol];

            // For example, 'a' becomes 'A' (65), which casts to Keys.A, whose name "A" parses
            // ignoring case to ApsKbeKeys.A.
            return (ApsKbeKeys)Enum.Parse(typeof(ApsKbeKeys), ((Keys)char.ToUpper(symbol)).ToString(), true);
        }

        /// <summary>
        /// Unshifted characters. Each shifted partner in GetShiftedKeys maps to the same key, and
        /// '\n' types as Return.
        /// </summary>
        private static Dictionary<char, ApsKbeKeys> GetSpecialCharactersKeys()
        {
            return new Dictionary<char, ApsKbeKeys>
            {
                {'`', ApsKbeKeys.Oemtilde},
                {'1', ApsKbeKeys.D1},
                {'2', ApsKbeKeys.D2},
                {'3', ApsKbeKeys.D3},
                {'4', ApsKbeKeys.D4},
                {'5', ApsKbeKeys.D5},
                {'6', ApsKbeKeys.D6},
                {'7', ApsKbeKeys.D7},
                {'8', ApsKbeKeys.D8},
                {'9', ApsKbeKeys.D9},
                {'0', ApsKbeKeys.D0},
                {'-', ApsKbeKeys.OemMinus},
                {'=', ApsKbeKeys.Oemplus},
                {'[', ApsKbeKeys.OemOpenBrackets},
                {']', ApsKbeKeys.OemCloseBrackets},
                {';', ApsKbeKeys.OemSemicolon},
                {'\'', ApsKbeKeys.OemQuotes},
                {'\\', ApsKbeKeys.OemPipe},
                {',', ApsKbeKeys.COMMA_LEFT_ANGLE_BRACKET},
                {'.', ApsKbeKeys.DOT_RIGHT_ANGLE_BRACKET},
                {'/', ApsKbeKeys.SLASH_QUESTION},
                {' ', ApsKbeKeys.Space},
                {'\n', ApsKbeKeys.Return}
            };
        }

        /// <summary>
        /// Pairs each symbol with the key of its unshifted partner; for example, '!' and '1' both
        /// map to D1.
        /// </summary>
        private Dictionary<char, ApsKbeKeys> GetShiftedKeys()
        {
            return new Dictionary<char, ApsKbeKeys>
            {
                {'~', ApsKbeKeys.Oemtilde},
                {'!', ApsKbeKeys.D1},
                {'@', ApsKbeKeys.D2},
                {'#', ApsKbeKeys.D3},
                {'$', ApsKbeKeys.D4},
                {'%', ApsKbeKeys.D5},
                {'^', ApsKbeKeys.D6},
                {'&', ApsKbeKeys.D7},
                {'*', ApsKbeKeys.D8},
                {'(', ApsKbeKeys.D9},
                {')', ApsKbeKeys.D0},
                {'_', ApsKbeKeys.OemMinus},
                {'+', ApsKbeKeys.Oemplus},
                {'{', ApsKbeKeys.OemOpenBrackets},
                {'}', ApsKbeKeys.OemCloseBrackets},
                {':', ApsKbeKeys.OemSemicolon},
                {'"', ApsKbeKeys.OemQuotes},
                {'|', ApsKbeKeys.OemPipe},
                {'<', ApsKbeKeys.COMMA_LEFT_ANGLE_BRACKET},
                {'>', ApsKbeKeys.DOT_RIGHT_ANGLE_BRACKET},
                {'?', ApsKbeKeys.SLASH_QUESTION},
                {'A', ApsKbeKeys.A},
                {'B', ApsKbeKeys.B},
                {'C', ApsKbeKeys.C},
                {'D', ApsKbeKeys.D},
                {'E', ApsKbeKeys.E},
                {'F', ApsKbeKeys.F},
                {'G', ApsKbeKeys.G},
                {'H', ApsKbeKeys.H},
                {'I', ApsKbeKeys.I},
                {'J', ApsKbeKeys.J},
                {'K', ApsKbeKeys.K},
                {'L', ApsKbeKeys.L},
                {'M', ApsKbeKeys.M},
                {'N', ApsKbeKeys.N},
                {'O', ApsKbeKeys.O},
                {'P', ApsKbeKeys.P},
                {'Q', ApsKbeKeys.Q},
                {'R', ApsKbeKeys.R},
                {'S', ApsKbeKeys.S},
                {'T', ApsKbeKeys.T},
                {'U', ApsKbeKeys.U},
                {'V', ApsKbeKeys.V},
                {'W', ApsKbeKeys.W},
                {'X', ApsKbeKeys.X},
                {'Y', ApsKbeKeys.Y},
                {'Z', ApsKbeKeys.Z}
            };
        }

        /// <summary>
        /// Matches key names ignoring case first. Keys has several names for some values, so when
        /// the name ToString returns is missing from ApsKbeKeys, the switch supplies the device's
        /// equivalent.
        /// </summary>
        private static bool TryParseSystemKeyToApsKeys(Keys systemKey, out ApsKbeKeys apsKey)
        {
            if (Enum.TryParse(systemKey.ToString(), true, out apsKey))
                return true;

            apsKey = ApsKbeKeys.NONE;
            switch (systemKey)
            {
                case Keys.Cancel:
                    apsKey = ApsKbeKeys.Escape;
                    return true;

                case Keys.ShiftKey:
                    apsKey = ApsKbeKeys.LShiftKey;
                    return true;

                case Keys.ControlKey:
                    apsKey = ApsKbeKeys.LControlKey;
                    return true;

                case Keys.Menu:
                    apsKey = ApsKbeKeys.LMenu;
                    return true;

                case Keys.Capital:
                    apsKey = ApsKbeKeys.CapsLock;
                    return true;

                case Keys.Prior:
                    apsKey = ApsKbeKeys.PageUp;
                    return true;

                case Keys.Next:
                    apsKey = ApsKbeKeys.PageDown;
                    return true;

                case Keys.Print:
                    apsKey = ApsKbeKeys.CTRL_P;
                    return true;

                case Keys.Subtract:
                    apsKey = ApsKbeKeys.Subtract;
                    return true;

                case Keys.Oemcomma:
                    apsKey = ApsKbeKeys.COMMA_LEFT_ANGLE_BRACKET;
                    return true;

                case Keys.OemPeriod:
                    apsKey = ApsKbeKeys.DOT_RIGHT_ANGLE_BRACKET;
                    return true;

                case Keys.OemQuestion:
                    apsKey = ApsKbeKeys.SLASH_QUESTION;
                    return true;

                case Keys.Oem8:
                    apsKey = ApsKbeKeys.D8_N8;
                    return true;

                case Keys.OemBackslash:
                    apsKey = ApsKbeKeys.OemPipe;
                    return true;

                // Returns true with NONE, so callers send a zero key code rather than throwing.
                case Keys.NoName:
                    apsKey = ApsKbeKeys.NONE;
                    return true;

                // The modifier flags Shift, Control and Alt map to right-hand keys, while
                // ShiftKey, ControlKey and Menu map to left-hand keys.
                case Keys.Shift:
                    apsKey = ApsKbeKeys.RShiftKey;
                    return true;

                case Keys.Control:
                    apsKey = ApsKbeKeys.RControlKey;
                    return true;

                case Keys.Alt:
                    apsKey = ApsKbeKeys.RMenu;
                    return true;
            }

            // Every other key ends here, so this method returns true or throws and never returns
            // false.
            throw new ArgumentOutOfRangeException("systemKey");
        }

        /// <summary>
        /// Rejects the listed keys with NotSupportedException before mapping. Other keys pass, but
        /// can still fail in TryParseSystemKeyToApsKeys with ArgumentOutOfRangeException.
        /// </summary>
        private static void VerifyKey(Keys key)
        {
            switch (key)
            {
                case Keys.Modifiers:
                case Keys.LButton:
                case Keys.RButton:
                case Keys.MButton:
                case Keys.XButton1:
                case Keys.XButton2:
                case Keys.LineFeed:
                case Keys.Clear:
                case Keys.KanaMode:
                case Keys.JunjaMode:
                case Keys.FinalMode:
                case Keys.HanjaMode:
                case Keys.IMEConvert:
                case Keys.IMENonconvert:
                case Keys.IMEAccept:
                case Keys.IMEModeChange:
                case Keys.Select:
                case Keys.Execute:
                case Keys.Snapshot:
                case Keys.Help:
                case Keys.Packet:
                case Keys.Attn:
                case Keys.Crsel:
                case Keys.Exsel:
                case Keys.EraseEof:
                case Keys.Zoom:
                case Keys.Pa1:
                case Keys.OemClear:
                case Keys.Separator:
                case Keys.BrowserBack:
                case Keys.BrowserForward:
                case Keys.BrowserRefresh:
                case Keys.BrowserStop:
                case Keys.BrowserSearch:
                case Keys.BrowserFavorites:
                case Keys.BrowserHome:
                case Keys.VolumeDown:
                case Keys.MediaNextTrack:
                case Keys.MediaStop:
                case Keys.MediaPlayPause:
                case Keys.SelectMedia:
                case Keys.LaunchApplication1:
                case Keys.LaunchApplication2:
                case Keys.ProcessKey:
                case Keys.KeyCode:
                    throw new NotSupportedException("Key found, but key not supported in APSg KB Emulator");
            }
        }

        #endregion
    }
}
