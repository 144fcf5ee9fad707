namespace Melretro.SQLsafe.Application.ManagementConsole.Models.InstanceRegistration
{
    using Melretro.SQLsafe.Shared;
    using System;

    /// <summary>
    /// A node that is disconnected from a responsive agent.
    /// </summary>
    public sealed class DetachedNode : RegistrationModelNode
    {
	    private readonly string text;
        private readonly Guid guid;

        /// <summary>
        /// Initializes a new instance of the DetachedNode class.
        /// </summary>
        /// <param name="parentNode">The parent node.</param>
        /// <param name="text">The text to display.</param>
        /// <param name="guid">The guid of the node.</param>
        public DetachedNode(RegistrationModel parentNode, string text, Guid guid)
            : base(parentNode)
        {
            // Empty or null text is rejected, so the node always has something to display.
            ArgumentHelper.AssertNotNullOrEmpty(text, "text");

            this.text = text;
            this.guid = guid;
        }

        /// <summary>
        /// Returns the guid for this instance
        /// </summary>
        public Guid Guid
        {
            get { return guid; }
        }

        /// <summary>
        /// Builds the text property of the node.
        /// </summary>
        /// <param name="text">The text property.</param>
        protected override void BuildTextProperty(out string text)
        {
            text = this.text;
        }
    }
}
