/*
 * A white, bordered panel that shows a status icon, a bold message, a help link and a button that
 * runs the backup policy command. The Message property reads and writes the label directly, so it
 * works only after the constructor has built the child controls.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using Melretro.SQLsafe.Application.ManagementConsole.Properties;
using Melretro.SQLsafe.Infrastructure.UI.Controls;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Panel shown when no backup policies exist; it offers the policy wizard and help on policies.
    /// </summary>
    [ToolboxItem(true)]
    internal class PolicyStatusMessageBox : BaseControl
    {
        private IContainer components;
        private Label lblMessage;
        /// <summary>
        /// A dark gray strip 1 pixel wide at x 64 that divides the 48-pixel icon from the text
        /// column at x 75.
        /// </summary>
        private Panel panel7;
        private StatusIndicatorBox statusIndicatorBox1;
        private LinkLabel linkLabel1;
        private FeatureButton btnCreatePolicy;

        /// <summary>
        /// Replaces the default text "No policies are defined."
        /// </summary>
        public string Message
        {
            get
            {
                return lblMessage.Text;
            }
            set
            {
                lblMessage.Text = value;
            }
        }

        public PolicyStatusMessageBox()
        {
            InitializeComponent();
            // The designer sets the indicator to OK, so this overrides it to Info after
            // InitializeComponent runs.
            statusIndicatorBox1.StatusType = StatusIndicatorType.Info;
        }

        private void PolicyStatusMessageBox_Load(object sender, EventArgs e)
        {
            
        }

        /// <summary>
        /// Only a mouse click is handled; a keyboard press on the button does not open the wizard.
        /// </summary>
        private void btnCreatePolicy_MouseClick(object sender, MouseEventArgs e)
        {
            // Runs the command registered under this dispatch id, which opens the backup policy
            // wizard.
            DispatchController.GetCommand(MainForm.Dispid_BackupPolicy).Execute();
        }

        private void linkLabel1_LinkClicked( object sender, LinkLabelLinkClickedEventArgs e )
        {
            // Shows the help topic on viewing policy status, with this control passed as the
            // owner.
            DocumentationHelper.ShowHelp(this, @"SQLsafe Help\View Status of All Policies.htm");
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds a 335 by 97 panel. SuspendLayout delays layout while the children are added, and
        /// PerformLayout then lays them out in one pass.
        /// </summary>
        private void InitializeComponent()
        {
            lblMessage = new Label();
            panel7 = new Panel();
            statusIndicatorBox1 = new StatusIndicatorBox();
            linkLabel1 = new LinkLabel();
            btnCreatePolicy = new FeatureButton();
            SuspendLayout();
            // 
            // lblMessage
            // 
            lblMessage.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            lblMessage.FlatStyle = FlatStyle.System;
            lblMessage.Font = new Font("Arial", 9F, FontStyle.Bold, GraphicsUnit.Point, 0);
            lblMessage.Location = new Point(75, 10);
            lblMessage.Name = "lblMessage";
            lblMessage.Size = new Size(181, 27);
            lblMessage.TabIndex = 68;
            lblMessage.Text = "No policies are defined.";
            // 
            // panel7
            // 
            panel7.BackColor = Color.DarkGray;
            panel7.Location = new Point(64, 10);
            panel7.Name = "panel7";
            panel7.Size = new Size(1, 77);
            panel7.TabIndex = 67;
            // 
            // statusIndicatorBox1
            // 
            statusIndicatorBox1.Location = new Point(10, 10);
            statusIndicatorBox1.Name = "statusIndicatorBox1";
            statusIndicatorBox1.Size = new Size(48, 48);
            statusIndicatorBox1.StatusType = StatusIndicatorType.OK;
            statusIndicatorBox1.TabIndex = 66;
            // 
            // linkLabel1
            // 
            linkLabel1.AutoSize = true;
            linkLabel1.Font = new Font("Arial", 9F, FontStyle.Regular, GraphicsUnit.Point, 0);
            linkLabel1.Location = new Point(215, 10);
            linkLabel1.Name = "linkLabel1";
            linkLabel1.Size = new Size(99, 15);
            linkLabel1.TabIndex = 71;
            linkLabel1.TabStop = true;
            linkLabel1.Text = "What is a policy?";
            linkLabel1.LinkClicked += new LinkLabelLinkClickedEventHandler(linkLabel1_LinkClicked);
            // 
            // btnCreatePolicy
            // 
            btnCreatePolicy.DescriptionText = "Create a new backup policy";
            btnCreatePolicy.Font = new Font("Tahoma", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            btnCreatePolicy.HeaderText = "Create New Policy";
            btnCreatePolicy.Image = Resources.CreatePolicy_32x32;
            btnCreatePolicy.Location = new Point(75, 47);
            btnCreatePolicy.MinimumSize = new Size(0, 40);
            btnCreatePolicy.Name = "btnCreatePolicy";
            btnCreatePolicy.Size = new Size(250, 40);
            btnCreatePolicy.TabIndex = 72;
            btnCreatePolicy.MouseClick += new MouseEventHandler(btnCreatePolicy_MouseClick);
            // 
            // PolicyStatusMessageBox
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = Color.White;
            BorderStyle = BorderStyle.FixedSingle;
            Controls.Add(btnCreatePolicy);
            Controls.Add(linkLabel1);
            Controls.Add(lblMessage);
            Controls.Add(panel7);
            Controls.Add(statusIndicatorBox1);
            Name = "PolicyStatusMessageBox";
            Padding = new Padding(5);
            Size = new Size(335, 97);
            Load += new EventHandler(PolicyStatusMessageBox_Load);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
