/*
 * Sends one FPGA-update command carrying an SVF file path to a device through a service connection
 * manager, and rejects an empty path first.
 */
using log4net;
using System;
using APSCommon.Utils;
using APSCommonUtils;

namespace APSCommon.Drivers
{
    public class JTAGDriver
    {
        private static readonly ILog _logger = LogManager.GetLogger(typeof(JTAGDriver));

        public static bool UpdateFpgaVersion(string deviceID, string svfFile)
        {
            ServiceConnectionMngr connMngr = new ServiceConnectionMngr();
            if (string.IsNullOrEmpty(svfFile))
            {
                _logger.Error("File path can't be empty.");
                throw new ArgumentException("File path can't be empty.");
            }

            byte[] tmp;
            connMngr.Add(JTAGCommand.CreateCommand(deviceID, APSCommandType.UpdateFpgaVersion,
                                        JTAGOptions.None, svfFile));
            // The command's output bytes are discarded, so the returned true means only that
            // execution finished without throwing.
            connMngr.ExecuteAllCommands(out tmp);
            return true;
        }
    }
}
