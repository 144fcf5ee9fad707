/*
 * Routes commands to handlers. Commands are created on demand and keyed by ID, and items are
 * linked to them through binders built by a static, type-keyed factory table. QueryStatus and
 * Execute ask captured targets, newest first, until one returns true. Status falls back to
 * CommandDefault when no target claims a command, and a handled Execute refreshes every command's
 * status. Before and After events wrap each pass, and a cancelled Before event skips the pass and
 * its After event.
 */
using System;
using System.Resources;
using System.Threading;
using System.Collections.Generic;
using System.Windows.Forms;
using Indispensable.Collections;
using Indispensable.Mvc.Binders;

namespace Indispensable.Mvc
{
	public sealed class DispatchController<TCommandID>
	{
		/// <summary>
		/// Where two locks are held at once, _syncFactories comes before _syncBinders and
		/// _syncExecute before _syncQueryStatus.
		/// </summary>
		private readonly object _syncQueryStatus = new object();
		private readonly object _syncExecute = new object();
		private readonly object _syncTargets = new object();
		private readonly object _syncCommands = new object();
		private readonly object _syncBinders = new object();

		/// <summary>
		/// Each factory pair is its own key, so Contains and Remove compare whole pairs, and
		/// inserting a pair already present would throw.
		/// </summary>
		private class FactoryKeyedList<TCommandID2> : System.Collections.ObjectModel.KeyedCollection<Duo<Type, DispatchCommandBinderFactory<TCommandID2>>, Duo<Type, DispatchCommandBinderFactory<TCommandID2>>>
		{
			protected override Duo<Type, DispatchCommandBinderFactory<TCommandID2>> GetKeyForItem(Duo<Type, DispatchCommandBinderFactory<TCommandID2>> item)
			{
				return item;
			}
		}
		/// <summary>
		/// Commands are keyed by ID. Adding a second command with an existing ID throws, which
		/// GetCommand avoids by checking first.
		/// </summary>
		private class CommandKeyedList<TCommandID2> : System.Collections.ObjectModel.KeyedCollection<TCommandID2, DispatchCommand<TCommandID2>>
		{
			protected override TCommandID2 GetKeyForItem(DispatchCommand<TCommandID2> item)
			{
				return item.ID;
			}
		}

		public static readonly DispatchController<TCommandID> DefaultInstance = new DispatchController<TCommandID>();

		/// <summary>
		/// Newer registrations take priority because the pair goes to the front. Re-registering an
		/// existing pair moves it there instead of inserting a duplicate. The table is static, so
		/// it serves every controller with the same TCommandID.
		/// </summary>
		public static void AddBinderFactory(Type type, DispatchCommandBinderFactory<TCommandID> factory)
		{
			ArgumentAid.AssertNotNull(type, "type");
			ArgumentAid.AssertNotNull(factory, "factory");

			Duo<Type, DispatchCommandBinderFactory<TCommandID>> pair = new Duo<Type, DispatchCommandBinderFactory<TCommandID>>(type, factory);

			lock (_syncFactories)
			{
				if (_factories.Contains(pair))
				{
					_factories.Remove(pair);
				}

				_factories.Insert(0, pair);
			}
		}

		private static readonly FactoryKeyedList<TCommandID> _factories = new FactoryKeyedList<TCommandID>();
		private static readonly object _syncFactories = new object();

