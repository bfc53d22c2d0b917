// Stand-in for the command library (APSCommonUtils) shared by the library and the Windows service
// that drives the APS3 device: the commands the library queues, each keeping what it is given.
using System.Runtime.Serialization;

namespace APSCommonUtils
{
    public enum APSCommandType
    {
        Data,
        Write,
        Delay,
        SPI,
        UpdateFpgaVersion
    }

    public enum USBOptions
    {
        None,
        ReadEP,
        WriteEP,
        ReadDeviceName,
        WriteDeviceName
    }

    public enum SPIOptions
    {
        SPI_ERASE_CMD,
        SPI_BLANK_CHECK_CMD,
        SPI_VERIFY_CMD,
        SPI_BURN_CMD,
        SPI_DUMP_CMD,
        SPI_BATCH_CMD,
        SPI_WRITE_READ_BYTES
    }

    public enum JTAGOptions
    {
        None
    }

    [DataContract]
    [KnownType(typeof(USBCommand))]
    [KnownType(typeof(DelayCommand))]
    [KnownType(typeof(JTAGCommand))]
    [KnownType(typeof(SPICommand))]
    public class APSCommand
    {
        [DataMember]
        public string APSId { get; set; }

        [DataMember]
        public APSCommandType CommandType { get; set; }
    }

    [DataContract]
    public class USBCommand : APSCommand
    {
        [DataMember]
        public USBOptions Option { get; set; }

        [DataMember]
        public byte OpCode { get; set; }

        [DataMember]
        public byte[] Data { get; set; }

        public static USBCommand CreateCommand(string apsId, APSCommandType commandType, USBOptions option, byte opCode, byte[] data)
        {
            return new USBCommand { APSId = apsId, CommandType = commandType, Option = option, OpCode = opCode, Data = data };
        }
    }

    [DataContract]
    public class DelayCommand : APSCommand
    {
        [DataMember]
        public int MsDelay { get; set; }

        public static DelayCommand CreateCommand(string apsId, APSCommandType commandType, int msDelay)
        {
            return new DelayCommand { APSId = apsId, CommandType = commandType, MsDelay = msDelay };
        }
    }

    [DataContract]
    public class JTAGCommand : APSCommand
    {
        [DataMember]
        public JTAGOptions Option { get; set; }

        [DataMember]
        public string FileName { get; set; }

        public static JTAGCommand CreateCommand(string apsId, APSCommandType commandType, JTAGOptions option, string fileName)
        {
            return new JTAGCommand { APSId = apsId, CommandType = commandType, Option = option, FileName = fileName };
        }
    }

    [DataContract]
    public class SPICommand : APSCommand
    {
        [DataMember]
        public SPIOptions Option { get; set; }

        [DataMember]
        public string FileName { get; set; }

        [DataMember]
        public SpiUtils.FlashChip Chip { get; set; }

        [DataMember]
        public byte[] Buffer { get; set; }

        [DataMember]
        public uint[] Args { get; set; }

        public static SPICommand CreateCommand(string apsId, APSCommandType commandType, SPIOptions option, string fileName,
            SpiUtils.FlashChip chip, byte[] buffer, uint[] args)
        {
            return new SPICommand { APSId = apsId, CommandType = commandType, Option = option, FileName = fileName, Chip = chip, Buffer = buffer, Args = args };
        }
    }

    public static class SpiUtils
    {
        /// <summary>
        /// The chips are named FlashChipItemName plus their one-based number; allChips comes last.
        /// </summary>
        public const string FlashChipItemName = "Chip";

        public enum FlashChip
        {
            Chip1,
            Chip2,
            allChips
        }

        /// <summary>
        /// A 32-bit FNV-1a hash of the platform name, so one name always gives one id.
        /// </summary>
        public static uint GetFlashId(string platformName)
        {
            uint hash = 2166136261;
            foreach (var c in platformName)
            {
                hash = (hash ^ c) * 16777619;
            }
            return hash;
        }
    }
}
