/*
 * Tracks the outcome of one named request for a node: a state plus lists of info, warning and
 * critical messages. A single lock guards all four. Each change calls the owner's OnChanged with
 * the status name after the lock is released. Readers get copies, so they can enumerate without
 * holding the lock.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
	public sealed class RequestStatus
	{
		private readonly RegistrationModelNode owner;
		/// <summary>
		/// The property name passed to the owner's change callbacks.
		/// </summary>
		private readonly string name;

		private readonly object lockObject;
		private readonly Collection <RequestStatusMessage> infoMessages;
		private readonly Collection <RequestStatusMessage> warningMessages;
		private readonly Collection <RequestStatusMessage> criticalMessages;
		private RequestState requestState;

		internal RequestStatus( RegistrationModelNode owner, string name )
		{
			this.owner = owner;
			this.name = name;

			this.lockObject = new object();
			this.infoMessages = new Collection <RequestStatusMessage>();
			this.warningMessages = new Collection <RequestStatusMessage>();
			this.criticalMessages = new Collection <RequestStatusMessage>();
			// Starts as Unknown with no messages, which is the same state Clear() returns to.
			this.requestState = RequestState.Unknown;
		}

		public ReadOnlyCollection<RequestStatusMessage> InfoMessages
		{
			get { return Snapshot( infoMessages ); }
		}

		public ReadOnlyCollection <RequestStatusMessage> WarningMessages
		{
			get { return Snapshot( warningMessages ); }
		}

		public ReadOnlyCollection <RequestStatusMessage> CriticalMessages
		{
			get { return Snapshot( criticalMessages ); }
		}

		/// <summary>
		/// The view wraps a copy taken under the lock, so later changes do not affect it.
		/// </summary>
		private ReadOnlyCollection <RequestStatusMessage> Snapshot( Collection <RequestStatusMessage> messages )
		{
			lock ( lockObject )
			{
				return new ReadOnlyCollection <RequestStatusMessage>( new List <RequestStatusMessage>( messages ) );
			}
		}

		public RequestState RequestState
		{
			get
			{
				RequestState requestState;
				lock ( lockObject )
				{
					requestState = this.requestState;
				}

				return requestState;
			}
			// Asks the owner first with the current and new values. If the owner cancels, nothing
			// changes and OnChanged is not raised.
			internal set
			{
				if ( !owner.OnBeforeChanged( name, RequestState, value ).Cancel )
				{
					lock ( lockObject )
					{
						this.requestState = value;
					}
					
					owner.OnChanged( name );
				}
			}
		}

		/// <summary>
		/// Messages added without a number get 0; the same holds for warnings and critical
		/// messages.
		/// </summary>
		internal void AddInfoMessage( string text )
		{
			AddInfoMessage( text, 0 );
		}

		internal void AddInfoMessage( string text, int number )
		{
			// Null or empty text is rejected before anything is stored or raised.
			ArgumentHelper.AssertNotNullOrEmpty( text, "text" );

			lock ( lockObject )
			{
				infoMessages.Add( new RequestStatusMessage( text, number ) );
			}

			owner.OnChanged( name );
		}

		internal void AddWarningMessage( string text )
		{
			AddWarningMessage( text, 0 );
		}

		internal void AddWarningMessage( string text, int number )
		{
			ArgumentHelper.AssertNotNullOrEmpty( text, "text" );

			lock ( lockObject )
			{
				warningMessages.Add( new RequestStatusMessage( text, number ) );
			}

			owner.OnChanged( name );
		}

		internal void AddCriticalMessage( string text )
		{
			AddCriticalMessage( text, 0 );
		}

		internal void AddCriticalMessage( string text, int number )
		{
			ArgumentHelper.AssertNotNullOrEmpty( text, "text" );

			lock ( lockObject )
			{
				criticalMessages.Add( new RequestStatusMessage( text, number ) );
			}

			owner.OnChanged( name );
		}

		internal void Clear()
		{
			Clear( RequestState.Unknown );
		}

		/// <summary>
		/// Empties all three lists and sets the state in one locked step. Unlike the RequestState
		/// setter, it skips OnBeforeChanged, so it cannot be cancelled.
		/// </summary>
		internal void Clear( RequestState newState )
		{
			lock ( lockObject )
			{
				infoMessages.Clear();
				warningMessages.Clear();
				criticalMessages.Clear();
				requestState = newState;
			}

			owner.OnChanged( name );
		}

		/// <summary>
		/// Raises OnChanged without altering anything, so the owner's observers re-read an
		/// unchanged status.
		/// </summary>
		internal void Kick()
		{
			owner.OnChanged( name );
		}
	}
}
