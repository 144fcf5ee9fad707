using System;
using System.Windows.Forms;

namespace Indispensable.Mvc.Binders
{
	/// <summary>
	/// Provides a generic ToolbarButtonBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a ToolBarButton and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TToolBarButton">The specific ToolBarButton type that will be bound.</typeparam>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class ToolbarButtonBinder<TToolBarButton, TCommandID> : DispatchCommandBinder<TToolBarButton, TCommandID>
		where TToolBarButton : ToolBarButton
	{
		/// <summary>
		/// The option tells the Binder to use set the tool strip's text property to string.Empty.
		/// </summary>
		public const string OptionNoText = "ToolbarButtonBinder.NoText";

		/// <summary>
		/// Serializes updates that are marshalled from other threads, including the synchronous
		/// CreateControl call through Invoke, so two threads do not race to create the handle.
		/// </summary>
		private readonly object _updateSync = new object();

		/// <summary>
		/// Initializes a new ToolbarButtonBinder with a specific ToolBarButton type.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolBarButton.</param>
		/// <param name="button">The ToolBarButton to which the DispatchCommand will be bound.</param>
		protected ToolbarButtonBinder(DispatchCommand<TCommandID> command, TToolBarButton button)
			: base(command, button)
		{
			// A ToolBarButton raises no click of its own; clicks arrive through its parent
			// ToolBar, so the parent is needed before events can be attached.
			if (button.Parent == null)
			{
				throw new InvalidOperationException("The specified ToolbarButton must first be added to a Toolbar");
			}
		}

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding ToolbarButtons to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolBarButton.</param>
		/// <param name="button">The ToolBar to which the DispatchCommand will be bound.</param>
		public static IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object button)
		{
			ArgumentAid.AssertNotNull(button, "button");
			ArgumentAid.AssertIsTypeOf(typeof (TToolBarButton), button, "button");

			return new ToolbarButtonBinder<TToolBarButton, TCommandID>(command, (TToolBarButton) button);
		}

		/// <summary>
		/// Subscribes the items event handler to the DispatchCommand.
		/// </summary>
		protected override void AttachEvents()
		{
			TToolBarButton button = Item;

			// The handler is attached to the parent ToolBar, so it sees every button's click and
			// must filter by button.
			button.Parent.ButtonClick += ToolBar_ButtonClick;
		}

		/// <summary>
		/// Unsubscribes the item's event handler from the DispatchCommand.
		/// </summary>
		protected override void DetachEvents()
		{
			TToolBarButton button = Item;

			// Parent must still be the same ToolBar here, or the handler stays attached to the old
			// one.
			button.Parent.ButtonClick -= ToolBar_ButtonClick;
		}

		/// <summary>
		/// Sets the ToolBarButton's properties to match those of the DispatchCommand.
		/// </summary>
		/// <remarks>
		/// Note:  Buttons should never be added to other controls at construction. ControlBasedDispatchCommandBinders
		/// can block for long periods of time during the thread marshalling that is used to synchronize with
		/// the control if the two threads are not of equal status.  The cause of this may be a problem with the 
		/// .NET Framework's thread marshalling logic.
		/// </remarks>
		/// <param name="button">The ToolBarButton to update.</param>
		protected virtual void Update(TToolBarButton button)
		{
			DispatchCommand<TCommandID> command = Command;

			// The parent's layout is suspended because changing a button's text or visibility
			// relays out the whole toolbar.
			button.Parent.SuspendLayout();
			// The option only hides the caption; the type check means a missing or non-bool value
			// shows the text.
			if (command.Data[OptionNoText] is bool && (bool) command.Data[OptionNoText])
			{
				button.Text = string.Empty;
			}
			else
			{
				button.Text = command.Text;
			}
			// The tooltip always gets the command text, so a button without a caption still shows
			// its label on hover.
			button.ToolTipText = command.Text;
			button.Pushed = command.Checked;
			button.Enabled = command.Enabled;
			button.Visible = command.Visible;
			button.Parent.ResumeLayout();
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
			TToolBarButton ctrl = Item;
			ToolBar owner = ctrl.Parent;

			// The owning thread never waits on the shared lock, so a worker blocked in Invoke
			// cannot stall it.
			lock (owner != null && owner.InvokeRequired ? _updateSync : new object())
			{
				try
				{
					ToolBar tb = ctrl.Parent;

					// Control methods must run on the thread that owns the handle; calls from
					// other threads are marshalled.
					if (tb.InvokeRequired)
					{
						if (!tb.IsHandleCreated)
						{
							// Invoke and BeginInvoke need a window handle, so a synchronous Invoke
							// first makes sure the control is created; this is the blocking step
							// the remarks warn about.
							tb.Invoke((MethodInvoker) delegate { tb.CreateControl(); });
						}
						if (tb.IsHandleCreated)
						{
							// The update itself is queued asynchronously so the calling thread
							// does not wait on the UI.
							tb.BeginInvoke((MethodInvoker) delegate { Update(ctrl); });
						}
						return;
					}
					if (!tb.IsHandleCreated)
					{
						tb.CreateControl();
					}
					// If creation still produced no handle, the update is skipped rather than
					// touching a control with no window.
					if (tb.IsHandleCreated)
					{
						Update(ctrl);
					}
				}
				catch (NullReferenceException)
				{
					/* We're locked against the ctrl, so this should never happen.  But it occassionaly does. */
				}
			}
		}

		/// <summary>
		/// Forwards execute calls to the CommandManager if the item was clicked.
		/// </summary>
		/// <param name="sender">The ToolBar from which the Click event originated.</param>
		/// <param name="e">The ToolBarButtonClickEvent args.</param>
		private void ToolBar_ButtonClick(object sender, ToolBarButtonClickEventArgs e)
		{
			// Every button on the toolbar raises this event, so only clicks on this binder's own
			// button execute the command.
			if (!ReferenceEquals(e.Button, Item))
			{
				return;
			}
			Command.Execute();
		}
	}

	/// <summary>
	/// Provides a ToolbarButtonBinder, which automatically subscribes and unsubscribes weak event references to
	/// and from a ToolBarButton and a DispatchCommand.
	/// </summary>
	/// <typeparam name="TCommandID">The type used to determine equality between DispatchCommands.</typeparam>
	public class ToolbarButtonBinder<TCommandID> : ToolbarButtonBinder<ToolBarButton, TCommandID>
	{
		/// <summary>
		/// Initializes a new ToolbarButtonBinder around a DispatchCommand and ToolBarButton.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolBarButton.</param>
		/// <param name="button">The ToolBarButton to which the DispatchCommand will be bound.</param>
		protected ToolbarButtonBinder(DispatchCommand<TCommandID> command, ToolBarButton button)
			: base(command, button)
		{ }

		/// <summary>
		/// Creates a new instance of a IDispatchCommandBinder that is useful for binding ToolbarButtons to DispatchCommands.
		/// </summary>
		/// <param name="command">The DispatchCommand that will be bound to the ToolBarButton.</param>
		/// <param name="button">The ToolBar to which the DispatchCommand will be bound.</param>
		public static new IDispatchCommandBinder<TCommandID> Create(DispatchCommand<TCommandID> command, object button)
		{
			ArgumentAid.AssertNotNull(button, "button");
			ArgumentAid.AssertIsTypeOf(typeof (ToolBarButton), button, "button");

			return new ToolbarButtonBinder<TCommandID>(command, (ToolBarButton) button);
		}
	}
}
