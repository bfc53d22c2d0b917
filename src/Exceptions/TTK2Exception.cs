/*
 * Base exception for the TTK2 exceptions below, itself catchable as APSException.
 */
using APSCommon.General;

namespace APSCommon.Exceptions
{
    public class TTK2Exception : APSException
    {
        public TTK2Exception() : base()
        {
        }

        public TTK2Exception(string message)
            : base(message)
        {
        }
    }
}
