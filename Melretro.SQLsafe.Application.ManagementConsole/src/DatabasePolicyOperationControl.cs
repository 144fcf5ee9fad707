/*
 * Shows three settings panels for full, differential and log backups, stacked top-down in an
 * auto-scrolling flow panel and each bound to the matching operation of one shared
 * PolicyWizardModel. The constructor wires each panel to its operation and to the model, and on
 * Load the panels' check states are copied from the operations' Enabled flags. Check changes on
 * any panel and resizes of the flow panel both call UpdateControls, which keeps all three panels
 * as wide as the flow panel allows. Validate lets each enabled panel add its own messages, then
 * adds critical messages for cross-operation rules.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;



using Melretro.SQLsafe.Application.ManagementConsole;
using Melretro.SQLsafe.Application.ManagementConsole.Wizards.WizardPages;
using Melretro.SQLsafe.Shared.Application ;

using Melretro.SQLsafe.Shared.Service ;
using Melretro.SQLsafe.Shared.Service.Backup ;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
  /// <summary>
  /// Summary description for DatabasePolicyOperationControl.
  /// </summary>
  internal class DatabasePolicyOperationControl : BaseControl
  {
    /// <summary>
    /// Set once by the constructor and handed to all three panels, so they all read and change the
    /// same operations.
    /// </summary>
    readonly PolicyWizardModel wizardModel;

    public PolicyWizardModel WizardModel
    {
        get { return wizardModel; }
    }
    private System.ComponentModel.IContainer components = null;
    private FlowLayoutPanel flowLayoutPanel1;
    private DatabasePolicyOperationSettingsControl operationFull;
    private DatabasePolicyOperationSettingsControl operationDiff;
    private DatabasePolicyOperationSettingsControl operationLog;

    /// <summary>
    /// Builds a fresh default model so the control can be created without arguments.
    /// </summary>
    public DatabasePolicyOperationControl() :
        this(new PolicyWizardModel())
    {
    }

    public DatabasePolicyOperationControl(PolicyWizardModel wizardModel)
    {
        // Must run first, because it creates the three panel fields and sets their Operation to
        // null; the assignments below would otherwise hit null fields or be overwritten.
        InitializeComponent();
        this.wizardModel = wizardModel;
        this.operationFull.Operation = wizardModel.FullBackupOperation;
        this.operationDiff.Operation = wizardModel.DiffBackupOperation;
        this.operationLog.Operation = wizardModel.LogBackupOperation;
        this.operationFull.WizardModel = this.wizardModel;
        this.operationDiff.WizardModel = this.wizardModel;
        this.operationLog.WizardModel = this.wizardModel;
        this.operationFull.CheckChanged += new EventHandler(UpdateControls);
        this.operationDiff.CheckChanged += new EventHandler(UpdateControls);
        this.operationLog.CheckChanged += new EventHandler(UpdateControls);
        this.operationFull.TabIndex = 0;
        this.operationDiff.TabIndex = 1;
        this.operationLog.TabIndex = 2;
    }

    private void DatabasePolicyOperationControl_Load( object sender, EventArgs e )
    {
      // Copies the Enabled flags into the panels' check boxes, then sizes the panels once for the
      // initial layout.
      operationFull.IsChecked = wizardModel.FullBackupOperation.Enabled ;
      operationDiff.IsChecked = wizardModel.DiffBackupOperation.Enabled ;
      operationLog.IsChecked = wizardModel.LogBackupOperation.Enabled ;
      UpdateControls( this, EventArgs.Empty ) ;
    }

    private void flowLayoutPanel1_Resize(object sender, EventArgs e)
    {
        UpdateControls(this, EventArgs.Empty);
    }

    /// <summary>
    /// A panel whose operation is disabled is not asked to validate, so its settings cannot block
    /// the page.
    /// </summary>
    public void Validate(PageValidatingEventArgs e)
    {
      if (wizardModel.FullBackupOperation.Enabled)
      {
        operationFull.Validate( e ) ;
      }

      if (wizardModel.DiffBackupOperation.Enabled)
      {
        operationDiff.Validate( e ) ;
      }

      if (wizardModel.LogBackupOperation.Enabled)
      {
        operationLog.Validate( e ) ;
      }

      if (wizardModel != null && wizardModel.FullBackupOperation != null)
      {
        // Adds a critical message when all three operations are disabled.
        if (!wizardModel.FullBackupOperation.Enabled && !wizardModel.DiffBackupOperation.Enabled && !wizardModel.LogBackupOperation.Enabled)
        {
          e.CriticalMessages.Add(new ValidationMessage("Must select at least one backup operation to perform."));
        }

        EncryptionType fullEncryptionType = wizardModel.FullBackupOperation.EncryptionType;
        EncryptionType diffEncryptionType = wizardModel.DiffBackupOperation.EncryptionType;
        EncryptionType logEncryptionType = wizardModel.LogBackupOperation.EncryptionType;
        // Becomes true when any of the three operations uses AES128, AES256 or AES128_256.
        bool useEncryption = false;

        if (fullEncryptionType == EncryptionType.AES128 || fullEncryptionType == EncryptionType.AES256 ||
            fullEncryptionType == EncryptionType.AES128_256)
        {
            useEncryption = true;
        }

        if (diffEncryptionType == EncryptionType.AES128 || diffEncryptionType == EncryptionType.AES256 ||
            diffEncryptionType == EncryptionType.AES128_256)
        {
            useEncryption = true;
        }

        if (logEncryptionType == EncryptionType.AES128 || logEncryptionType == EncryptionType.AES256 ||
            logEncryptionType == EncryptionType.AES128_256)
        {
            useEncryption = true;
        }

        // it takes at least one backup to have any chance of becoming FIPS compliant
        if (fullEncryptionType != EncryptionType.None || diffEncryptionType != EncryptionType.None ||
            logEncryptionType != EncryptionType.None)
        {
            // Reached only when some operation has an encryption type other than None. For
            // example, if full uses a non-AES type and the others use None, useEncryption stays
            // false and the FIPS message is added. If full uses that type and log uses AES256,
            // useEncryption is true and no message is added.
            if (wizardModel.IsAtLeastOneHostFipsEnabled())
            {
                // A FIPS enabled server will not allow any form of RC2 encryption and requires AES256 to be set in order to pass
                if (!useEncryption)
                {
                    // The message is added when useEncryption is false, that is, when encryption
                    // is present but no AES type is chosen.
                    e.CriticalMessages.Add(
                        new ValidationMessage("One or more servers has the FIPS security policy enabled.  Only AES encryption can " +
                                              "be used when FIPS security is enabled."));
                }
            }
        }
    }
    }

    private void UpdateControls(object sender, EventArgs e)
    {
        // Leaves a 10-pixel margin, plus 15 more when the vertical scroll bar shows. At the
        // designer width of 655 this gives 645, or 630 with the scroll bar.
        int width = flowLayoutPanel1.Width - 10;
        if (flowLayoutPanel1.VerticalScroll.Visible)
        {
            width -= 15;
        }

        operationFull.Width = width;
        operationDiff.Width = width;
        operationLog.Width = width;
    }

    #region Component Designer generated code
    /// <summary> 
    /// Clean up any resources being used.
    /// </summary>
    protected override void Dispose( bool disposing )
    {
      // The components container is disposed only on an explicit Dispose call, not from a
      // finalizer.
      if( disposing )
      {
        if(components != null)
        {
          components.Dispose();
        }
      }
      base.Dispose( disposing );
    }

    /// <summary> 
    /// Required method for Designer support - do not modify 
    /// the contents of this method with the code editor.
    /// </summary>
    private void InitializeComponent()
    {
        this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
        this.operationFull = new Melretro.SQLsafe.Application.ManagementConsole.DatabasePolicyOperationSettingsControl();
        this.operationDiff = new Melretro.SQLsafe.Application.ManagementConsole.DatabasePolicyOperationSettingsControl();
        this.operationLog = new Melretro.SQLsafe.Application.ManagementConsole.DatabasePolicyOperationSettingsControl();
        this.flowLayoutPanel1.SuspendLayout();
        this.SuspendLayout();
        this.flowLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
        this.flowLayoutPanel1.AutoScroll = true;
        this.flowLayoutPanel1.Controls.Add(this.operationFull);
        this.flowLayoutPanel1.Controls.Add(this.operationDiff);
        this.flowLayoutPanel1.Controls.Add(this.operationLog);
        this.flowLayoutPanel1.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
        this.flowLayoutPanel1.Location = new System.Drawing.Point(3, 3);
        this.flowLayoutPanel1.Name = "flowLayoutPanel1";
        this.flowLayoutPanel1.Size = new System.Drawing.Size(655, 810);
        this.flowLayoutPanel1.TabIndex = 1;
        this.flowLayoutPanel1.WrapContents = false;
        this.flowLayoutPanel1.Resize += new System.EventHandler(this.flowLayoutPanel1_Resize);
        // 
        // operationFull
        // 
        this.operationFull.IsChecked = false;
        this.operationFull.Location = new System.Drawing.Point(3, 3);
        this.operationFull.Name = "operationFull";
        this.operationFull.Operation = null;
        this.operationFull.Size = new System.Drawing.Size(647, 27);
        this.operationFull.TabIndex = 0;
        this.operationFull.TitleText = "Full";
        // 
        // operationDiff
        // 
        this.operationDiff.IsChecked = false;
        this.operationDiff.Location = new System.Drawing.Point(3, 36);
        this.operationDiff.Name = "operationDiff";
        this.operationDiff.Operation = null;
        this.operationDiff.Size = new System.Drawing.Size(647, 27);
        this.operationDiff.TabIndex = 1;
        this.operationDiff.TitleText = "Differential";
        // 
        // operationLog
        // 
        this.operationLog.IsChecked = false;
        this.operationLog.Location = new System.Drawing.Point(3, 69);
        this.operationLog.Name = "operationLog";
        this.operationLog.Operation = null;
        this.operationLog.Size = new System.Drawing.Size(647, 27);
        this.operationLog.TabIndex = 2;
        this.operationLog.TitleText = "Log";
        // 
        // DatabasePolicyOperationControl
        // 
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.Controls.Add(this.flowLayoutPanel1);
        this.Name = "DatabasePolicyOperationControl";
        this.Size = new System.Drawing.Size(661, 816);
        this.Load += new System.EventHandler(this.DatabasePolicyOperationControl_Load);
        this.flowLayoutPanel1.ResumeLayout(false);
        this.ResumeLayout(false);

    }
    #endregion
  }
}
