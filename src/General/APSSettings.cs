/*
 * Defines enums for device settings and decoded platform states: hardware version, extended input
 * signals, ME and signal states, enablement status and platform generations.
 */
using System.ComponentModel;

namespace APSCommon.General
{
    public enum APSVersion
    {
        APS3,
        TTK2
    }

    public enum ExtendedSignals
    {
        /// <summary>
        /// Numbering starts at 5, so Inex1 to Inex5 take the values 5 to 9.
        /// </summary>
        Inex1 = 5,
        Inex2,
        Inex3,
        Inex4,
        Inex5
    }
    
    public enum MeState
    {
        MeOn,
        MeOff,
        /// <summary>
        /// The Description attribute from System.ComponentModel attaches readable text to this
        /// value.
        /// </summary>
        [Description("Unknown State - State cannot be determined.")]
        Unknown,
        /// <summary>
        /// Equals 3, the count of the states declared before it.
        /// </summary>
        NumValues
    }

    public enum SignalState
    {
        On,
        Off,
        [Description("Unknown State - State cannot be determined.")]
        Unknown
    }
    
    public enum EnablementStatus
    {
        /// <summary>
        /// Enable is 0, so a default EnablementStatus is Enable.
        /// </summary>
        Enable,
        Disable,
    }

    public enum PlatformVersion
    {
        None,
        Me8,
        Me9,
        Me9_5,
        Me10,
        Me11,
        CherryTrail,
        BayTrail,
        BayTrailCR,
        Braswell,
        ApolloLake,
        KabyLake,
        Broxton,
        CanonLake,
        CoffeeLake,
        GeminiLake,
        IceLake,
        WhiskeyLake,
        LakeField,
        CometLake,
        TigerLake,
        JasperLake,
        ElkhartLake
    }
}
