namespace Melretro.SQLsafe.Infrastructure.NetworkBrowser.Browsers
{
	/// <summary>
	/// An SQL Server availability group, as found by a network lookup of a group server or listener.
	/// </summary>
	public sealed class AGInfo
	{
		private readonly string name;

		public AGInfo(string name)
		{
			this.name = name;
		}

		/// <summary>The availability group's name.</summary>
		public string Name
		{
			get { return name; }
		}
	}
}