		/// <summary>
		/// Static field initializers, _factories included, run before this body. Each entry is
		/// inserted at the front, so the final order is the reverse of this list: ToolStripMenuItem
		/// is tried first and the catch-all Control last.
		/// </summary>
		static DispatchController()
		{
			AddBinderFactory(typeof(Control), new DispatchCommandBinderFactory<TCommandID>(ControlBinder<TCommandID>.Create));
			AddBinderFactory(typeof(ToolBarButton), new DispatchCommandBinderFactory<TCommandID>(ToolbarButtonBinder<TCommandID>.Create));
			AddBinderFactory(typeof(MenuItem), new DispatchCommandBinderFactory<TCommandID>(MenuItemBinder<TCommandID>.Create));
			AddBinderFactory(typeof(CheckBox), new DispatchCommandBinderFactory<TCommandID>(CheckBoxBinder<TCommandID>.Create));
			AddBinderFactory(typeof(RadioButton), new DispatchCommandBinderFactory<TCommandID>(RadioButtonBinder<TCommandID>.Create));
			AddBinderFactory(typeof(NumericUpDown), new DispatchCommandBinderFactory<TCommandID>(NumericUpDownBinder<TCommandID>.Create));
			AddBinderFactory(typeof(ToolStripItem), new DispatchCommandBinderFactory<TCommandID>(ToolStripItemBinder<TCommandID>.Create));
			AddBinderFactory(typeof(ToolStripButton), new DispatchCommandBinderFactory<TCommandID>(ToolStripButtonBinder<TCommandID>.Create));
			AddBinderFactory(typeof(ToolStripMenuItem), new DispatchCommandBinderFactory<TCommandID>(ToolStripMenuItemBinder<TCommandID>.Create));
		}

		public static void RemoveBinderFactory(Type type, DispatchCommandBinderFactory<TCommandID> factory)
		{
			lock (_syncFactories)
			{
				_factories.Remove(new Duo<Type, DispatchCommandBinderFactory<TCommandID>>(type, factory));
			}
		}

		private readonly List<IDispatchCommandTarget<TCommandID>> _targets;
		private readonly CommandKeyedList<TCommandID> _commands;
		private readonly LookupTable<Duo<DispatchCommand<TCommandID>, object>, IDispatchCommandBinder<TCommandID>> _binders;
		private readonly DispatchCommandTextProvider<TCommandID> _textProvider;
		private readonly NamedValues<object> _namedValues;
		private readonly DispatchCommandDefault<TCommandID> _commandDefault;

		public DispatchController()
		{
			_targets = new List<IDispatchCommandTarget<TCommandID>>();
			_commands = new CommandKeyedList<TCommandID>();
			_binders = new LookupTable<Duo<DispatchCommand<TCommandID>, object>, IDispatchCommandBinder<TCommandID>>();
			_namedValues = new NamedValues<object>();
			_textProvider = new DispatchCommandTextProvider<TCommandID>();

			_textProvider.CaptureCommandManager(this);

			_commandDefault = new DispatchCommandDefault<TCommandID>();
		}

		/// <summary>
		/// Makes the target the first one asked, moving it to the front if it is already captured.
		/// All statuses are then refreshed outside the target lock, so the new target can claim
		/// commands at once.
		/// </summary>
		public void CaptureTarget(IDispatchCommandTarget<TCommandID> target)
		{
			ArgumentAid.AssertNotNull(target, "target");

			lock (_syncTargets)
			{
				if (_targets.Contains(target))
				{
					_targets.Remove(target);
				}

				_targets.Insert(0, target);
			}

			QueryStatus();
		}
		/// <summary>
		/// Only removing a target that was captured triggers a status refresh.
		/// </summary>
		public void ReleaseTarget(IDispatchCommandTarget<TCommandID> target)
		{
			ArgumentAid.AssertNotNull(target, "target");

			bool needUpdate = false;

			lock (_syncTargets)
			{
				if (_targets.Contains(target))
				{
					_targets.Remove(target);
					needUpdate = true;
				}
			}

			if (needUpdate)
			{
				QueryStatus();
			}
		}

		public ResourceManager TextResourceManager
		{
			get { return _textProvider.ResourceManager; }
			set { _textProvider.ResourceManager = value; }
		}

