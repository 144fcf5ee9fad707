using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// A named set of settings keyed by name. GetSetting creates a setting the first time it is
	/// asked for; Changed is raised when any setting of the group changes.
	/// </summary>
	public class SettingGroup
	{
		private readonly string name;
		private readonly Dictionary<string, ISettingValue> settings = new Dictionary<string, ISettingValue>();
		private readonly object syncRoot = new object();

		public SettingGroup(string name)
		{
			this.name = name;
		}

		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// Raised after the value of any setting of this group changes.
		/// </summary>
		public event EventHandler<SettingChangedEventArgs> Changed;

		/// <summary>
		/// Gets the setting with the given name, creating it (with the default value) when it does
		/// not exist. A setting stored under the name with another type is replaced, keeping its
		/// value when that value is a T.
		/// </summary>
		public SettingValue<T> GetSetting<T>(string key)
		{
			lock (syncRoot)
			{
				ISettingValue existing;
				if (settings.TryGetValue(key, out existing))
				{
					SettingValue<T> typed = existing as SettingValue<T>;
					if (typed != null)
						return typed;
				}

				SettingValue<T> setting = new SettingValue<T>(key);
				if (existing != null && existing.Value is T)
					setting.Value = (T)existing.Value;
				Add(setting);
				return setting;
			}
		}

		/// <summary>
		/// Determines whether a setting of the given name holding a T (or typed T) exists.
		/// </summary>
		public bool ContainsSetting<T>(string key)
		{
			lock (syncRoot)
			{
				ISettingValue existing;
				if (!settings.TryGetValue(key, out existing))
					return false;
				return existing is SettingValue<T> || existing.Value is T;
			}
		}

		/// <summary>
		/// Removes the setting of the given name when it is a T.
		/// </summary>
		public bool RemoveSetting<T>(string key)
		{
			lock (syncRoot)
			{
				if (!ContainsSetting<T>(key))
					return false;
				ISettingValue existing = settings[key];
				Unhook(existing);
				return settings.Remove(key);
			}
		}

		/// <summary>
		/// Gets a snapshot of all settings of the group.
		/// </summary>
		public ISettingValue[] GetSettings()
		{
			lock (syncRoot)
			{
				return new List<ISettingValue>(settings.Values).ToArray();
			}
		}

		/// <summary>
		/// Sets a setting from stored data. An existing setting keeps its handlers and receives
		/// the value through its Value property when the types agree; otherwise the setting is
		/// created with the stored type.
		/// </summary>
		internal void SetStoredValue(string key, Type type, object value, bool raiseEvents)
		{
			lock (syncRoot)
			{
				ISettingValue existing;
				if (settings.TryGetValue(key, out existing) && (value == null ? !existing.Type.IsValueType : existing.Type.IsInstanceOfType(value)))
				{
					if (raiseEvents)
						existing.Value = value;
					else
						((IStoredSetting)existing).Load(value);
					return;
				}
				else if (existing != null)
				{
					Unhook(existing);
					settings.Remove(key);
				}

				ISettingValue setting = (ISettingValue)Activator.CreateInstance(typeof(SettingValue<>).MakeGenericType(type), key);
				setting.Value = value;
				Add(setting);
			}
		}

		private void Add(ISettingValue setting)
		{
			settings[setting.Name] = setting;
			((IStoredSetting)setting).Changed += Setting_Changed;
		}

		private void Unhook(ISettingValue setting)
		{
			((IStoredSetting)setting).Changed -= Setting_Changed;
		}

		private void Setting_Changed(object sender, SettingChangedEventArgs e)
		{
			EventHandler<SettingChangedEventArgs> changed = Changed;
			if (changed != null)
				changed(sender, e);
		}
	}
}
