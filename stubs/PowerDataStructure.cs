// Stand-in for the power data library (PowerDataStructure) shared with the device software: the
// power, platform and state values the library reads and sets.
using System;

namespace PowerDataStructure
{
    public enum PowerSource
    {
        ACOnly,
        DCOnly,
        AcDc,
        NoPower,
        S0,
        S0S3,
        G3S5AC,
        G3DC
    }

    public enum PlatformType
    {
        Desktop
    }

    [Flags]
    public enum SystemState
    {
        S0 = 1,
        S3 = 2,
        S4 = 4,
        S5 = 8
    }

    public enum DeepSleepState
    {
        NotInDeepSleep,
        DS3,
        DS4,
        DS4i,
        DS5
    }
}
