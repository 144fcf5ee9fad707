/*
 * Tests DispatchController, which binds string command IDs to WinForms controls and menu items and
 * routes clicks and status queries to captured targets. Target handles only the IDs it was given:
 * it records executions and fills each command's enabled, checked and text state. The tests show
 * three things: bound controls show a target's status and run its commands, the most recently
 * captured target answers first, and the controller's defaults apply when no target handles a
 * command.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using Indispensable.Mvc;
using Xunit;

namespace Melretro.SQLsafe.Tests.Indispensable
{
	public class DispatchControllerTests
	{
		/// <summary>A target that handles the commands it is given and records what ran.</summary>
		private class Target : IDispatchCommandTarget<string>
		{
			/// <summary>
			/// IDs in the order they ran.
			/// </summary>
			public readonly List<string> Executed = new List<string>();
			private readonly string[] handles;
			/// <summary>
			/// Copied into Enabled by every QueryStatus, so the tests can switch all handled
			/// commands off and on.
			/// </summary>
			public bool Enable = true;

			public Target(params string[] handles)
			{
				this.handles = handles;
			}

			public bool Execute(DispatchCommand<string> command)
			{
				// Returning false tells the controller that this target does not handle the ID.
				if (System.Array.IndexOf(handles, command.ID) < 0)
				{
					return false;
				}
				Executed.Add(command.ID);
				return true;
			}

			public bool QueryStatus(DispatchCommand<string> command)
			{
				if (System.Array.IndexOf(handles, command.ID) < 0)
				{
					return false;
				}
				command.Enabled = Enable;
				command.Checked = command.ID == "Check";
				// Count gets "7", which the NumericUpDown bound to it is expected to show as its
				// value; other IDs get their ID followed by "!".
				command.Text = command.ID == "Count" ? "7" : command.ID + "!";
				return true;
			}
		}

		[Fact]
		public void BoundControlsRunTheTargetAndShowItsStatus()
		{
			using (Form form = new Form())
			{
				Button button = new Button();
				RadioButton radio = new RadioButton();
				NumericUpDown updown = new NumericUpDown();
				ToolStrip strip = new ToolStrip();
				ToolStripButton stripButton = new ToolStripButton();
				ToolStripMenuItem menuItem = new ToolStripMenuItem();
				MenuItem oldMenuItem = new MenuItem();
				strip.Items.Add(stripButton);
				strip.Items.Add(menuItem);
				form.Controls.AddRange(new Control[] { button, radio, updown, strip });
				form.Menu = new MainMenu(new[] { oldMenuItem });
				form.Show();

				DispatchController<string> controller = new DispatchController<string>();
				controller.BindCommand("Run", button, stripButton, menuItem, oldMenuItem);
				controller.BindCommand("Check", radio);
				controller.BindCommand("Count", updown);
				Target target = new Target("Run", "Check", "Count");
				controller.CaptureTarget(target);
				// Lets queued window messages run before the controls' state is checked.
				System.Windows.Forms.Application.DoEvents();

				Assert.Equal("Run!", button.Text);
				Assert.Equal("Run!", stripButton.Text);
				Assert.Equal("Run!", menuItem.Text);
				Assert.Equal("Run!", oldMenuItem.Text);
				Assert.True(radio.Checked);
				Assert.Equal(7m, updown.Value);

				button.PerformClick();
				stripButton.PerformClick();
				menuItem.PerformClick();
				oldMenuItem.PerformClick();
				radio.PerformClick();
				// Five entries: the four Run bindings plus the radio's Check; the NumericUpDown is
				// never clicked.
				Assert.Equal(new[] { "Run", "Run", "Run", "Run", "Check" }, target.Executed);

				target.Enable = false;
				controller.QueryStatus();
				System.Windows.Forms.Application.DoEvents();
				Assert.False(button.Enabled);
				Assert.False(stripButton.Enabled);
				Assert.False(oldMenuItem.Enabled);

				// Once the button is unbound, its click no longer reaches the target, so the count
				// stays at 5.
				controller.UnbindCommand("Run", button);
				target.Enable = true;
				button.Enabled = true;
				button.PerformClick();
				Assert.Equal(5, target.Executed.Count);
			}
		}

		[Fact]
		public void TheLastCapturedTargetAnswersFirstAndDefaultsApplyWhenNoneDoes()
		{
			DispatchController<string> controller = new DispatchController<string>();
			DispatchCommand<string> command = controller.GetCommand("Run");
			Target first = new Target("Run");
			Target second = new Target("Run");

			controller.CaptureTarget(first);
			controller.CaptureTarget(second);
			command.Execute();
			// The second target was captured last, so it takes the command and the first never
			// sees it.
			Assert.Single(second.Executed);
			Assert.Empty(first.Executed);

			controller.ReleaseTarget(second);
			command.Execute();
			Assert.Single(first.Executed);

			// No target handles the command: the defaults disable it and leave its text.
			controller.ReleaseTarget(first);
			// With no target left, the command is disabled but keeps the text its last target gave
			// it.
			Assert.False(command.Enabled);
			Assert.Equal("Run!", command.Text);

			controller.CommandDefault.Enabled = true;
			controller.CommandDefault.Text = "Idle";
			controller.QueryStatus();
			Assert.True(command.Enabled);
			Assert.Equal("Idle", command.Text);
		}

		[Fact]
		public void BindingAnItemWithNoBinderFactoryThrows()
		{
			DispatchController<string> controller = new DispatchController<string>();
			// A plain object has no binder factory to bind it with.
			Assert.Throws<System.InvalidOperationException>(() => controller.BindCommand("Run", new object()));
		}
	}
}
