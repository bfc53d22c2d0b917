// Stand-in for the service contract library (APSCommonUtils.Interfaces) shared by the library and
// the Windows service that drives the APS3 device: the contracts and the status the library calls.
using System.Collections.Generic;
using System.Drawing;
using System.ServiceModel;

namespace APSCommonUtils.Interfaces
{
    public interface IDeviceComponent
    {
        bool InitializeComponent();
        bool InitializeComponent(string deviceId);
        void CloseComponent();
    }

    public enum ServiceCommandStatus
    {
        SERVICE_SUCCESS = 0,
        Success = SERVICE_SUCCESS
    }

    public interface IAPSServiceDuplexCallback
    {
        [OperationContract(IsOneWay = true)]
        void UpdateProgress_D(int percentage);

        [OperationContract(IsOneWay = true)]
        void UpdateSignals(int signals);

        [OperationContract(IsOneWay = true)]
        void WriteLogToClient(string msg, Color color);
    }

    [ServiceContract(CallbackContract = typeof(IAPSServiceDuplexCallback))]
    public interface IFTCWrappersFacade
    {
        [OperationContract]
        ServiceCommandStatus ExecuteCommand(List<APSCommand> commands, out byte[] result, ref string resultInfo);

        [OperationContract]
        ServiceCommandStatus GetConnectedDevicesFullName(out string[] devices, ref string errorMessage);
    }
}
