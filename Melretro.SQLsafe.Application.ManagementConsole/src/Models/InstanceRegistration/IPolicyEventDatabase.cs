/*
 * Declares what a policy event reports about one database: instance and database names, owning
 * policy model, statistic type, time, last action ID, and a callback that yields its operation
 * configurations.
 */
using System;
using System.Collections.Generic;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public interface IPolicyEventDatabase
    {
        string InstanceName { get; }
        string DatabaseName { get; }
        IPolicyModel PolicyModel { get; }
        DatabaseStatisticType StatType { get; }
        DateTime Timestamp { get; }
        int LastActionId { get; }
        int DatabaseId { get; }

        Converter<IPolicyEventDatabase, IEnumerable<OperationConfig>> GetOperationConfigCallback { get; }
    }
}
