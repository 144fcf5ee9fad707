/*
 * Holds the server status grid's view settings: a status filter, an ordered list of column
 * settings, a map from column name to a bool for sorting, and a column-grouping flag. The
 * constructor sets a default column order. After deserialization the list is repaired: columns not
 * in StatusColumnSetting.KnownColumns are dropped, and missing newer columns are inserted at fixed
 * places next to Database, Encryption or ResultText. Clone gives the copy its own filter and its
 * own copy of each column. List membership tests use StatusColumnSetting equality, which compares
 * lower-cased column names, while GetColumn compares ColumnName exactly.
 */
using System.Collections.Generic;

using Melretro.SQLsafe.Application.ManagementCommands;

using System.Runtime.Serialization;
using System;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	[Serializable]
	public class ServerStatusFilterSettings : ICloneable
	{
		private ServerStatusFilter statusFilter;
		private List<StatusColumnSetting> columns;
        private Dictionary<string, bool> sortedColumns;
        private bool enableColumnGrouping;

        public ServerStatusFilter StatusFilter
		{
			get { return statusFilter; }
			set { statusFilter = value; }
		}

		public List<StatusColumnSetting> Columns
		{
			get { return columns; }
			set { columns = value; }
		}

        /// <summary>
        /// The getter creates the dictionary on first read, and the setter turns null into an empty
        /// dictionary, so callers never get null back.
        /// </summary>
        public Dictionary<string, bool> SortedColumns
        {
            get
            {
                if (sortedColumns == null)
                {
                    sortedColumns = new Dictionary<string, bool>();
                }
                return sortedColumns;
            }
            set
            {
                sortedColumns = value ?? new Dictionary<string, bool>();
            }
        }

        public bool EnableColummnGrouping
        {
            get { return enableColumnGrouping; }
            set { enableColumnGrouping = value; }
        }

		public ServerStatusFilterSettings()
		{
			statusFilter = new ServerStatusFilter();
			// The order of this list is the default column order, and the insert positions used
			// after deserialization rely on it.
			columns = new List<StatusColumnSetting>(new StatusColumnSetting[]
				{
					StatusColumnSetting.Progress,
					StatusColumnSetting.Instance,
					StatusColumnSetting.CrossbladeEnabled,
					StatusColumnSetting.Database,
					StatusColumnSetting.OperationType,
					StatusColumnSetting.BackupType,
					StatusColumnSetting.Compressed,
					StatusColumnSetting.CompressionRatio,
					StatusColumnSetting.Compression,
					StatusColumnSetting.DatabaseSize,
					StatusColumnSetting.Uncompressed,
					StatusColumnSetting.Encryption,
					StatusColumnSetting.Duration,
					StatusColumnSetting.StartTime,
					StatusColumnSetting.EndTime,
					StatusColumnSetting.Threads
				});
		}

		public void RefreshFilter()
		{
			statusFilter.Refresh();
		}

		/// <summary>
		/// Returns the first column whose ColumnName matches exactly, case included, or null when
		/// the name is null or nothing matches.
		/// </summary>
		public StatusColumnSetting GetColumn(string columnName)
		{
			StatusColumnSetting column = null;
			if (columnName != null)
			{
				foreach (StatusColumnSetting col in columns)
				{
					if (col.ColumnName == columnName)
					{
						column = col;
						break;
					}
				}
			}
			return column;
		}

		[OnDeserialized]
		void OnDeserializedMethod(StreamingContext context) {
			// Enumerates a copy because removing items from the list being enumerated would throw
			// InvalidOperationException.
			List<StatusColumnSetting> toKeep = new List<StatusColumnSetting>(columns);
		    foreach (StatusColumnSetting col in toKeep)
		    {
		        if (!StatusColumnSetting.KnownColumns.Contains(col))
		        {
		            columns.Remove(col);
		        }
		    }
			if (columns.Contains(StatusColumnSetting.OlrEnabled))
			{
				columns.RemoveAt(columns.IndexOf(StatusColumnSetting.OlrEnabled));
			}
			if (!columns.Contains(StatusColumnSetting.CrossbladeEnabled))
			{
				// Insert needs Database in the list: if it is missing, IndexOf returns -1 and
				// Insert throws ArgumentOutOfRangeException.
				columns.Insert(columns.IndexOf(StatusColumnSetting.Database), StatusColumnSetting.CrossbladeEnabled);
			}
			if (!columns.Contains(StatusColumnSetting.Compressed))
			{
				// Each of the next four inserts goes just before Encryption, so they come out in
				// the order inserted. For example, [Database, Encryption] becomes [Database,
				// Compressed, CompressionRatio, DatabaseSize, Uncompressed, Encryption].
				// Encryption must be present, for the same reason as Database above.
				columns.Insert(columns.IndexOf(StatusColumnSetting.Encryption), StatusColumnSetting.Compressed);
			}
			if (!columns.Contains(StatusColumnSetting.CompressionRatio))
			{
				columns.Insert(columns.IndexOf(StatusColumnSetting.Encryption), StatusColumnSetting.CompressionRatio);
			}
			if (!columns.Contains(StatusColumnSetting.DatabaseSize))
			{
				columns.Insert(columns.IndexOf(StatusColumnSetting.Encryption), StatusColumnSetting.DatabaseSize);
			}
			if (!columns.Contains(StatusColumnSetting.Uncompressed))
			{
				columns.Insert(columns.IndexOf(StatusColumnSetting.Encryption), StatusColumnSetting.Uncompressed);
			}
			if(!columns.Contains(StatusColumnSetting.Threads))
			{
				// If ResultText is absent, IndexOf gives -1 and Threads is appended at the end
				// instead.
				int resultTextIndex = columns.IndexOf(StatusColumnSetting.ResultText);
				columns.Insert(resultTextIndex >= 0 ? resultTextIndex : columns.Count, StatusColumnSetting.Threads);
			}
            // Serialized data may carry no dictionary for this field, so it is set to an empty one
            // after deserialization.
            if (sortedColumns == null)
            {
                sortedColumns = new Dictionary<string, bool>();
            }
		}
        
		public object Clone()
		{
			// MemberwiseClone is shallow: the copy shares the SortedColumns dictionary and copies
			// the grouping flag, while the filter and columns are replaced below.
			ServerStatusFilterSettings clone = MemberwiseClone() as ServerStatusFilterSettings;
			clone.StatusFilter = statusFilter.Clone() as ServerStatusFilter;
			clone.Columns = new List<StatusColumnSetting>();
			// Each column is copied through StatusColumnSetting.Clone, so layout edits on the
			// clone's columns do not reach this instance's columns.
			StatusColumnSetting[] clonedColumns = new StatusColumnSetting[columns.Count];
			for (int i = 0; i < columns.Count; i++)
			{
				clonedColumns[i] = columns[i].Clone() as StatusColumnSetting;
			}
			clone.Columns.AddRange(clonedColumns);
			return clone;
		}
	}
}
