/*
 * Lists connectors numbered from 0: Pwr, Rst, Cmos, then Ex1 to Ex19; NumValues, 22, equals their
 * count.
 */
namespace APSCommon.General
{
    public enum APSConnector
    {
        Pwr = 0,
        Rst,
        Cmos,
        Ex1,
        Ex2,
        Ex3,
        Ex4,
        Ex5,
        Ex6,
        Ex7,
        Ex8,
        Ex9,
        Ex10,
        Ex11,
        Ex12,
        Ex13,
        Ex14,
        Ex15,
        Ex16,
        Ex17,
        Ex18,
        Ex19,
        NumValues
    }

}
