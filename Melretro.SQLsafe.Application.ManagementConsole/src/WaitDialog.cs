/*
 * Runs a caller's action on a background thread and shows a modal wait window only if the action
 * outlasts a delay. ShowDialog starts the thread, then pumps messages while polling the shared
 * done flag until the delay ends. If the action has finished by then, its exception, if any, is
 * rethrown on the caller's thread. Otherwise the form is shown, and its timer polls the same flag
 * and closes it, while Cancel marks the action done and aborts the thread.
 */
using System;
using System.Windows.Forms;
using System.Threading;
using System.ComponentModel;
using System.Drawing;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    internal class WaitDialog : BaseForm
    {
        /// <summary>
        /// Volatile because the worker thread sets it in its finally block while the UI thread
        /// polls it.
        /// </summary>
        private volatile bool threadDone = false;
        private Thread thread;
        /// <summary>
        /// Written by the worker thread's catch block and read by ShowDialog; stays null on success
        /// or abort.
        /// </summary>
        private Exception error;

        private IContainer components = null;
        private Button cancel;
        private Label message;
        private LoadingCircle throbber;
        private BackgroundWorker worker;
        private System.Windows.Forms.Timer timer;

        /// <summary>
        /// Instances come only from the static ShowDialog. The designer leaves the throbber
        /// inactive, so the constructor turns it on here.
        /// </summary>
        private WaitDialog()
        {
            InitializeComponent();
            throbber.StylePreset = LoadingCircle.StylePresets.Custom;
            throbber.SpokeThickness = 3;
            throbber.InnerCircleRadius = 11;
            throbber.OuterCircleRadius = 14;
            throbber.NumberSpoke = 36;
            throbber.Active = true;
        }

        /// <summary>
        /// Returns OK when the action finishes and Cancel when the user cancels. With a delay of
        /// zero or less, the polling loop is skipped and the window shows at once unless the action
        /// is already done.
        /// </summary>
        public static DialogResult ShowDialog(IWin32Window owner, int delay, string title, string message, MethodInvoker action)
        {
            // Delay is in seconds. With delay 2 and polling every 100 ms, the window appears only
            // if the action runs past about 2 seconds.
            DateTime waitTime = DateTime.Now.AddSeconds(delay);
            using (var dialog = new WaitDialog())
            {
                dialog.Text = title;
                dialog.message.Text = message;
                // The abort from cancel_Click is swallowed so that it is not recorded as an error;
                // the finally block marks the action done on every exit path.
                dialog.thread = new Thread(() =>
                {
                    try
                    {
                        action();
                    }
                    catch (ThreadAbortException) { /* ignore abort */ }
                    catch (Exception ex) { dialog.error = ex; }
                    finally { dialog.threadDone = true; }
                });
                // A background thread does not keep the process alive if the action never returns.
                dialog.thread.IsBackground = true;
                dialog.thread.Start();

                // wait up to 'delay' seconds to return, return if action is complete in that time span
                while (waitTime > DateTime.Now && !dialog.threadDone)
                {
                    // Pumping messages keeps the owner responsive before any window is shown.
                    System.Windows.Forms.Application.DoEvents();
                    Thread.Sleep(100);
                }

                if (dialog.threadDone)
                {
                    if (dialog.error != null) throw dialog.error;
                    return DialogResult.OK;
                }

                // Blocks until timer_Tick sees the thread done and closes the window, or Cancel is
                // pressed.
                DialogResult result = dialog.ShowDialog(owner);
                // After Cancel, any recorded error is dropped.
                if (result != DialogResult.Cancel && dialog.error != null) throw dialog.error;
                return result;
            }
        }

        #region Event Handlers

        private void cancel_Click(object sender, EventArgs e)
        {
            // Stopping the timer first keeps timer_Tick from closing the form with OK once
            // threadDone is set below.
            cancel.Enabled = false;
            timer.Enabled = false;
            System.Windows.Forms.Application.DoEvents();
            DialogResult = DialogResult.Cancel;
            threadDone = true;
            if (thread != null && thread.IsAlive) thread.Abort();
        }

        private void timer_Tick(object sender, EventArgs e)
        {
            if (threadDone)
            {
                // Keeps a Cancel result already set by cancel_Click.
                if (DialogResult == DialogResult.None) DialogResult = DialogResult.OK;
                timer.Enabled = false;
                Close();
            }
        }

        private void WaitDialog_Load(object sender, EventArgs e)
        {
            // Polling starts only once the form loads, so the tick's Close runs only after the
            // window is shown.
            timer.Enabled = true;
        }

        #endregion

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Cancel is both AcceptButton and CancelButton, so Enter and Escape both cancel. The timer
        /// keeps the default WinForms interval of 100 ms.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new Container();
            this.cancel = new Button();
            this.message = new Label();
            this.worker = new BackgroundWorker();
            this.timer = new System.Windows.Forms.Timer(this.components);
            this.throbber = new LoadingCircle();
            this.SuspendLayout();
            //
            // cancel
            //
            this.cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.cancel.DialogResult = DialogResult.Cancel;
            this.cancel.Location = new Point(384, 10);
            this.cancel.Name = "cancel";
            this.cancel.Size = new Size(75, 23);
            this.cancel.TabIndex = 2;
            this.cancel.Text = "Cancel";
            this.cancel.UseVisualStyleBackColor = true;
            this.cancel.Click += new EventHandler(this.cancel_Click);
            //
            // message
            //
            this.message.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.message.Location = new Point(50, 10);
            this.message.Name = "message";
            this.message.Size = new Size(324, 80);
            this.message.TabIndex = 1;
            this.message.Text = "Message";
            //
            // worker
            //
            this.worker.WorkerSupportsCancellation = true;
            //
            // timer
            //
            this.timer.Tick += new EventHandler(this.timer_Tick);
            //
            // throbber
            //
            this.throbber.Active = false;
            this.throbber.Color = Color.Green;
            this.throbber.InnerCircleRadius = 11;
            this.throbber.Location = new Point(10, 10);
            this.throbber.Margin = new Padding(0);
            this.throbber.Name = "throbber";
            this.throbber.NumberSpoke = 36;
            this.throbber.OuterCircleRadius = 14;
            this.throbber.RotationSpeed = 33;
            this.throbber.Size = new Size(32, 32);
            this.throbber.SpokeThickness = 3;
            this.throbber.TabIndex = 0;
            this.throbber.Text = "loadingCircle1";
            //
            // WaitDialog
            //
            this.AcceptButton = this.cancel;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.CancelButton = this.cancel;
            this.ClientSize = new Size(469, 100);
            this.ControlBox = false;
            this.Controls.Add(this.message);
            this.Controls.Add(this.cancel);
            this.Controls.Add(this.throbber);
            this.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WaitDialog";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = FormStartPosition.CenterParent;
            this.Text = "Title";
            this.Load += new EventHandler(this.WaitDialog_Load);
            this.ResumeLayout(false);
        }

        #endregion
    }
}
