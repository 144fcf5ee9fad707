using System;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// A named setting of type T. Assigning Value raises BeforeChanged (which may alter or cancel
	/// the new value) and then Changed.
	/// </summary>
	public class SettingValue<T> : ISettingValue, IStoredSetting
	{
		private readonly string name;
		private T value;

		public SettingValue(string name)
			: this(name, default(T))
		{
		}

		public SettingValue(string name, T value)
		{
			if (String.IsNullOrEmpty(name))
				throw new ArgumentNullException("name");
			this.name = name;
			this.value = value;
		}

		public string Name
		{
			get { return name; }
		}

		public Type Type
		{
			get { return typeof(T); }
		}

		/// <summary>
		/// Gets or sets the value. Assigning an equal value raises no event.
		/// </summary>
		public T Value
		{
			get { return value; }
			set { SetValue(value); }
		}

		object ISettingValue.Value
		{
			get { return value; }
			set { SetValue(value == null ? default(T) : (T)value); }
		}

		public event EventHandler<BeforeSettingChangedEventArgs> BeforeChanged;

		public event EventHandler<SettingChangedEventArgs> Changed;

		void IStoredSetting.Load(object stored)
		{
			value = stored == null ? default(T) : (T)stored;
		}

		public ISettingValue GetCopy()
		{
			return new SettingValue<T>(name, value);
		}

		private void SetValue(T newValue)
		{
			if (Object.Equals(value, newValue))
				return;

			EventHandler<BeforeSettingChangedEventArgs> before = BeforeChanged;
			if (before != null)
			{
				BeforeSettingChangedEventArgs args = new BeforeSettingChangedEventArgs(name, value, newValue);
				before(this, args);
				if (args.Cancel)
					return;
				newValue = args.NewValue == null ? default(T) : (T)args.NewValue;
			}

			value = newValue;

			EventHandler<SettingChangedEventArgs> changed = Changed;
			if (changed != null)
				changed(this, new SettingChangedEventArgs(name, value));
		}

		public override string ToString()
		{
			return String.Format("{0}={1}", name, value);
		}
	}

	/// <summary>
	/// What the settings store needs of a setting besides ISettingValue: a value load that
	/// raises no events, and the Changed event the group forwards.
	/// </summary>
	internal interface IStoredSetting
	{
		void Load(object stored);

		event EventHandler<SettingChangedEventArgs> Changed;
	}
}
