/*
 * Exception for service-call errors that carries an integer Code alongside the message. Both the
 * parameterless constructor and the defaulted optional parameter set Code to -1.
 */
using System;
using System.Runtime.Serialization;

namespace CALVELIA.LanneNex.ServiceModel
{
    /// <summary>
    /// Ошибка обращения к сервису
    /// </summary>
    internal class ServiceException : Exception
    {
        public int Code { get; private set; }

        public ServiceException() : base() { Code = -1; }

        public ServiceException(int code = -1, string message = "", Exception innerException = null) : base(message, innerException)
        {
            Code = code;
        }

        protected ServiceException(SerializationInfo info, StreamingContext context) : base(info, context) { }

        public override string ToString()
        {
            // Code 5 with message "Timeout" gives "Код ошибки: 5. Timeout". The stack trace and
            // inner exception are left out.
            return string.Format("Код ошибки: {0}. {1}", Code, Message);
        }

    }
}
