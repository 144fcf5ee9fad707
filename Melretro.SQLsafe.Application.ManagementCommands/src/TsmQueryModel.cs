/*
 * Query model whose ExecuteQuery returns a new, empty ArrayList on every call, without contacting
 * any agent.
 */
using System.Collections;
using System.Net.Sockets;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class TsmQueryModel : AgentCommandModel
    {
        #region Commands

        public ArrayList ExecuteQuery()
        {
            return new ArrayList();
        }
        
        #endregion
    }
}
