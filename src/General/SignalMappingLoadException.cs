/*
 * Wraps another exception, keeping its full text as the message.
 */
using System;

namespace APSCommon.General
{
    public class SignalMappingLoadException : Exception
    {
        public SignalMappingLoadException(Exception exc) : base(exc.ToString()) { }
    }
}
