/*
 * Declares a named, typed setting value that can produce a copy of itself.
 */
using System;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    public interface ISettingValue
    {
        string Name { get; }
        Type Type { get; }
        object Value { get; set; }

        ISettingValue GetCopy();
    }
}
