namespace APSCommon.General
{
    /// <summary>
    /// Specify which USB Switch Output should be controlled 
    /// (or checked upon).
    /// </summary>
    public enum UsbSwitchOut
    {
        /// <summary>
        /// USB switch output 2.
        /// For each USB spec there is a +-5V difference between OUT1 and OUT2.
        /// The difference depends on the backplane design.
        /// </summary>
        Out2 = 0,
        /// <summary>
        /// USB switch output 1.
        /// For each USB spec there is a +-5V difference between OUT1 and OUT2.
        /// The difference depends on the backplane design.
        /// </summary>
        Out1 = 1
    }
}
