/*
 * Describes one column of the server status grid: a fixed column name, a display name, an optional
 * chooser name, a tooltip, visibility, and a position and width where -1 means unset. The private
 * constructors are called only for the static fields, which form a catalogue of columns. The
 * static constructor registers all of them except ResultText and OlrEnabled in a collection keyed
 * by hash, which KnownColumns and GetColumn read. Equality and hashing use only a hash of the
 * lower-cased column name. So a deserialized or cloned copy equals the static instance with the
 * same name, whatever its display or layout values.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;

using System.Runtime.Serialization;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	[Serializable]
	public class StatusColumnSetting : ICloneable
	{
		/// <summary>
		/// Computed once from the lower-cased column name, so names that differ only in case
		/// produce the same value.
		/// </summary>
		private readonly int hashcode;
		private readonly string columnName;
		private string displayName;
		private string columnChooserName;
		/// <summary>
		/// Not serialized, and deserialization runs no field initializers or constructors, so a
		/// deserialized column has a null ToolTipText.
		/// </summary>
		[NonSerialized]
		private string toolTipText = null;
		private bool isVisible;
		/// <summary>
		/// Nullable so that stored data without these values still loads. OnDeserializedMethod and
		/// the getters then turn null into -1.
		/// </summary>
		private int? position;
		private int? width;

		/// <summary>
		/// The static constructor runs after all static field initializers, so every column field
		/// is already assigned when it is added here.
		/// </summary>
		private static readonly KnownColumnCollection knownColumns = new KnownColumnCollection();
		public static readonly StatusColumnSetting Progress = new StatusColumnSetting("Progress", "Progress", string.Empty, true);
		public static readonly StatusColumnSetting Instance = new StatusColumnSetting("Instance", "Instance", string.Empty, true);
		/// <summary>
		/// The display name is empty, so the grid header is blank, while ColumnChooserName returns
		/// "Enhanced Restorability".
		/// </summary>
		public static readonly StatusColumnSetting CrossbladeEnabled = new StatusColumnSetting("CrossbladeEnabled", string.Empty, "Includes metadata for quick access by SQLsafe instant restore or SQL virtual database", true, "Enhanced Restorability");
		public static readonly StatusColumnSetting Database = new StatusColumnSetting("Database", "Database", string.Empty, true);
		public static readonly StatusColumnSetting OperationType = new StatusColumnSetting("OperationType", "Operation", string.Empty, true);
		public static readonly StatusColumnSetting BackupType = new StatusColumnSetting("BackupTypeString", "Backup Type", string.Empty, true);
		public static readonly StatusColumnSetting Encryption = new StatusColumnSetting("EncryptionString", "Encryption", string.Empty, false);
		public static readonly StatusColumnSetting Compressed = new StatusColumnSetting("CompressedSizeString", "Compressed", string.Empty, true);
		public static readonly StatusColumnSetting CompressionRatio = new StatusColumnSetting("CompressionRatioString", "Ratio", string.Empty, true);
		public static readonly StatusColumnSetting Compression = new StatusColumnSetting("CompressionString", "Compression", string.Empty, true);
		public static readonly StatusColumnSetting DatabaseSize = new StatusColumnSetting("DatabaseSizeString", "Database Size", string.Empty, false);
		public static readonly StatusColumnSetting Uncompressed = new StatusColumnSetting("UncompressedSizeString", "Uncompressed", string.Empty, false);
		public static readonly StatusColumnSetting Duration = new StatusColumnSetting("DurationTime", "Duration", string.Empty, true);
		public static readonly StatusColumnSetting StartTime = new StatusColumnSetting("StartTime", "Start Time", string.Empty, true);
		public static readonly StatusColumnSetting EndTime = new StatusColumnSetting("EndTime", "End Time", string.Empty, false);
		public static readonly StatusColumnSetting Threads = new StatusColumnSetting("ThreadsString", "Threads", string.Empty, false);
		public static readonly StatusColumnSetting ResultText = new StatusColumnSetting("ResultText", "Result Text", string.Empty, false);
		/// <summary>
		/// Not in KnownColumns, so ServerStatusFilterSettings drops it from a deserialized column
		/// list.
		/// </summary>
		public static readonly StatusColumnSetting OlrEnabled = new StatusColumnSetting("OlrImage", "OLR", "Object Level Recovery Enabled", true);

		private StatusColumnSetting(string columnName, string displayName, string toolTipText, bool isVisible)
		{
			this.columnName = columnName;
			hashcode = columnName.ToLower().GetHashCode();
			this.displayName = displayName;
			this.toolTipText = toolTipText;
			this.isVisible = isVisible;
			position = -1;
			width = -1;
			columnChooserName = string.Empty;
		}

		private StatusColumnSetting(string columnName, string displayName, string toolTipText, bool isVisible, string columnChooserName)
		{
			this.columnName = columnName;
			hashcode = columnName.ToLower().GetHashCode();
			this.displayName = displayName;
			this.toolTipText = toolTipText;
			this.isVisible = isVisible;
			position = -1;
			width = -1;
			this.columnChooserName = columnChooserName;
		}

		/// <summary>
		/// The order of these Add calls sets the order of KnownColumns. KeyedCollection.Add throws
		/// ArgumentException if two columns produce the same hash key.
		/// </summary>
		static StatusColumnSetting()
		{
			knownColumns.Add(Progress);
			knownColumns.Add(Instance);
			knownColumns.Add(CrossbladeEnabled);
			knownColumns.Add(Database);
			knownColumns.Add(OperationType);
			knownColumns.Add(BackupType);
			knownColumns.Add(Compressed);
			knownColumns.Add(CompressionRatio);
			knownColumns.Add(Compression);
			knownColumns.Add(DatabaseSize);
			knownColumns.Add(Uncompressed);
			knownColumns.Add(Encryption);
			knownColumns.Add(Duration);
			knownColumns.Add(StartTime);
			knownColumns.Add(EndTime);
			knownColumns.Add(Threads);
		}

		public string ColumnChooserName
		{
			get 
			{
				// Only an empty string falls back to DisplayName. For example, Progress yields
				// "Progress". A chooser name set to null is returned as null.
				string chooserName = (columnChooserName == string.Empty) ? DisplayName : columnChooserName;
				return chooserName;
			}
			set { columnChooserName = value; }
		}

		public string ColumnName
		{
			get { return columnName; }
		}

		public string DisplayName
		{
			get { return displayName; }
			set { displayName = value; }
		}

		public bool IsVisible
		{
			get { return isVisible; }
			set { isVisible = value; }
		}

		/// <summary>
		/// An unset position reads as -1, and the constructors and OnDeserializedMethod also store
		/// -1 explicitly.
		/// </summary>
		public int Position
		{
			get
			{
				if (position == null)
				{
					return -1;
				}
				else
				{
					return (int)position;
				}
			}
			set { position = value; }
		}

		public int Width
		{
			get
			{
				if (width == null)
				{
					return -1;
				}
				else
				{
					return (int)width;
				}
			}
			set { width = value; }
		}

		public string ToolTipText
		{
			get { return toolTipText; }
			set { toolTipText = value; }
		}

		/// <summary>
		/// Hands out the internal collection itself. Its Contains(item) relies on the Equals
		/// override, so it matches any copy with the same column name.
		/// </summary>
		public static IList<StatusColumnSetting> KnownColumns
		{
			get { return knownColumns; }
		}

		/// <summary>
		/// Case-insensitive lookup that returns the shared static instance. For example, "progress"
		/// and "PROGRESS" both give Progress. Null names, unknown names, ResultText and OlrEnabled
		/// give null.
		/// </summary>
		public static StatusColumnSetting GetColumn(string columnName)
		{
			if (columnName == null)
			{
				return null;
			}

			int hashCode = columnName.ToLower().GetHashCode();
			// The argument is an int, so this calls the key overload of KeyedCollection.Contains.
			if (!knownColumns.Contains(hashCode))
			{
				return null;
			}

			return knownColumns[hashCode];
		}

		/// <summary>
		/// Values absent from the stored data deserialize as null, and here they become -1 so that
		/// they match a freshly constructed column.
		/// </summary>
		[OnDeserialized]
		void OnDeserializedMethod(StreamingContext context)
		{
			if (position == null)
			{
				position = -1;
			}
			if (width == null)
			{
				width = -1;
			}
		}

		/// <summary>
		/// Every field is a string, a bool or a nullable int, so setters on the copy do not change
		/// the original.
		/// </summary>
		public object Clone()
		{
			return MemberwiseClone() as StatusColumnSetting;
		}

		public override bool Equals(object obj)
		{
			// Only the name hash is compared: display name, visibility, position and width are
			// ignored.
			if (obj is StatusColumnSetting)
			{
				return this.hashcode.Equals(((StatusColumnSetting)obj).hashcode);
			}

			return false;
		}

		public override int GetHashCode()
		{
			return hashcode;
		}

		public override string ToString()
		{
			// For example, Encryption gives "[EncryptionString] Encryption (Hidden)".
			return string.Format("[{0}] {1} ({2})", columnName, displayName, isVisible ? "Visible" : "Hidden");
		}

		/// <summary>
		/// Keys each column by its name hash, so the int indexer used by GetColumn finds a column
		/// from a lower-cased name hash.
		/// </summary>
		private sealed class KnownColumnCollection : KeyedCollection<int, StatusColumnSetting>
		{
			protected override int GetKeyForItem(StatusColumnSetting item)
			{
				return item.hashcode;
			}
		}
	}
}
