using System;
using System.IO;
using System.Runtime.Serialization;
using System.Text;

using Melretro.SQLsafe.Shared.Service.Backup;

namespace Melretro.SQLsafe.Shared
{
	/// <summary>
	/// Summary description for TypeDefinition.
	/// </summary>
	[Serializable]
	public sealed class DatabaseFile
	{
		/// <summary>
		/// The second constructor leaves movePhysicalFilename null, while the parameterless one
		/// leaves it unset too; IsMoving and ToString both treat null as "no move".
		/// </summary>
		private string logicalFilegroup;
		private string logicalFilename;
		private string physicalFilename;
		private string movePhysicalFilename;
		/// <summary>
		/// Marked optional so that data serialized without this field can still be read; Type then
		/// works out a value from the file names whenever the stored type is Unknown.
		/// </summary>
		[OptionalField]
		private DatabaseFileType type;
		
		/// <summary>
		/// Constructors object
		/// </summary>
		public DatabaseFile()
		{
			// The names start empty rather than null so that Type can still fall back to the
			// extension and prefix checks on a default-built file.
			this.logicalFilegroup = String.Empty;
			this.logicalFilename = String.Empty;
			this.physicalFilename = String.Empty;
			this.type = DatabaseFileType.Unknown;
		}

		/// <summary>
		/// Constructors object
		/// </summary>
		/// <param name="logicalFilegroup"></param>
		/// <param name="logicalFilename"></param>
		/// <param name="physicalFilename"></param>
		/// <param name="type"></param>
		public DatabaseFile(string logicalFilegroup, string logicalFilename, string physicalFilename, DatabaseFileType type)
		{
			this.logicalFilegroup = logicalFilegroup;
			this.logicalFilename = logicalFilename;
			this.physicalFilename = physicalFilename;
			this.type = type;
		}

		/// <summary>
		/// Constructors object
		/// </summary>
		/// <param name="logicalFilegroup"></param>
		/// <param name="logicalFilename"></param>
		/// <param name="physicalFilename"></param>
		/// <param name="movePhysicalFilename"></param>
		/// <param name="type"></param>
		public DatabaseFile(string logicalFilegroup,
			string logicalFilename,
			string physicalFilename,
			string movePhysicalFilename,
			DatabaseFileType type)
		{
			this.logicalFilegroup = logicalFilegroup;
			this.logicalFilename = logicalFilename;
			this.physicalFilename = physicalFilename;
			this.movePhysicalFilename = movePhysicalFilename;
			this.type = type;
		}

		/// <summary>
		/// Gets name of file group that file belongs to
		/// </summary>
		public string LogicalFilegroup
		{
			get { return this.logicalFilegroup; }
		}

		/// <summary>
		/// Gets or sets logical file name
		/// </summary>
		public string LogicalFilename
		{
			get { return this.logicalFilename; }
			set
			{
				// Checks the stored logical name, not the incoming value, before it is replaced.
				ArgumentHelper.AssertNotNull(this.logicalFilename, "LogicalFilename"); 
				this.logicalFilename = value;
			}
		}

		/// <summary>
		/// Gets current physical file name
		/// </summary>
		public string PhysicalFilename
		{
			get { return this.physicalFilename; }
		}

		/// <summary>
		/// Gets or sets the physical file name to be moved to
		/// </summary>
		public string MovePhysicalFilename
		{
			get { return this.movePhysicalFilename; }
			set 
			{
				// A move target must be a real string; to cancel a move, set an empty string,
				// which IsMoving treats as not moving.
				if (value == null)
				{
					throw new SQLsafeException(SharedConstants.Exception_NullObject);
				}
				// Surrounding whitespace is trimmed so that " C:\a.mdf" and "C:\a.mdf" count as
				// the same target in IsMoving.
				this.movePhysicalFilename = value.Trim(); 
			}
		}

