/*
 * Exception derived from TTK2Exception, so handlers for the base type also catch it.
 */
namespace APSCommon.Exceptions
{
    public class UsbSwitchNotConnectedException : TTK2Exception
    {
        public UsbSwitchNotConnectedException()
            : base()
        {
        }

        public UsbSwitchNotConnectedException(string message)
            : base(message)
        {
        }
    }
}
