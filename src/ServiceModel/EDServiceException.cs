using System;
using System.Runtime.Serialization;

namespace CALVELIA.LanneNex.ServiceModel
{
    /// <summary>
    /// Исключительная ситуация информационного взаимодействия
    /// </summary>
    internal class EDServiceException : ServiceException
    {
        /// <summary>
        /// Исключительная ситуация информационного взаимодействия
        /// </summary>
        public EDServiceException() : base() { }

        /// <summary>
        /// Исключительная ситуация информационного взаимодействия
        /// </summary>
        /// <param name="code">Код ошибки</param>
        /// <param name="message">Сообщение об ошибке</param>
        /// <param name="innerException">Исключение, которое послужилой причиной ошибки</param>
        public EDServiceException(int code = -1, string message = "", Exception innerException = null) : base(code, message, innerException) { }

        /// <summary>
        /// Needed for runtime deserialization of the exception; this type adds no state of its own.
        /// </summary>
        protected EDServiceException(SerializationInfo info, StreamingContext context) : base(info, context) { }

    }
}
