using System;
using System.Threading;

namespace Indispensable.Mvc.Binders
{
	/// <summary>
	/// Base of every binder: holds the command and a weak reference to the bound item, attaches the
	/// item's events at construction and detaches them on Dispose.
	/// </summary>
	/// <typeparam name="TItem">The type of item that will be bound.</typeparam>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public abstract class DispatchCommandBinder<TItem, TCommandID> : IDispatchCommandBinder<TCommandID>
		where TItem : class
	{
		private readonly DispatchCommand<TCommandID> _command;
		private readonly WeakReference _itemRef;
		private readonly SynchronizationContext _syncContext;
		private readonly EventHandler _executeEventHandler;
		private bool _isDisposed;

		/// <summary>
		/// Initializes a binder, registers it with the command and attaches the item's events.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the item.</param>
		/// <param name="item">The item to which the DispatchCommand will be bound.</param>
		protected DispatchCommandBinder(DispatchCommand<TCommandID> command, TItem item)
		{
			ArgumentAid.AssertNotNull(command, "command");
			ArgumentAid.AssertNotNull(item, "item");

			_command = command;
			_itemRef = new WeakReference(item);
			// Updates are posted to the context of the thread that bound the item, normally the
			// UI thread that owns it.
			_syncContext = SynchronizationContext.Current ?? new SynchronizationContext();
			_executeEventHandler = command.Execute;

			AttachEvents();
			command.AddBinder(this);
		}

		protected abstract void AttachEvents();

		protected abstract void DetachEvents();

		public abstract void Update();

		public DispatchCommand<TCommandID> Command
		{
			get { return _command; }
		}

		protected TItem Item
		{
			get { return (TItem) _itemRef.Target; }
		}

		public object ItemAsObject
		{
			get { return _itemRef.Target; }
		}

		/// <summary>
		/// False once the item has been collected or the binder disposed.
		/// </summary>
		protected bool IsAlive
		{
			get { return !_isDisposed && _itemRef.IsAlive; }
		}

		protected SynchronizationContext SyncContext
		{
			get { return _syncContext; }
		}

		/// <summary>
		/// Executes the command; items attach it to their click events.
		/// </summary>
		protected EventHandler ExecuteEventHandler
		{
			get { return _executeEventHandler; }
		}

		public void Dispose()
		{
			if (_isDisposed)
			{
				return;
			}
			if (_itemRef.IsAlive)
			{
				DetachEvents();
			}
			_isDisposed = true;
		}
	}
}
