using System.Drawing;
using Indispensable.Collections;

namespace Indispensable.Mvc
{
	/// <summary>
	/// A DispatchCommand acts as a logical command, which can be used to execute any number of registered
	/// EventHanders in an MVC priority hierarchy (as defined in the DispatchController).
	/// </summary>
	public sealed class DispatchCommand<TCommandID>
	{
		#region Variable Declarations

		/// <summary>
		/// Set by every property change and cleared only when an update actually reaches the
		/// binders, so changes made during BeginUpdate are not lost.
		/// </summary>
		internal volatile bool _isDirty;
		private readonly DispatchController<TCommandID> _controller;
		private readonly TCommandID _id;
		/// <summary>
		/// Binders are held weakly so that a command does not keep a binder, and through it its
		/// control, alive.
		/// </summary>
		private readonly System.Collections.ArrayList _binderWeakRefs;
		private readonly NamedValues<object> _namedValues;
		/// <summary>
		/// Counts nested BeginUpdate calls; binders are refreshed only when it is back to zero.
		/// </summary>
		private volatile int _updateLevel;
		private volatile string _text;
		private volatile bool _isVisible;
		private volatile bool _isEnabled;
		private volatile bool _isChecked;
		private volatile Image _image;

		#endregion

		/// <summary>
		/// Creates a new DispatchCommand with the specified ID.  Sets the default Text to ID.ToString()
		/// </summary>
		/// <param name="controller">The controller this command will be created for.</param>
		/// <param name="id">The ID for this DispatchCommand</param>
		internal DispatchCommand(DispatchController<TCommandID> controller, TCommandID id)
		{
			//Make sure all the variables are good, we don't want a command in an invalided state
			_controller = controller;
			_id = id;

			_binderWeakRefs = new System.Collections.ArrayList();

			_updateLevel = 0;
			_isDirty = false;
			// Until a text is set, the ID's string form is the visible label, so a null ID throws
			// here.
			_text = id.ToString();
			_isVisible = true;
			_isEnabled = true;
			_isChecked = false;
			// Named values are created over the controller's data, which the summary of Data
			// describes as the read-only defaults.
			_namedValues = new NamedValues<object>(controller.Data);
			// Adding, changing or removing a named value can change how binders render, for
			// example the toolbar no-text option, so each marks the command dirty.
			_namedValues.NamedValueAdded += _namedValues_Changed;
			_namedValues.NamedValueChanged += _namedValues_Changed;
			_namedValues.NamedValueRemoved += _namedValues_Changed;
		}

		/// <summary>
		/// The CommandID of this DispatchCommand, used to identify it to EventHandlers, Logic and Conditions.
		/// </summary>
		public TCommandID ID
		{
			get { return _id; }
		}

		/// <summary>
		/// The Text of this DispatchCommand, which is used to display it to bindings.
		/// </summary>
		public string Text
		{
			get { return _text; }
			set
			{
				// Null is stored as an empty string, so Text is never null for binders.
				if (value == null)
				{
					value = string.Empty;
				}
				// Assigning an equal value returns here, so it neither marks the command dirty nor
				// triggers a binder refresh.
				if (value == _text)
				{
					return;
				}
				_text = value;
				_isDirty = true;
				Update();
			}
		}

		/// <summary>
		/// The CheckedState of this DispatchCommand, which is used to Check a toggle for bindings.
		/// </summary>
		public bool Checked
		{
			get { return _isChecked; }
			set
			{
				if (value == _isChecked)
				{
					return;
				}
				_isChecked = value;
				_isDirty = true;
				Update();
			}
		}

		/// <summary>
		/// The Enabled state of this DispatchCommand, which is used to enable or disable bindings.
		/// </summary>
		public bool Enabled
		{
			get { return _isEnabled; }
			set
			{
				if (value == _isEnabled)
				{
					return;
				}
				_isEnabled = value;
				_isDirty = true;
				Update();
			}
		}

