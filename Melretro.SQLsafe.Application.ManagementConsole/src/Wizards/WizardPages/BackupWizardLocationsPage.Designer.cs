using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages.ControlParts;
namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages
{
    partial class BackupWizardLocationsPage
    {
        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #region Component Designer generated code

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

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.changeTsmSettings = new System.Windows.Forms.Button();
            this.port = new System.Windows.Forms.Label();
            this.serverAddress = new System.Windows.Forms.Label();
            this.nodeName = new System.Windows.Forms.Label();
            this.tsmConfiguration = new System.Windows.Forms.TextBox();
            this.browseTsmConfiguration = new System.Windows.Forms.Button();
            this.textBox1 = new System.Windows.Forms.TextBox();
            this.label10 = new System.Windows.Forms.Label();
            this.lblMgmtClass = new System.Windows.Forms.Label();
            System.Windows.Forms.Label label3;
            System.Windows.Forms.Label label4;
            System.Windows.Forms.Label label5;
            System.Windows.Forms.Label label7;
            System.Windows.Forms.Label label8;
            System.Windows.Forms.Label label9;
            System.Windows.Forms.GroupBox groupBox5;
            System.Windows.Forms.Label label12;
            System.Windows.Forms.Label label11;
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            this.locationType = new System.Windows.Forms.ComboBox();
            this.appendOverwrite = new System.Windows.Forms.ComboBox();
            this.tsmPanel = new System.Windows.Forms.Panel();
            this.groupBox6 = new System.Windows.Forms.GroupBox();
            this.tsmManagementClass = new System.Windows.Forms.TextBox();
            this.tsmHighLevel = new System.Windows.Forms.TextBox();
            this.browseTsmHighLevel = new System.Windows.Forms.Button();
            this.tsmLowLevel = new System.Windows.Forms.TextBox();
            this.stripeContainer = new System.Windows.Forms.Panel();
            this.stripePanel = new System.Windows.Forms.Panel();
            this.groupBox2 = new System.Windows.Forms.GroupBox();
            this.stripeCount = new Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages.ControlParts.NumericUpDown2();
            this.label6 = new System.Windows.Forms.Label();
            this.singlePanel = new System.Windows.Forms.Panel();
            this.groupBox4 = new System.Windows.Forms.GroupBox();
            this.mirrorEnable = new System.Windows.Forms.CheckBox();
            this.mirrorPanel = new System.Windows.Forms.Panel();
            this.mirrorRequired = new System.Windows.Forms.CheckBox();
            this.mirrorLocation1 = new Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages.FilenameBox();
            this.mirrorLocation2 = new Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages.FilenameBox();
            this.groupBox3 = new System.Windows.Forms.GroupBox();
            this.singleFilename = new System.Windows.Forms.TextBox();
            this.singleBrowse = new System.Windows.Forms.Button();
            this.backupRetryWrites = new System.Windows.Forms.CheckBox();
            this.backupConfigureRetry = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            label3 = new System.Windows.Forms.Label();
            label4 = new System.Windows.Forms.Label();
            label5 = new System.Windows.Forms.Label();
            label7 = new System.Windows.Forms.Label();
            label8 = new System.Windows.Forms.Label();
            label9 = new System.Windows.Forms.Label();
            groupBox5 = new System.Windows.Forms.GroupBox();
            label12 = new System.Windows.Forms.Label();
            label11 = new System.Windows.Forms.Label();
            groupBox5.SuspendLayout();
            this.tsmPanel.SuspendLayout();
            this.groupBox6.SuspendLayout();
            this.stripePanel.SuspendLayout();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.stripeCount)).BeginInit();
            this.singlePanel.SuspendLayout();
            this.groupBox4.SuspendLayout();
            this.mirrorPanel.SuspendLayout();
            this.groupBox3.SuspendLayout();
            this.groupBox1.SuspendLayout();
            this.SuspendLayout();
            // 
            // label3
            // 
            label3.AutoSize = true;
            label3.FlatStyle = System.Windows.Forms.FlatStyle.System;
            label3.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label3.Location = new System.Drawing.Point(10, 23);
            label3.Margin = new System.Windows.Forms.Padding(0);
            label3.Name = "label3";
            label3.Size = new System.Drawing.Size(97, 13);
            label3.TabIndex = 0;
            label3.Text = "Client Options File:";
            // 
            // label4
            // 
            label4.AutoSize = true;
            label4.FlatStyle = System.Windows.Forms.FlatStyle.System;
            label4.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label4.Location = new System.Drawing.Point(10, 23);
            label4.Margin = new System.Windows.Forms.Padding(0);
            label4.Name = "label4";
            label4.Size = new System.Drawing.Size(60, 13);
            label4.TabIndex = 0;
            label4.Text = "High Level:";
            // 
            // label5
            // 
            label5.AutoSize = true;
            label5.FlatStyle = System.Windows.Forms.FlatStyle.System;
            label5.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label5.Location = new System.Drawing.Point(10, 50);
            label5.Margin = new System.Windows.Forms.Padding(0);
            label5.Name = "label5";
            label5.Size = new System.Drawing.Size(58, 13);
            label5.TabIndex = 3;
            label5.Text = "Low Level:";
            // 
            // label7
            // 
            label7.AutoSize = true;
            label7.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label7.Location = new System.Drawing.Point(10, 23);
            label7.Margin = new System.Windows.Forms.Padding(0);
            label7.Name = "label7";
            label7.Size = new System.Drawing.Size(53, 13);
            label7.TabIndex = 0;
            label7.Text = "Filename:";
            // 
            // label8
            // 
            label8.AutoSize = true;
            label8.BackColor = System.Drawing.SystemColors.Control;
            label8.FlatStyle = System.Windows.Forms.FlatStyle.System;
            label8.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label8.Location = new System.Drawing.Point(135, 57);
            label8.Margin = new System.Windows.Forms.Padding(0);
            label8.Name = "label8";
            label8.Size = new System.Drawing.Size(66, 13);
            label8.TabIndex = 5;
            label8.Text = "Node Name:";
            // 
            // label9
            // 
            label9.AutoSize = true;
            label9.BackColor = System.Drawing.SystemColors.Control;
            label9.FlatStyle = System.Windows.Forms.FlatStyle.System;
            label9.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label9.Location = new System.Drawing.Point(135, 73);
            label9.Margin = new System.Windows.Forms.Padding(0);
            label9.Name = "label9";
            label9.Size = new System.Drawing.Size(85, 13);
            label9.TabIndex = 7;
            label9.Text = "Server Address:";
            // 
            // groupBox5
            // 
            groupBox5.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            groupBox5.Controls.Add(this.changeTsmSettings);
            groupBox5.Controls.Add(this.port);
            groupBox5.Controls.Add(this.serverAddress);
            groupBox5.Controls.Add(this.nodeName);
            groupBox5.Controls.Add(label12);
            groupBox5.Controls.Add(label11);
            groupBox5.Controls.Add(label9);
            groupBox5.Controls.Add(label8);
            groupBox5.Controls.Add(this.tsmConfiguration);
            groupBox5.Controls.Add(this.browseTsmConfiguration);
            groupBox5.Controls.Add(label3);
            groupBox5.Controls.Add(this.textBox1);
            groupBox5.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            groupBox5.Location = new System.Drawing.Point(0, 119);
            groupBox5.Name = "groupBox5";
            groupBox5.Size = new System.Drawing.Size(669, 156);
            groupBox5.TabIndex = 1;
            groupBox5.TabStop = false;
            groupBox5.Text = "TSM Client";
            // 
            // changeTsmSettings
            // 
            this.changeTsmSettings.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.changeTsmSettings.BackColor = System.Drawing.SystemColors.Control;
            this.changeTsmSettings.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.changeTsmSettings.Location = new System.Drawing.Point(585, 50);
            this.changeTsmSettings.Name = "changeTsmSettings";
            this.changeTsmSettings.Size = new System.Drawing.Size(75, 23);
            this.changeTsmSettings.TabIndex = 11;
            this.changeTsmSettings.Text = "Change...";
            this.changeTsmSettings.UseVisualStyleBackColor = true;
            this.changeTsmSettings.Click += new System.EventHandler(this.changeTsmSettings_Click);
            // 
            // port
            // 
            this.port.AutoSize = true;
            this.port.BackColor = System.Drawing.SystemColors.Control;
            this.port.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.port.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.port.Location = new System.Drawing.Point(223, 89);
            this.port.Margin = new System.Windows.Forms.Padding(0);
            this.port.Name = "port";
            this.port.Size = new System.Drawing.Size(0, 13);
            this.port.TabIndex = 10;
            // 
            // serverAddress
            // 
            this.serverAddress.AutoSize = true;
            this.serverAddress.BackColor = System.Drawing.SystemColors.Control;
            this.serverAddress.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.serverAddress.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.serverAddress.Location = new System.Drawing.Point(223, 73);
            this.serverAddress.Margin = new System.Windows.Forms.Padding(0);
            this.serverAddress.Name = "serverAddress";
            this.serverAddress.Size = new System.Drawing.Size(0, 13);
            this.serverAddress.TabIndex = 8;
            // 
            // nodeName
            // 
            this.nodeName.AutoSize = true;
            this.nodeName.BackColor = System.Drawing.SystemColors.Control;
            this.nodeName.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.nodeName.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.nodeName.Location = new System.Drawing.Point(223, 57);
            this.nodeName.Margin = new System.Windows.Forms.Padding(0);
            this.nodeName.Name = "nodeName";
            this.nodeName.Size = new System.Drawing.Size(0, 13);
            this.nodeName.TabIndex = 6;
            // 
            // label12
            // 
            label12.AutoSize = true;
            label12.BackColor = System.Drawing.SystemColors.Control;
            label12.FlatStyle = System.Windows.Forms.FlatStyle.System;
            label12.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label12.Location = new System.Drawing.Point(135, 89);
            label12.Margin = new System.Windows.Forms.Padding(0);
            label12.Name = "label12";
            label12.Size = new System.Drawing.Size(66, 13);
            label12.TabIndex = 9;
            label12.Text = "Server Port:";
            // 
            // label11
            // 
            label11.AutoSize = true;
            label11.FlatStyle = System.Windows.Forms.FlatStyle.System;
            label11.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            label11.Location = new System.Drawing.Point(10, 54);
            label11.Margin = new System.Windows.Forms.Padding(0);
            label11.Name = "label11";
            label11.Size = new System.Drawing.Size(107, 13);
            label11.TabIndex = 3;
            label11.Text = "Connection Settings:";
            // 
            // tsmConfiguration
            // 
            this.tsmConfiguration.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tsmConfiguration.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tsmConfiguration.Location = new System.Drawing.Point(127, 20);
            this.tsmConfiguration.Name = "tsmConfiguration";
            this.tsmConfiguration.ReadOnly = true;
            this.tsmConfiguration.Size = new System.Drawing.Size(452, 21);
            this.tsmConfiguration.TabIndex = 1;
            this.tsmConfiguration.TextChanged += new System.EventHandler(this.tsmConfiguration_TextChanged);
            this.tsmConfiguration.Leave += new System.EventHandler(this.tsmConfiguration_Leave);
            // 
            // browseTsmConfiguration
            // 
            this.browseTsmConfiguration.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.browseTsmConfiguration.BackColor = System.Drawing.SystemColors.Control;
            this.browseTsmConfiguration.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseTsmConfiguration.Location = new System.Drawing.Point(585, 19);
            this.browseTsmConfiguration.Margin = new System.Windows.Forms.Padding(0);
            this.browseTsmConfiguration.Name = "browseTsmConfiguration";
            this.browseTsmConfiguration.Size = new System.Drawing.Size(75, 23);
            this.browseTsmConfiguration.TabIndex = 2;
            this.browseTsmConfiguration.Text = "Browse...";
            this.browseTsmConfiguration.UseVisualStyleBackColor = true;
            this.browseTsmConfiguration.Click += new System.EventHandler(this.browseTsmConfiguration_Click);
            // 
            // textBox1
            // 
            this.textBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.textBox1.BackColor = System.Drawing.SystemColors.Control;
            this.textBox1.Enabled = false;
            this.textBox1.Location = new System.Drawing.Point(127, 51);
            this.textBox1.Multiline = true;
            this.textBox1.Name = "textBox1";
            this.textBox1.ReadOnly = true;
            this.textBox1.Size = new System.Drawing.Size(452, 58);
            this.textBox1.TabIndex = 4;
            // 
            // label10
            // 
            this.label10.AutoSize = true;
            this.label10.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.label10.Font = new System.Drawing.Font("Tahoma", 7F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label10.Location = new System.Drawing.Point(11, 90);
            this.label10.Margin = new System.Windows.Forms.Padding(0);
            this.label10.Name = "label10";
            this.label10.Size = new System.Drawing.Size(49, 12);
            this.label10.TabIndex = 6;
            this.label10.Text = "(optional)";
            this.label10.Visible = false;
            // 
            // lblMgmtClass
            // 
            this.lblMgmtClass.AutoSize = true;
            this.lblMgmtClass.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.lblMgmtClass.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblMgmtClass.Location = new System.Drawing.Point(10, 77);
            this.lblMgmtClass.Margin = new System.Windows.Forms.Padding(0);
            this.lblMgmtClass.Name = "lblMgmtClass";
            this.lblMgmtClass.Size = new System.Drawing.Size(101, 13);
            this.lblMgmtClass.TabIndex = 5;
            this.lblMgmtClass.Text = "Management Class:";
            this.lblMgmtClass.Visible = false;
            // 
            // label1
            // 
            this.label1.AutoSize = true;
            this.label1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label1.Location = new System.Drawing.Point(10, 23);
            this.label1.Name = "label1";
            this.label1.Size = new System.Drawing.Size(78, 13);
            this.label1.TabIndex = 0;
            this.label1.Text = "Location Type:";
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label2.Location = new System.Drawing.Point(10, 51);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(89, 13);
            this.label2.TabIndex = 2;
            this.label2.Text = "If Archive Exists:";
            // 
            // locationType
            // 
            this.locationType.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.locationType.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.locationType.FormattingEnabled = true;
            this.locationType.Location = new System.Drawing.Point(127, 20);
            this.locationType.Name = "locationType";
            this.locationType.Size = new System.Drawing.Size(184, 21);
            this.locationType.TabIndex = 1;
            this.locationType.SelectedIndexChanged += new System.EventHandler(this.locationType_SelectedIndexChanged);
            // 
            // appendOverwrite
            // 
            this.appendOverwrite.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.appendOverwrite.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.appendOverwrite.FormattingEnabled = true;
            this.appendOverwrite.Location = new System.Drawing.Point(127, 48);
            this.appendOverwrite.Name = "appendOverwrite";
            this.appendOverwrite.Size = new System.Drawing.Size(106, 21);
            this.appendOverwrite.TabIndex = 3;
            this.appendOverwrite.SelectedIndexChanged += new System.EventHandler(this.appendOverwrite_SelectedIndexChanged);
            // 
            // tsmPanel
            // 
            this.tsmPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tsmPanel.Controls.Add(groupBox5);
            this.tsmPanel.Controls.Add(this.groupBox6);
            this.tsmPanel.Location = new System.Drawing.Point(15, 113);
            this.tsmPanel.Margin = new System.Windows.Forms.Padding(0);
            this.tsmPanel.Name = "tsmPanel";
            this.tsmPanel.Size = new System.Drawing.Size(669, 298);
            this.tsmPanel.TabIndex = 1;
            this.tsmPanel.Visible = false;
            // 
            // groupBox6
            // 
            this.groupBox6.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox6.Controls.Add(this.tsmManagementClass);
            this.groupBox6.Controls.Add(this.label10);
            this.groupBox6.Controls.Add(label4);
            this.groupBox6.Controls.Add(this.lblMgmtClass);
            this.groupBox6.Controls.Add(this.tsmHighLevel);
            this.groupBox6.Controls.Add(this.browseTsmHighLevel);
            this.groupBox6.Controls.Add(label5);
            this.groupBox6.Controls.Add(this.tsmLowLevel);
            this.groupBox6.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox6.Location = new System.Drawing.Point(0, 0);
            this.groupBox6.Name = "groupBox6";
            this.groupBox6.Size = new System.Drawing.Size(669, 113);
            this.groupBox6.TabIndex = 0;
            this.groupBox6.TabStop = false;
            this.groupBox6.Text = "Primary Archive";
            // 
            // tsmManagementClass
            // 
            this.tsmManagementClass.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tsmManagementClass.Location = new System.Drawing.Point(127, 74);
            this.tsmManagementClass.Name = "tsmManagementClass";
            this.tsmManagementClass.Size = new System.Drawing.Size(206, 21);
            this.tsmManagementClass.TabIndex = 7;
            this.tsmManagementClass.Visible = false;
            this.tsmManagementClass.TextChanged += new System.EventHandler(this.tsmManagementClass_TextChanged);
            // 
            // tsmHighLevel
            // 
            this.tsmHighLevel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tsmHighLevel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tsmHighLevel.Location = new System.Drawing.Point(127, 20);
            this.tsmHighLevel.Name = "tsmHighLevel";
            this.tsmHighLevel.Size = new System.Drawing.Size(452, 21);
            this.tsmHighLevel.TabIndex = 1;
            this.tsmHighLevel.TextChanged += new System.EventHandler(this.tsmHighLevel_TextChanged);
            // 
            // browseTsmHighLevel
            // 
            this.browseTsmHighLevel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.browseTsmHighLevel.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.browseTsmHighLevel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.browseTsmHighLevel.Location = new System.Drawing.Point(585, 19);
            this.browseTsmHighLevel.Margin = new System.Windows.Forms.Padding(0);
            this.browseTsmHighLevel.Name = "browseTsmHighLevel";
            this.browseTsmHighLevel.Size = new System.Drawing.Size(75, 23);
            this.browseTsmHighLevel.TabIndex = 2;
            this.browseTsmHighLevel.Text = "Browse...";
            this.browseTsmHighLevel.UseVisualStyleBackColor = true;
            this.browseTsmHighLevel.Click += new System.EventHandler(this.browseTsmHighLevel_Click);
            // 
            // tsmLowLevel
            // 
            this.tsmLowLevel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.tsmLowLevel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.tsmLowLevel.Location = new System.Drawing.Point(127, 47);
            this.tsmLowLevel.Name = "tsmLowLevel";
            this.tsmLowLevel.Size = new System.Drawing.Size(452, 21);
            this.tsmLowLevel.TabIndex = 4;
            this.tsmLowLevel.TextChanged += new System.EventHandler(this.tsmLowLevel_TextChanged);
            // 
            // stripeContainer
            // 
            this.stripeContainer.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.stripeContainer.AutoScroll = true;
            this.stripeContainer.AutoScrollMargin = new System.Drawing.Size(0, 23);
            this.stripeContainer.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.stripeContainer.Location = new System.Drawing.Point(13, 51);
            this.stripeContainer.Name = "stripeContainer";
            this.stripeContainer.Size = new System.Drawing.Size(647, 237);
            this.stripeContainer.TabIndex = 2;
            // 
            // stripePanel
            // 
            this.stripePanel.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.stripePanel.Controls.Add(this.groupBox2);
            this.stripePanel.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.stripePanel.Location = new System.Drawing.Point(15, 113);
            this.stripePanel.Margin = new System.Windows.Forms.Padding(0);
            this.stripePanel.Name = "stripePanel";
            this.stripePanel.Size = new System.Drawing.Size(669, 300);
            this.stripePanel.TabIndex = 1;
            // 
            // groupBox2
            // 
            this.groupBox2.Controls.Add(this.stripeContainer);
            this.groupBox2.Controls.Add(this.stripeCount);
            this.groupBox2.Controls.Add(this.label6);
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox2.Location = new System.Drawing.Point(0, 0);
            this.groupBox2.Name = "groupBox2";
            this.groupBox2.Size = new System.Drawing.Size(669, 300);
            this.groupBox2.TabIndex = 0;
            this.groupBox2.TabStop = false;
            this.groupBox2.Text = "Striped Archives";
            // 
            // stripeCount
            // 
            this.stripeCount.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.stripeCount.Location = new System.Drawing.Point(127, 21);
            this.stripeCount.Margin = new System.Windows.Forms.Padding(0);
            this.stripeCount.Maximum = new decimal(new int[] {
            64,
            0,
            0,
            0});
            this.stripeCount.Minimum = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.stripeCount.Name = "stripeCount";
            this.stripeCount.Size = new System.Drawing.Size(44, 21);
            this.stripeCount.TabIndex = 1;
            this.stripeCount.Value = new decimal(new int[] {
            2,
            0,
            0,
            0});
            this.stripeCount.ValueChanged += new System.EventHandler(this.stripeCount_ValueChanged);
            // 
            // label6
            // 
            this.label6.AutoSize = true;
            this.label6.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.label6.Location = new System.Drawing.Point(10, 23);
            this.label6.Margin = new System.Windows.Forms.Padding(0);
            this.label6.Name = "label6";
            this.label6.Size = new System.Drawing.Size(97, 13);
            this.label6.TabIndex = 0;
            this.label6.Text = "Number of Stripes:";
            // 
            // singlePanel
            // 
            this.singlePanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.singlePanel.Controls.Add(this.groupBox4);
            this.singlePanel.Controls.Add(this.groupBox3);
            this.singlePanel.Location = new System.Drawing.Point(15, 113);
            this.singlePanel.Name = "singlePanel";
            this.singlePanel.Size = new System.Drawing.Size(669, 192);
            this.singlePanel.TabIndex = 1;
            this.singlePanel.Visible = false;
            // 
            // groupBox4
            // 
            this.groupBox4.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox4.Controls.Add(this.mirrorEnable);
            this.groupBox4.Controls.Add(this.mirrorPanel);
            this.groupBox4.Location = new System.Drawing.Point(0, 57);
            this.groupBox4.Name = "groupBox4";
            this.groupBox4.Size = new System.Drawing.Size(669, 103);
            this.groupBox4.TabIndex = 1;
            this.groupBox4.TabStop = false;
            // 
            // mirrorEnable
            // 
            this.mirrorEnable.AutoSize = true;
            this.mirrorEnable.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold);
            this.mirrorEnable.Location = new System.Drawing.Point(8, 0);
            this.mirrorEnable.Name = "mirrorEnable";
            this.mirrorEnable.Size = new System.Drawing.Size(113, 17);
            this.mirrorEnable.TabIndex = 1;
            this.mirrorEnable.Text = "Mirror Archives";
            this.mirrorEnable.UseVisualStyleBackColor = true;
            this.mirrorEnable.CheckedChanged += new System.EventHandler(this.mirrorEnable_CheckedChanged);
            // 
            // mirrorPanel
            // 
            this.mirrorPanel.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mirrorPanel.Controls.Add(this.mirrorRequired);
            this.mirrorPanel.Controls.Add(this.mirrorLocation1);
            this.mirrorPanel.Controls.Add(this.mirrorLocation2);
            this.mirrorPanel.Enabled = false;
            this.mirrorPanel.Location = new System.Drawing.Point(13, 21);
            this.mirrorPanel.Name = "mirrorPanel";
            this.mirrorPanel.Size = new System.Drawing.Size(646, 80);
            this.mirrorPanel.TabIndex = 3;
            // 
            // mirrorRequired
            // 
            this.mirrorRequired.AutoSize = true;
            this.mirrorRequired.Enabled = false;
            this.mirrorRequired.Font = new System.Drawing.Font("Tahoma", 8.25F);
            this.mirrorRequired.Location = new System.Drawing.Point(114, 54);
            this.mirrorRequired.Name = "mirrorRequired";
            this.mirrorRequired.Size = new System.Drawing.Size(259, 17);
            this.mirrorRequired.TabIndex = 2;
            this.mirrorRequired.Text = "Abort backup if a mirror location reports a failure";
            this.mirrorRequired.UseVisualStyleBackColor = true;
            // 
            // mirrorLocation1
            // 
            this.mirrorLocation1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mirrorLocation1.BrowseEnabled = true;
            this.mirrorLocation1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mirrorLocation1.InputMargin = 114;
            this.mirrorLocation1.LabelFont = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mirrorLocation1.LabelText = "Filename(s):";
            this.mirrorLocation1.Location = new System.Drawing.Point(0, 0);
            this.mirrorLocation1.Margin = new System.Windows.Forms.Padding(0);
            this.mirrorLocation1.Name = "mirrorLocation1";
            this.mirrorLocation1.RemoveEnabled = true;
            this.mirrorLocation1.RemoveVisible = false;
            this.mirrorLocation1.Size = new System.Drawing.Size(669, 23);
            this.mirrorLocation1.TabIndex = 0;
            this.mirrorLocation1.BrowseClicked += new System.EventHandler(this.mirrorLocation_BrowseClicked);
            this.mirrorLocation1.FileTextChanged += new System.EventHandler(this.mirrorLocation_FileTextChanged);
            // 
            // mirrorLocation2
            // 
            this.mirrorLocation2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.mirrorLocation2.BrowseEnabled = true;
            this.mirrorLocation2.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mirrorLocation2.InputMargin = 114;
            this.mirrorLocation2.LabelFont = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mirrorLocation2.LabelText = "";
            this.mirrorLocation2.Location = new System.Drawing.Point(0, 28);
            this.mirrorLocation2.Margin = new System.Windows.Forms.Padding(0);
            this.mirrorLocation2.Name = "mirrorLocation2";
            this.mirrorLocation2.RemoveEnabled = true;
            this.mirrorLocation2.RemoveVisible = false;
            this.mirrorLocation2.Size = new System.Drawing.Size(669, 23);
            this.mirrorLocation2.TabIndex = 1;
            this.mirrorLocation2.BrowseClicked += new System.EventHandler(this.mirrorLocation_BrowseClicked);
            this.mirrorLocation2.FileTextChanged += new System.EventHandler(this.mirrorLocation_FileTextChanged);
            // 
            // groupBox3
            // 
            this.groupBox3.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox3.Controls.Add(label7);
            this.groupBox3.Controls.Add(this.singleFilename);
            this.groupBox3.Controls.Add(this.singleBrowse);
            this.groupBox3.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox3.Location = new System.Drawing.Point(0, 0);
            this.groupBox3.Name = "groupBox3";
            this.groupBox3.Size = new System.Drawing.Size(669, 51);
            this.groupBox3.TabIndex = 0;
            this.groupBox3.TabStop = false;
            this.groupBox3.Text = "Primary Archive";
            // 
            // singleFilename
            // 
            this.singleFilename.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.singleFilename.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.singleFilename.Location = new System.Drawing.Point(127, 20);
            this.singleFilename.Name = "singleFilename";
            this.singleFilename.Size = new System.Drawing.Size(506, 21);
            this.singleFilename.TabIndex = 1;
            this.singleFilename.TextChanged += new System.EventHandler(this.singleFilename_TextChanged);
            // 
            // singleBrowse
            // 
            this.singleBrowse.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.singleBrowse.FlatStyle = System.Windows.Forms.FlatStyle.System;
            this.singleBrowse.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.singleBrowse.Location = new System.Drawing.Point(636, 20);
            this.singleBrowse.Margin = new System.Windows.Forms.Padding(0);
            this.singleBrowse.Name = "singleBrowse";
            this.singleBrowse.Size = new System.Drawing.Size(23, 21);
            this.singleBrowse.TabIndex = 2;
            this.singleBrowse.Text = "...";
            this.singleBrowse.UseVisualStyleBackColor = true;
            this.singleBrowse.Click += new System.EventHandler(this.singleBrowse_Click);
            // 
            // backupRetryWrites
            // 
            this.backupRetryWrites.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.backupRetryWrites.AutoSize = true;
            this.backupRetryWrites.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.backupRetryWrites.Location = new System.Drawing.Point(336, 23);
            this.backupRetryWrites.Name = "backupRetryWrites";
            this.backupRetryWrites.Size = new System.Drawing.Size(147, 17);
            this.backupRetryWrites.TabIndex = 4;
            this.backupRetryWrites.Text = "Enable network resiliency";
            this.backupRetryWrites.UseVisualStyleBackColor = true;
            this.backupRetryWrites.CheckedChanged += new System.EventHandler(this.backupRetryWrites_CheckedChanged);
            // 
            // backupConfigureRetry
            // 
            this.backupConfigureRetry.BackColor = System.Drawing.SystemColors.Control;
            this.backupConfigureRetry.Enabled = false;
            this.backupConfigureRetry.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.backupConfigureRetry.Location = new System.Drawing.Point(489, 19);
            this.backupConfigureRetry.Name = "backupConfigureRetry";
            this.backupConfigureRetry.Size = new System.Drawing.Size(75, 23);
            this.backupConfigureRetry.TabIndex = 5;
            this.backupConfigureRetry.Text = "Configure...";
            this.backupConfigureRetry.UseVisualStyleBackColor = true;
            this.backupConfigureRetry.Click += new System.EventHandler(this.backupConfigureRetry_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.groupBox1.Controls.Add(this.backupRetryWrites);
            this.groupBox1.Controls.Add(this.label1);
            this.groupBox1.Controls.Add(this.backupConfigureRetry);
            this.groupBox1.Controls.Add(this.label2);
            this.groupBox1.Controls.Add(this.locationType);
            this.groupBox1.Controls.Add(this.appendOverwrite);
            this.groupBox1.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.groupBox1.Location = new System.Drawing.Point(15, 15);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(669, 92);
            this.groupBox1.TabIndex = 0;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "General";
            // 
            // BackupWizardLocationsPage
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.Controls.Add(this.tsmPanel);
            this.Controls.Add(this.singlePanel);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.stripePanel);
            this.Font = new System.Drawing.Font("Tahoma", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.Instructions = "Choose where to store your backup files";
            this.Instructions2 = "Backups can be stored locally or on the network, in a single file or striped accr" +
    "oss multiple files.  You can also backup to Tivoli Storage Manager (TSM) if it " +
    "is available.";
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "BackupWizardLocationsPage";
            this.Padding = new System.Windows.Forms.Padding(15);
            this.Size = new System.Drawing.Size(699, 428);
            this.Title = "Locations";
            this.PageLoaded += new System.EventHandler(this.BackupWizardLocatonsPage2_PageLoaded);
            this.PageValidating += new System.EventHandler<Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages.PageValidatingEventArgs>(this.BackupWizardLocationsPage2_PageValidating);
            this.PageEnter += new System.EventHandler(this.BackupWizardLocatonsPage2_PageEnter);
            this.PageBeforeValidating += new System.EventHandler(this.BackupWizardLocatonsPage2_PageBeforeValidating);
            groupBox5.ResumeLayout(false);
            groupBox5.PerformLayout();
            this.tsmPanel.ResumeLayout(false);
            this.groupBox6.ResumeLayout(false);
            this.groupBox6.PerformLayout();
            this.stripePanel.ResumeLayout(false);
            this.groupBox2.ResumeLayout(false);
            this.groupBox2.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.stripeCount)).EndInit();
            this.singlePanel.ResumeLayout(false);
            this.groupBox4.ResumeLayout(false);
            this.groupBox4.PerformLayout();
            this.mirrorPanel.ResumeLayout(false);
            this.mirrorPanel.PerformLayout();
            this.groupBox3.ResumeLayout(false);
            this.groupBox3.PerformLayout();
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            this.ResumeLayout(false);

        }

        #endregion

        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.ComboBox locationType;
        private System.Windows.Forms.ComboBox appendOverwrite;
        private System.Windows.Forms.Button browseTsmConfiguration;
        private System.Windows.Forms.TextBox tsmConfiguration;
        private System.Windows.Forms.Panel tsmPanel;
        private System.Windows.Forms.Button browseTsmHighLevel;
        private System.Windows.Forms.TextBox tsmLowLevel;
        private System.Windows.Forms.TextBox tsmHighLevel;
        private System.Windows.Forms.Panel stripeContainer;
        private System.Windows.Forms.Panel stripePanel;
        private Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages.ControlParts.NumericUpDown2 stripeCount;
        private System.Windows.Forms.Label label6;
        private System.Windows.Forms.Panel singlePanel;
        private System.Windows.Forms.Button singleBrowse;
        private System.Windows.Forms.TextBox singleFilename;
        private FilenameBox mirrorLocation2;
        private FilenameBox mirrorLocation1;
        private System.Windows.Forms.CheckBox mirrorEnable;
        private System.Windows.Forms.Panel mirrorPanel;
        private System.Windows.Forms.CheckBox mirrorRequired;
        private System.Windows.Forms.TextBox tsmManagementClass;
        private System.Windows.Forms.Label label10;
        private System.Windows.Forms.Label lblMgmtClass;
        private System.Windows.Forms.CheckBox backupRetryWrites;
        private System.Windows.Forms.Button backupConfigureRetry;
        private System.Windows.Forms.GroupBox groupBox1;
        private System.Windows.Forms.GroupBox groupBox2;
        private System.Windows.Forms.GroupBox groupBox3;
        private System.Windows.Forms.GroupBox groupBox4;
        private System.Windows.Forms.GroupBox groupBox6;
        private System.Windows.Forms.Label port;
        private System.Windows.Forms.Button changeTsmSettings;
        private System.Windows.Forms.Label serverAddress;
        private System.Windows.Forms.Label nodeName;
        private System.Windows.Forms.TextBox textBox1;
    }
}
