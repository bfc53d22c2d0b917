/*
 * Batches commands, added through the List base, and sends them together to a hosted service over
 * a duplex named-pipe channel. The same type is the callback object the service calls with
 * progress and log text, which is forwarded to static events. The channel factory, binding and
 * lock object are static, so all instances share one connection slot. ExecuteAllCommands holds the
 * lock across creating, using and closing the channel. On a connection failure it tries to start
 * the Windows service and retries once.
 */
using System;
using System.Drawing;
using System.ServiceModel;
using System.ServiceProcess;
using System.Collections.Generic;
using System.Threading;
using log4net;
using APSCommon.General;
using APSCommonUtils;
using APSCommonUtils.Interfaces;

namespace APSCommon.Utils
{
    /// <summary>
    /// The callback handed to the channel factory is a fresh, empty instance, which is why the
    /// events it raises are static.
    /// </summary>
    public class ServiceConnectionMngr : List<APSCommand>, IAPSServiceDuplexCallback
    {
        #region consts

        private const int SERVICE_DEFAULT_PORT = 8085;

        /// <summary>
        /// Appended to the pipe base to form the default address in _serviceAddress.
        /// </summary>
        private const string SERVICE_NAME_ADDRESS = "/APSService";
        private const string NAMED_PIPE_SERVICE = "net.pipe://localhost";
        private const string TCP_IP_SERVICE = "net.tcp://localhost:";

        /// <summary>
        /// The address is static and mutable; each new connection reads it.
        /// </summary>
        private static string _serviceAddress = NAMED_PIPE_SERVICE + SERVICE_NAME_ADDRESS;
        
        private const string SERVICE_NAME = "Intel(R) APS Service";
        #endregion

        /// <summary>
        /// Static so subscribers receive callbacks no matter which instance the channel factory was
        /// given.
        /// </summary>
        public static event Action<int> evtUpdateProgress = null;
        public static event Action<string> evtWriteLogToClient = null;
        /// <summary>
        /// Replaced by every CreateConnection call. CloseConnection and ConnectionState act on the
        /// latest factory, so they need a prior CreateConnection.
        /// </summary>
        private static DuplexChannelFactory<IFTCWrappersFacade> _channelFactory;

        /// <summary>
        /// One binding for every connection; ConnectionTimeOut changes its SendTimeout for all
        /// later factories.
        /// </summary>
        private static readonly NetNamedPipeBinding NamedPipeBinding;
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger(typeof(ServiceConnectionMngr));
        /// <summary>
        /// Used here only as a monitor target through lock, not waited on as an OS mutex.
        /// </summary>
        private static readonly Mutex Mutex;

        static ServiceConnectionMngr()
        {
            Mutex = new Mutex();
            NamedPipeBinding = new NetNamedPipeBinding();
        }

        /// <summary>
        /// Tries to start the service if it was accidentally stopped.
        /// Only use this method when you had an actual error in connecting to the service
        /// </summary>
        /// <returns>state of the service</returns>
        private ServiceControllerStatus RestartService()
        {
            // Starts as Stopped, so an exception before the status is read reports failure to
            // ExecuteAllCommands.
            ServiceControllerStatus state = ServiceControllerStatus.Stopped;
            try
            {
                using (ServiceController scService = new ServiceController(SERVICE_NAME))
                {
                    try
                    {
                        if (scService.Status != ServiceControllerStatus.Running)
                        {
                            Logger.DebugFormat("{0} status is {1}", SERVICE_NAME, scService.Status.ToString());
                            // If the service is not Running within a second, WaitForStatus throws.
                            // The finally block still records the refreshed status before the
                            // outer catch logs the error.
                            var timeout = TimeSpan.FromMilliseconds(Constants.ONE_SECOND_DELAY); // wait for service to start, but no longer than a second
                            scService.Start();
                            scService.WaitForStatus(ServiceControllerStatus.Running, timeout);
                            Logger.DebugFormat("{0} restarted successfully", SERVICE_NAME);
                        }
                    }
                    finally
                    {
                        scService.Refresh();
                        state = scService.Status;
                    }
                }
            }
            catch (InvalidOperationException e)
            {
                // ServiceController raises InvalidOperationException when the service is missing
                // or cannot be started, for example without sufficient rights.
                Logger.Info("Failed to start Intel(R) APS Service, access denied. Please start it manually.",e);
            }
            catch (Exception e)
            {
                Logger.Info("Failed to check status and start Intel(R) APS Service. Please start it manually.", e);
            }

            return state;
        }

        /// <summary>
        /// Static, so changing it redirects every later CreateConnection from any instance.
        /// </summary>
        public static string ServiceAddress
        {
            get
            {
                return _serviceAddress;
            }
            set
            {
                _serviceAddress = value;
            }
        }

