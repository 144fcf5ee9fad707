/*
 * Carries the node that was added to or removed from the registration tree to DescendantAdded and
 * DescendantRemoved handlers; a null node is rejected.
 */
using System;

using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
	public sealed class RegistrationModelNodeEventArgs : EventArgs
	{
		private readonly RegistrationModelNode node;

		public RegistrationModelNodeEventArgs( RegistrationModelNode node )
		{
			ArgumentHelper.AssertNotNull( node, "node" );

			this.node = node;
		}

		public RegistrationModelNode Node
		{
			get
			{
				return node;
			}
		}
	}
}
