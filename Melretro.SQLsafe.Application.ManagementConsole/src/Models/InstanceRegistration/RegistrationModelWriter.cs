/*
 * Saves the instance group tree under the reader's setting key as a flat list of mementos.
 * GetMementos walks the groups depth first; policy groups and servers are not written.
 */
using System.Collections.Generic;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public class RegistrationModelWriter
    {
        public void Write(RegistrationModel model)
        {
            ArgumentHelper.AssertNotNull(model, "model");
            List<RegistrationModelNodeMemento> mementos = GetMementos(model.InstanceGroup);
            ApplicationModel.Instance.UserPreferences.SettingsStore.GetSetting<List<RegistrationModelNodeMemento>>(RegistrationModelReader.RegistrationModelSettingKey).Value =
                mementos;
        }

        /// <summary>
        /// Within each group, its instances come first, then its child groups in order. An empty
        /// child group is stored as a group memento; a non-empty one gets no memento of its own,
        /// only the mementos of its contents. For example, a root with instance A, then group G
        /// holding B, then empty group E gives A, B, E. Any parent other than an InstanceGroupNode
        /// yields an empty list.
        /// </summary>
        private static List<RegistrationModelNodeMemento> GetMementos(RegistrationModelNodeParent parent)
        {
            List<RegistrationModelNodeMemento> result = new List<RegistrationModelNodeMemento>();
            if (parent is InstanceGroupNode)
            {
                InstanceGroupNode node = (InstanceGroupNode)parent;
                foreach (InstanceNode instance in node.Instances)
                {
                    result.Add(InstanceNodeMemento.Create(instance));
                }
                foreach (InstanceGroupNode childNode in node.InstanceGroups)
                {
                    if (childNode.Instances.Count == 0 && childNode.InstanceGroups.Count == 0)
                    {
                        result.Add(InstanceGroupNodeMemento.Create(childNode));
                        continue;
                    }
                    result.AddRange(GetMementos(childNode));
                }
            }
            return result;
        }
    }
}
