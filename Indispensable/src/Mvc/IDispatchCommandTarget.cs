/*
 * Targets claim a command by returning true from either method.
 */
namespace Indispensable.Mvc
{
	public interface IDispatchCommandTarget<TCommandID>
	{
		bool Execute(DispatchCommand<TCommandID> command);
		bool QueryStatus(DispatchCommand<TCommandID> command);
	}
}