		/// <summary>
		/// The Visible of this DispatchCommand, which is used to display it to bindings.
		/// </summary>
		public bool Visible
		{
			get { return _isVisible; }
			set
			{
				if (value == _isVisible)
				{
					return;
				}
				_isVisible = value;
				_isDirty = true;
				Update();
			}
		}

		/// <summary>
		/// The Image of this DispatchCommand, which is used to display it to bindings.
		/// </summary>
		public Image Image
		{
			get { return _image; }
			set
			{
				// Images are compared by reference, so a different instance with the same pixels
				// still triggers an update.
				if (ReferenceEquals(value, _image))
				{
					return;
				}
				_image = value;
				_isDirty = true;
				Update();
			}
		}

		/// <summary>
		/// A NamedValue dictionary associated with this DispatchCommand.  The default is the parent's controller named values that are OnlyRead.
		/// </summary>
		public NamedValues<object> Data
		{
			get { return _namedValues; }
		}

		/// <summary>
		/// Returns the controller the instance of the DispatchCommand was created with.
		/// </summary>
		public DispatchController<TCommandID> Controller
		{
			get { return _controller; }
		}

		/// <summary>
		/// Executes the DispatchCommand, which executes the attached EventHandlers that have been registered to receive it in the
		/// DispatchController's command priority hierarchy.
		/// </summary>
		public void Execute()
		{
			_controller.Execute(this);
		}

		/// <summary>
		/// Invoked by the Command binding, this executes the attached commands.
		/// </summary>
		/// <param name="sender">The object that sent the command.</param>
		/// <param name="args">The args for the event.</param>
		public void Execute(object sender, System.EventArgs args)
		{
			Execute();
		}

		/// <summary>
		/// Tells the DispatchCommand to expect updates to be preformed on its properties, and that it should suspend binding updates until the EndUpdate method is called.
		/// </summary>
		public void BeginUpdate()
		{
			//Encourages multiple functions to update the properties without update binding notifications
			_updateLevel++;
		}

		/// <summary>
		/// Tells the DispatchCommand that it can restart standard behavior of updating bindings whenever properties are changed.
		/// </summary>
		public void EndUpdate()
		{
			EndUpdate(false);
		}

		/// <summary>
		/// Tells the DispatchCommand that it can restart standard behavior of updating bindings whenever properties are changed.
		/// </summary>
		/// <param name="all">If true, terminates all BeginUpdate calls (ie: immediately restarts updating).</param>
		public void EndUpdate(bool all)
		{
			//Allows for only a single update notification to the bindings when many
			//changes are made (for example, within the controllers handlers)
			if (all)
			{
				// Passing true discards every pending BeginUpdate, including ones made by other
				// callers.
				_updateLevel = 0;
			}
			else if (_updateLevel > 0)
			{
				// Extra EndUpdate calls are ignored at zero instead of driving the count negative.
				_updateLevel--;
			}
			// If nothing changed while updates were suspended, this call does nothing because the
			// command is not dirty.
			Update();
		}

		internal void Update()
		{
			//Update binding state, binders are in charge of invoking their UI
			if (!_isDirty || _updateLevel != 0)
			{
				return;
			}
			// The flag is cleared before notifying, so a change made while binders are being
			// notified marks the command dirty again.
			_isDirty = false;
			foreach (System.WeakReference weakref in _binderWeakRefs)
			{
				// Dead references stay in the list and are reused by AddBinder instead of being
				// removed.
				if (weakref.IsAlive)
				{
					((Binders.IDispatchCommandBinder<TCommandID>) weakref.Target).Update();
				}
			}
		}

		private void _namedValues_Changed(object sender, NamedValueEventArgs<object> e)
		{
			_isDirty = true;
			Update();
		}

