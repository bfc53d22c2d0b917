/*
 * Exception derived from TTK2Exception, offering an empty constructor and a message constructor.
 */
namespace APSCommon.Exceptions
{
    public class TTK2NotInstalledException : TTK2Exception
    {
        public TTK2NotInstalledException() : base()
        {
        }

        public TTK2NotInstalledException(string message)
            : base(message)
        {
        }
    }
}
