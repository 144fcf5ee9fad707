using System;
using Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Application.Installers;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
    /// <summary>
    /// Windows Auth Request event args on policy tasks.
    /// </summary>
    public class PolicyTaskWindowsIdentityRequestEventArgs : InstallerWindowsIdentityRequestEventArgs
    {
        private bool skip = false;
        private string hostName;
        private InstanceNode instanceNode;
        private bool licenseRequired;
        /// <summary>
        /// Both the getter and the setter map null to empty, so readers never see null.
        /// </summary>
        private string message = String.Empty;

        /// <summary>
        /// Initializes a new instance of the PolicyTaskWindowsIdentityRequestEventArgs class.
        /// </summary>
        /// <param name="hostName">The host name.</param>
        /// <param name="instanceNode">The instance.</param>
        /// <param name="identity">The identity token.</param>
        public PolicyTaskWindowsIdentityRequestEventArgs(string hostName, 
            InstanceNode instanceNode, WindowsIdentityToken identity)
            : base(identity)
        {
            this.hostName = hostName;
            this.skip = false;
            this.instanceNode = instanceNode;
        }

        /// <summary>
        /// Message is 
        /// <list type="bullet">
        /// <item>Set by the event handling code to display a helpful message to the user</item>
        /// <item>Empty string during verification (if user had to provide Windows authentication) if not set by the event handling code.</item>
        /// </list>
        /// </summary>
        public string Message
        {
            get { return message ?? String.Empty; }
            set { message = value ?? String.Empty; }
        }

        /// <summary>
        /// Get/Set whether the user asked to skip this host (and all its instances).
        /// </summary>
        public bool Skip
        {
            get { return skip; }
            set { skip = value; }
        }

        /// <summary>
        /// Gets or sets the name of the host.
        /// </summary>
        public string HostName
        {
            get { return hostName; }
            set { hostName = value; }
        }

        /// <summary>
        /// Gets or sets the instance node.
        /// </summary>
        /// <value>The instance.</value>
        public InstanceNode InstanceNode
        {
            get { return instanceNode; }
            set { instanceNode = value; }
        }

        /// <summary>
        /// Gets or sets a value indicating whether [license required].
        /// </summary>
        /// <value><c>true</c> if [license required]; otherwise, <c>false</c>.</value>
        public bool LicenseRequired
        {
            get { return licenseRequired; }
            set { licenseRequired = value; }
        }
    }
}