		/// <summary>
		/// Creates the command on first request, with ID.ToString() as its text, and later calls
		/// return that same instance. For example, GetCommand(5) twice yields one command whose
		/// Text is "5".
		/// </summary>
		public DispatchCommand<TCommandID> GetCommand(TCommandID id)
		{
			ArgumentAid.AssertNotNull(id, "id");

			lock (_syncCommands)
			{
				if (_commands.Contains(id) == false)
				{
					DispatchCommand<TCommandID> command = new DispatchCommand<TCommandID>(this, id);
					command.Text = command.ID.ToString();

					_commands.Add(command);
				}
			}

			return _commands[id];
		}
		public DispatchCommand<TCommandID> GetCommand(TCommandID id, string text)
		{
			ArgumentAid.AssertNotNull(text, "text");

			DispatchCommand<TCommandID> command = GetCommand(id);
			command.Text = text;

			return command;
		}

		public DispatchCommand<TCommandID> BindCommand(TCommandID id, params object[] items)
		{
			DispatchCommand<TCommandID> command = this.GetCommand(id);

			this.BindCommand(command, items);

			return command;
		}
		public DispatchCommand<TCommandID> BindCommand(TCommandID id, string text, params object[] items)
		{
			DispatchCommand<TCommandID> command = this.GetCommand(id, text);

			this.BindCommand(command, items);

			return command;
		}
		/// <summary>
		/// For each item, walks the factories front to back and uses the first whose type is the
		/// item's runtime type or one of its base classes. IsSubclassOf ignores interfaces, so an
		/// interface-keyed factory never matches.
		/// </summary>
		public void BindCommand(DispatchCommand<TCommandID> command, params object[] items)
		{
			foreach (object o in items)
			{
				Duo<DispatchCommand<TCommandID>, object> binderKey = new Duo<DispatchCommand<TCommandID>, object>(command, o);

				bool isBinded = false;

				lock (_syncFactories)
				{
					foreach (Duo<Type, DispatchCommandBinderFactory<TCommandID>> factory in _factories)
					{
						// Example: a ToolStripButton matches its own factory before reaching
						// ToolStripItem, while a Button matches no specific entry and falls
						// through to Control.
						if (ReferenceEquals(factory.Value1, o.GetType()) || o.GetType().IsSubclassOf(factory.Value1))
						{
							lock (_syncBinders)
							{
								// A pair that is already bound keeps its binder and the factory is
								// not called again, yet the item still counts as bound.
								if (_binders.Contains(binderKey) == false)
								{
									_binders.Add(binderKey, factory.Value2(command, o));
								}
							}

							isBinded = true;
							break;
						}
					}
				}

				// Items are handled in order, so items before an unmatched one stay bound when
				// this throws.
				if (isBinded == false)
				{
					throw new InvalidOperationException(String.Format("A IDispatchCommandBinder factory for Type {0} is not registered.", o.GetType()));
				}
			}
		}

		public DispatchCommand<TCommandID> UnbindCommand(TCommandID id, params object[] items)
		{
			ArgumentAid.AssertNotNull(id, "id");

			DispatchCommand<TCommandID> command = this.GetCommand(id);

			this.UnbindCommand(command, items);

			return command;
		}
		public void UnbindCommand(DispatchCommand<TCommandID> command, params object[] items)
		{
			ArgumentAid.AssertNotNull(command, "command");

			foreach (object o in items)
			{
				Duo<DispatchCommand<TCommandID>, object> binderKey = new Duo<DispatchCommand<TCommandID>, object>(command, o);

				// Every binder stored for the pair is disposed before the key is removed, and
				// items that were never bound are skipped.
				lock (_syncBinders)
				{
					if (_binders.Contains(binderKey))
					{
						foreach (IDispatchCommandBinder<TCommandID> host in _binders.GetValues(binderKey))
						{
							host.Dispose();
						}

						_binders.Remove(binderKey);
					}
				}
			}
		}

		public void QueryStatus()
		{
			for (int i = 0; i < _commands.Count; i++)
			{
				this.QueryStatus(_commands[i]);
			}
		}

