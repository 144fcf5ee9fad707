/*
 * Event arguments that carry only the requesting command's ID.
 */
namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class CommandCredentialsRequestedEventArgs : CommandEventArgs
    {
        public CommandCredentialsRequestedEventArgs(int id)
            : base(id)
        {
        }
    }
}
