using System.Windows.Forms;

namespace Indispensable.Mvc.Binders
{
	/// <summary>
	/// Provides a generic ToolStripItemBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a ToolStripItem and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TToolStripItem">The specific ToolStripItem type that will be bound.</typeparam>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class ToolStripItemBinder<TToolStripItem, TCommandID> : DispatchCommandBinder<TToolStripItem, TCommandID>
		where TToolStripItem : ToolStripItem
	{
		/// <summary>
		/// Declared for the same purpose as in the other binders, but Update here posts without
		/// taking it.
		/// </summary>
		private readonly object _updateSync = new object();

		/// <summary>
		/// Initializes a new ToolStripItemBinder with a specific ToolStripItem type.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolStripItem.</param>
		/// <param name="toolStripItem">The ToolStripItem to which the DispatchCommand will be bound.</param>
		protected ToolStripItemBinder(DispatchCommand<TCommandID> command, TToolStripItem toolStripItem)
			: base(command, toolStripItem)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding ToolStripItems to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolStripItem.</param>
		/// <param name="toolStripItem">The ToolStripItem to which the DispatchCommand will be bound.</param>
		public static IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object toolStripItem)
		{
			ArgumentAid.AssertNotNull(toolStripItem, "toolStripItem");
			ArgumentAid.AssertIsTypeOf(typeof (TToolStripItem), toolStripItem, "toolStripItem");

			return new ToolStripItemBinder<TToolStripItem, TCommandID>(command, (TToolStripItem) toolStripItem);
		}

		/// <summary>
		/// Subscribes the item's event handler to the DispatchCommand.
		/// </summary>
		protected override void AttachEvents()
		{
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
		/// Sets the ToolStripItem's properties to match those of the DispatchCommand.
		/// </summary>
		/// <remarks>
		/// Note:  Items should never be added to other controls at construction. ControlBasedDispatchCommandBinders
		/// can block for long periods of time during the thread marshalling that is used to synchronize with
		/// the control if the two threads are not of equal status.  The cause of this may be a problem with the 
		/// .NET Framework's thread marshalling logic.
		/// </remarks>
		/// <param name="item">The ToolStripItem to update.</param>
		protected virtual void Update(TToolStripItem item)
		{
			DispatchCommand<TCommandID> command = Command;

			// Text, Enabled and Visible are copied on every update even if only one changed,
			// because the command keeps a single dirty flag rather than per-property flags.
			item.Text = command.Text;
			item.Enabled = command.Enabled;
			item.Visible = command.Visible;

			// A null command image leaves any image set in the designer in place, so clearing the
			// command's image does not remove it from the item.
			if (command.Image != null)
			{
				item.Image = command.Image;
			}
		}

		/// <summary>
		/// Updates the item to match the state of the DispatchCommand.
		/// </summary>
		public sealed override void Update()
		{
			if (!IsAlive)
			{
				return;
			}

			// Post is asynchronous and Item is read when the delegate runs, so the update reflects
			// the command's state at that later moment.
			SyncContext.Post(delegate { Update(Item); }, null);
		}
	}

	/// <summary>
	/// Provides a ToolStripButtonBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a ToolStripButton and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class ToolStripButtonBinder<TCommandID>
		: ToolStripItemBinder<ToolStripButton, TCommandID>
	{
		/// <summary>
		/// Initializes a new ToolStripItemBinder around a DispatchCommand and ToolStripButton.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolStripButton.</param>
		/// <param name="menuItem">The ToolStripButton to which the DispatchCommand will be bound.</param>
		protected ToolStripButtonBinder(DispatchCommand<TCommandID> command, ToolStripButton menuItem)
			: base(command, menuItem)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding ToolStripItems to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolStripItem.</param>
		/// <param name="button">The ToolStripItem to which the DispatchCommand will be bound.</param>
		public static new IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object button)
		{
			ArgumentAid.AssertNotNull(button, "button");
			ArgumentAid.AssertIsTypeOf(typeof (ToolStripButton), button, "button");

			return new ToolStripButtonBinder<TCommandID>(command, (ToolStripButton) button);
		}

