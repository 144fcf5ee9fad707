/*
 * Event data carrying one integer identifier, set by the constructor and replaceable later through
 * ID.
 */
using System;


namespace Melretro.SQLsafe.Application.ManagementCommands
{
	public class CommandEventArgs : EventArgs
	{
		private int id;
		public int ID
		{
			get
			{
				return id;
			}
			set
			{
				id = value;
			}
		}
		


		public CommandEventArgs(int id)
		{
			this.id = id;
		}
	}
}
