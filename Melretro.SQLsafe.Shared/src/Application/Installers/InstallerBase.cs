/*
 * Base for installers that work on a possibly remote Windows host through WMI, optionally under
 * another Windows identity. Installers form a singly linked chain through NextInstaller, and an
 * assigned identity reaches every installer down that chain along with its WMI token. Derived
 * classes report status, progress and prompts through events. Privileged work goes through
 * ExecutePrivilegedMethod, which retries with new credentials from subscribers until it succeeds
 * or they decline.
 */
using System;
using System.Management;
using System.Security.Principal;
using System.Windows.Forms;
namespace Melretro.SQLsafe.Shared.Application.Installers
{
    public abstract partial class InstallerBase
    {
        private readonly string hostName;

        private WindowsIdentityToken windowsIdentity;
        private bool verifyHostAccess;
        protected WmiHelper wmi;

        private InstallerBase nextInstaller;

        /// <summary>
        /// A null host name throws. An empty name, "." or any casing of "localhost" is replaced by
        /// the local machine name. Host access checking starts enabled and no identity is set.
        /// </summary>
        protected InstallerBase(string hostName)
        {
            if (hostName == null)
            {
                throw new ArgumentNullException("hostName");
            }
            else if (hostName == string.Empty || hostName == "." || hostName.ToLower() == "localhost")
            {
                hostName = Environment.MachineName;
            }

            this.hostName = hostName;
            this.windowsIdentity = null;
            this.verifyHostAccess = true;
            this.wmi = new WmiHelper();
        }

        public abstract void Install();

        public string HostName
        {
            get { return hostName; }
        }

        public WindowsIdentityToken WindowsIdentity
        {
            get { return windowsIdentity; }
            // Updates the WMI authentication token, which is cleared when the value is null. The
            // value is then handed to the next installer, whose own setter passes it on, so the
            // whole chain ends up with the same identity.
            set
            {
                windowsIdentity = value;
                wmi.Authentication = (windowsIdentity != null ? windowsIdentity.GetAuthToken() : null);

                if (nextInstaller != null)
                {
                    nextInstaller.WindowsIdentity = value;
                }
            }
        }

        public bool VerifyHostAccess
        {
            get { return verifyHostAccess; }
            set { verifyHostAccess = value; }
        }

        public WmiHelper Wmi
        {
            get { return wmi; }
        }

        public InstallerBase NextInstaller
        {
            get { return nextInstaller; }
            // Splices the assigned chain in front of the current next installer instead of
            // discarding it. Example: with A -> C, setting A.NextInstaller = B where B -> D walks
            // to D, links D -> C, then sets A -> B, giving A -> B -> D -> C. Reassigning C, or a
            // chain that already reaches C, stops the walk at C and changes no links. Assigning
            // null drops the rest of the chain.
            set
            {
                InstallerBase last = value;
                while (last != null && last != nextInstaller && last.nextInstaller != null)
                {
                    last = last.nextInstaller;
                }

                if (last != null && last != nextInstaller)
                {
                    last.nextInstaller = nextInstaller;
                }

                nextInstaller = value;
                if (nextInstaller != null)
                {
                    // The inserted chain adopts this installer's identity.
                    nextInstaller.WindowsIdentity = windowsIdentity;
                }
            }
        }

        public event EventHandler< InstallerEventArgs > StatusChanged;
        protected void OnStatusChanged(InstallerEventArgs eventArgs)
        {
            if (this.StatusChanged != null)
            {
                this.StatusChanged(this, eventArgs);
            }
        }
        protected void OnStatusChanged(string message, bool noAbort)
        {
            OnStatusChanged(new InstallerEventArgs(message, noAbort));
        }
        protected void OnStatusChanged(string message)
        {
            OnStatusChanged(message, false);
        }

        public event EventHandler<InstallerProgressEventArgs> ProgressChanged;
        protected void OnProgressChanged(int percent)
        {
            if (ProgressChanged != null)
            {
                ProgressChanged(this, new InstallerProgressEventArgs(percent));
            }
        }

        public event EventHandler<InstallerWindowsIdentityRequestEventArgs> WindowsIdentityRequest;
        /// <summary>
        /// Returns true only when a subscriber exists and does not cancel. The new identity then
        /// goes through the WindowsIdentity setter, so WMI authentication and the chain are updated
        /// before the caller retries; a null NewIdentity clears the identity.
        /// </summary>
        protected bool OnWindowsIdentityRequest()
        {
            if (WindowsIdentityRequest != null)
            {
                InstallerWindowsIdentityRequestEventArgs e = new InstallerWindowsIdentityRequestEventArgs(windowsIdentity);

                WindowsIdentityRequest(this, e);

                if (!e.Cancel)
                {
                    WindowsIdentity = e.NewIdentity;
                }

                return !e.Cancel;
            }
            else
            {
                return false;
            }
        }

