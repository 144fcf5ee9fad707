/*
 * Declares a type that exposes the request status of its node.
 */
namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public interface INodeStatusKeeper
    {
        RequestStatus NodeStatus { get; }
    }
}
