namespace APSCommon.Utils
{
    /// <summary>
    /// ApsKbeStateKey is an enumerator that represents all KBE available operations.<br/>
    /// Unlike the ApsVirtalKey, this enumerator only includes secified KBE functions. 
    /// Each value is composed of a 3-bit row (upper bits) and a 5-bit column (lower bits).
    /// </summary>
    // ReSharper disable once InconsistentNaming ReSharper disable once CheckNamespace
    [System.SerializableAttribute()]
    public enum ApsKbeKeys : byte
    {
        #region Column #0
        /// <summary>
        /// Value layout is rrrccccc: the upper 3 bits pick one of 8 rows and the lower 5 bits one
        /// of up to 32 columns. For example, F20 = 0b_001_00000 is row 1, column 0, which is 32.
        /// </summary>
        F19 = 0b_000_00000,
        F20 = 0b_001_00000,
        F21 = 0b_010_00000,
        F22 = 0b_011_00000,
        F23 = 0b_100_00000,
        F24 = 0b_101_00000,
        /// <summary>
        /// Row 6 of column 0 is 0b_110_00000, which is 192.
        /// </summary>
        LControlKey = 0b_110_00000, //Left Control key
        RControlKey = 0b_111_00000, //Right Control key
        #endregion

        #region Column #1
        Escape = 0b_000_00001,
        /// <summary>
        /// Column 1 sets the low bit, so F1 (row 1) is 32 + 1 = 33.
        /// </summary>
        F1 = 0b_001_00001,
        D1 = 0b_010_00001,
        F2 = 0b_011_00001,
        D2 = 0b_100_00001,
        F4 = 0b_101_00001,
        F3 = 0b_110_00001,
        Q = 0b_111_00001,
        #endregion

        #region Column #2
        Tab = 0b_000_00010,
        Z = 0b_001_00010,
        CapsLock = 0b_010_00010,
        A = 0b_011_00010,
        D3 = 0b_100_00010,
        F5 = 0b_101_00010,
        D5 = 0b_110_00010,
        W = 0b_111_00010,
        #endregion
        
        #region Column #3
        F13 = 0b_000_00011,
        F14 = 0b_001_00011,
        F15 = 0b_010_00011,
        F16 = 0b_011_00011,
        F17 = 0b_100_00011,
        F18 = 0b_101_00011,
        LMenu = 0b_110_00011,     //Left Alt
        RMenu = 0b_111_00011,     //Right Alt
        #endregion

        #region Column #4
        Space = 0b_000_00100,
        X = 0b_001_00100,
        V = 0b_010_00100,
        S = 0b_011_00100,
        D4 = 0b_100_00100,
        F6 = 0b_101_00100,
        D6 = 0b_110_00100,
        E = 0b_111_00100,
        #endregion

        #region Column #5
        Sleep = 0b_000_00101,
        LWin = 0b_001_00101,
        KEY45 = 0b_010_00101,
        Oemtilde = 0b_011_00101,
        F11 = 0b_100_00101,
        F12 = 0b_101_00101,
        LOGIN = 0b_110_00101,
        LFN = 0b_111_00101,
        #endregion

        #region Column #6
        C = 0b_000_00110,
        B = 0b_001_00110,
        D = 0b_010_00110,
        T = 0b_011_00110,
        F7 = 0b_100_00110,
        D7 = 0b_101_00110,
        R = 0b_110_00110,
        G = 0b_111_00110,
        #endregion

        #region Column #7
        /// <summary>
        /// Column 7 has only six rows, so rows 6 and 7 of this column have no key.
        /// </summary>
        RWin = 0b_000_00111,
        N = 0b_001_00111,
        F = 0b_010_00111,
        Y = 0b_011_00111,
        F8 = 0b_100_00111,
        D8 = 0b_101_00111,
        #endregion

        #region Column #8
        Insert = 0b_000_01000,
        // ReSharper disable once InconsistentNaming
        DOT_RIGHT_ANGLE_BRACKET = 0b_001_01000,
        M = 0b_010_01000,
        J = 0b_011_01000,
        U = 0b_100_01000,
        F9 = 0b_101_01000,
        D9 = 0b_110_01000,
        H = 0b_111_01000,
        #endregion

        #region Column #9
        Delete = 0b_000_01001,
        // ReSharper disable once InconsistentNaming
        SLASH_QUESTION = 0b_001_01001,
        // ReSharper disable once InconsistentNaming
        COMMA_LEFT_ANGLE_BRACKET = 0b_010_01001,
        K = 0b_011_01001,
        I = 0b_100_01001,
        F10 = 0b_101_01001,
        D0 = 0b_110_01001,
        // ReSharper disable once InconsistentNaming
        OemOpenBrackets = 0b_111_01001,
        #endregion
        
        #region Column #10
        Left = 0b_000_01010,
        Apps = 0b_001_01010,
        // ReSharper disable once InconsistentNaming
        OemQuotes = 0b_010_01010,
        L = 0b_011_01010,
        O = 0b_100_01010,
        NumLock = 0b_101_01010,
        // ReSharper disable once InconsistentNaming
        OemMinus = 0b_110_01010,
        // ReSharper disable once InconsistentNaming
        OemCloseBrackets = 0b_111_01010,
        #endregion

