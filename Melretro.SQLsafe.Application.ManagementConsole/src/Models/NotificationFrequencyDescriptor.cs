/*
 * Wraps the three NotificationFrequency values in fixed descriptor instances that display a
 * readable label. Equality and hashing go by the wrapped value, so a descriptor can be matched
 * against another descriptor or directly against a raw NotificationFrequency. The static ToString
 * maps a value to its label, and any value outside the three gives "Unknown".
 */
using System;

using SQLsafe = Melretro.SQLsafe;
using SQLsafeBackup = Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementConsole.Models
{
    public sealed class NotificationFrequencyDescriptor
    {
        public static readonly NotificationFrequencyDescriptor Always = new NotificationFrequencyDescriptor(
        SQLsafeBackup.NotificationFrequency.EveryOccurance);

        public static readonly NotificationFrequencyDescriptor Never = new NotificationFrequencyDescriptor(
        SQLsafeBackup.NotificationFrequency.Never);

        public static readonly NotificationFrequencyDescriptor Once = new NotificationFrequencyDescriptor(
        SQLsafeBackup.NotificationFrequency.FirstOccurance);

        private readonly SQLsafeBackup.NotificationFrequency notificationFrequency;

        /// <summary>
        /// Private, so Always, Never and Once are the only instances.
        /// </summary>
        private NotificationFrequencyDescriptor(SQLsafeBackup.NotificationFrequency notificationFrequency)
        {
            this.notificationFrequency = notificationFrequency;
        }

        public SQLsafeBackup.NotificationFrequency NotificationFrequency
        {
            get { return notificationFrequency; }
        }

        /// <summary>
        /// Matches either another descriptor or a raw enum value; for example,
        /// Always.Equals(NotificationFrequency.EveryOccurance) is true. Any other type returns
        /// false.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is NotificationFrequencyDescriptor)
            {
                return this.notificationFrequency.Equals(((NotificationFrequencyDescriptor)obj).notificationFrequency);
            }

            if (obj is SQLsafeBackup.NotificationFrequency)
            {
                return this.notificationFrequency.Equals((SQLsafeBackup.NotificationFrequency)obj);
            }

            return false;
        }

        /// <summary>
        /// Hashes the wrapped value, so two descriptors that are equal also hash alike.
        /// </summary>
        public override int GetHashCode()
        {
            return this.notificationFrequency.GetHashCode();
        }

        public override string ToString()
        {
            return ToString(this.notificationFrequency);
        }

        public static string ToString(SQLsafeBackup.NotificationFrequency notificationFrequency)
        {
            switch (notificationFrequency)
            {
                case SQLsafeBackup.NotificationFrequency.EveryOccurance:
                    {
                        // Always
                        return "Every Occurance";
                    }
                case SQLsafeBackup.NotificationFrequency.Never:
                    {
                        // Never
                        return "Never";
                    }
                case SQLsafeBackup.NotificationFrequency.FirstOccurance:
                    {
                        // Once
                        return "First Occurance";
                    }
                default:
                    {
                        return "Unknown";
                    }
            }
        }

    }
}
