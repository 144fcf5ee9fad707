using System;
using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Shared.Tape
{
	/// <summary>
	/// The base exception for the SQLsafe tape stream library
	/// </summary>
	[Serializable]
	[System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
	public class ProviderException : SQLsafeException
	{
		#region Public Constructors

		/// <summary>
		/// Initializes a new instance of the ProviderException class.
		/// </summary>
		public ProviderException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the ProviderException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public ProviderException (string message) :
			base (message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ProviderException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current Exception.</param>
		public ProviderException (string message, Exception innerException) :
			base (message, innerException)
		{
		}

		#endregion Public Constructors

		#region Serializable Constructor

		/// <summary>
		/// Initializes a new instance of the ProviderException class with serialized data.
		/// </summary>
		/// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The System.Runtime.Serialization.StreamingContext that contains contextual information about the source or destination.</param>
		protected ProviderException (SerializationInfo info, StreamingContext context) :
			base (info, context)
		{
		}

		#endregion Serializable Constructor
	}

    /// <summary>
	/// Could not find requested volume
	/// </summary>
	[Serializable]
	public sealed class UnknownProviderException : ProviderException
	{

		/// <summary>
		/// Initializes a new instance of the UnknownProviderException class.
		/// </summary>
		public UnknownProviderException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the UnknownProviderException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public UnknownProviderException (string message) :
			base (message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the UnknownProviderException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current Exception.</param>
		public UnknownProviderException (string message, Exception innerException) :
			base (message, innerException)
		{
		}

		#region Serializable Constructor

		/// <summary>
		/// Initializes a new instance of the UnknownProviderException class with serialized data.
		/// </summary>
		/// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The System.Runtime.Serialization.StreamingContext that contains contextual information about the source or destination.</param>
		private UnknownProviderException (SerializationInfo info, StreamingContext context) :
			base (info, context)
		{
		}

		#endregion Serializable Constructor
	}

	/// <summary>
	/// The loaded library is not of an expected version
	/// </summary>
	[Serializable]
	public sealed class ProviderVersionException : ProviderException
	{
		/// <summary>
		/// Initializes a new instance of the ProviderVersionException class.
		/// </summary>
		public ProviderVersionException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the ProviderVersionException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public ProviderVersionException (string message) :
			base (message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ProviderVersionException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current Exception.</param>
		public ProviderVersionException (string message, Exception innerException) :
			base (message, innerException)
		{
		}

		#region Serializable Constructor

		/// <summary>
		/// Initializes a new instance of the ProviderVersionException class with serialized data.
		/// </summary>
		/// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The System.Runtime.Serialization.StreamingContext that contains contextual information about the source or destination.</param>
		private ProviderVersionException (SerializationInfo info, StreamingContext context) :
			base (info, context)
		{
		}

		#endregion Serializable Constructor
	}

	/// <summary>
	/// A required resource was not found
	/// </summary>
	[Serializable]
	public sealed class ProviderEnvironmentException : ProviderException
	{

		/// <summary>
		/// Initializes a new instance of the ProviderEnvironmentException class.
		/// </summary>
		public ProviderEnvironmentException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the ProviderEnvironmentException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public ProviderEnvironmentException (string message) :
			base (message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ProviderEnvironmentException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current Exception.</param>
		public ProviderEnvironmentException (string message, Exception innerException) :
			base (message, innerException)
		{
		}

		#region Serializable Constructor

		/// <summary>
		/// Initializes a new instance of the ProviderEnvironmentException class with serialized data.
		/// </summary>
		/// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The System.Runtime.Serialization.StreamingContext that contains contextual information about the source or destination.</param>
		private ProviderEnvironmentException (SerializationInfo info, StreamingContext context) :
			base (info, context)
		{
		}

		#endregion Serializable Constructor
	}

	/// <summary>
	/// A signal that the library could not be loaded
	/// </summary>
	[Serializable]
	public sealed class ProviderMissingLibraryException : ProviderException
	{

		/// <summary>
		/// Initializes a new instance of the ProviderMissingLibraryException class.
		/// </summary>
		public ProviderMissingLibraryException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the ProviderMissingLibraryException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public ProviderMissingLibraryException (string message) :
			base (message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ProviderMissingLibraryException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current Exception.</param>
		public ProviderMissingLibraryException (string message, Exception innerException) :
			base (message, innerException)
		{
		}

		#region Serializable Constructor

		/// <summary>
		/// Initializes a new instance of the ProviderMissingLibraryException class with serialized data.
		/// </summary>
		/// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The System.Runtime.Serialization.StreamingContext that contains contextual information about the source or destination.</param>
		private ProviderMissingLibraryException (SerializationInfo info, StreamingContext context) :
			base (info, context)
		{
		}

		#endregion Serializable Constructor
	}

	/// <summary>
	/// Could not read/write the configuration file
	/// </summary>
	[Serializable]
	public sealed class ProviderConfigFileException : ProviderException
	{

		/// <summary>
		/// Initializes a new instance of the ProviderConfigFileException class.
		/// </summary>
		public ProviderConfigFileException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the ProviderConfigFileException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public ProviderConfigFileException (string message) :
			base (message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the ProviderConfigFileException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current Exception.</param>
		public ProviderConfigFileException (string message, Exception innerException) :
			base (message, innerException)
		{
		}

		#region Serializable Constructor

		/// <summary>
		/// Initializes a new instance of the ProviderConfigFileException class with serialized data.
		/// </summary>
		/// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The System.Runtime.Serialization.StreamingContext that contains contextual information about the source or destination.</param>
		private ProviderConfigFileException (SerializationInfo info, StreamingContext context) :
			base (info, context)
		{
		}

		#endregion Serializable Constructor
	}

	/// <summary>
	/// A tape-specific exception for the SQLsafe tape stream library
	/// </summary>
	[Serializable]
	public sealed class TapeStreamException : ProviderException
	{
		/// <summary>
		/// Initializes a new instance of the TapeStreamException class.
		/// </summary>
		public TapeStreamException ()
		{
		}

		/// <summary>
		/// Initializes a new instance of the TapeStreamException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		public TapeStreamException (string message) :
			base (message)
		{
		}

		/// <summary>
		/// Initializes a new instance of the TapeStreamException class.
		/// </summary>
		/// <param name="message">The message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current Exception.</param>
		public TapeStreamException (string message, Exception innerException) :
			base (message, innerException)
		{
		}

		#region Serializable Constructor

		/// <summary>
		/// Initializes a new instance of the TapeStreamException class with serialized data.
		/// </summary>
		/// <param name="info">The System.Runtime.Serialization.SerializationInfo that holds the serialized object data about the exception being thrown.</param>
		/// <param name="context">The System.Runtime.Serialization.StreamingContext that contains contextual information about the source or destination.</param>
		private TapeStreamException (SerializationInfo info, StreamingContext context) :
			base (info, context)
		{
		}

		#endregion Serializable Constructor
	}
}