        public event EventHandler<InstallerCpuFamilyRequestEventArgs> CpuFamilyRequest;
        protected void OnCpuFamilyRequest(InstallerCpuFamilyRequestEventArgs e)
        {
            if (CpuFamilyRequest != null)
            {
                CpuFamilyRequest(this, e);
            }
        }

        public event EventHandler<InstallerPromptEventArgs> PromptUser;
        protected bool OnPromptUser(string message)
        {
            return OnPromptUser(message, true);
        }
        /// <summary>
        /// Only OK or Yes count as consent; no subscriber or any other answer gives false.
        /// </summary>
        protected bool OnPromptUser(string message, bool showCancel)
        {
            if (PromptUser != null)
            {
                InstallerPromptEventArgs e = new InstallerPromptEventArgs(message, DialogResult.None);
                e.ShowCancel = showCancel;
                
                PromptUser(this, e);

                return (e.DialogResult == DialogResult.OK || e.DialogResult == DialogResult.Yes);
            }
            else
            {
                return false;
            }
        }
        /// <summary>
        /// Unlike OnPromptUser, this returns OK when there is no subscriber, and it leaves
        /// ShowCancel unset.
        /// </summary>
        protected DialogResult OnPromptUserForDialogResult(string message)
        {
            if(PromptUser != null)
            {
                InstallerPromptEventArgs e = new InstallerPromptEventArgs(message, DialogResult.None);
                PromptUser(this, e);
                return e.DialogResult;
            }
            else 
                return DialogResult.OK;
        }
        /// <summary>
        /// Probes the host's ADMIN$ share through WMI. A missing share, an access-denied
        /// ManagementException or an InvalidOperationException each become
        /// UnauthorizedAccessException, which ExecutePrivilegedMethod answers by requesting another
        /// identity. Other management errors propagate unchanged and end its retry loop.
        /// </summary>
        protected virtual void TryVerifyHostAccess()
        {
            if (verifyHostAccess)
            {
                try
                {
                    OnStatusChanged( "Connecting To Host" );
                    if (wmi.GetSharePath(HostName, "ADMIN$") == null)
                    {
                        throw new UnauthorizedAccessException();
                    }
                }
                catch (ManagementException ex)
                {
                    if (ex.ErrorCode == ManagementStatus.AccessDenied)
                    {
                        throw new UnauthorizedAccessException();
                    }
                    else
                    {
                        throw;
                    }
                }
                catch (InvalidOperationException)
                {
                    throw new UnauthorizedAccessException();
                }
            }
        }
        protected delegate void InstallMethod();
        /// <summary>
        /// Each pass impersonates the current identity if one is set, verifies host access, then
        /// runs the method. An access failure from either the check or the method triggers a
        /// credential request, and the method then runs again from its start.
        /// </summary>
        protected void ExecutePrivilegedMethod(InstallMethod method)
        {
            WindowsImpersonationContext impersonationContext = null;

            while (true)
            {
                try
                {
                    if (windowsIdentity != null)
                    {
                        impersonationContext = windowsIdentity.Identity.Impersonate();
                    }
                    
                    TryVerifyHostAccess();

                    method();

                    break;
                }
                catch (UnauthorizedAccessException ex)
                {
                    // Impersonation ends before WindowsIdentityRequest is raised, so handlers run
                    // under the process's own identity.
                    if (impersonationContext != null)
                    {
                        impersonationContext.Dispose();
                        impersonationContext = null;
                    }

                    if (!OnWindowsIdentityRequest())
                    {
                        // No subscriber or a cancelled request ends the loop, wrapping the access
                        // failure with the host name.
                        throw new InvalidOperationException(string.Format("Could not access {0}.", hostName), ex);
                    }
                }
                finally
                {
                    // Runs after every pass, success or failure, so impersonation never outlives
                    // one attempt; the null check skips it when the catch already disposed it.
                    if (impersonationContext != null)
                    {
                        impersonationContext.Dispose();
                        impersonationContext = null;
                    }
                }
            }
        }

        /// <summary>
        /// Signature for a settings-driven task that returns a success flag and passes a failure
        /// back through its out parameter.
        /// </summary>
        protected delegate bool InstallTask<TSettings>(TSettings settings, out Exception exception);
    }
}
