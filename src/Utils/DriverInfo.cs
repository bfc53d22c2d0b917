using System.Linq;
using System.Management;
using System.Collections.Generic;
using System.ServiceProcess;

namespace APSCommon.Utils
{
    public class DriverInfo
    {
        public DriverInfo(string driverName, string status)
        {
            DriverName = driverName;
            Status = status;
        }

        public string Status { get; private set; }
        public string DriverName { get; private set; }
    }

    public static class VerificationUtils
    {
        private const string DRIVER_UP_AND_RUNNING = "OK";

        /// <summary>
        /// Returns all the installed device drivers whose name/description includes driverName param
        /// </summary>
        /// <param name="driverName">Driver Name</param>
        /// <returns>List of installed Drivers</returns>
        public static List<DriverInfo> GetDriverList(string driverName)
        {
            var driverList = new List<DriverInfo>();
            try
            {
                var query = new SelectQuery("Win32_PnPEntity");
                // Backslashes and single quotes are escaped so the name can sit inside the quoted
                // WQL string literal; the backslash must be done first or the quote escapes would
                // be doubled.
                var escapedName = driverName.Replace("\\", "\\\\").Replace("'", "\\'");
                // This matches the description exactly, not as a substring.
                query.Condition = "Description = '" + escapedName + "'";
                using (var searcher = new ManagementObjectSearcher(query))
                {
                    var driversList = searcher.Get();
                    if (driversList.Count > 0)
                    {
                        //Field details: http://msdn.microsoft.com/en-us/library/aa394353(v=VS.85).aspx#properties
                        foreach (var device in driversList)
                        {
                            // One entry is added per matching device, so a driver with several
                            // devices yields several entries with the same name.
                            var status = (device as ManagementObject).GetPropertyValue("Status").ToString();
                            driverList.Add(new DriverInfo(driverName, status));
                        }
                        // No match, or any WMI failure, falls through to null rather than an empty
                        // list.
                        return driverList;
                    }
                }
            }
            catch {}
            return null;
        }

        /// <summary>
        /// If the return string is empty, means serivce is running.
        /// </summary>
        public static string ServiceStatus(string serviceName)
        {
            //Find the service by name
            var service = ServiceController.GetServices().FirstOrDefault(s => s.ServiceName == serviceName);

            // If displayName contains the letter 'service', we will not append 'service' word in the end. 
            var verificationString = serviceName.ToLower().Contains("service") ? serviceName : serviceName + " Service";

            //Check the status of the service
            if (service == null)
                return verificationString + " does not exists";

            // Any state other than Running, including StartPending, is reported as not running.
            if (service.Status != ServiceControllerStatus.Running)
                return verificationString + " is \"" + service.Status + "\"";

            return string.Empty;
        }

        /// <summary>
        /// Checks if driver is installed in the system and all its devices report an OK status
        /// </summary>
        public static string DriverStatus(string driverName)
        {
            var driverList = GetDriverList(driverName);
            // A null list, meaning no matching device or a failed query, returns an empty string
            // the same as success, so a driver that is absent is not reported here.
            if (driverList != null)
            {
                // Any single device whose status is not "OK" makes the whole driver count as
                // failed.
                if (driverList.Any(drv => drv.Status != DRIVER_UP_AND_RUNNING))
                    return driverName + " driver is not installed. ";
            }
            return string.Empty;
        }
    }
}