		internal void QueryStatus(DispatchCommand<TCommandID> command)
		{
			lock (_syncQueryStatus)
			{
				DispatchCommandCancelEventArgs<TCommandID> e = new DispatchCommandCancelEventArgs<TCommandID>(command);
				this.OnBeforeQueryStatus(e);

				// A cancelled BeforeQueryStatus returns before the try, so no target, no default
				// and no AfterQueryStatus run.
				if (e.Cancel)
				{
					return;
				}

				try
				{
					// The targets are copied under their lock, so the loop sees a fixed snapshot
					// even if a target captures or releases targets.
					IDispatchCommandTarget<TCommandID>[] targets;

					lock (_syncTargets)
					{
						targets = _targets.ToArray();
					}

					foreach (IDispatchCommandTarget<TCommandID> target in targets)
					{
						// The first target that returns true claims the command, and later targets
						// and the default are skipped.
						if (target.QueryStatus(command))
						{
							return;
						}
					}

					// This is reached only when no target claimed the command, including when none
					// are captured.
					_commandDefault.Apply(command);
				}
				finally
				{
					// Raised after a claiming target's early return and also when a target throws.
					this.OnAfterQueryStatus(new DispatchCommandEventArgs<TCommandID>(command));
				}
			}
		}
		internal void Execute(DispatchCommand<TCommandID> command)
		{
			lock (_syncExecute)
			{
				DispatchCommandCancelEventArgs<TCommandID> e = new DispatchCommandCancelEventArgs<TCommandID>(command);
				this.OnBeforeExecute(e);

				if (e.Cancel)
				{
					return;
				}

				bool needUpdate = false;

				try
				{
					IDispatchCommandTarget<TCommandID>[] targets;

					lock (_syncTargets)
					{
						targets = _targets.ToArray();
					}

					foreach (IDispatchCommandTarget<TCommandID> target in targets)
					{
						if (target.Execute(command))
						{
							needUpdate = true;
							return;
						}
					}
				}
				finally
				{
					// Yields the rest of this thread's time slice to other ready threads before
					// the refresh.
					Thread.Sleep(0);

					// All statuses are refreshed only when a target handled the command, while
					// _syncExecute is still held.
					if (needUpdate)
					{
						this.QueryStatus();
					}

					this.OnAfterExecute(new DispatchCommandEventArgs<TCommandID>(command));
				}
			}
		}

		/// <summary>
		/// BeforeQueryStatus and BeforeExecute handlers can set Cancel. All four events are raised
		/// on the calling thread, inside that pass's lock.
		/// </summary>
		public event EventHandler<DispatchCommandCancelEventArgs<TCommandID>> BeforeQueryStatus;
		private void OnBeforeQueryStatus(DispatchCommandCancelEventArgs<TCommandID> e)
		{
			if (BeforeQueryStatus != null)
			{
				BeforeQueryStatus(this, e);
			}
		}
		public event EventHandler<DispatchCommandEventArgs<TCommandID>> AfterQueryStatus;
		private void OnAfterQueryStatus(DispatchCommandEventArgs<TCommandID> e)
		{
			if (AfterQueryStatus != null)
			{
				AfterQueryStatus(this, e);
			}
		}
		public event EventHandler<DispatchCommandCancelEventArgs<TCommandID>> BeforeExecute;
		private void OnBeforeExecute(DispatchCommandCancelEventArgs<TCommandID> e)
		{
			if (BeforeExecute != null)
			{
				BeforeExecute(this, e);
			}
		}
		public event EventHandler<DispatchCommandEventArgs<TCommandID>> AfterExecute;
		private void OnAfterExecute(DispatchCommandEventArgs<TCommandID> e)
		{
			if (AfterExecute != null)
			{
				AfterExecute(this, e);
			}
		}

		/// <summary>
		/// The fallback applied when no target claims a command during QueryStatus.
		/// </summary>
		public DispatchCommandDefault<TCommandID> CommandDefault
		{
			get { return _commandDefault; }
		}
		public NamedValues<object> Data
		{
			get { return _namedValues; }
		}
	}
}
