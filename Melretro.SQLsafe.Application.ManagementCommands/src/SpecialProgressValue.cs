/*
 * Describes how a progress or status cell is drawn: its text, background, foreground and text
 * colours, a fill fraction, and an ordinal used for sorting. Static presets cover operation states
 * and policy states. Factory methods build values for work in progress, for unrecognised status
 * codes and for halted operations. Comparison uses only the ordinal, so values with equal
 * ordinals, such as Error and PolicyError, compare as equal. Presets are single shared instances
 * with public setters, so changing the text or a colour through one reference changes that preset
 * everywhere it is used.
 */
using System;
using System.Drawing;

using Indispensable;
using Melretro.SQLsafe.Shared;
using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Application.ManagementCommands
{
    public class SpecialProgressValue : IComparable
    {
        /// <summary>
        /// An ascending sort places Unknown (-1) first, then Error (0), Halted (1), Canceled (3),
        /// Skipped (4), Success* (96), Success (97), the in-progress values (98, 99), Queued (100)
        /// and Deleted (1000).
        /// </summary>
        public static SpecialProgressValue Queued = new SpecialProgressValue(100, "Queued", Color.FromArgb(200, 200, 200), Color.Black);
        public static SpecialProgressValue Success = new SpecialProgressValue(97, "Success", Color.Green, Color.White);
        public static SpecialProgressValue Error = new SpecialProgressValue(0, "Error", Color.Red, Color.White);
        public static SpecialProgressValue Cancelled = new SpecialProgressValue(3, "Canceled", Color.Orange, Color.Black);
        public static SpecialProgressValue Deleted = new SpecialProgressValue(1000, "Deleted", Color.White, Color.Black);
        public static SpecialProgressValue Skipped = new SpecialProgressValue(4, "Skipped", ColorAid.ChangeBrightness(Color.Yellow, 0.3f), Color.Black);
        public static SpecialProgressValue SuccessWarning = new SpecialProgressValue(96, "Success*", Color.Yellow, Color.Black);

        /// <summary>
        /// Policy ordinals fall in the same low range as the operation presets, so mixing both sets
        /// in one sort interleaves them.
        /// </summary>
        public static SpecialProgressValue PolicyCompliant = new SpecialProgressValue(1, "Compliant", Color.Green, Color.White);
        public static SpecialProgressValue PolicyNonCompliant = new SpecialProgressValue(0, "Non-Compliant", Color.Red, Color.White);
        public static SpecialProgressValue PolicyOK = new SpecialProgressValue(3, "OK", Color.Green, Color.White);
        public static SpecialProgressValue PolicyWarning = new SpecialProgressValue(1, "Warning", Color.Yellow, Color.Black);
        public static SpecialProgressValue PolicyError = new SpecialProgressValue(0, "Error", Color.Red, Color.White);
        public static SpecialProgressValue PolicyDisabled = new SpecialProgressValue(4, "Disabled", Color.DarkGray, Color.White);
        public static SpecialProgressValue PolicyWaiting = new SpecialProgressValue(2, "Waiting", Color.Blue, Color.White);

        private int ordinal;
        private string text;
        private Color bgColor;
        private Color fgColor;
        private Color textColor;
        /// <summary>
        /// Share of the bar to fill, from 0 to 1. Presets use 1.0, and in-progress values are held
        /// below 1.
        /// </summary>
        private float percent;

        public static SpecialProgressValue Processing(float percent)
        {
            // Clamps the fraction to 0..0.99 so work in progress never shows as 100%. For example,
            // 1.5 becomes 0.99 and shows "99%", -0.2 shows "0%", and 0.456 shows "46%".
            percent = Math.Min(Math.Max(0.0f, percent), 1.0f - 0.01f);
            return new SpecialProgressValue(99, String.Format("{0:0%}", percent), Color.Yellow, Color.White, Color.Black, percent);
        }

        public static SpecialProgressValue ProcessingWithVerb(string verb, float percent)
        {
            percent = Math.Min(Math.Max(0.0f, percent), 1.0f - 0.01f);

            if (!String.IsNullOrEmpty(verb))
            {
                // With a verb, the text is the verb alone, because the format string uses only its
                // first argument; the percent shows only through the fill.
                return new SpecialProgressValue(98, String.Format("{0}", verb, percent), Color.FromArgb(128, Color.Green),
                    Color.FromArgb(128, Color.Green), Color.White, percent);
            }
            else
            {
                return new SpecialProgressValue(98, String.Format("{0:0%}", percent), Color.FromArgb(128, Color.Green),
                    Color.FromArgb(128, Color.Green), Color.White, percent);
            }
        }

        public static SpecialProgressValue Unknown(OperationStatusCode statusCode)
        {
            // The text is the numeric status code followed by '?', so code 12 gives "12?". Ordinal
            // -1 sorts it before every preset.
            return new SpecialProgressValue(-1, String.Format("{0}?", (int)statusCode), Color.Gray, Color.Black);
        }

        /// <summary>
        /// Builds a red value with ordinal 1, which sorts just after Error. The operation type does
        /// not change the result.
        /// </summary>
        public static SpecialProgressValue Halted(OperationType operationType)
        {
            if (operationType == OperationType.Archive)
            {
                return new SpecialProgressValue(1, "Halted", Color.Red, Color.White);
            }
            return new SpecialProgressValue(1, "Halted", Color.Red, Color.White);
        }

        /// <summary>
        /// Full form with separate background and foreground colours. The foreground parameter
        /// comes before the background parameter.
        /// </summary>
        private SpecialProgressValue(int ordinal, string text, Color fgColor, Color bgColor, Color textColor, float percent)
        {
            this.ordinal = ordinal;
            this.text = text;
            this.bgColor = bgColor;
            this.fgColor = fgColor;
            this.textColor = textColor;
            this.percent = percent;
        }

        /// <summary>
        /// Short form for solid states: one colour serves as both background and foreground, and
        /// the fill is full at 1.0.
        /// </summary>
        private SpecialProgressValue(int ordinal, string text, Color fgColor, Color textColor)
        {
            this.ordinal = ordinal;
            this.text = text;
            this.bgColor = fgColor;
            this.fgColor = fgColor;
            this.textColor = textColor;
            this.percent = 1.0f;
        }

        public string Text
        {
            get { return text; }
            set { text = value; }
        }

        public Color BackgroundColor
        {
            get { return bgColor; }
            set { bgColor = value; }
        }

        public Color ForegroundColor
        {
            get { return fgColor; }
            set { fgColor = value; }
        }

        public Color TextColor
        {
            get { return textColor; }
            set { textColor = value; }
        }

        public float Percent { get { return percent; } }

        #region IComparable Members
        /// <summary>
        /// Explicit implementation, so it is reached only through IComparable, for example by
        /// sorting. It subtracts ordinals, so Error compared with Success gives 0 - 97 = -97. Null
        /// or an object of another type returns 1, which places this value after it.
        /// </summary>
        int IComparable.CompareTo(object obj)
        {
            if (obj != null && obj is SpecialProgressValue)
            {
                return this.ordinal - ((SpecialProgressValue)obj).ordinal;
            }
            else
            {
                return 1;
            }
        }
        #endregion
    }
}
