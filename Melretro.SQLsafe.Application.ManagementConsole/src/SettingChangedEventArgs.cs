using System;

namespace Melretro.SQLsafe.Application.ManagementConsole
{
	/// <summary>
	/// Event data for a setting whose value has changed.
	/// </summary>
	public class SettingChangedEventArgs : EventArgs
	{
		private readonly string name;
		private readonly object value;

		public SettingChangedEventArgs(string name, object value)
		{
			this.name = name;
			this.value = value;
		}

		/// <summary>
		/// Gets the name of the setting that changed.
		/// </summary>
		public string Name
		{
			get { return name; }
		}

		/// <summary>
		/// Gets the new value of the setting.
		/// </summary>
		public object Value
		{
			get { return value; }
		}
	}

	/// <summary>
	/// Event data raised before a setting changes; handlers may replace the new value or cancel the change.
	/// </summary>
	public class BeforeSettingChangedEventArgs : EventArgs
	{
		private readonly string name;
		private readonly object oldValue;
		private object newValue;
		private bool cancel;

		public BeforeSettingChangedEventArgs(string name, object oldValue, object newValue)
		{
			this.name = name;
			this.oldValue = oldValue;
			this.newValue = newValue;
		}

		public string Name
		{
			get { return name; }
		}

		public object OldValue
		{
			get { return oldValue; }
		}

		/// <summary>
		/// Gets or sets the value that will be stored.
		/// </summary>
		public object NewValue
		{
			get { return newValue; }
			set { newValue = value; }
		}

		/// <summary>
		/// Gets or sets a value indicating that the change is rejected and the old value stays.
		/// </summary>
		public bool Cancel
		{
			get { return cancel; }
			set { cancel = value; }
		}
	}
}
