using System;

namespace APSCommon.General
{
	/// <summary>
	/// General APS exception
	/// </summary>
    public class APSException : Exception
    {
        #region Constructor
        /// <summary>
        /// Carries only a message, with no inner exception.
        /// </summary>
        public APSException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Protected, so only subclasses can create an exception with no message.
        /// </summary>
        protected APSException()
        {
        }
        #endregion Constructor
    }

    /// <summary>
    /// Invalid APS field exception - thrown when set operations fail
    /// </summary>
    public class InvalidAPSFieldException : APSException
    {
        #region Constructor
        public InvalidAPSFieldException(String fieldName, String message)
            : base(message)
        {
            // The setters report the name they failed on through this field, such as
            // "ResetHoldTime".
            FieldName = fieldName;
        }
        #endregion Constructor

        #region Properties
        public String FieldName { get; set; }
        #endregion Properties
    }

    /// <summary>
    /// Post code not available exception
    /// </summary>
    public class PostCodeNotAvailableException : APSException
    {
        #region Constructor
        public PostCodeNotAvailableException()
        {
        }
        #endregion Constructor
    }
}
