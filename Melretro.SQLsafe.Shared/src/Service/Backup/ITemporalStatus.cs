namespace Melretro.SQLsafe.Shared.Service.Backup
{
	/// <summary>
	/// Marks a status that a later status of the same operation overtakes (progress). The status
	/// queue may drop such records when it is compacted or grows large.
	/// </summary>
	public interface ITemporalStatus
	{
	}
}
