/*
 * Names the license states an agent can report, each with display text in its Description
 * attribute; every value after Unknown is a distinct power of two.
 */
using System.ComponentModel;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    public enum AgentLicenseState
    {
        [Description("Unknown State")]
        Unknown = 0,
        [Description("No License")]
        None = 1,
        [Description("Invalid License")]
        Invalid = 2,
        [Description("Trial License")]
        Trial = 4,
        [Description("Production License (Time Limited)")]
        ProductionLimited = 8,
        [Description("Production License (No Expiration)")]
        ProductionFull = 16,
        [Description("Free License")]
        Free = 32
    }
}
