/*
 * Serves the console's bitmaps and strings by name from one ResourceManager, built on first use
 * over the assembly's embedded Resources table. Every property does a fresh lookup on each read
 * and passes the Culture set here. While Culture is null, the manager uses the UI thread's current
 * culture. Bitmaps are cast from GetObject, so an entry name missing from every culture gives
 * null.
 */
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Resources;

namespace Melretro.SQLsafe.Application.ManagementConsole.Properties
{
	/// <summary>
	/// Typed access to Resources.resx (the form a resource designer generates).
	/// </summary>
	internal class Resources
	{
		/// <summary>
		/// Built on the first read of ResourceManager and then reused by every property.
		/// </summary>
		private static ResourceManager resourceMan;
		/// <summary>
		/// Null until Culture is set; it is passed to every lookup.
		/// </summary>
		private static CultureInfo resourceCulture;

		internal Resources()
		{
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static ResourceManager ResourceManager
		{
			get
			{
				// The first read builds the manager. Later reads return the same instance.
				if (resourceMan == null)
				{
					// The base name must equal the embedded table's full name without the
					// .resources extension, or the first lookup throws
					// MissingManifestResourceException.
					resourceMan = new ResourceManager("Melretro.SQLsafe.Application.ManagementConsole.Properties.Resources", typeof(Resources).Assembly);
				}
				return resourceMan;
			}
		}

		[EditorBrowsable(EditorBrowsableState.Advanced)]
		internal static CultureInfo Culture
		{
			// Setting this changes the language of every later read, including reads already under
			// way on other threads.
			get { return resourceCulture; }
			set { resourceCulture = value; }
		}

		internal static Bitmap cmd
		{
			get { return (Bitmap)ResourceManager.GetObject("cmd", resourceCulture); }
		}

		internal static Bitmap sql
		{
			get { return (Bitmap)ResourceManager.GetObject("sql", resourceCulture); }
		}

		internal static Bitmap save_16
		{
			get { return (Bitmap)ResourceManager.GetObject("save_16", resourceCulture); }
		}

		internal static Bitmap copy_16
		{
			get { return (Bitmap)ResourceManager.GetObject("copy_16", resourceCulture); }
		}

		internal static Bitmap blue_help_16x16
		{
			get { return (Bitmap)ResourceManager.GetObject("blue_help_16x16", resourceCulture); }
		}

		internal static Bitmap DeleteHS
		{
			get { return (Bitmap)ResourceManager.GetObject("DeleteHS", resourceCulture); }
		}

		internal static Bitmap dialog_horz
		{
			get { return (Bitmap)ResourceManager.GetObject("dialog_horz", resourceCulture); }
		}

		internal static Bitmap keys
		{
			get { return (Bitmap)ResourceManager.GetObject("keys", resourceCulture); }
		}

		internal static Bitmap Refresh_16x16
		{
			get { return (Bitmap)ResourceManager.GetObject("Refresh_16x16", resourceCulture); }
		}

		internal static Bitmap CreatePolicy_32x32
		{
			get { return (Bitmap)ResourceManager.GetObject("CreatePolicy_32x32", resourceCulture); }
		}

		internal static Bitmap checkbox_checked
		{
			get { return (Bitmap)ResourceManager.GetObject("checkbox_checked", resourceCulture); }
		}

		internal static Bitmap checkbox_unchecked
		{
			get { return (Bitmap)ResourceManager.GetObject("checkbox_unchecked", resourceCulture); }
		}

		internal static Bitmap bullet_square_red
		{
			get { return (Bitmap)ResourceManager.GetObject("bullet_square_red", resourceCulture); }
		}

		internal static Bitmap bullet_square_green
		{
			get { return (Bitmap)ResourceManager.GetObject("bullet_square_green", resourceCulture); }
		}
		/// <summary>
		/// A string comes from Culture's satellite table when one has it, else from the neutral
		/// table; a name found in neither gives null.
		/// </summary>
		internal static string Verb_RegisterSqlServer
		{
			get { return ResourceManager.GetString("Verb_RegisterSqlServer", resourceCulture); }
		}

		internal static string RestoreWizardActionPage_Title
		{
			get { return ResourceManager.GetString("RestoreWizardActionPage_Title", resourceCulture); }
		}

		internal static string RestoreWizardActionPage_Header
		{
			get { return ResourceManager.GetString("RestoreWizardActionPage_Header", resourceCulture); }
		}
	}
}
