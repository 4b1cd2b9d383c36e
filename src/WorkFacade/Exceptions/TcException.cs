using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.Serialization;
using Valdano.DradaRio.Common.Infrastructure.Exceptions;

namespace Valdano.DradaRio.ValdanoTechnologyInfra.LanmeVik.WorkFacade.Exceptions
{
	/// <summary>
	/// Exception that occurs if there is a runtime error in service implementation.
	/// </summary>
	[Serializable]
	class TcUnableToHandleRequestDueToComputationException : TcException
	{
		public TcUnableToHandleRequestDueToComputationException(string message)
			: base(message)
		{
		}

		/// <summary>
		/// Deserialization constructor; needed so the exception can cross a serialization boundary
		/// such as a service fault, since the class is marked Serializable.
		/// </summary>
		protected TcUnableToHandleRequestDueToComputationException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
		{
		}
	}
	/// <summary>
	/// Exception that occurs if there is an error while file saving for service implementation.
	/// </summary>
	[Serializable]
	[SuppressMessage("Microsoft.Design", "CA1032:ImplementStandardExceptionConstructors")]
	public sealed class TcFileSaveException : TcException
	{
		/// <summary>
		/// Private because the class is sealed; the runtime still finds this constructor when
		/// deserializing.
		/// </summary>
		private TcFileSaveException(SerializationInfo serializationInfo, StreamingContext streamingContext) : base(serializationInfo, streamingContext)
		{
		}

		/// <summary>
		/// The inner exception defaults to null, so callers may pass only a message.
		/// </summary>
		public TcFileSaveException(string message, Exception innerException = null) : base(message, innerException)
		{
		}
	}
}
