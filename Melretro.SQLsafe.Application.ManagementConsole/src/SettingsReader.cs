using System;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.Xml;
using Melretro.SQLsafe.Shared;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Reads the settings that SettingsWriter wrote into a SettingGroup.
	/// </summary>
	public sealed class SettingsReader : IDisposable
	{
		private readonly string path;
		private SerializationBinder binder;
		private Converter<string, Type> typeRemapper;

		public SettingsReader(string path)
		{
			if (String.IsNullOrEmpty(path))
				throw new ArgumentNullException("path");
			this.path = path;
		}

		/// <summary>
		/// Gets or sets the binder that maps stored type names to types, for stored types and
		/// for the objects inside binary values.
		/// </summary>
		public SerializationBinder Binder
		{
			get { return binder; }
			set { binder = value; }
		}

		/// <summary>
		/// Gets or sets a map from a setting name to the type to read it as; a null answer keeps
		/// the stored type.
		/// </summary>
		public Converter<string, Type> TypeRemapper
		{
			get { return typeRemapper; }
			set { typeRemapper = value; }
		}

		/// <summary>
		/// Reads the file into the group. A setting whose type can't be found or whose value
		/// can't be read is skipped.
		/// </summary>
		/// <param name="group">The group that receives the settings.</param>
		/// <param name="raiseEvents">True to assign values through the settings' Value, so their BeforeChanged and Changed handlers run.</param>
		public void Read(SettingGroup group, bool raiseEvents)
		{
			if (group == null)
				throw new ArgumentNullException("group");

			XmlDocument document = new XmlDocument();
			document.Load(path);
			if (document.DocumentElement == null || document.DocumentElement.Name != SettingsWriter.RootElement)
				throw new XmlException("Not a settings file: " + path);

			foreach (XmlNode node in document.DocumentElement.ChildNodes)
			{
				XmlElement element = node as XmlElement;
				if (element == null || element.Name != SettingsWriter.SettingElement)
					continue;

				string name = element.GetAttribute(SettingsWriter.NameAttribute);
				string typeName = element.GetAttribute(SettingsWriter.TypeAttribute);
				string assemblyName = element.GetAttribute(SettingsWriter.AssemblyAttribute);
				try
				{
					Type type = ResolveType(name, assemblyName, typeName);
					if (type == null)
					{
						Logger.WarnFormat("Setting '{0}' skipped: type '{1}' not found.", name, typeName);
						continue;
					}

					object value = null;
					if (element.GetAttribute(SettingsWriter.NullAttribute) != "true")
					{
						if (element.GetAttribute(SettingsWriter.EncodingAttribute) == SettingsWriter.BinaryEncoding)
						{
							BinaryFormatter formatter = new BinaryFormatter();
							formatter.Binder = binder;
							using (MemoryStream stream = new MemoryStream(Convert.FromBase64String(element.InnerText)))
							{
								value = formatter.Deserialize(stream);
							}
						}
						else
						{
							value = FromText(element.InnerText, type);
						}
					}

					// The remapped type may be a base of the stored value's type; the value decides.
					if (value != null && !type.IsInstanceOfType(value))
						type = value.GetType();
					group.SetStoredValue(name, type, value, raiseEvents);
				}
				catch (Exception e)
				{
					if (e is XmlException)
						throw;
					Logger.Warn(String.Format("Setting '{0}' could not be read.", name), e);
				}
			}
		}

		private Type ResolveType(string settingName, string assemblyName, string typeName)
		{
			Type type = null;
			if (typeRemapper != null)
				type = typeRemapper(settingName);
			if (type == null && binder != null)
				type = binder.BindToType(assemblyName, typeName);
			if (type == null)
				type = Type.GetType(String.Format("{0}, {1}", typeName, assemblyName));
			if (type == null)
			{
				foreach (System.Reflection.Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
				{
					type = assembly.GetType(typeName);
					if (type != null)
						break;
				}
			}
			return type;
		}

		private static object FromText(string text, Type type)
		{
			if (type == typeof(string))
				return text;
			if (type.IsEnum)
				return Enum.Parse(type, text);
			if (type == typeof(DateTime))
				return XmlConvert.ToDateTime(text, XmlDateTimeSerializationMode.RoundtripKind);
			if (type == typeof(TimeSpan))
				return XmlConvert.ToTimeSpan(text);
			if (type == typeof(Guid))
				return new Guid(text);
			return Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
		}

		public void Dispose()
		{
		}
	}
}
