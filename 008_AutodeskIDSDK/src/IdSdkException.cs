/*
 * Defines the exceptions raised for native status codes. IdSdkException holds an optional status
 * code and carries it through serialization. Two subclasses mark failure to register or to remove
 * the event callback in Client.Init and Client.DeInit; they add no state and pass every
 * constructor argument to the base.
 */
using System;
using System.Runtime.Serialization;

namespace Autodesk.IDSDK
{
    [Serializable]
    public class IdSdkException : Exception
    {
        /// <summary>
        /// Key under which GetObjectData stores StatusCode and the serialization constructor reads
        /// it back; both must use the same name.
        /// </summary>
        const string SerilaizationStatusCodeName = "StatusCode";

        public IdSdkException()
        {
        }

        public IdSdkException(string message) : base(message)
        {
        }

        public IdSdkException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// No message is passed, so Message is the Exception default and the code is available only
        /// through StatusCode.
        /// </summary>
        public IdSdkException(idsdk_status_code statusCode)
        {
            StatusCode = statusCode;
        }

        public IdSdkException(idsdk_status_code statusCode, string message) : base(message)
        {
            StatusCode = statusCode;
        }

        public IdSdkException(idsdk_status_code statusCode, string message, Exception inner) : base(message, inner)
        {
            StatusCode = statusCode;
        }

        protected IdSdkException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            // Read as object and cast, so a stored null becomes a null StatusCode; a missing key
            // makes GetValue throw SerializationException.
            StatusCode = (idsdk_status_code?)info.GetValue(SerilaizationStatusCodeName, typeof(object));
        }

        /// <summary>
        /// Null when the exception is built with the parameterless constructor or a message-only
        /// constructor.
        /// </summary>
        public idsdk_status_code? StatusCode { get; set; }

        public override void GetObjectData(
            SerializationInfo info,
            StreamingContext context)
        {
            base.GetObjectData(info, context);
            // Stored after the base data, under the key the deserialization constructor reads.
            info.AddValue(SerilaizationStatusCodeName, StatusCode);
        }
    }

    /// <summary>
    /// Thrown by Client.Init when initialization succeeded but callback registration did not.
    /// </summary>
    [Serializable]
    public class CallbackRegistrationException : IdSdkException
    {
        public CallbackRegistrationException()
        {
        }

        public CallbackRegistrationException(string message) : base(message)
        {
        }

        public CallbackRegistrationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public CallbackRegistrationException(idsdk_status_code statusCode) : base(statusCode)
        {
        }

        public CallbackRegistrationException(idsdk_status_code statusCode, string message) : base(statusCode, message)
        {
        }

        public CallbackRegistrationException(idsdk_status_code statusCode, string message, Exception inner) : base(statusCode, message, inner)
        {
        }

        protected CallbackRegistrationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    };

    /// <summary>
    /// Thrown by Client.DeInit before idsdk_deinit runs, when the callback could not be removed.
    /// </summary>
    [Serializable]
    public class CallbackDeregistrationException : IdSdkException
    {
        public CallbackDeregistrationException()
        {
        }

        public CallbackDeregistrationException(string message) : base(message)
        {
        }

        public CallbackDeregistrationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public CallbackDeregistrationException(idsdk_status_code statusCode) : base(statusCode)
        {
        }

        public CallbackDeregistrationException(idsdk_status_code statusCode, string message) : base(statusCode, message)
        {
        }

        public CallbackDeregistrationException(idsdk_status_code statusCode, string message, Exception inner) : base(statusCode, message, inner)
        {
        }

        protected CallbackDeregistrationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    };
}
