using System;
using System.Collections.Generic;
using System.Xml;

namespace Melretro.SQLsafe.Shared.Service.Management.Status
{
	public sealed partial class StatusWriter
	{
		/// <summary>
		/// Writes the @extended_params document of the ms_* procedures (layout as the repository
		/// script reads it): under the root "s", file (name, index, mirrored), dbfile (filegroup,
		/// logical, physical), deleted (name, date) and instance (name) holding database (name).
		/// </summary>
		private sealed partial class XmlStatusBuilder
		{
			public void WriteFile(string name, int index, bool mirrored)
			{
				writer.WriteStartElement("file");
				writer.WriteAttributeString("name", name ?? string.Empty);
				writer.WriteAttributeString("index", XmlConvert.ToString(index));
				writer.WriteAttributeString("mirrored", XmlConvert.ToString(mirrored));
				writer.WriteEndElement();
			}

			public void WriteDatabaseFile(string filegroup, string logicalName, string physicalName)
			{
				writer.WriteStartElement("dbfile");
				writer.WriteAttributeString("filegroup", filegroup ?? string.Empty);
				writer.WriteAttributeString("logical", logicalName ?? string.Empty);
				writer.WriteAttributeString("physical", physicalName ?? string.Empty);
				writer.WriteEndElement();
			}

			public void WriteDeletedFile(string name, DateTime deletedTime)
			{
				writer.WriteStartElement("deleted");
				writer.WriteAttributeString("name", name ?? string.Empty);
				writer.WriteAttributeString("date", XmlConvert.ToString(deletedTime, XmlDateTimeSerializationMode.Unspecified));
				writer.WriteEndElement();
			}

			public void WriteDatabasesOnInstance(string instanceName, List<string> databases)
			{
				writer.WriteStartElement("instance");
				writer.WriteAttributeString("name", instanceName ?? string.Empty);
				if (databases != null)
				{
					foreach (string database in databases)
					{
						writer.WriteStartElement("database");
						writer.WriteAttributeString("name", database ?? string.Empty);
						writer.WriteEndElement();
					}
				}
				writer.WriteEndElement();
			}

			/// <summary>Closes the root element and flushes the document into the StringBuilder.</summary>
			private void WriteEndElements()
			{
				writer.WriteEndElement();
				writer.WriteEndDocument();
				writer.Close();
			}
		}
	}
}