        /// <summary>
        /// An instance property, but it reads and writes the shared static binding.
        /// </summary>
        public TimeSpan ConnectionTimeOut
        {
            get
            {
                if (NamedPipeBinding == null)
                {
                    Logger.Error("Error Binding");
                    throw new ArgumentNullException("Binding");
                }
                return NamedPipeBinding.SendTimeout;
            }

            set
            {
                if (NamedPipeBinding == null)
                {
                    Logger.Error("Error Binding");
                    throw new ArgumentNullException("Binding");
                }
                NamedPipeBinding.SendTimeout = value;
            }
        }

        public void ExecuteAllCommands(out byte[] retByte)
        {
            retByte = null;
            uint attempts = 0;
            var isClosed = false;
            // Copied up front because the finally block clears this list; a retry sends the copy
            // again.
            var commands = new List<APSCommand>(this);
            while (attempts < 2) // Try to connect, if connection cannot be made, try again = once.
            {
                attempts++;
                lock (Mutex)
                {
                    IFTCWrappersFacade service;

                    // False when the new factory is not in the Opened state right after creating
                    // the channel.
                    if (!CreateConnection(out service))
                    {
                        Logger.Error("can't create channel to host service.");
                        throw new Exception("can't create channel to host service.");
                    }

                    if (service == null)
                    {
                        Logger.Error("can't create service connection.");
                        throw new Exception("can't create service connection.");
                    }

                    try
                    {
                        var resultInfo = string.Empty;
                        // A non-success status means the service was reached. It is thrown as
                        // ApplicationException so the next handler rethrows it without a retry.
                        var res = service.ExecuteCommand(commands, out retByte, ref resultInfo);
                        if (res != ServiceCommandStatus.SERVICE_SUCCESS)
                        {
                            Logger.Error("Error :" + res + " " + resultInfo);
                            throw new ApplicationException(res + " " + resultInfo);
                        }
                        isClosed = true;
                        break;
                    }
                    catch (ApplicationException e)
                    {
                        Logger.Error("An Execution failure occurred.", e);
                        throw new Exception("An Execution failure occurred.", e);
                    }
                    catch (Exception e)
                    {
                        // Any other exception counts as a connection failure. On the first
                        // attempt, a successful restart lets the loop try again; otherwise the
                        // error is thrown.
                        if (attempts == 2 || RestartService() != ServiceControllerStatus.Running)
                        {
                            //if this was the last attempt, or trying to restart the service fails
                            Logger.Error("Failed to connect to Intel(R) APS Service.", e);
                            throw new Exception("Failed to connect to Intel(R) APS Service.", e);
                        }
                        //if the restart was succesfull it will continue and then try to connect to service again.
                    }
                    finally
                    {
                        // The commands were copied before the first attempt, so a retry sends
                        // them again.
                        Clear(); // Clear commands
                        try
                        {
                            CloseConnection();
                        }
                        catch (Exception e)
                        {
                            // A close failure is reported only after a successful execution. After
                            // a failed attempt it is ignored so the retry or the original error
                            // proceeds.
                            if (isClosed)
                            {
                                Logger.Error("A Connection error occurred, failed to close connection.", e);
                                throw new Exception("A Connection error occurred, failed to close connection.", e);
                            }
                        }
                    }
                }
            }
        }


        /// <summary>
        /// Builds a new factory on each call from a fresh callback instance, the shared binding and
        /// the current ServiceAddress, replacing the static factory.
        /// </summary>
        public static bool CreateConnection(out IFTCWrappersFacade service)
        {
            lock (Mutex)
            {
                _channelFactory = new DuplexChannelFactory<IFTCWrappersFacade>(new ServiceConnectionMngr(), NamedPipeBinding, new EndpointAddress(ServiceAddress));
                service = _channelFactory.CreateChannel();
                if (_channelFactory.State == CommunicationState.Opened) 
                    return true;

                return false;
            }
        }

        public static void CloseConnection()
        {
            if (_channelFactory.State != CommunicationState.Closed)
            {
                _channelFactory.Close();
            }
        }

        public static CommunicationState ConnectionState
        {
            get { return _channelFactory.State; }
        }

        /// <summary>
        /// Forwards the service's progress percentage to evtUpdateProgress subscribers, if any.
        /// </summary>
        public void UpdateProgress_D(int percentage)
        {
            if (evtUpdateProgress != null)
            {
                evtUpdateProgress(percentage);
            }
        }

        public void UpdateSignals(int signals)
        {
            if (evtUpdateProgress != null)
            {
                evtUpdateProgress(signals);
            }
        }

        /// <summary>
        /// Only the text reaches evtWriteLogToClient; the color is not passed on.
        /// </summary>
        public void WriteLogToClient(String msg, Color color)
        {
            if (evtWriteLogToClient != null)
            {
                evtWriteLogToClient(msg);
            }
        }
    }
}
