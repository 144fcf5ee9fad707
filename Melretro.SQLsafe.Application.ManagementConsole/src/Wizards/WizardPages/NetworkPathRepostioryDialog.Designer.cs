namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
    partial class NetworkPathRepostioryDialog
    {
        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.Button cancelButton;
        private System.Windows.Forms.Button okButton;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ListView locationsList;
        private System.Windows.Forms.ColumnHeader columnLocation;
        private System.Windows.Forms.ColumnHeader columnSchedule;
        private System.Windows.Forms.ColumnHeader columnPolicyName;
        private System.Windows.Forms.ImageList imageList;
        private Melretro.SQLsafe.Application.ManagementConsole.CustomControls.DialogButtonPanel dialogButtonPanel1;
        private System.Windows.Forms.Label _lblInstructions2;
        private System.Windows.Forms.Panel panel1;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(NetworkPathRepostioryDialog));
            this.cancelButton = new System.Windows.Forms.Button();
            this.okButton = new System.Windows.Forms.Button();
            this.label2 = new System.Windows.Forms.Label();
            this.locationsList = new System.Windows.Forms.ListView();
            this.columnLocation = new System.Windows.Forms.ColumnHeader();
            this.columnPolicyName = new System.Windows.Forms.ColumnHeader();
            this.columnSchedule = new System.Windows.Forms.ColumnHeader();
            this.imageList = new System.Windows.Forms.ImageList(this.components);
            this.dialogButtonPanel1 = new Melretro.SQLsafe.Application.ManagementConsole.CustomControls.DialogButtonPanel();
            this._lblInstructions2 = new System.Windows.Forms.Label();
            this.panel1 = new System.Windows.Forms.Panel();
            this.dialogButtonPanel1.SuspendLayout();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // cancelButton
            // 
            this.cancelButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.cancelButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.cancelButton.Location = new System.Drawing.Point(665, 10);
            this.cancelButton.Name = "cancelButton";
            this.cancelButton.Size = new System.Drawing.Size(75, 23);
            this.cancelButton.TabIndex = 1;
            this.cancelButton.Text = "Cancel";
            this.cancelButton.UseVisualStyleBackColor = true;
            // 
            // okButton
            // 
            this.okButton.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.okButton.Location = new System.Drawing.Point(585, 10);
            this.okButton.Name = "okButton";
            this.okButton.Size = new System.Drawing.Size(75, 23);
            this.okButton.TabIndex = 0;
            this.okButton.Text = "OK";
            this.okButton.UseVisualStyleBackColor = true;
            this.okButton.Click += new System.EventHandler(this.okButton_Click);
            // 
            // label2
            // 
            this.label2.Dock = System.Windows.Forms.DockStyle.Top;
            this.label2.Font = new System.Drawing.Font("Tahoma", 12F);
            this.label2.ForeColor = System.Drawing.Color.FromArgb(0, 51, 153);
            this.label2.Location = new System.Drawing.Point(0, 0);
            this.label2.Name = "label2";
            this.label2.Padding = new System.Windows.Forms.Padding(15, 15, 15, 0);
            this.label2.Size = new System.Drawing.Size(750, 41);
            this.label2.TabIndex = 0;
            this.label2.Text = "Choose a backup file location for your routine restore";
            // 
            // locationsList
            // 
            this.locationsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnLocation,
            this.columnPolicyName,
            this.columnSchedule});
            this.locationsList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.locationsList.FullRowSelect = true;
            this.locationsList.HideSelection = false;
            this.locationsList.LabelEdit = true;
            this.locationsList.Location = new System.Drawing.Point(15, 10);
            this.locationsList.MultiSelect = false;
            this.locationsList.Name = "locationsList";
            this.locationsList.Size = new System.Drawing.Size(720, 261);
            this.locationsList.SmallImageList = this.imageList;
            this.locationsList.TabIndex = 0;
            this.locationsList.UseCompatibleStateImageBehavior = false;
            this.locationsList.View = System.Windows.Forms.View.Details;
            this.locationsList.MouseDoubleClick += new System.Windows.Forms.MouseEventHandler(this.locationList_DoubleClick);
            this.locationsList.AfterLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.locationsList_AfterLabelEdit);
            this.locationsList.SelectedIndexChanged += new System.EventHandler(this.locationList_SelectedIndexChanged);
            this.locationsList.KeyUp += new System.Windows.Forms.KeyEventHandler(this.locationsList_KeyUp);
            this.locationsList.BeforeLabelEdit += new System.Windows.Forms.LabelEditEventHandler(this.locationsList_BeforeLabelEdit);
            // 
            // columnLocation
            // 
            this.columnLocation.Text = "Location";
            this.columnLocation.Width = 405;
            // 
            // columnPolicyName
            // 
            this.columnPolicyName.Text = "From Backup Policy";
            this.columnPolicyName.Width = 142;
            // 
            // columnSchedule
            // 
            this.columnSchedule.Text = "Schedule";
            this.columnSchedule.Width = 377;
            // 
            // imageList
            // 
            this.imageList.ImageStream = ((System.Windows.Forms.ImageListStreamer)(resources.GetObject("imageList.ImageStream")));
            this.imageList.TransparentColor = System.Drawing.Color.Transparent;
            this.imageList.Images.SetKeyName(0, "folder");
            this.imageList.Images.SetKeyName(1, "tape");
            this.imageList.Images.SetKeyName(2, "folders");
            // 
            // dialogButtonPanel1
            // 
            this.dialogButtonPanel1.BackColor = System.Drawing.SystemColors.Control;
            this.dialogButtonPanel1.Controls.Add(this.okButton);
            this.dialogButtonPanel1.Controls.Add(this.cancelButton);
            this.dialogButtonPanel1.Dock = System.Windows.Forms.DockStyle.Bottom;
            this.dialogButtonPanel1.Location = new System.Drawing.Point(0, 357);
            this.dialogButtonPanel1.Name = "dialogButtonPanel1";
            this.dialogButtonPanel1.Size = new System.Drawing.Size(750, 43);
            this.dialogButtonPanel1.TabIndex = 3;
            // 
            // _lblInstructions2
            // 
            this._lblInstructions2.BackColor = System.Drawing.Color.FromArgb(0, 0, 0, 0);
            this._lblInstructions2.Dock = System.Windows.Forms.DockStyle.Top;
            this._lblInstructions2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this._lblInstructions2.ForeColor = System.Drawing.Color.Black;
            this._lblInstructions2.Location = new System.Drawing.Point(0, 41);
            this._lblInstructions2.Margin = new System.Windows.Forms.Padding(0);
            this._lblInstructions2.Name = "_lblInstructions2";
            this._lblInstructions2.Padding = new System.Windows.Forms.Padding(15, 0, 15, 0);
            this._lblInstructions2.Size = new System.Drawing.Size(750, 30);
            this._lblInstructions2.TabIndex = 1;
            this._lblInstructions2.Text = resources.GetString("_lblInstructions2.Text");
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.locationsList);
            this.panel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.panel1.Location = new System.Drawing.Point(0, 71);
            this.panel1.Name = "panel1";
            this.panel1.Padding = new System.Windows.Forms.Padding(15, 10, 15, 15);
            this.panel1.Size = new System.Drawing.Size(750, 286);
            this.panel1.TabIndex = 2;
            // 
            // NetworkPathRepostioryDialog
            // 
            this.AcceptButton = this.okButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.BackColor = System.Drawing.SystemColors.Window;
            this.CancelButton = this.cancelButton;
            this.ClientSize = new System.Drawing.Size(750, 400);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this._lblInstructions2);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.dialogButtonPanel1);
            this.Name = "NetworkPathRepostioryDialog";
            this.Text = "Choose Backup File Location";
            this.dialogButtonPanel1.ResumeLayout(false);
            this.panel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
