/*
 * Negative decimal sentinels mark final or waiting states in a value that otherwise holds
 * progress, and the helpers below classify a value against them.
 */
namespace Melretro.SQLsafe.Application.ManagementCommands
{
    using System;

    public static class ServerStatusProgressSpecialValue
    {
        public static readonly Decimal Queued = -1.0M;
        public static readonly Decimal Success = -2.0M;
        public static readonly Decimal Error = -3.0M;
        public static readonly Decimal Canceled = -4.0M;
        public static readonly Decimal Deleted = -5.0M;
        public static readonly Decimal VerifyComplete = -6.0M;
        public static readonly Decimal Skipped = -7.0M;
        public static readonly Decimal SuccessWithWarning = -8.0M;

        /// <summary>
        /// True for Queued or any non-negative progress, since every other sentinel is below -1;
        /// for example 0.5 gives true and -2 gives false.
        /// </summary>
        public static bool IsActive(decimal d)
        {
            return (d >= Queued);
        }

        public static bool IsError(decimal d)
        {
            return (d == Error);
        }

        /// <summary>
        /// Success with warnings also counts as success.
        /// </summary>
        public static bool IsSuccess(decimal d)
        {
            return ((d == Success) || (d == SuccessWithWarning));
        }
    }
}