		/// <summary>
		/// Sets the ToolStripButton's properties to match those of the DispatchCommand.
		/// </summary>
		/// <remarks>
		/// Note:  Items should never be added to other controls at construction. ControlBasedDispatchCommandBinders
		/// can block for long periods of time during the thread marshalling that is used to synchronize with
		/// the control if the two threads are not of equal status.  The cause of this may be a problem with the 
		/// .NET Framework's thread marshalling logic.
		/// </remarks>
		/// <param name="item">The ToolStripButton to update.</param>
		protected override void Update(ToolStripButton item)
		{
			// Checked is set before the base update; ToolStripItem itself has no Checked property,
			// so only the button and menu item binders apply it.
			item.Checked = Command.Checked;

			base.Update(item);
		}
	}

	/// <summary>
	/// Provides a ToolStripItemBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a ToolStripItem and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class ToolStripItemBinder<TCommandID> : ToolStripItemBinder<ToolStripItem, TCommandID>
	{
		/// <summary>
		/// Initializes a new ToolStripItemBinder around a DispatchCommand and ToolStripItem.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolStripItem.</param>
		/// <param name="toolStripItem">The ToolStripItem to which the DispatchCommand will be bound.</param>
		protected ToolStripItemBinder(DispatchCommand<TCommandID> command, ToolStripItem toolStripItem)
			: base(command, toolStripItem)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding ToolStripItems to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolStripItem.</param>
		/// <param name="toolStripItem">The ToolStripItem to which the DispatchCommand will be bound.</param>
		public static new IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object toolStripItem)
		{
			ArgumentAid.AssertNotNull(toolStripItem, "toolStripItem");
			ArgumentAid.AssertIsTypeOf(typeof (ToolStripItem), toolStripItem, "toolStripItem");

			return new ToolStripItemBinder<TCommandID>(command, (ToolStripItem) toolStripItem);
		}
	}

	/// <summary>
	/// Provides a ToolStripMenuItemBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a ToolStripMenuItem and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class ToolStripMenuItemBinder<TCommandID>
		: ToolStripItemBinder<ToolStripMenuItem, TCommandID>
	{
		/// <summary>
		/// Initializes a new ToolStripItemBinder around a DispatchCommand and ToolStripMenuItem.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolStripMenuItem.</param>
		/// <param name="menuItem">The ToolStripMenuItem to which the DispatchCommand will be bound.</param>
		protected ToolStripMenuItemBinder(DispatchCommand<TCommandID> command, ToolStripMenuItem menuItem)
			: base(command, menuItem)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding  ToolStripMenu to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolStripMenuItem.</param>
		/// <param name="menuItem">The ToolStripMenuItem to which the DispatchCommand will be bound.</param>
		public static new IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object menuItem)
		{
			ArgumentAid.AssertNotNull(menuItem, "menuItem");
			ArgumentAid.AssertIsTypeOf(typeof (ToolStripMenuItem), menuItem, "menuItem");

			return new ToolStripMenuItemBinder<TCommandID>(command, (ToolStripMenuItem) menuItem);
		}

		/// <summary>
		/// Sets the ToolStripMenuItem's properties to match those of the DispatchCommand.
		/// </summary>
		/// <remarks>
		/// Note:  Items should never be added to other controls at construction. ControlBasedDispatchCommandBinders
		/// can block for long periods of time during the thread marshalling that is used to synchronize with
		/// the control if the two threads are not of equal status.  The cause of this may be a problem with the 
		/// .NET Framework's thread marshalling logic.
		/// </remarks>
		/// <param name="item">The ToolStripMenuItem to update.</param>
		protected override void Update(ToolStripMenuItem item)
		{
			// As with the button binder, only ToolStripMenuItem carries a Checked state, so it is
			// applied here before the common properties.
			item.Checked = Command.Checked;

			base.Update(item);
		}
	}
}
