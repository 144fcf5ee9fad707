namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
	using System;

	using Melretro.SQLsafe.Shared;

	/// <summary>
	/// Holds a restorable version of a group node in the registration model.
	/// </summary>
	[Serializable]
	internal sealed class InstanceGroupNodeMemento : RegistrationModelNodeMemento
	{
		private readonly string[] grouping;
		private readonly string name;

		private InstanceGroupNodeMemento(string name, string[] grouping)
		{
			this.name = name;
			this.grouping = grouping;
		}

		/// <summary>
		/// Creates a new instance of the InstanceGroupNodeMemento class.
		/// </summary>
		/// <param name="group">The group being memorialized.</param>
		/// <returns>A value that represents the memento.</returns>
		public static InstanceGroupNodeMemento Create(InstanceGroupNode group)
		{
			// Fails fast on a null group before the grouping is read.
			ArgumentHelper.AssertNotNull(group, "group");

			return new InstanceGroupNodeMemento(group.Name, GetGrouping(group));
		}

		#region RegistrationModelNodeMemento Impelmentation
		/// <summary>
		/// Restores this memento.
		/// </summary>
		/// <param name="model">The model.</param>
		public override void Restore(RegistrationModel model)
		{
			ArgumentHelper.AssertNotNull(model, "model");

			RestoreGrouping(model, grouping);
		}
		#endregion
	}
}
