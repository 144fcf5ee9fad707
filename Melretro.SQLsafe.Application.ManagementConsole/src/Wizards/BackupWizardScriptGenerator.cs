/*
 * Claims six string command IDs for a dispatcher. QueryStatus marks each one as enabled and
 * reports it as handled, and Execute reports each one as handled. Both return false for any other
 * ID, so the dispatcher can pass that command on. The two methods share only the constant IDs, so
 * a new command needs a case in both switches.
 */
using System.Windows.Forms;
using Indispensable.Mvc;
namespace Melretro.SQLsafe.Application.ManagementConsole.Wizards
{
	// Implements IDispatchCommandTarget to respond to a few commands used in this view.
	internal sealed class BackupWizardScriptGenerator : IDispatchCommandTarget<string>
	{
		#region Construction
        public BackupWizardScriptGenerator()
		{
		}
		#endregion

		/// <summary>
		/// Returns true for the six IDs without doing any other work here, and false for any other
		/// ID.
		/// </summary>
		public bool Execute(DispatchCommand<string> command)
		{
			switch( command.ID)
			{
				case Dispid_Cmd:
                    return true;

                case Dispid_CmdCopy:
                    return true;

                case Dispid_CmdSave:
                    return true;
    
                case Dispid_Tsql:
                    return true;

                case Dispid_TsqlCopy:
                    return true;

                case Dispid_TsqlSave:
                    return true;

				default:
					return false;
			}
		}

		/// <summary>
		/// Sets Enabled only for recognized IDs; an unknown ID leaves the command's Enabled value
		/// untouched and returns false.
		/// </summary>
		public bool QueryStatus(DispatchCommand<string> command)
		{
			switch( command.ID)
			{
				case Dispid_Cmd:
                case Dispid_CmdCopy:
                case Dispid_CmdSave:
                case Dispid_Tsql:
                case Dispid_TsqlCopy:
                case Dispid_TsqlSave:
					command.Enabled = true;
					return true;

				default:
					return false;
			}
		}

		#region Public Dispatcher Commands
		// This class processes these commands.
		// Anybody could send these commands.	
		public const string Dispid_Cmd  					= "BackupWizardScriptGenerator_Cmd";
        /// <summary>
        /// Case labels need compile-time constants, which is why these are const rather than
        /// readonly.
        /// </summary>
        public const string Dispid_CmdCopy                  = "BackupWizardScriptGenerator_CmdCopy";
        public const string Dispid_CmdSave                  = "BackupWizardScriptGenerator_CmdSave";
        public const string Dispid_Tsql                     = "BackupWizardScriptGenerator_Tsql";
        public const string Dispid_TsqlCopy                 = "BackupWizardScriptGenerator_TsqlCopy";
        public const string Dispid_TsqlSave                 = "BackupWizardScriptGenerator_TsqlSave";
		#endregion
	}
}
