using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization.Formatters.Binary;
using System.Text;
using System.Xml;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Writes a SettingGroup to an XML file: one Setting element per setting with its name, type
	/// and value. Simple values are written as text, other values as base64 of their binary
	/// serialization.
	/// </summary>
	public sealed class SettingsWriter : IDisposable
	{
		internal const string RootElement = "Settings";
		internal const string SettingElement = "Setting";
		internal const string NameAttribute = "name";
		internal const string TypeAttribute = "type";
		internal const string AssemblyAttribute = "assembly";
		internal const string EncodingAttribute = "encoding";
		internal const string NullAttribute = "null";
		internal const string BinaryEncoding = "binary";

		private readonly string path;

		public SettingsWriter(string path)
		{
			if (String.IsNullOrEmpty(path))
				throw new ArgumentNullException("path");
			this.path = path;
		}

		/// <summary>
		/// Writes the group, replacing the file.
		/// </summary>
		/// <param name="group">The settings to write.</param>
		/// <param name="includeNullValues">When false, settings without a value are left out, so they read back as their defaults.</param>
		public void Write(SettingGroup group, bool includeNullValues)
		{
			if (group == null)
				throw new ArgumentNullException("group");

			// Written to a temporary file first, so a failed write leaves the old file intact.
			string temp = path + ".tmp";
			XmlWriterSettings xmlSettings = new XmlWriterSettings();
			xmlSettings.Indent = true;
			xmlSettings.Encoding = new UTF8Encoding(false);
			using (XmlWriter writer = XmlWriter.Create(temp, xmlSettings))
			{
				writer.WriteStartDocument();
				writer.WriteStartElement(RootElement);
				writer.WriteAttributeString(NameAttribute, group.Name ?? String.Empty);
				foreach (ISettingValue setting in group.GetSettings())
				{
					object value = setting.Value;
					if (value == null && !includeNullValues)
						continue;

					Type type = value != null ? value.GetType() : setting.Type;
					writer.WriteStartElement(SettingElement);
					writer.WriteAttributeString(NameAttribute, setting.Name);
					writer.WriteAttributeString(TypeAttribute, type.FullName);
					writer.WriteAttributeString(AssemblyAttribute, type.Assembly.GetName().Name);
					if (value == null)
					{
						writer.WriteAttributeString(NullAttribute, "true");
					}
					else if (IsText(type))
					{
						writer.WriteString(ToText(value));
					}
					else
					{
						writer.WriteAttributeString(EncodingAttribute, BinaryEncoding);
						using (MemoryStream stream = new MemoryStream())
						{
							new BinaryFormatter().Serialize(stream, value);
							writer.WriteString(Convert.ToBase64String(stream.ToArray()));
						}
					}
					writer.WriteEndElement();
				}
				writer.WriteEndElement();
				writer.WriteEndDocument();
			}

			if (File.Exists(path))
				File.Delete(path);
			File.Move(temp, path);
		}

		/// <summary>
		/// Types written as plain text.
		/// </summary>
		internal static bool IsText(Type type)
		{
			return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal)
				|| type == typeof(DateTime) || type == typeof(TimeSpan) || type == typeof(Guid);
		}

		private static string ToText(object value)
		{
			if (value is DateTime)
				return XmlConvert.ToString((DateTime)value, XmlDateTimeSerializationMode.RoundtripKind);
			if (value is TimeSpan)
				return XmlConvert.ToString((TimeSpan)value);
			if (value is Enum || value is Guid)
				return value.ToString();
			return Convert.ToString(value, CultureInfo.InvariantCulture);
		}

		public void Dispose()
		{
		}
	}
}
