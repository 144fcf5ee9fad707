/*
 * Shows one view per application mode inside a white pane and switches the visible view to match
 * the model's current mode. The constructor registers four titled views with a view manager docked
 * to fill the pane. On Load the pane subscribes to the model's mode-change event and applies the
 * current mode. Each change then flows through UpdateContent, which selects the matching view. An
 * ObjectDisposedException at any of these points is caught and ignored.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    [ToolboxItem(true)]
    internal class ContentPane : BaseControl
    {
        #region Fields

        /// <summary>
        /// Keyed by ApplicationMode, so selecting a mode picks the view registered for it in the
        /// constructor.
        /// </summary>
        private readonly ViewManagerControl<ApplicationMode> views;
        private System.ComponentModel.IContainer components;

        #endregion

        #region Constructors

        public ContentPane()
        {
            InitializeComponent();
            views = new ViewManagerControl<ApplicationMode>();

            views.AddView(ApplicationMode.Overview, new ViewItem("Operation Status", new ServerView()));
            views.AddView(ApplicationMode.Policy, new ViewItem("Policy Status", new PoliciesStatusView()));
            views.AddView(ApplicationMode.AgentManagement, new ViewItem("Agent Management", new AgentStatusView()));
            views.AddView(ApplicationMode.Reports, new ViewItem("Reports", new BaseControl()));
            views.Dock = DockStyle.Fill;

            this.Controls.Add(views);
        }

        #endregion

        #region Methods

        #region Event Handlers

        private void ContentPane_Load(object sender, EventArgs e)
        {
            try
            {
                // With no model the pane neither subscribes nor selects a view.
                if (model != null)
                {
                    model.ApplicationModeChanged += Model_ApplicationModeChanged;
                    // Subscribing and then applying the current mode covers both the starting mode
                    // and every later change.
                    UpdateContent(model.ApplicationMode);
                }
            }
            catch (ObjectDisposedException)
            {
            }
        }

        private void Model_ApplicationModeChanged(object sender, ApplicationModeChangedEventArgs e)
        {
            try
            {
                // Uses the mode carried by the event arguments rather than reading the model
                // again.
                UpdateContent(e.ApplicationMode);
            }
            catch (ObjectDisposedException)
            {
            }
        }

        #endregion

        #region Private Methods

        private void UpdateContent(ApplicationMode applicationMode)
        {
            try
            {
                // Setting SelectedView chooses the view registered for this mode, and Update is
                // then called on the manager.
                views.SelectedView = applicationMode;
                views.Update();
            }
            catch (ObjectDisposedException)
            {
            }
        }

        #endregion

        #region Component Designer generated code

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit dispose and only if it
            // exists.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // ContentPane
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.White;
            this.Name = "ContentPane";
            this.Size = new System.Drawing.Size(366, 226);
            this.Load += new System.EventHandler(this.ContentPane_Load);
            this.ResumeLayout(false);
        }

        #endregion

        #endregion
    }
}
