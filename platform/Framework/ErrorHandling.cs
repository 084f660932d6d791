/*
 * Error codes are instances held in public static fields, and each code's message text comes from
 * the DefaultErrorMessageAttribute on its field. DefaultMessage finds that field by reflection and
 * falls back to the code string. BaseException builds its message once, in its constructor, by
 * formatting the code's default message with the arguments. When the UnknownError code is given no
 * arguments, the wrapped exception's message is used in their place.
 */
using System;
using System.Linq;
using System.Reflection;

namespace TrackIt.Framework.ErrorHandling
{
    /// <summary>
    /// Typesafe error code; subclasses declare their codes as static fields carrying a
    /// DefaultErrorMessageAttribute.
    /// </summary>
    [Serializable]
    public class ErrorCode
    {
        [DefaultErrorMessage("An unexpected error occurred: {0}")]
        public static readonly ErrorCode UnknownError = new ErrorCode("Framework.000");

        protected ErrorCode(string code)
        {
            Code = code;
        }

        public string Code { get; private set; }

        /// <summary>
        /// The text of the DefaultErrorMessageAttribute on the static field that holds this code.
        /// </summary>
        public string DefaultMessage
        {
            get
            {
                // GetFields without FlattenHierarchy does not return inherited static fields, so
                // ErrorCode's own fields are added after the subclass's. Fields are matched by
                // reference, so two codes with the same string are still told apart.
                var field = GetType().GetFields(BindingFlags.Public | BindingFlags.Static)
                    .Concat(typeof(ErrorCode).GetFields(BindingFlags.Public | BindingFlags.Static))
                    .FirstOrDefault(f => ReferenceEquals(f.GetValue(null), this));
                var attribute = field == null ? null :
                    (DefaultErrorMessageAttribute)Attribute.GetCustomAttribute(field, typeof(DefaultErrorMessageAttribute));
                // An instance held in no searched field, or a field without the attribute, uses
                // its bare code, such as "Framework.000", as the message.
                return attribute == null ? Code : attribute.Message;
            }
        }

        public override string ToString()
        {
            return Code;
        }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class DefaultErrorMessageAttribute : Attribute
    {
        public DefaultErrorMessageAttribute(string message)
        {
            Message = message;
        }

        public string Message { get; private set; }
    }

    /// <summary>
    /// An exception with an error code; its message is the code's default message formatted with
    /// the arguments.
    /// </summary>
    [Serializable]
    public class BaseException : Exception
    {
        /// <summary>
        /// The message is fixed here at construction; changing Arguments later does not change it.
        /// </summary>
        public BaseException(Exception innerException, ErrorCode errorCode, params object[] arguments)
            : base(FormatMessage(errorCode, innerException, arguments), innerException)
        {
            ErrorCode = errorCode;
            Arguments = arguments;
        }

        public ErrorCode ErrorCode { get; private set; }

        public object[] Arguments { get; private set; }

        public Exception InnerMostException
        {
            get
            {
                Exception exception = this;
                // Follows InnerException to the end of the chain; with no inner exception, the
                // result is this exception itself.
                while (exception.InnerException != null)
                {
                    exception = exception.InnerException;
                }
                return exception;
            }
        }

        private static string FormatMessage(ErrorCode errorCode, Exception innerException, object[] arguments)
        {
            // The unknown error shows the wrapped exception's own message.
            if (ReferenceEquals(errorCode, ErrorCode.UnknownError) && (arguments == null || arguments.Length == 0))
            {
                arguments = new object[] { innerException == null ? String.Empty : innerException.Message };
            }
            // For example, UnknownError wrapping an exception with the message "Disk full" gives
            // "An unexpected error occurred: Disk full". If the message has more placeholders than
            // there are arguments, String.Format throws a FormatException.
            return String.Format(errorCode.DefaultMessage, arguments ?? new object[0]);
        }
    }
}
