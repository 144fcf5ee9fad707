/*
 * Exception types for the TSM provider layer: one general TsmException and a set of sealed types,
 * one per failing operation. Each derives directly from ProviderException, not from TsmException,
 * so catching all of them takes ProviderException or a list of the types. Every type has the same
 * four constructors: none, a message, a message with an inner exception, and the serialization
 * constructor that a [Serializable] exception needs to be rebuilt from a SerializationInfo.
 */
using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared.Tape.TSM
{
    /// <summary>
    /// The only unsealed type here, so it can be subclassed. It adds no fields, so the state the
    /// base class serializes is all there is to restore.
    /// </summary>
    [Serializable]
    public class TsmException : ProviderException
    {
        /// <summary>
        /// Passes nothing to the base, so the message is whatever ProviderException supplies by
        /// default.
        /// </summary>
        public TsmException() { }
        public TsmException(string message) : base(message) { }

        /// <summary>
        /// Use this overload when wrapping a lower-level failure, so its type and stack trace stay
        /// reachable through InnerException.
        /// </summary>
        public TsmException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Protected, not private, because the class is not sealed: a derived type's own
        /// serialization constructor must be able to chain to this one. The runtime finds it by
        /// reflection when deserializing, whatever its access.
        /// </summary>
        protected TsmException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmException

    /// <summary>
    /// From here on every type is sealed, and its serialization constructor has no access modifier
    /// and so is private; nothing can derive from these types, so nothing needs to chain to it.
    /// </summary>
    [Serializable]
    public sealed class TsmNotReadyException : ProviderException
    {
        public TsmNotReadyException() { }
        public TsmNotReadyException(string message) : base(message) { }

        public TsmNotReadyException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Private, yet still reachable by the serialization runtime, which locates this signature
        /// through reflection.
        /// </summary>
        TsmNotReadyException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmNotReadyException

    /// <summary>
    /// A sibling of TsmException, not a subclass, so a catch clause for TsmException does not
    /// intercept it.
    /// </summary>
    [Serializable]
    public sealed class TsmEnvironmentSetupException : ProviderException
    {
        public TsmEnvironmentSetupException() { }
        public TsmEnvironmentSetupException(string message) : base(message) { }

        public TsmEnvironmentSetupException(string message, Exception innerException)
            : base(message, innerException) { }

        /// <summary>
        /// Same private serialization constructor as the other sealed types; keep the
        /// (SerializationInfo, StreamingContext) signature exact, or deserialization fails for lack
        /// of a matching constructor.
        /// </summary>
        TsmEnvironmentSetupException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmEnvironmentSetupException

    /// <summary>
    /// Its own type, so a caller can tell this failure apart from the others by catch clause alone,
    /// without parsing the message text.
    /// </summary>
    [Serializable]
    public sealed class TsmSessionInitException : ProviderException
    {
        public TsmSessionInitException() { }
        public TsmSessionInitException(string message) : base(message) { }

        public TsmSessionInitException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmSessionInitException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmSessionInitException

    /// <summary>
    /// Handled apart from TsmSessionInitException, since neither type inherits the other.
    /// </summary>
    [Serializable]
    public sealed class TsmQuerySessionException : ProviderException
    {
        public TsmQuerySessionException() { }
        public TsmQuerySessionException(string message) : base(message) { }

        public TsmQuerySessionException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmQuerySessionException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmQuerySessionException

    /// <summary>
    /// Unrelated by inheritance to TsmFilespaceAlreadyRegisteredException, so catching this type
    /// does not catch the already-registered case, and the order of two catch clauses for them does
    /// not matter.
    /// </summary>
    [Serializable]
    public sealed class TsmFilespaceRegistrationException : ProviderException
    {
        public TsmFilespaceRegistrationException() { }
        public TsmFilespaceRegistrationException(string message) : base(message) { }

        public TsmFilespaceRegistrationException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmFilespaceRegistrationException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmFilespaceRegistrationException

    /// <summary>
    /// Its own type, so callers can single this case out and handle it apart from
    /// TsmFilespaceRegistrationException.
    /// </summary>
    [Serializable]
    public sealed class TsmFilespaceAlreadyRegisteredException : ProviderException
    {
        public TsmFilespaceAlreadyRegisteredException() { }
        public TsmFilespaceAlreadyRegisteredException(string message) : base(message) { }

        public TsmFilespaceAlreadyRegisteredException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmFilespaceAlreadyRegisteredException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmFilespaceAlreadyRegisteredException

    /// <summary>
    /// The begin and end of a transaction each have their own exception type, so a handler can
    /// react to which of the two calls failed.
    /// </summary>
    [Serializable]
    public sealed class TsmBeginTransactionException : ProviderException
    {
        public TsmBeginTransactionException() { }
        public TsmBeginTransactionException(string message) : base(message) { }

        public TsmBeginTransactionException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmBeginTransactionException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmBeginTransactionException

    /// <summary>
    /// Counterpart of TsmBeginTransactionException; the two share only ProviderException as a
    /// common base.
    /// </summary>
    [Serializable]
    public sealed class TsmEndTransactionException : ProviderException
    {
        public TsmEndTransactionException() { }
        public TsmEndTransactionException(string message) : base(message) { }

        public TsmEndTransactionException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmEndTransactionException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmEndTransactionException

    /// <summary>
    /// Carries only a message and optional inner exception; it adds no fields of its own.
    /// </summary>
    [Serializable]
    public sealed class TsmBindManagementClassException : ProviderException
    {
        public TsmBindManagementClassException() { }
        public TsmBindManagementClassException(string message) : base(message) { }

        public TsmBindManagementClassException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmBindManagementClassException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmBindManagementClassException

    /// <summary>
    /// Not related to System.InvalidOperationException: it derives from ProviderException, so a
    /// catch for the framework type will not see it.
    /// </summary>
    [Serializable]
    public sealed class TsmInvalidOperationException : ProviderException
    {
        public TsmInvalidOperationException() { }
        public TsmInvalidOperationException(string message) : base(message) { }

        public TsmInvalidOperationException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmInvalidOperationException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmInvalidOperationException

    /// <summary>
    /// Separate from TsmSendDataException and TsmEndSendObjectException, so each step of sending
    /// can be caught on its own.
    /// </summary>
    [Serializable]
    public sealed class TsmSendObjectException : ProviderException
    {
        public TsmSendObjectException() { }
        public TsmSendObjectException(string message) : base(message) { }

        public TsmSendObjectException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmSendObjectException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmSendObjectException

    /// <summary>
    /// Distinct from TsmSendObjectException; neither is a base of the other.
    /// </summary>
    [Serializable]
    public sealed class TsmEndSendObjectException : ProviderException
    {
        public TsmEndSendObjectException() { }
        public TsmEndSendObjectException(string message) : base(message) { }

        public TsmEndSendObjectException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmEndSendObjectException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmEndSendObjectException

    /// <summary>
    /// Its own type, with the same four constructors as the rest.
    /// </summary>
    [Serializable]
    public sealed class TsmDeleteObjectException : ProviderException
    {
        public TsmDeleteObjectException() { }
        public TsmDeleteObjectException(string message) : base(message) { }

        public TsmDeleteObjectException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmDeleteObjectException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmDeleteObjectException

    /// <summary>
    /// Separate from TsmSendObjectException, letting a handler treat a failure while sending data
    /// apart from one at the object level.
    /// </summary>
    [Serializable]
    public sealed class TsmSendDataException : ProviderException
    {
        public TsmSendDataException() { }
        public TsmSendDataException(string message) : base(message) { }

        public TsmSendDataException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmSendDataException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmSendDataException

    /// <summary>
    /// The start and end of a query, and fetching the next query object, each have their own type.
    /// </summary>
    [Serializable]
    public sealed class TsmBeginQueryException : ProviderException
    {
        public TsmBeginQueryException() { }
        public TsmBeginQueryException(string message) : base(message) { }

        public TsmBeginQueryException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmBeginQueryException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmBeginQueryException

    /// <summary>
    /// Counterpart of TsmBeginQueryException; only ProviderException is shared.
    /// </summary>
    [Serializable]
    public sealed class TsmEndQueryException : ProviderException
    {
        public TsmEndQueryException() { }
        public TsmEndQueryException(string message) : base(message) { }

        public TsmEndQueryException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmEndQueryException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmEndQueryException

    /// <summary>
    /// Separate from the begin and end query types, so a failure while moving through query results
    /// can be caught on its own.
    /// </summary>
    [Serializable]
    public sealed class TsmGetNextQueryObjectException : ProviderException
    {
        public TsmGetNextQueryObjectException() { }
        public TsmGetNextQueryObjectException(string message) : base(message) { }

        public TsmGetNextQueryObjectException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmGetNextQueryObjectException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmGetNextQueryObjectException

    /// <summary>
    /// The begin and end of getting data each have their own type, as with transactions and
    /// queries.
    /// </summary>
    [Serializable]
    public sealed class TsmBeginGetDataException : ProviderException
    {
        public TsmBeginGetDataException() { }
        public TsmBeginGetDataException(string message) : base(message) { }

        public TsmBeginGetDataException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmBeginGetDataException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmBeginGetDataException

    /// <summary>
    /// Counterpart of TsmBeginGetDataException; not a subclass of it.
    /// </summary>
    [Serializable]
    public sealed class TsmEndGetDataException : ProviderException
    {
        public TsmEndGetDataException() { }
        public TsmEndGetDataException(string message) : base(message) { }

        public TsmEndGetDataException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmEndGetDataException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmEndGetDataException

    /// <summary>
    /// Separate from TsmObjectNotFoundException, so a caller can handle the not-found case alone
    /// and let this one propagate, or the reverse.
    /// </summary>
    [Serializable]
    public sealed class TsmGetObjectException : ProviderException
    {
        public TsmGetObjectException() { }
        public TsmGetObjectException(string message) : base(message) { }

        public TsmGetObjectException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmGetObjectException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmGetObjectException

    /// <summary>
    /// Its own type rather than a variant of TsmGetObjectException, so a catch for one does not
    /// catch the other.
    /// </summary>
    [Serializable]
    public sealed class TsmObjectNotFoundException : ProviderException
    {
        public TsmObjectNotFoundException() { }
        public TsmObjectNotFoundException(string message) : base(message) { }

        public TsmObjectNotFoundException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmObjectNotFoundException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmObjectNotFoundException

    /// <summary>
    /// Counterpart of TsmGetObjectException; the two share only ProviderException.
    /// </summary>
    [Serializable]
    public sealed class TsmEndGetObjectException : ProviderException
    {
        public TsmEndGetObjectException() { }
        public TsmEndGetObjectException(string message) : base(message) { }

        public TsmEndGetObjectException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmEndGetObjectException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmEndGetObjectException

    /// <summary>
    /// Distinct from TsmSendDataException and from the begin and end get-data types, so it can be
    /// caught by itself.
    /// </summary>
    [Serializable]
    public sealed class TsmGetDataException : ProviderException
    {
        public TsmGetDataException() { }
        public TsmGetDataException(string message) : base(message) { }

        public TsmGetDataException(string message, Exception innerException)
            : base(message, innerException) { }

        TsmGetDataException
        (
            SerializationInfo info,
            StreamingContext context)
            : base(info, context) { }
    } // class // TsmGetDataException
} // namespace // Melretro.SQLsafe.Shared.Tape.TSM
