/*
 * A WinForms dialog asks for a user name and password for a given host and, when closed with OK,
 * turns them into a WindowsIdentityToken through AuthenticationHelper. The constructor builds the
 * controls, stores the host and fills the title and "Connecting to" label from it. Each edit of
 * the name box re-checks whether OK may be pressed. On closing, the FormClosing handler builds the
 * identity if GenerateWindowsIdentity is set. If building it throws, the handler shows the error
 * and keeps the dialog open. Callers read WindowsIdentity after the dialog returns OK.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Security.Principal;
using System.Windows.Forms;


using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Windows authentication dialog.
    /// </summary>
    internal class WindowsAuthDialog : BaseDialog
    {
        #region fields

        private string hostName;
        private WindowsIdentityToken windowsIdentity;
        private bool generateWindowsIdentity;

        private IContainer components;
        private TextBox authPassword;
        private Label authNameLabel;
        private TextBox authName;
        private Label connectingTo;
        private Button cancelButton;
        private Button okButton;
        private GradientThrobber throbber;
        private Label message;

        #endregion

        #region constructor

        /// <summary>
        /// Default constructor.
        /// </summary>
        /// <param name="hostName">Name of the host to connect to</param>
        public WindowsAuthDialog(string hostName)
        {
            ArgumentHelper.AssertNotNullOrEmpty(hostName, "hostName");
            // Must run before UpdateText and EnableButtons, which both read controls created here.
            InitializeComponent();

            this.hostName = hostName;
            windowsIdentity = null;
            // On by default, so an OK close produces an identity unless the caller turns this off
            // before showing the dialog.
            generateWindowsIdentity = true;
            UpdateText();
            EnableButtons();
        }

        #endregion

        #region properties

        /// <summary>
        /// The message to display.
        /// </summary>
        public string Message
        {
            get { return message.Text; }
            // Null is stored as an empty string, so the getter never returns null.
            set { message.Text = value == null ? string.Empty : value; }
        }

        /// <summary>
        /// The host name to connect to.
        /// </summary>
        public string HostName
        {
            get { return hostName; }
            set 
            { 
                ArgumentHelper.AssertNotNullOrEmpty(value, "HostName");
                hostName = value;
                // Keeps the window title and the "Connecting to" label in step with the new host.
                UpdateText();
            }
        }

        /// <summary>
        /// The user name used for impersonation.
        /// </summary>
        public string UserName
        {
            get { return authName.Text; }
            set { authName.Text = value == null ? string.Empty : value; }
        }

        /// <summary>
        /// The password using for impersonation.
        /// </summary>
        public string Password
        {
            get { return authPassword.Text; }
            set { authPassword.Text = value == null ? string.Empty : value; }
        }

        /// <summary>
        /// Windows identity from during impersonation.
        /// </summary>
        public WindowsIdentityToken WindowsIdentity
        {
            // Null unless the last close was OK, generation was on and the identity was built
            // without error.
            get { return windowsIdentity; }
        }

        /// <summary>
        /// Should we generate an identity on close.
        /// </summary>
        public bool GenerateWindowsIdentity
        {
            get { return generateWindowsIdentity; }
            set { generateWindowsIdentity = value; }
        }

        #endregion

        #region private methods

        private void UpdateText()
        {
            this.Text = string.Format("Connect to {0}", hostName);
            connectingTo.Text = string.Format("Connecting to {0}", hostName);
        }

        private void EnableButtons()
        {
            // Whitespace-only names leave OK disabled; for example "  " trims to length 0.
            okButton.Enabled = authName.Text.Trim().Length > 0;
        }

        #endregion

        #region event handlers

        private void WindowsAuthDialog_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cleared first so a cancelled close or a failed attempt never leaves a token from an
            // earlier close.
            windowsIdentity = null;

            if (generateWindowsIdentity && DialogResult == System.Windows.Forms.DialogResult.OK)
            {
                try
                {
                    // The same password is used to obtain the identity and is also stored in the
                    // token alongside it.
                    windowsIdentity = new WindowsIdentityToken(
                        AuthenticationHelper.GetCurrentIdentity(UserName, Password), Password);
                }
                catch (Exception ex)
                {
                    MessageDialog.Show(this, ex.Message, this.Text, MessageBoxType.Error, System.Windows.Forms.MessageBoxButtons.OK);
                    // Resetting DialogResult and cancelling the close keep the dialog open, so the
                    // user can correct the credentials and press OK again.
                    this.DialogResult = System.Windows.Forms.DialogResult.None;
                    e.Cancel = true;
                }
            }
        }

        private void WindowsAuthDialog_HelpRequested(object sender, HelpEventArgs hlpevent)
        {
            // Marks the request handled so it does not pass on to a parent control.
            hlpevent.Handled = true;
        }

        private void authName_TextChanged(object sender, EventArgs e)
        {
            // Wired to the name box in InitializeComponent, so OK tracks every keystroke.
            EnableButtons();
        }

        #endregion

        #region designer

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// OK and Cancel carry DialogResults and are the AcceptButton and CancelButton, so Enter
        /// and Escape also close the dialog through FormClosing.
        /// </summary>
        private void InitializeComponent()
        {
            this.throbber = new GradientThrobber();
            this.message = new Label();
            this.authPassword = new TextBox();
            this.authNameLabel = new Label();
            this.authName = new TextBox();
            this.connectingTo = new Label();
            this.cancelButton = new Button();
            this.okButton = new Button();
            Panel panel2 = new Panel();
            PictureBox pictureBox1 = new PictureBox();
            Label label5 = new Label();
            panel2.SuspendLayout();
            ((ISupportInitialize)pictureBox1).BeginInit();
            this.SuspendLayout();
            // 
            // panel2
            // 
            panel2.BackColor = SystemColors.Window;
            panel2.BackgroundImage = Properties.Resources.dialog_horz;
            panel2.BackgroundImageLayout = ImageLayout.Stretch;
            panel2.Controls.Add(this.throbber);
            panel2.Controls.Add(pictureBox1);
            panel2.Controls.Add(this.message);
            panel2.Dock = DockStyle.Top;
            panel2.Location = new Point(0, 0);
            panel2.Name = "panel2";
            panel2.Size = new Size(324, 52);
            panel2.TabIndex = 0;
            // 
            // throbber
            // 
            this.throbber.Color1 = Color.Orange;
            this.throbber.Color2 = Color.Chocolate;
            this.throbber.Dock = DockStyle.Bottom;
            this.throbber.Location = new Point(0, 50);
            this.throbber.Name = "throbber";
            this.throbber.Position = 0F;
            this.throbber.Size = new Size(324, 2);
            this.throbber.Speed = 30D;
            this.throbber.Step = 5F;
            this.throbber.TabIndex = 1;
            this.throbber.TabStop = false;
            // 
            // pictureBox1
            // 
            pictureBox1.BackColor = Color.Transparent;
            pictureBox1.Image = Properties.Resources.keys;
            pictureBox1.Location = new Point(10, 10);
            pictureBox1.Margin = new Padding(0);
            pictureBox1.Name = "pictureBox1";
            pictureBox1.Size = new Size(32, 32);
            pictureBox1.SizeMode = PictureBoxSizeMode.AutoSize;
            pictureBox1.TabIndex = 14;
            pictureBox1.TabStop = false;
            // 
            // message
            // 
            this.message.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            this.message.BackColor = Color.Transparent;
            this.message.Font = new Font("Tahoma", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.message.Location = new Point(48, 10);
            this.message.Name = "message";
            this.message.Size = new Size(267, 43);
            this.message.TabIndex = 15;
            this.message.Text = "[message]";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.Location = new Point(10, 124);
            label5.Margin = new Padding(0);
            label5.Name = "label5";
            label5.Size = new Size(57, 13);
            label5.TabIndex = 4;
            label5.Text = "&Password:";
            // 
            // authPassword
            // 
            this.authPassword.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.authPassword.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.authPassword.Location = new Point(107, 121);
            this.authPassword.Margin = new Padding(0);
            this.authPassword.Name = "authPassword";
            this.authPassword.Size = new Size(207, 21);
            this.authPassword.TabIndex = 5;
            this.authPassword.UseSystemPasswordChar = true;
            // 
            // authNameLabel
            // 
            this.authNameLabel.AutoSize = true;
            this.authNameLabel.Location = new Point(10, 96);
            this.authNameLabel.Margin = new Padding(0);
            this.authNameLabel.Name = "authNameLabel";
            this.authNameLabel.Size = new Size(62, 13);
            this.authNameLabel.TabIndex = 2;
            this.authNameLabel.Text = "&User name:";
            // 
            // authName
            // 
            this.authName.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            this.authName.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            this.authName.Location = new Point(107, 93);
            this.authName.Margin = new Padding(0);
            this.authName.Name = "authName";
            this.authName.Size = new Size(207, 21);
            this.authName.TabIndex = 3;
            this.authName.TextChanged += new EventHandler(this.authName_TextChanged);
            // 
            // connectingTo
            // 
            this.connectingTo.AutoSize = true;
            this.connectingTo.Location = new Point(10, 67);
            this.connectingTo.Margin = new Padding(0);
            this.connectingTo.Name = "connectingTo";
            this.connectingTo.Size = new Size(77, 13);
            this.connectingTo.TabIndex = 1;
            this.connectingTo.Text = "Connecting to ";
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.cancelButton.BackColor = SystemColors.Control;
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new Point(239, 173);
            this.cancelButton.Margin = new Padding(0);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new Size(75, 23);
            this.cancelButton.TabIndex = 7;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
            this.okButton.BackColor = SystemColors.Control;
            this.okButton.DialogResult = System.Windows.Forms.DialogResult.OK;
            this.okButton.Location = new Point(159, 173);
            this.okButton.Margin = new Padding(0);
            this.okButton.Name = "okButton";
            this.okButton.Size = new Size(75, 23);
            this.okButton.TabIndex = 6;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            // 
            // WindowsAuthDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new SizeF(6F, 13F);
            this.CancelButton = this.cancelButton;
            this.ClientSize = new Size(324, 206);
            this.Controls.Add(this.cancelButton);
            this.Controls.Add(this.okButton);
            this.Controls.Add(this.connectingTo);
            this.Controls.Add(this.authPassword);
            this.Controls.Add(this.authNameLabel);
            this.Controls.Add(this.authName);
            this.Controls.Add(label5);
            this.Controls.Add(panel2);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.Name = "WindowsAuthDialog";
            this.Text = "Connect to";
            this.FormClosing += new FormClosingEventHandler(this.WindowsAuthDialog_FormClosing);
            this.HelpRequested += new HelpEventHandler(this.WindowsAuthDialog_HelpRequested);
            panel2.ResumeLayout(false);
            panel2.PerformLayout();
            ((ISupportInitialize)pictureBox1).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
