namespace Melretro.SQLsafe.Application.ManagementConsole
{
    using System.Net.Mail;
    using Indispensable;
    /// <summary>
    /// Describes mail priority values for display in the UI.
    /// </summary>
    public sealed class MailPriorityDescriptor : ValueDescriptor<MailPriority>
    {
        /// <summary>
        /// Private constructor.
        /// </summary>
        /// <param name="value">The value of this instance.</param>
        private MailPriorityDescriptor(MailPriority value)
            : base(value)
        {
        }

        /// <inheritdoc />
        protected override string GetDescription(MailPriority value)
        {
            // The three named priorities get fixed English text; any other value, such as one cast
            // from an integer outside the enum, falls back to its enum name so display never
            // fails.
            switch (value)
            {
                case MailPriority.High:
                    return @"High";
                case MailPriority.Low:
                    return @"Low";
                case MailPriority.Normal:
                    return @"Normal";
                default:
                    // ToString on an undefined enum value yields its number, so an out-of-range
                    // value still shows as text.
                    return value.ToString();
            }
        }

        /// <summary>
        /// HighMailPriority
        /// </summary>
        public static readonly MailPriorityDescriptor High = new MailPriorityDescriptor(MailPriority.High);

        /// <summary>
        /// LowMailPriority
        /// </summary>
        public static readonly MailPriorityDescriptor Low = new MailPriorityDescriptor(MailPriority.Low);

        /// <summary>
        /// NormalMailPriority
        /// </summary>
        public static readonly MailPriorityDescriptor Normal = new MailPriorityDescriptor(MailPriority.Normal);
    }
}
