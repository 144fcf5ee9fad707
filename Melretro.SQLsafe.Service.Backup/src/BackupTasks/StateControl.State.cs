/*
 * Declares the single StateControl object and its shared state: the file store of saved statuses,
 * stateLock guarding that store, saveLock for saves, and one static BinaryFormatter.
 */
using System;
using System.Configuration.Install;
using System.ServiceProcess;
using Shared = Melretro.SQLsafe.Shared;

namespace BackupTasks
{
    internal sealed partial class StateControl : Shared.Service.ThreadControl
    {
        public static readonly StateControl Instance = new StateControl();
        private Devices.FileStateStore stateStore;
        private readonly object stateLock = new object();
        private readonly object saveLock = new object();
        private static readonly System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();

        private StateControl()
        {
        }
    }
}
