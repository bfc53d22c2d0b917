/*
 * Exception derived from TTK2Exception, so callers can catch it specifically or through its base
 * types.
 */
namespace APSCommon.Exceptions
{
    public class FeatureNotInitializedException : TTK2Exception
    {
        public FeatureNotInitializedException() : base()
        {
        }

        public FeatureNotInitializedException(string message)
            : base(message)
        {
        }
    }
}
