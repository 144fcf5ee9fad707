#region using

using System;
using System.Resources;
using System.Threading;
using Indispensable.Collections;

#endregion

namespace Indispensable.Mvc
{
	/// <summary>
	/// Supplies DispatchCommand texts from a ResourceManager for the captured controllers.
	/// </summary>
	public class DispatchCommandTextProvider<TCommandID>
	{
		private readonly UniqueItemCollection<DispatchController<TCommandID>> _managers;
		private readonly object _syncRoot;
		private ResourceManager _resourceManager;
		private readonly Thread _ownerThread;

		/// <summary>
		/// This key stores a command's pre-localization text in its Data, so the text can be
		/// restored when the resource manager is cleared.
		/// </summary>
		private readonly string ORIGINAL_TEXT;

		/// <summary>
		/// Initializes a new DispatchCommandTextProvider without a ResourceManager.
		/// </summary>
		public DispatchCommandTextProvider()
		{
			_managers = new UniqueItemCollection<DispatchController<TCommandID>>();
			_syncRoot = new object();
			// The creating thread's UI culture is the reference that resource lookups on other
			// threads follow.
			_ownerThread = Thread.CurrentThread;
			ORIGINAL_TEXT = "DispatchCommandTextProvider.OriginalText";
		}

		/// <summary>
		/// Initializes a new DispatchCommandTextProvider with the specified ResourceManager.
		/// </summary>
		public DispatchCommandTextProvider(ResourceManager resourceManager)
			: this()
		{
			ResourceManager = resourceManager;
		}

		/// <summary>
		/// The ResourceManager the command texts are read from.
		/// </summary>
		public ResourceManager ResourceManager
		{
			get { return _resourceManager; }
			set
			{
				lock (_syncRoot)
				{
					_resourceManager = value;
				}
				// Changing the resource manager refreshes every captured controller, so texts
				// switch right away.
				QueryStatus();
			}
		}

		#region Attaching and Releasing

		/// <summary>
		/// Starts supplying texts to the commands of the specified controller.
		/// </summary>
		/// <param name="manager">The controller to capture.</param>
		public void CaptureCommandManager(DispatchController<TCommandID> manager)
		{
			ArgumentAid.AssertNotNull(manager, "controller");

			lock (_syncRoot)
			{
				// Capturing the same controller twice is ignored, so its handlers are never
				// attached twice.
				if (!_managers.Contains(manager))
				{
					_managers.Add(manager);
					manager.BeforeQueryStatus += manager_BeforeQueryStatus;
					manager.AfterQueryStatus += manager_AfterQueryStatus;
				}
			}
		}

		/// <summary>
		/// Stops supplying texts to the commands of the specified controller.
		/// </summary>
		/// <param name="manager">The controller to release.</param>
		public void ReleaseCommandManager(DispatchController<TCommandID> manager)
		{
			ArgumentAid.AssertNotNull(manager, "controller");

			lock (_syncRoot)
			{
				_managers.Remove(manager);
				manager.BeforeQueryStatus -= manager_BeforeQueryStatus;
				manager.AfterQueryStatus -= manager_AfterQueryStatus;
			}
		}

		#endregion

		private void QueryStatus()
		{
			foreach (DispatchController<TCommandID> manager in _managers)
			{
				manager.QueryStatus();
			}
		}

		private void manager_BeforeQueryStatus(object sender, DispatchCommandCancelEventArgs<TCommandID> e)
		{
			DispatchCommand<TCommandID> command = e.Command;
			// Query handlers can run on another thread; the lookups must use the owner thread's UI
			// culture. This also changes the culture of the calling thread itself.
			if (!ReferenceEquals(Thread.CurrentThread.CurrentUICulture, _ownerThread.CurrentUICulture))
			{
				Thread.CurrentThread.CurrentUICulture = _ownerThread.CurrentUICulture;
			}
			// Paired with EndUpdate in the AfterQueryStatus handler, so the text change and any
			// other query changes reach binders as one update.
			command.BeginUpdate();
			if (_resourceManager != null)
			{
				string resVal;
				if (ResourceAid.TryGetString(_resourceManager, command.ID.ToString(), out resVal))
				{
					// The original text is saved only the first time, so a later localized text
					// never overwrites it.
					if (!command.Data.Contains(ORIGINAL_TEXT))
					{
						command.Data.SetValue(ORIGINAL_TEXT, command.Text);
					}
					command.Text = resVal;
				}
				else
				{
					if (!command.Data.Contains(ORIGINAL_TEXT))
					{
						command.Data.SetValue(ORIGINAL_TEXT, command.Text);
					}
					// Without a matching resource the ID's string form is shown, not the original
					// text.
					command.Text = command.ID.ToString();
				}
			}
			else
			{
				// With no resource manager, the saved original text is restored; the key stays in
				// Data, so a later resource manager does not save over it.
				if (command.Data.Contains(ORIGINAL_TEXT))
				{
					command.Text = command.Data.GetValue(ORIGINAL_TEXT).ToString();
				}
			}
		}

		private static void manager_AfterQueryStatus(object sender, DispatchCommandEventArgs<TCommandID> e)
		{
			// Relies on BeforeQueryStatus having called BeginUpdate on the same command for each
			// query.
			e.Command.EndUpdate();
		}
	}
}
