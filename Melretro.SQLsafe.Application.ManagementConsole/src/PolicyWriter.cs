/*
 * Saves a policy model and turns any exception from Save into a false result, with the exception's
 * message in errorMessage. Callers therefore handle a single failure path.
 */
using System;
using System.Data.SqlClient;

using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Policy;
using Melretro.SQLsafe.Application.ManagementConsole.Properties;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    internal static class PolicyWriter
    {
        public static bool Write(IPolicyModel policyModel, out string errorMessage)
        {
            try
            {
                return policyModel.Save(out errorMessage);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return false;
            }
        }
    }
}
