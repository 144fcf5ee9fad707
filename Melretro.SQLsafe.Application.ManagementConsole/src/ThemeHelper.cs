using System;
using System.Windows.Forms.VisualStyles;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Tells which Windows theme draws the controls.
	/// </summary>
	public static class ThemeHelper
	{
		public enum KnownTheme
		{
			Classic,
			Royale,
			Aero,
			LunaBlue,
			LunaGreen,
			LunaSilver,
			Unknown
		}

		/// <summary>
		/// Classic when visual styles are off; otherwise found from the style's name and its colour
		/// scheme; Unknown for any other style.
		/// </summary>
		public static KnownTheme CurrentTheme
		{
			get
			{
				try
				{
					if (!VisualStyleInformation.IsSupportedByOS || !VisualStyleInformation.IsEnabledByUser || string.IsNullOrEmpty(VisualStyleInformation.DisplayName))
					{
						return KnownTheme.Classic;
					}
					string name = VisualStyleInformation.DisplayName;
					if (name.IndexOf("Royale", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return KnownTheme.Royale;
					}
					if (name.IndexOf("Aero", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						return KnownTheme.Aero;
					}
					// Luna is shown as the "Windows XP style".
					if (name.IndexOf("Luna", StringComparison.OrdinalIgnoreCase) >= 0 || name.IndexOf("Windows XP", StringComparison.OrdinalIgnoreCase) >= 0)
					{
						switch (VisualStyleInformation.ColorScheme)
						{
							case "NormalColor":
								return KnownTheme.LunaBlue;
							case "HomeStead":
								return KnownTheme.LunaGreen;
							case "Metallic":
								return KnownTheme.LunaSilver;
						}
					}
				}
				catch (Exception)
				{
					// Platforms without visual style information.
				}
				return KnownTheme.Unknown;
			}
		}
	}
}
