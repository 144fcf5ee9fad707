using System;
using System.Windows.Forms;

namespace Indispensable.Mvc.Binders
{
	/// <summary>
	/// Provides a generic MenuItemBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a MenuItem and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TMenuItem">The specific MenuItem type that will be bound.</typeparam>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class MenuItemBinder<TMenuItem, TCommandID> : DispatchCommandBinder<TMenuItem, TCommandID>
		where TMenuItem : MenuItem
	{
		/// <summary>
		/// Serializes the posting of updates from this binder; the posted delegate itself runs
		/// later on the synchronization context, outside this lock.
		/// </summary>
		private readonly object _updateSync = new object();

		/// <summary>
		/// Initializes a new MenuItemBinder with a specific MenuItem type.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the MenuItem.</param>
		/// <param name="item">The MenuItem to which the DispatchCommand will be bound.</param>
		protected MenuItemBinder(DispatchCommand<TCommandID> command, TMenuItem item)
			: base(command, item)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding MenuItems to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the MenuItem.</param>
		/// <param name="menuitem">The MenuItem to which the DispatchCommand will be bound.</param>
		public static IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object menuitem)
		{
			ArgumentAid.AssertNotNull(menuitem, "menuitem");
			// The factory accepts an untyped object so one signature serves every binder type; the
			// type check here makes the cast below fail with an argument error instead of an
			// invalid cast.
			ArgumentAid.AssertIsTypeOf(typeof (TMenuItem), menuitem, "menuitem");

			return new MenuItemBinder<TMenuItem, TCommandID>(command, (TMenuItem) menuitem);
		}

		/// <summary>
		/// Subscribes the item's event handler to the DispatchCommand.
		/// </summary>
		protected override void AttachEvents()
		{
			// Clicks go straight to the command's shared execute handler, so Detach must remove
			// the same delegate to stop execution.
			Item.Click += ExecuteEventHandler;
		}

		/// <summary>
		/// Unsubscribes the item's event handler from the DispatchCommand.
		/// </summary>
		protected override void DetachEvents()
		{
			Item.Click -= ExecuteEventHandler;
		}

		/// <summary>
		/// Sets the MenuItem's properties to match those of the DispatchCommand.
		/// </summary>
		/// <remarks>
		/// Note:  Items should never be added to other controls at construction. ControlBasedDispatchCommandBinders
		/// can block for long periods of time during the thread marshalling that is used to synchronize with
		/// the control if the two threads are not of equal status.  The cause of this may be a problem with the 
		/// .NET Framework's thread marshalling logic.
		/// </remarks>
		/// <param name="menuitem">The MenuItem to update.</param>
		public virtual void Update(TMenuItem menuitem)
		{
			DispatchCommand<TCommandID> command = Command;

			// Text, Checked, Enabled and Visible are copied on every update even if only one
			// changed, because the command keeps a single dirty flag rather than per-property
			// flags.
			menuitem.Text = command.Text;
			menuitem.Checked = command.Checked;
			menuitem.Enabled = command.Enabled;
			menuitem.Visible = command.Visible;
		}

		/// <summary>
		/// Updates the item to match the state of the DispatchCommand.
		/// </summary>
		public sealed override void Update()
		{
			// A collected or disposed binder has no item to update, so nothing is posted.
			if (!IsAlive)
			{
				return;
			}

			lock (_updateSync)
			{
				// Post is asynchronous, so several property changes in quick succession can queue
				// several updates; each reads the command's current state when it runs, so the
				// last one wins.
				SyncContext.Post(delegate
				                 	{
				                 		try
				                 		{
				                 			// Item is read when the delegate runs, not when it is
				                 			// posted, so it can already be gone by then.
				                 			Update(Item);
				                 		}
				                 		catch (NullReferenceException)
				                 		{
				                 			/* We're locked against the item, so this should never happen.  But it occassionaly does. */
				                 		}
				                 	}, null);
			}
		}
	}

	/// <summary>
	/// Provides a MenuItemBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a MenuItem and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class MenuItemBinder<TCommandID> : MenuItemBinder<MenuItem, TCommandID>
	{
		/// <summary>
		/// Initializes a new MenuItemBinder around a DispatchCommand and MenuItem.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the MenuItem.</param>
		/// <param name="item">The MenuItem to which the DispatchCommand will be bound.</param>
		protected MenuItemBinder(DispatchCommand<TCommandID> command, MenuItem item)
			: base(command, item)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding MenuItems to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the MenuItem.</param>
		/// <param name="menuitem">The MenuItem to which the DispatchCommand will be bound.</param>
		public static new IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object menuitem)
		{
			ArgumentAid.AssertNotNull(menuitem, "menuitem");
			// The non-generic binder accepts any MenuItem, including subclasses, because the check
			// is against MenuItem itself.
			ArgumentAid.AssertIsTypeOf(typeof (MenuItem), menuitem, "menuitem");

			return new MenuItemBinder<TCommandID>(command, (MenuItem) menuitem);
		}
	}
}
