/*
 * Starts and stops the SQLsafeFilterDriver service and declares the DIFxAPI entry points for
 * installing and uninstalling a driver package from its INF path. Starting first enables the
 * service's start type and then starts it. Stopping runs in the reverse order, stopping before
 * disabling. Each wait allows ten seconds, and any failure is rethrown as a plain Exception whose
 * message holds the full text of the original.
 */
using System;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Filter;

namespace Melretro.SQLsafe.Service.Filter.Helpers
{
    internal static class DriverHelper
    {
        #region DIFxAPI Functionality

        /// <summary>
        /// Returns a Win32 error code and reports through bRebootRequired whether a restart is
        /// needed to finish.
        /// </summary>
        [DllImport("DIFxAPI.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Auto)]
        public static extern int DriverPackageInstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr hWnd, out bool bRebootRequired);

        [DllImport("DIFxAPI.dll", SetLastError = true, CallingConvention = CallingConvention.Winapi, CharSet = CharSet.Auto)]
        public static extern int DriverPackageUninstall([MarshalAs(UnmanagedType.LPTStr)] string DriverPackageInfPath, int Flags, IntPtr hWnd, out bool bRebootRequired);

        #endregion

        /// <summary>
        /// Hands the new controller back through the ref parameter so StartDriver can wait on it.
        /// Start is skipped when the service is already running or starting, so a repeat call does
        /// not throw.
        /// </summary>
        private static void StartDriverService(ref ServiceController driverController)
        {
            driverController = new ServiceController("SQLsafeFilterDriver");

            if (driverController.Status != ServiceControllerStatus.Running && driverController.Status != ServiceControllerStatus.StartPending)
                driverController.Start();
        }

        internal static void StartDriver()
        {
            try
            {
                ServiceController driverController = null;
                // The driver must be enabled before it can be started.
                FilterServiceConfigHelper.ChangeStartType("SQLsafeFilterDriver", true);

                // Start our driver.
                StartDriverService(ref driverController);
                // WaitForStatus throws a timeout exception after ten seconds, which the catch
                // below wraps.
                driverController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error enabling or starting SQLsafeFilterDriver: {0}", ex));
            }
        }

        internal static void StopDriver()
        {
            try
            {
                var driverController = new ServiceController("SQLsafeFilterDriver");

                // A service that is already stopped or stop-pending is not sent Stop, but the wait
                // still runs and returns once it reports Stopped.
                if (driverController.Status == ServiceControllerStatus.Running || driverController.Status == ServiceControllerStatus.StartPending)
                    driverController.Stop();

                driverController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));

                // Reached only after the wait confirms Stopped, so a timeout leaves the start type
                // unchanged.
                FilterServiceConfigHelper.ChangeStartType("SQLsafeFilterDriver", false);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format("Error stopping or disabling SQLsafeFilterDriver: {0}", ex));
            }
        }
    }
}