		/// <summary>
		/// Returns a collection of bindings that are attached to this command.
		/// </summary>
		public System.Collections.Generic.IList<Binders.IDispatchCommandBinder<TCommandID>> Bindings
		{
			get
			{
				System.Collections.Generic.List<Binders.IDispatchCommandBinder<TCommandID>> bindings =
					new System.Collections.Generic.List<Binders.IDispatchCommandBinder<TCommandID>>();

				foreach (System.WeakReference weakref in _binderWeakRefs)
				{
					if (weakref.IsAlive)
					{
						bindings.Add((Indispensable.Mvc.Binders.IDispatchCommandBinder<TCommandID>) weakref.Target);
					}
				}
				return bindings;
			}
		}

		/// <summary>
		/// A null binder is ignored, and a binder already registered is not added twice.
		/// </summary>
		internal void AddBinder(Binders.IDispatchCommandBinder<TCommandID> binder)
		{
			if (binder == null)
			{
				return;
			}
			System.WeakReference freeWeakRef = null;
			foreach (System.WeakReference weakref in _binderWeakRefs)
			{
				if (weakref.IsAlive)
				{
					if (ReferenceEquals(weakref.Target, binder))
					{
						return;
					}
				}
				else
				{
					// The last dead reference found is reused for the new binder, so the list does
					// not grow while collected binders leave gaps.
					freeWeakRef = weakref;
				}
			}
			if (freeWeakRef == null)
			{
				freeWeakRef = new System.WeakReference(binder);
				_binderWeakRefs.Add(freeWeakRef);
			}
			else
			{
				freeWeakRef.Target = binder;
			}
		}

		/// <summary>
		/// Deregisters and removes a binding from this Command (if it is there).
		/// </summary>
		/// <param name="binderTarget">The binder, or the item it is bound to, that should be removed.</param>
		public bool RemoveBinder(object binderTarget)
		{
			foreach (System.WeakReference weakref in _binderWeakRefs)
			{
				Binders.IDispatchCommandBinder<TCommandID> binder = (Binders.IDispatchCommandBinder<TCommandID>) weakref.Target;
				if (binder == null)
				{
					continue;
				}
				// Either the binder or the control it is bound to can be passed, so callers can
				// remove a binding without keeping the binder.
				if (ReferenceEquals(binder, binderTarget) || ReferenceEquals(binder.ItemAsObject, binderTarget))
				{
					// The loop returns right after removing, so the foreach enumerator is never
					// advanced over the changed list.
					_binderWeakRefs.Remove(weakref);
					// Disposal happens after removal, so the command no longer refreshes this
					// binder.
					binder.Dispose();
					return true;
				}
			}
			return false;
		}


		/// <summary>
		/// Sets the Text property using the resource manager using this.ID.ToString() as the
		/// name in the resource manager.  If a resource value is found it sets Text to its value,
		/// otherwise it sets Text to this.ID.ToString()
		/// </summary>
		/// <param name="resourceManager">The ResourceManager containing the resource</param>
		public void SetTextFromResource(System.Resources.ResourceManager resourceManager)
		{
			SetTextFromResource(resourceManager, ID.ToString());
		}

		/// <summary>
		/// Sets the Text property using the resource manager using this.ID.ToString() as the
		/// name in the resource manager.  If a resource value is found it sets Text to its value,
		/// otherwise it sets Text to defaultText.
		/// </summary>
		/// <param name="resourceManager">The ResourceManager containing the resource</param>
		/// <param name="defaultText">The text to be used when the resource cannot be found</param>
		public void SetTextFromResource(System.Resources.ResourceManager resourceManager, string defaultText)
		{
			ArgumentAid.AssertNotNull(resourceManager, "resourceManager");
			ArgumentAid.AssertNotNull(defaultText, "defaultText");

			string resVal;
			// The lookup key is always the ID's string form, even when a different default text is
			// given.
			if (ResourceAid.TryGetString(resourceManager, ID.ToString(), out resVal))
			{
				Text = resVal;
			}
			else
			{
				Text = defaultText;
			}
		}

		/// <summary>
		/// Returns a string containing the identifiy information of the type and ID it is with.
		/// </summary>
		public override string ToString()
		{
			return string.Format("DispatchCommand: {0}", _id);
		}
	}
}