		/// <summary>
		/// Returns the file type
		/// </summary>
		public DatabaseFileType Type
		{
			// The inferred type is returned but never stored, so it is worked out again on each
			// read while the field stays Unknown.
			get {
				// something is wrong if this must be done
				// if the type was not set previously
				if (this.type == DatabaseFileType.Unknown &&
					this.logicalFilename != null && 
					this.physicalFilename != null)
				{
					try
					{
						// GetExtension returns the last extension including the dot, for example
						// ".mdf" for "C:\Data\db.MDF" once lowercased; it can throw on illegal
						// path characters, which the catch below turns into Unknown.
						string extension = Path.GetExtension(this.physicalFilename).ToLower();
						switch(extension)
						{
							// The primary and secondary data extensions, plus their "x" forms, all
							// count as data files.
							case @".mdf":
							case @".ndf":
							case @".mxf":
							case @".nxf":
								return DatabaseFileType.Data;
							// The log extension and its "x" form count as log files.
							case @".ldf":
							case @".lxf":
								return DatabaseFileType.Log;
							default:
								// A file with no known extension is a full-text catalog only when
								// its logical name starts with "sysft_", matched in lower case, so
								// "SYSFT_Cat" also qualifies.
								if (!String.IsNullOrEmpty(this.logicalFilename) && this.logicalFilename.ToLower().StartsWith(SharedConstants.FullTextCatalogNamePrefix))
								{
									return DatabaseFileType.FullTextCatalog;
								}
								else
								{
									return DatabaseFileType.Unknown;
								}
						}
					}
					catch (Exception)
					{
						// A bad path gives Unknown instead of an exception, so reading Type never
						// throws.
						return DatabaseFileType.Unknown;
					}
				}
				else
				{
					return this.type;
				}
			}
		}

		/// <summary>
		/// Gets whether or not this file is moving
		/// </summary>
		public bool IsMoving
		{
			get {
				// A file is moving only when a non-empty target differs from the current path; the
				// comparison ignores case, so "C:\DB.mdf" and "c:\db.mdf" count as not moving.
				if (!String.IsNullOrEmpty(this.movePhysicalFilename) &&
					!this.movePhysicalFilename.Equals(this.physicalFilename, StringComparison.CurrentCultureIgnoreCase))
				{
					return true;
				}
				return false;
			}
		}
		
		/// <summary>
		/// Returns a string representation of this object
		/// </summary>
		/// <returns></returns>
		public override string ToString()
		{
			// Lines are joined with Environment.NewLine, and the move line appears only when a
			// move target has been set, even if it equals the current path.
			StringBuilder builder = new StringBuilder();
			if (this.logicalFilegroup != null)
				builder.Append(String.Format("Logical filegroup: {0}" + Environment.NewLine, this.logicalFilegroup));
			// Prints the stored type field, so a file whose type was never set shows Unknown even
			// when Type would infer Data or Log.
			builder.Append(String.Format("Type: {0}" + Environment.NewLine, this.type));
			builder.Append(String.Format("Logical filename: {0}" + Environment.NewLine, this.logicalFilename));
			builder.Append(String.Format("Physical filename: {0}", this.physicalFilename));
			if (this.movePhysicalFilename != null)
			{
				builder.Append(Environment.NewLine);
				builder.Append(String.Format("Move to physical filename: {0}", this.movePhysicalFilename));
			}
			return builder.ToString();
		}

		/// <summary>
		/// Gets the comparison value of this file against another
		/// </summary>
		/// <param name="other"></param>
		/// <returns></returns>
		public int CompareTo(DatabaseFile other)
		{
			// Sorts first by type in the order Unknown, Data, Log, FullTextCatalog, using the
			// inferred Type. other must not be null.
			int compareType = GetFileTypeOrdinal(this.Type) - GetFileTypeOrdinal(other.Type);
			if (compareType == 0)
			{
				// Within the same type, files are ordered by logical name with a culture-sensitive
				// string comparison; a null logical name on this instance would throw.
				return this.logicalFilename.CompareTo(other.LogicalFilename);
			}

			return compareType;
		}

		/// <summary>
		/// Fixes a sort rank for each file type so the order does not depend on the enum's
		/// underlying values.
		/// </summary>
		private int GetFileTypeOrdinal(DatabaseFileType type)
		{
			switch(type)
			{
				case DatabaseFileType.Unknown:
					return 0;
				case DatabaseFileType.Data:
					return 1;
				case DatabaseFileType.Log:
					return 2;
				case DatabaseFileType.FullTextCatalog:
					return 3;
			}
			// Any type not listed sorts together with Unknown, first.
			return 0;
		}
	}
}
