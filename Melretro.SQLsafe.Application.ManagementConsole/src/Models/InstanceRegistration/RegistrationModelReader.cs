/*
 * Loads the saved instance tree from user preferences into a RegistrationModel, and can also add
 * the machine's local SQL Server instances to it. Read replays each stored memento against the
 * model. ImportLocalInstances adds only instances the model does not already hold.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public class RegistrationModelReader
    {
        /// <summary>
        /// Shared with RegistrationModelWriter so both read and write the same setting.
        /// </summary>
        public const string RegistrationModelSettingKey = "RegistrationModel";

        /// <summary>
        /// Returns true whenever the setting exists, even if its value is null, which is treated as
        /// an empty list. False means nothing was saved under the key.
        /// </summary>
        public bool Read(RegistrationModel model)
        {
            ArgumentHelper.AssertNotNull(model, "model");
            if (ApplicationModel.Instance.UserPreferences.SettingsStore.ContainsSetting<List<RegistrationModelNodeMemento>>(RegistrationModelSettingKey))
            {
                List<RegistrationModelNodeMemento> mementos = ApplicationModel.Instance.UserPreferences.SettingsStore.GetSetting<List<RegistrationModelNodeMemento>>(RegistrationModelSettingKey).Value
                                                    ?? new List<RegistrationModelNodeMemento>();

                foreach (RegistrationModelNodeMemento memento in mementos)
                {
                    memento.Restore(model);
                }
                return true;
            }
            return false;
        }

        public void ImportLocalInstances(RegistrationModel model)
        {
            ArgumentHelper.AssertNotNull(model, "model");
            foreach (SqlServerInstanceInfo instance in SqlServerHelper.GetLocalServerInstances())
            {
                if (!model.HasInstance(instance.SqlServerName))
                {
                    InstanceNode node = model.InstanceGroup.AddInstance(instance.SqlServerName, null);
                    // New local instances get integrated authentication and an empty friendly
                    // name, and then a refresh is started without waiting for it.
                    node.AuthToken = SqlServerAuthToken.DefaultIntegrated;
                    node.FriendlyName = String.Empty;
                    RegistrationHelper.RefreshInstanceNodeAsync(node, true);
                }
            }
        }
    }
}
