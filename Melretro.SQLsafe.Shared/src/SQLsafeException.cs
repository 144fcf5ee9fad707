using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Custom SQLsafe exceptions.
    /// </summary>
    [Serializable]
    public class SQLsafeException : Exception
    {

        /// <summary>Default constructor.</summary>
        public SQLsafeException()
            : base()
        {

        }

        /// <summary>Initializes a new instance of the <see cref="SQLsafeException" /> class with a specified error message.</summary>
        /// <param name="message">The message that describes the error.</param>
        public SQLsafeException(String message)
            : base(message)
        {

        }

        /// <summary>Initializes a new instance of the <see cref="SQLsafeException" /> class with a specified error message and a reference to the inner exception that is the cause of this exception.</summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.
        /// If the innerException parameter is not a <see langword="null" /> reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public SQLsafeException(String message, System.Exception innerException)
            : base(message, innerException)
        {

        }

        /// <summary>Initializes a new instance of the <see cref="SQLsafeException" /> class with serialized data.</summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SQLsafeException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }

        /// <summary>
        /// Creates and throws a new exception (<see cref="SQLsafeException" />) with the specified message.
        /// </summary>
        /// <param name="message">The message that describes the error.</param>
        public static void Throw(String message)
        {
            // Always throws and never returns. The compiler cannot see that, so callers may still
            // need a return or throw after calling it.
            throw new SQLsafeException(message);
        }

        /// <summary>
        /// Creates and throws a new exception (<see cref="SQLsafeException" />) with the specified formatted message.
        /// </summary>
        /// <param name="format">A composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void Throw(String format, params Object[] args)
        {
            // The message is formatted before the exception is built. A bad format string throws
            // FormatException instead of SQLsafeException.
            throw new SQLsafeException(String.Format(format, args));
        }

        /// <summary>
        /// Creates and throws a new exception (<see cref="SQLsafeException" />) with the specified message, and the reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="innerException">The exception that is the cause of this exception.</param>
        /// <param name="message">The message that describes the error.</param>
        public static void Throw(System.Exception innerException, String message)
        {
            // The inner exception comes first in the argument list, unlike the constructors, so
            // that this overload can be told apart from Throw(format, args) with a single
            // argument.
            throw new SQLsafeException(message, innerException);
        }

        /// <summary>
        /// Creates and throws a new exception (<see cref="SQLsafeException" />) with the specified formatted message, and the reference to the inner exception that is the cause of this exception.
        /// </summary>
        /// <param name="innerException">The exception that is the cause of this exception.</param>
        /// <param name="format">A composite format string.</param>
        /// <param name="args">An object array that contains zero or more objects to format.</param>
        public static void Throw(System.Exception innerException, String format, params Object[] args)
        {
            // As in the overload without an inner exception, a format mismatch raises
            // FormatException and the inner exception is lost.
            throw new SQLsafeException(String.Format(format, args), innerException);
        }

    }

    /// <summary>
    /// Custom SQLsafe application exceptions, child class of SQLsafeException.
    /// </summary>
    [Serializable]
    public class SQLsafeApplicationException : SQLsafeException
    {

        /// <summary>Default constructor.</summary>
        public SQLsafeApplicationException()
            : base()
        {

        }

        /// <summary>Initializes a new instance of the <see cref="SQLsafeApplicationException" /> class with a specified error message.</summary>
        /// <param name="message">The message that describes the error.</param>
        public SQLsafeApplicationException(String message)
            : base(message)
        {

        }

        /// <summary>Initializes a new instance of the SQLsafeApplicationException class with a specified error message and a reference to the inner exception that is the cause of this exception.</summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.
        /// If the innerException parameter is not a <see langword="null" /> reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public SQLsafeApplicationException(String message, System.Exception innerException)
            : base(message, innerException)
        {

        }

        /// <summary>Initializes a new instance of the SQLsafeApplicationException class with serialized data.</summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        protected SQLsafeApplicationException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }

    }

    /// <summary>
    /// The <see cref="InvalidParameterException" /> exception is thrown when one of the parameters provided to a method is not valid.
    /// Child class of <see cref="SQLsafeException" />.
    /// </summary>
    [Serializable]
    public sealed class InvalidParameterException : SQLsafeApplicationException
    {

        /// <summary>Default constructor.</summary>
        public InvalidParameterException()
            : base()
        {

        }

        /// <summary>Initializes a new instance of the <see cref="InvalidParameterException" /> class with a specified error message.</summary>
        /// <param name="message">The message that describes the error.</param>
        public InvalidParameterException(String message)
            : base(message)
        {

        }

        /// <summary>Initializes a new instance of the <see cref="InvalidParameterException" /> class with a specified error message and a reference to the inner exception that is the cause of this exception.</summary>
        /// <param name="message">The message that describes the error.</param>
        /// <param name="innerException">The exception that is the cause of the current exception.
        /// If the innerException parameter is not a <see langword="null" /> reference, the current exception is raised in a catch block that handles the inner exception.</param>
        public InvalidParameterException(String message, System.Exception innerException)
            : base(message, innerException)
        {

        }

        /// <summary>Initializes a new instance of the <see cref="InvalidParameterException" /> class with serialized data.</summary>
        /// <param name="info">The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.</param>
        /// <param name="context">The <see cref="StreamingContext"/> that contains contextual information about the source or destination.</param>
        private InvalidParameterException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {

        }
    }
}