        #region Column #11
        Down = 0b_000_01011,
        Up = 0b_001_01011,
        Return = 0b_010_01011,
        // ReSharper disable once InconsistentNaming
        OemSemicolon = 0b_011_01011,
        P = 0b_100_01011,
        Scroll = 0b_101_01011,
        // ReSharper disable once InconsistentNaming
        Oemplus = 0b_110_01011,
        // ReSharper disable once InconsistentNaming
        OemPipe = 0b_111_01011,
        #endregion
        
        #region Column #12
        BLCINC = 0b_000_01100,
        BLKOUT = 0b_001_01100,
        ALERT = 0b_010_01100,
        // ReSharper disable once InconsistentNaming
        SHIFTF2 = 0b_011_01100,
        // ReSharper disable once InconsistentNaming
        SHIFTF3 = 0b_100_01100,
        // ReSharper disable once InconsistentNaming
        SHIFTF4 = 0b_101_01100,
        RShiftKey = 0b_110_01100,
        LShiftKey = 0b_111_01100,
        #endregion

        #region Column #13
        Right = 0b_000_01101,
        End = 0b_001_01101,
        PageDown = 0b_010_01101,
        PageUp = 0b_011_01101,
        Back = 0b_100_01101,
        PrintScreen = 0b_101_01101,
        Pause = 0b_110_01101,
        Home = 0b_111_01101,
        #endregion

        #region Column #14
        Divide = 0b_000_01110,
        Multiply = 0b_001_01110,
        /// <summary>
        /// Row 2 of column 14 gives 64 + 14 = 78.
        /// </summary>
        NumPad1 = 0b_010_01110,
        NumPad2 = 0b_011_01110,
        NumPad3 = 0b_100_01110,
        NumPad4 = 0b_101_01110,
        NumPad5 = 0b_110_01110,
        NumPad6 = 0b_111_01110,
        #endregion
        
        #region Column #15
        NumPad9 = 0b_000_01111,
        NumPad8 = 0b_001_01111,
        NumPad7 = 0b_010_01111,
        /// <summary>
        /// In column 15 the numpad keys run 9, 8, 7, 0 from row 0 upward, so the order is not
        /// numeric.
        /// </summary>
        NumPad0 = 0b_011_01111,
        Decimal = 0b_100_01111,
        Add = 0b_101_01111,
        /// <summary>
        /// Row 6 of column 15 gives 192 + 15 = 207.
        /// </summary>
        NENTER = 0b_110_01111,
        Subtract = 0b_111_01111,
        #endregion

        #region Column #16
        // ReSharper disable once InconsistentNaming
        M_N0 = 0b_000_10000,
        // ReSharper disable once InconsistentNaming
        J_N1 = 0b_001_10000,
        // ReSharper disable once InconsistentNaming
        U_N4 = 0b_010_10000,
        // ReSharper disable once InconsistentNaming
        D7_N7 = 0b_011_10000,
        // ReSharper disable once InconsistentNaming
        LEFT_ANGLE_BRACKET = 0b_100_10000,
        // ReSharper disable once InconsistentNaming
        K_N2 = 0b_101_10000,
        // ReSharper disable once InconsistentNaming
        I_N5 = 0b_110_10000,
        // ReSharper disable once InconsistentNaming
        D8_N8 = 0b_111_10000,
        #endregion

        #region Column #17
        // ReSharper disable once InconsistentNaming
        RIGHT_ANGLE_BRACKET_N_DOT = 0b_000_10001, 
        // ReSharper disable once InconsistentNaming
        L_N3 = 0b_001_10001,
        // ReSharper disable once InconsistentNaming
        O_N6 = 0b_010_10001,
        // ReSharper disable once InconsistentNaming
        D9_N9 = 0b_011_10001,
        // ReSharper disable once InconsistentNaming
        QUESTION_N_DIV = 0b_100_10001,
        // ReSharper disable once InconsistentNaming
        DOUBLE_DOTS_N_PLUS = 0b_101_10001,
        // ReSharper disable once InconsistentNaming
        P_N_MINUS = 0b_110_10001,
        // ReSharper disable once InconsistentNaming
        D0_N_MULTIPLE = 0b_111_10001,
        #endregion

        #region Column #18
        /// <summary>
        /// Column 18 is 0b_10010, 18; its rows add multiples of 32, so WFWD is 32 + 18 = 50.
        /// </summary>
        WBACK = 0b_000_10010,
        WFWD = 0b_001_10010,
        WSTOP = 0b_010_10010,
        WRFSH = 0b_011_10010,
        WHOME = 0b_100_10010,
        LaunchMail = 0b_101_10010,
        LBRWS = 0b_110_10010,
        CALC = 0b_111_10010,
        #endregion

        #region Column #19
        /// <summary>
        /// Column 19 is the last column in use. Its members include whole key chords such as
        /// ALT_CTRL_DEL as single matrix positions.
        /// </summary>
        VolumeUp = 0b_000_10011,
        // ReSharper disable once InconsistentNaming
        ALT_CTRL_DEL = 0b_001_10011,
        // ReSharper disable once InconsistentNaming
        CTRL_P = 0b_010_10011,
        MediaPreviousTrack = 0b_011_10011,
        VolumeMute = 0b_100_10011,
        Play = 0b_101_10011,
        CCFG = 0b_110_10011,
        SCOCINC = 0b_111_10011,
        #endregion

        /// <summary>
        /// Every bit is set (255), the highest byte value. As a position it would be row 7, column
        /// 31, a column no key here uses, which keeps it apart from every real key.
        /// </summary>
        NONE = 0b_111_11111
    }
}
