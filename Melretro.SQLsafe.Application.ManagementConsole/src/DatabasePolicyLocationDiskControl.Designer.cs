using System.Windows.Forms;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    partial class DatabasePolicyLocationDiskControl
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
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
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.label1 = new System.Windows.Forms.Label();
            this.txtArchiveLocation = new System.Windows.Forms.TextBox();
            this.btnBrowse = new System.Windows.Forms.Button();
            this.cbDeleteOldArchives = new System.Windows.Forms.CheckBox();
            this.deleteScalar = new System.Windows.Forms.NumericUpDown();
            this.cmbDeleteTimeframe = new System.Windows.Forms.ComboBox();
            this.appendOverwrite = new System.Windows.Forms.ComboBox();
            this.label9 = new System.Windows.Forms.Label();
            this.btnEditCredential = new System.Windows.Forms.Button();
            this.label3 = new System.Windows.Forms.Label();
            this.cbEnableMirrors = new System.Windows.Forms.CheckBox();
            this.cmbDeleteTimeframeMirrors = new System.Windows.Forms.ComboBox();
            this.deleteScalarMirrors = new System.Windows.Forms.NumericUpDown();
            this.cbDeleteOldMirrors = new System.Windows.Forms.CheckBox();
            this.cbAbortOnFailure = new System.Windows.Forms.CheckBox();
            this.btnBrowseMirror2 = new System.Windows.Forms.Button();
            this.txtMirrorPath2 = new System.Windows.Forms.TextBox();
            this.btnBrowseMirror1 = new System.Windows.Forms.Button();
            this.txtMirrorPath1 = new System.Windows.Forms.TextBox();
            this.label2 = new System.Windows.Forms.Label();
            this.lblCredential = new System.Windows.Forms.TextBox();
            this.cbRetryWrites = new System.Windows.Forms.CheckBox();
            this.btnConfigureRetry = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.pnlMirrors = new System.Windows.Forms.GroupBox();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            ((System.ComponentModel.ISupportInitialize)(this.deleteScalar)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.deleteScalarMirrors)).BeginInit();
            this.groupBox1.SuspendLayout();
            this.pnlMirrors.SuspendLayout();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(10, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(53, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Filename:";
            // 
            // txtArchiveLocation
            // 
            this.txtArchiveLocation.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtArchiveLocation.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtArchiveLocation.Location = new System.Drawing.Point(136, 20);
            this.txtArchiveLocation.MaxLength = 1024;
            this.txtArchiveLocation.Name = "txtArchiveLocation";
            this.txtArchiveLocation.Size = new System.Drawing.Size(429, 21);
            this.txtArchiveLocation.TabIndex = 1;
            this.txtArchiveLocation.TextChanged += new System.EventHandler(this.UpdateModel);
            this.txtArchiveLocation.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtArchiveLocation_KeyDown);
            this.txtArchiveLocation.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtArchiveLocation_KeyPress);
            // 
            // btnBrowse
            // 
            this.btnBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnBrowse.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnBrowse.Location = new System.Drawing.Point(571, 20);
            this.btnBrowse.Name = "btnBrowse";
            this.btnBrowse.Size = new System.Drawing.Size(23, 21);
            this.btnBrowse.TabIndex = 2;
            this.btnBrowse.Tag = "";
            this.btnBrowse.Text = "...";
            this.btnBrowse.UseVisualStyleBackColor = true;
            this.btnBrowse.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // cbDeleteOldArchives
            // 
            this.cbDeleteOldArchives.AutoSize = true;
            this.cbDeleteOldArchives.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbDeleteOldArchives.Location = new System.Drawing.Point(137, 49);
            this.cbDeleteOldArchives.Name = "cbDeleteOldArchives";
            this.cbDeleteOldArchives.Size = new System.Drawing.Size(139, 17);
            this.cbDeleteOldArchives.TabIndex = 3;
            this.cbDeleteOldArchives.Text = "Remove files older than";
            this.cbDeleteOldArchives.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.cbDeleteOldArchives.UseVisualStyleBackColor = true;
            this.cbDeleteOldArchives.CheckedChanged += new System.EventHandler(this.cbDeleteOldArchives_CheckedChanged);
            // 
            // deleteScalar
            // 
            this.deleteScalar.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.deleteScalar.Location = new System.Drawing.Point(276, 47);
            this.deleteScalar.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.deleteScalar.Name = "deleteScalar";
            this.deleteScalar.Size = new System.Drawing.Size(54, 21);
            this.deleteScalar.TabIndex = 4;
            this.deleteScalar.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.deleteScalar.ValueChanged += new System.EventHandler(this.UpdateModel);
            this.deleteScalar.MouseDown += new System.Windows.Forms.MouseEventHandler(this.deleteScalar_MouseDown);
            this.deleteScalar.MouseUp += new System.Windows.Forms.MouseEventHandler(this.deleteScalar_MouseUp);
            // 
            // cmbDeleteTimeframe
            // 
            this.cmbDeleteTimeframe.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDeleteTimeframe.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cmbDeleteTimeframe.FormattingEnabled = true;
            this.cmbDeleteTimeframe.Items.AddRange(new object[] {
            "Minutes",
            "Hours",
            "Days",
            "Weeks",
            "Months"});
            this.cmbDeleteTimeframe.Location = new System.Drawing.Point(337, 47);
            this.cmbDeleteTimeframe.Name = "cmbDeleteTimeframe";
            this.cmbDeleteTimeframe.Size = new System.Drawing.Size(128, 21);
            this.cmbDeleteTimeframe.TabIndex = 5;
            this.cmbDeleteTimeframe.SelectedIndexChanged += new System.EventHandler(this.UpdateModel);
            // 
            // appendOverwrite
            // 
            this.appendOverwrite.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.appendOverwrite.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.appendOverwrite.FormattingEnabled = true;
            this.appendOverwrite.Items.AddRange(new object[] {
            "Append",
            "Overwrite"});
            this.appendOverwrite.Location = new System.Drawing.Point(137, 20);
            this.appendOverwrite.Name = "appendOverwrite";
            this.appendOverwrite.Size = new System.Drawing.Size(106, 21);
            this.appendOverwrite.TabIndex = 1;
            this.appendOverwrite.SelectedIndexChanged += new System.EventHandler(this.UpdateModel);
            // 
            // label9
            // 
            this.label9.AutoSize = true;
            this.label9.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label9.Location = new System.Drawing.Point(10, 51);
            this.label9.Name = "label9";
            this.label9.Size = new System.Drawing.Size(112, 13);
            this.label9.TabIndex = 2;
            this.label9.Text = "Access Filesystem As:";
            // 
            // btnEditCredential
            // 
            this.btnEditCredential.BackColor = System.Drawing.SystemColors.Control;
            this.btnEditCredential.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnEditCredential.Location = new System.Drawing.Point(391, 46);
            this.btnEditCredential.Name = "btnEditCredential";
            this.btnEditCredential.Size = new System.Drawing.Size(80, 23);
            this.btnEditCredential.TabIndex = 4;
            this.btnEditCredential.Text = "Account...";
            this.btnEditCredential.UseVisualStyleBackColor = true;
            this.btnEditCredential.Click += new System.EventHandler(this.btnEditCredential_Click);
            // 
            // label3
            // 
            this.label3.AutoSize = true;
            this.label3.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label3.Location = new System.Drawing.Point(10, 23);
            this.label3.Name = "label3";
            this.label3.Size = new System.Drawing.Size(89, 13);
            this.label3.TabIndex = 0;
            this.label3.Text = "If Archive Exists:";
            // 
            // cbEnableMirrors
            // 
            this.cbEnableMirrors.AutoSize = true;
            this.cbEnableMirrors.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.cbEnableMirrors.Location = new System.Drawing.Point(18, 209);
            this.cbEnableMirrors.Name = "cbEnableMirrors";
            this.cbEnableMirrors.Size = new System.Drawing.Size(113, 17);
            this.cbEnableMirrors.TabIndex = 3;
            this.cbEnableMirrors.Text = "Mirror Archives";
            this.cbEnableMirrors.UseVisualStyleBackColor = true;
            this.cbEnableMirrors.CheckedChanged += new System.EventHandler(this.UpdateModel);
            // 
            // cmbDeleteTimeframeMirrors
            // 
            this.cmbDeleteTimeframeMirrors.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.cmbDeleteTimeframeMirrors.FormattingEnabled = true;
            this.cmbDeleteTimeframeMirrors.Items.AddRange(new object[] {
            "Minutes",
            "Hours",
            "Days",
            "Weeks",
            "Months"});
            this.cmbDeleteTimeframeMirrors.Location = new System.Drawing.Point(369, 75);
            this.cmbDeleteTimeframeMirrors.Name = "cmbDeleteTimeframeMirrors";
            this.cmbDeleteTimeframeMirrors.Size = new System.Drawing.Size(128, 21);
            this.cmbDeleteTimeframeMirrors.TabIndex = 8;
            this.cmbDeleteTimeframeMirrors.SelectedIndexChanged += new System.EventHandler(this.UpdateModel);
            // 
            // deleteScalarMirrors
            // 
            this.deleteScalarMirrors.Location = new System.Drawing.Point(308, 75);
            this.deleteScalarMirrors.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.deleteScalarMirrors.Name = "deleteScalarMirrors";
            this.deleteScalarMirrors.Size = new System.Drawing.Size(54, 21);
            this.deleteScalarMirrors.TabIndex = 7;
            this.deleteScalarMirrors.Value = new decimal(new int[] {
            1,
            0,
            0,
            0});
            this.deleteScalarMirrors.ValueChanged += new System.EventHandler(this.UpdateModel);
            this.deleteScalarMirrors.MouseDown += new System.Windows.Forms.MouseEventHandler(this.deleteScalarMirrors_MouseDown);
            this.deleteScalarMirrors.MouseUp += new System.Windows.Forms.MouseEventHandler(this.deleteScalarMirrors_MouseUp);
            // 
            // cbDeleteOldMirrors
            // 
            this.cbDeleteOldMirrors.AutoSize = true;
            this.cbDeleteOldMirrors.Location = new System.Drawing.Point(137, 77);
            this.cbDeleteOldMirrors.Name = "cbDeleteOldMirrors";
            this.cbDeleteOldMirrors.Size = new System.Drawing.Size(170, 17);
            this.cbDeleteOldMirrors.TabIndex = 6;
            this.cbDeleteOldMirrors.Text = "Remove mirror files older than";
            this.cbDeleteOldMirrors.TextAlign = System.Drawing.ContentAlignment.TopCenter;
            this.cbDeleteOldMirrors.UseVisualStyleBackColor = true;
            this.cbDeleteOldMirrors.CheckedChanged += new System.EventHandler(this.cbDeleteOldMirrors_CheckedChanged);
            // 
            // cbAbortOnFailure
            // 
            this.cbAbortOnFailure.AutoSize = true;
            this.cbAbortOnFailure.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.cbAbortOnFailure.Location = new System.Drawing.Point(137, 102);
            this.cbAbortOnFailure.Name = "cbAbortOnFailure";
            this.cbAbortOnFailure.Size = new System.Drawing.Size(259, 17);
            this.cbAbortOnFailure.TabIndex = 9;
            this.cbAbortOnFailure.Text = "Abort backup if a mirror location reports a failure";
            this.cbAbortOnFailure.UseVisualStyleBackColor = true;
            this.cbAbortOnFailure.CheckedChanged += new System.EventHandler(this.UpdateModel);
            // 
            // btnBrowseMirror2
            // 
            this.btnBrowseMirror2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowseMirror2.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnBrowseMirror2.Location = new System.Drawing.Point(571, 48);
            this.btnBrowseMirror2.Name = "btnBrowseMirror2";
            this.btnBrowseMirror2.Size = new System.Drawing.Size(23, 21);
            this.btnBrowseMirror2.TabIndex = 5;
            this.btnBrowseMirror2.Tag = "";
            this.btnBrowseMirror2.Text = "...";
            this.btnBrowseMirror2.UseVisualStyleBackColor = true;
            this.btnBrowseMirror2.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // txtMirrorPath2
            // 
            this.txtMirrorPath2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMirrorPath2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtMirrorPath2.Location = new System.Drawing.Point(136, 48);
            this.txtMirrorPath2.MaxLength = 1024;
            this.txtMirrorPath2.Name = "txtMirrorPath2";
            this.txtMirrorPath2.Size = new System.Drawing.Size(429, 21);
            this.txtMirrorPath2.TabIndex = 4;
            this.txtMirrorPath2.TextChanged += new System.EventHandler(this.UpdateModel);
            this.txtMirrorPath2.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtMirrorLocation_KeyDown);
            this.txtMirrorPath2.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtMirrorLocation_KeyPress);
            // 
            // btnBrowseMirror1
            // 
            this.btnBrowseMirror1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.btnBrowseMirror1.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.btnBrowseMirror1.Location = new System.Drawing.Point(571, 21);
            this.btnBrowseMirror1.Name = "btnBrowseMirror1";
            this.btnBrowseMirror1.Size = new System.Drawing.Size(23, 21);
            this.btnBrowseMirror1.TabIndex = 3;
            this.btnBrowseMirror1.Tag = "";
            this.btnBrowseMirror1.Text = "...";
            this.btnBrowseMirror1.UseVisualStyleBackColor = true;
            this.btnBrowseMirror1.Click += new System.EventHandler(this.btnBrowse_Click);
            // 
            // txtMirrorPath1
            // 
            this.txtMirrorPath1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.txtMirrorPath1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.txtMirrorPath1.Location = new System.Drawing.Point(136, 20);
            this.txtMirrorPath1.MaxLength = 1024;
            this.txtMirrorPath1.Name = "txtMirrorPath1";
            this.txtMirrorPath1.Size = new System.Drawing.Size(429, 21);
            this.txtMirrorPath1.TabIndex = 2;
            this.txtMirrorPath1.TextChanged += new System.EventHandler(this.UpdateModel);
            this.txtMirrorPath1.KeyDown += new System.Windows.Forms.KeyEventHandler(this.txtMirrorLocation_KeyDown);
            this.txtMirrorPath1.KeyPress += new System.Windows.Forms.KeyPressEventHandler(this.txtMirrorLocation_KeyPress);
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(10, 23);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(66, 13);
            this.label2.TabIndex = 0;
            this.label2.Text = "Filename(s):";
            // 
            // lblCredential
            // 
            this.lblCredential.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblCredential.Location = new System.Drawing.Point(137, 48);
            this.lblCredential.Name = "lblCredential";
            this.lblCredential.ReadOnly = true;
            this.lblCredential.Size = new System.Drawing.Size(248, 21);
            this.lblCredential.TabIndex = 3;
            this.lblCredential.TabStop = false;
            // 
            // cbRetryWrites
            // 
            this.cbRetryWrites.AutoSize = true;
            this.cbRetryWrites.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.cbRetryWrites.Location = new System.Drawing.Point(137, 78);
            this.cbRetryWrites.Name = "cbRetryWrites";
            this.cbRetryWrites.Size = new System.Drawing.Size(147, 17);
            this.cbRetryWrites.TabIndex = 5;
            this.cbRetryWrites.Text = "Enable network resiliency";
            this.cbRetryWrites.UseVisualStyleBackColor = true;
            this.cbRetryWrites.CheckedChanged += new System.EventHandler(this.cbRetryWrites_CheckedChanged);
            // 
            // btnConfigureRetry
            // 
            this.btnConfigureRetry.BackColor = System.Drawing.SystemColors.Control;
            this.btnConfigureRetry.Enabled = false;
            this.btnConfigureRetry.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.btnConfigureRetry.Location = new System.Drawing.Point(300, 74);
            this.btnConfigureRetry.Name = "btnConfigureRetry";
            this.btnConfigureRetry.Size = new System.Drawing.Size(85, 23);
            this.btnConfigureRetry.TabIndex = 6;
            this.btnConfigureRetry.Text = "Configure...";
            this.btnConfigureRetry.UseVisualStyleBackColor = true;
            this.btnConfigureRetry.Click += new System.EventHandler(this.btnConfigureRetry_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.txtArchiveLocation);
            this.groupBox1.Controls.Add(this.btnBrowse);
            this.groupBox1.Controls.Add(this.cbDeleteOldArchives);
            this.groupBox1.Controls.Add(this.deleteScalar);
            this.groupBox1.Controls.Add(this.cmbDeleteTimeframe);
            this.groupBox1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.Location = new System.Drawing.Point(10, 124);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(600, 79);
            this.groupBox1.TabIndex = 1;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Primary Archive";
            // 
            // pnlMirrors
            // 
            this.pnlMirrors.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.pnlMirrors.Controls.Add(this.cmbDeleteTimeframeMirrors);
            this.pnlMirrors.Controls.Add(this.label2);
            this.pnlMirrors.Controls.Add(this.deleteScalarMirrors);
            this.pnlMirrors.Controls.Add(this.txtMirrorPath1);
            this.pnlMirrors.Controls.Add(this.cbDeleteOldMirrors);
            this.pnlMirrors.Controls.Add(this.btnBrowseMirror1);
            this.pnlMirrors.Controls.Add(this.txtMirrorPath2);
            this.pnlMirrors.Controls.Add(this.cbAbortOnFailure);
            this.pnlMirrors.Controls.Add(this.btnBrowseMirror2);
            this.pnlMirrors.Location = new System.Drawing.Point(10, 209);
            this.pnlMirrors.Name = "pnlMirrors";
            this.pnlMirrors.Size = new System.Drawing.Size(600, 129);
            this.pnlMirrors.TabIndex = 2;
            this.pnlMirrors.TabStop = false;
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox2.Controls.Add(this.label3);
            this.groupBox2.Controls.Add(this.lblCredential);
            this.groupBox2.Controls.Add(this.appendOverwrite);
            this.groupBox2.Controls.Add(this.btnEditCredential);
            this.groupBox2.Controls.Add(this.cbRetryWrites);
            this.groupBox2.Controls.Add(this.label9);
            this.groupBox2.Controls.Add(this.btnConfigureRetry);
            this.groupBox2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox2.Location = new System.Drawing.Point(10, 10);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(600, 108);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "General";
            // 
            // DatabasePolicyLocationDiskControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.groupBox2);
            this.Controls.Add(this.cbEnableMirrors);
            this.Controls.Add(this.pnlMirrors);
            this.Controls.Add(this.groupBox1);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Name = "DatabasePolicyLocationDiskControl";
            this.Size = new System.Drawing.Size(620, 346);
            this.Load += new System.EventHandler(this.DatabasePolicyLocationDiskControl_Load);
            this.VisibleChanged += new System.EventHandler(this.DatabasePolicyLocationDiskControl_VisibleChanged);
            ((System.ComponentModel.ISupportInitialize)(this.deleteScalar)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.deleteScalarMirrors)).EndInit();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.pnlMirrors.ResumeLayout(false);
            this.pnlMirrors.PerformLayout();
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private TextBox txtArchiveLocation;
        private Button btnBrowse;
        private CheckBox cbDeleteOldArchives;
        private NumericUpDown deleteScalar;
        private ComboBox cmbDeleteTimeframe;
        private ComboBox appendOverwrite;
        private Label label9;
        private Button btnEditCredential;
        private Label label3;
        private CheckBox cbEnableMirrors;
        private Label label2;
        private Button btnBrowseMirror2;
        private TextBox txtMirrorPath2;
        private Button btnBrowseMirror1;
        private TextBox txtMirrorPath1;
        private CheckBox cbAbortOnFailure;
        private TextBox lblCredential;
        private CheckBox cbRetryWrites;
        private Button btnConfigureRetry;
        private ComboBox cmbDeleteTimeframeMirrors;
        private NumericUpDown deleteScalarMirrors;
        private CheckBox cbDeleteOldMirrors;
        private GroupBox groupBox1;
        private GroupBox pnlMirrors;
        private GroupBox groupBox2;
    }
}
