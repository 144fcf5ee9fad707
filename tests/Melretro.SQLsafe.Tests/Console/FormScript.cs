using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Tests.Console
{
	/// <summary>
	/// Drives the console's forms as a user does, while their modal dialogs run: the steps run one
	/// after the other from a timer, which keeps ticking inside modal loops; a step returns false to
	/// be tried again on the next tick. Clicks are posted, so that a dialog they open does not hold
	/// the steps up.
	/// </summary>
	internal sealed class FormScript
	{
		private static readonly TimeSpan StepTime = TimeSpan.FromSeconds(60);
		private readonly List<KeyValuePair<string, Func<bool>>> steps = new List<KeyValuePair<string, Func<bool>>>();

		public FormScript Step(string name, Func<bool> step)
		{
			steps.Add(new KeyValuePair<string, Func<bool>>(name, step));
			return this;
		}

		public FormScript Step(string name, Action step)
		{
			return Step(name, () => { step(); return true; });
		}

		/// <summary>Appends the steps of another script.</summary>
		public FormScript Then(FormScript script)
		{
			steps.AddRange(script.steps);
			return this;
		}

		/// <summary>
		/// Runs the steps; a step that throws or does not succeed within a minute fails the script,
		/// and the dialogs open then are cancelled.
		/// </summary>
		public void Run()
		{
			int index = 0;
			bool busy = false;
			Exception failure = null;
			DateTime started = DateTime.UtcNow;
			using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
			{
				timer.Tick += delegate
				{
					if (busy || failure != null || index >= steps.Count)
						return;
					busy = true;
					try
					{
						if (steps[index].Value())
						{
							index++;
							started = DateTime.UtcNow;
						}
						else if (DateTime.UtcNow - started > StepTime)
							throw new TimeoutException("it did not happen within " + StepTime.TotalSeconds + " s");
					}
					catch (Exception ex)
					{
						failure = new InvalidOperationException("Step \"" + steps[index].Key + "\": " + ex.Message, ex);
						foreach (Form form in System.Windows.Forms.Application.OpenForms.Cast<Form>().Where(f => f.Modal).Reverse().ToList())
							form.BeginInvoke((MethodInvoker)delegate { form.DialogResult = DialogResult.Cancel; });
					}
					finally
					{
						busy = false;
					}
				};
				timer.Start();
				while (failure == null && index < steps.Count)
				{
					System.Windows.Forms.Application.DoEvents();
					Thread.Sleep(20);
				}
			}
			if (failure != null)
				throw failure;
		}

		/// <summary>The last form of the type that is open and shown.</summary>
		public static T Open<T>() where T : Form
		{
			return System.Windows.Forms.Application.OpenForms.OfType<T>().LastOrDefault(f => f.Visible);
		}

		/// <summary>The message box shown with the caption, or null.</summary>
		public static Form MessageBox(string caption)
		{
			return System.Windows.Forms.Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Visible && f.GetType().Name == "MessageBoxForm" && f.Text == caption);
		}

		/// <summary>A message box's text (Mono's message box draws it, from this field).</summary>
		public static string MessageText(Form box)
		{
			return (string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box);
		}

		/// <summary>Once the message box with the caption shows, checks that it holds the text and closes it.</summary>
		public static bool Acknowledge(string caption, string text)
		{
			Form box = MessageBox(caption);
			if (box == null)
				return false;
			Xunit.Assert.Contains(text, MessageText(box));
			Click(Button(box, "OK"));
			return true;
		}

		public static T Find<T>(Control parent, string name) where T : Control
		{
			T control = parent.Controls.Find(name, true).OfType<T>().FirstOrDefault();
			if (control == null)
				throw new InvalidOperationException(parent.Name + " has no " + typeof(T).Name + " " + name);
			return control;
		}

		/// <summary>The button whose text (without its access key mark) is given.</summary>
		public static Button Button(Control parent, string text)
		{
			Button button = All(parent).OfType<Button>().FirstOrDefault(b => b.Text.Replace("&", "") == text);
			if (button == null)
				throw new InvalidOperationException(parent.Text + " has no button " + text);
			return button;
		}

		/// <summary>Clicks the button once the messages in hand are handled.</summary>
		public static void Click(Button button)
		{
			button.BeginInvoke((MethodInvoker)button.PerformClick);
		}

		public static void Click(Control owner, ToolStripItem item)
		{
			owner.BeginInvoke((MethodInvoker)item.PerformClick);
		}

		internal static IEnumerable<Control> All(Control parent)
		{
			foreach (Control child in parent.Controls)
			{
				yield return child;
				foreach (Control grandChild in All(child))
					yield return grandChild;
			}
		}
	}
}
