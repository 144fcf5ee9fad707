// Classes that other versions of the code name differently: each alias joins the name those
// files use to the class that carries the code, for every file of the console.
global using PolicyInstanceInfo = Melretro.SQLsafe.Application.ManagementConsole.PolicyWizardModelInstanceInfo;
global using PolicyDatabaseInfo = Melretro.SQLsafe.Application.ManagementConsole.PolicyWizardModelDatabaseInfo;
global using BackupPolicyOperation = Melretro.SQLsafe.Application.ManagementConsole.DatabasePolicyOperation;
global using BackupPolicyOperationLocation = Melretro.SQLsafe.Application.ManagementConsole.DatabasePolicyOperationLocation;
global using PolicyOperationSchedule = Melretro.SQLsafe.Application.ManagementConsole.DatabasePolicyOperationSchedule;
global using PolicyOperationCredentialType = Melretro.SQLsafe.Application.ManagementConsole.DatabasePolicyOperationCredentialType;
global using Command = Indispensable.Mvc.DispatchCommand<string>;
