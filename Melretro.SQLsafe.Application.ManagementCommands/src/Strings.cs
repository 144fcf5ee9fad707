using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Resources;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    [GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "2.0.0.0"), DebuggerNonUserCode()]
    internal class Strings
    {
        private static ResourceManager resourceMan;
        private static System.Globalization.CultureInfo resourceCulture;

        internal Strings()
        {
        }

        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static ResourceManager ResourceManager
        {
            get
            {
                if (object.ReferenceEquals(resourceMan, null))
                {
                    resourceMan = new ResourceManager("Melretro.SQLsafe.Application.ManagementCommands.Strings", typeof(Strings).Assembly);
                }
                return resourceMan;
            }
        }
        [EditorBrowsable(EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture
        {
            get
            {
                return resourceCulture;
            }
            set
            {
                resourceCulture = value;
            }
        }

        internal static string AgentUnavailable
        {
            get
            {
                return ResourceManager.GetString("AgentUnavailable", resourceCulture);
            }
        }
        internal static string ApplicationName
        {
            get
            {
                return ResourceManager.GetString("ApplicationName", resourceCulture);
            }
        }
        internal static string BackupCommandExecuteFailedWithReason
        {
            get
            {
                return ResourceManager.GetString("BackupCommandExecuteFailedWithReason", resourceCulture);
            }
        }
        internal static string BackupServiceReadyFailedWithReason
        {
            get
            {
                return ResourceManager.GetString("BackupServiceReadyFailedWithReason", resourceCulture);
            }
        }
        internal static string RepositoryConnectionFailureWithReason
        {
            get
            {
                return ResourceManager.GetString("RepositoryConnectionFailureWithReason", resourceCulture);
            }
        }
        internal static string RestoreCommandExecuteAsyncFailedWithReason
        {
            get
            {
                return ResourceManager.GetString("RestoreCommandExecuteAsyncFailedWithReason", resourceCulture);
            }
        }
        internal static string RestoreCommandExecuteFailedWithReason
        {
            get
            {
                return ResourceManager.GetString("RestoreCommandExecuteFailedWithReason", resourceCulture);
            }
        }
        internal static string TapeQueryFailedWithReason
        {
            get
            {
                return ResourceManager.GetString("TapeQueryFailedWithReason", resourceCulture);
            }
        }
        internal static string ObtainRestorableDatabasesFailedWithReason
        {
            get
            {
                return ResourceManager.GetString("ObtainRestorableDatabasesFailedWithReason", resourceCulture);
            }
        }
        internal static string ObtainRestorableInstancesFailedWithReason
        {
            get
            {
                return ResourceManager.GetString("ObtainRestorableInstancesFailedWithReason", resourceCulture);
            }
        }
    }
}
