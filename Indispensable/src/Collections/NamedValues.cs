using Indispensable.Collections;

namespace Indispensable.Collections
{
	using System;
	using System.Collections.Generic;

	/// <summary>
	/// A set of values looked up by name, where a name matches without regard to case. A value
	/// that is not set here is read from the parent, so the parent serves as read-only defaults.
	/// </summary>
	/// <typeparam name="T">The type of value.</typeparam>
	public class NamedValues<T>
	{
		private readonly NamedValues<T> _parent;
		private readonly Dictionary<string, NamedValue<T>> _values = new Dictionary<string, NamedValue<T>>();
		private readonly object _syncRoot = new object();

		public event NamedValueEventHandler<T> NamedValueAdded;
		public event NamedValueEventHandler<T> NamedValueChanged;
		public event NamedValueEventHandler<T> NamedValueRemoved;

		public NamedValues()
		{ }

		public NamedValues(NamedValues<T> parent)
		{
			_parent = parent;
		}

		/// <summary>
		/// Gets a value, or the default of T when neither this set nor its parent holds the name;
		/// setting stores it in this set.
		/// </summary>
		public T this[string name]
		{
			get { return GetValue(name); }
			set { SetValue(name, value); }
		}

		public bool Contains(string name)
		{
			ArgumentAid.AssertNotNull(name, "name");
			lock (_syncRoot)
			{
				if (_values.ContainsKey(name.ToLower()))
				{
					return true;
				}
			}
			return _parent != null && _parent.Contains(name);
		}

		public T GetValue(string name)
		{
			ArgumentAid.AssertNotNull(name, "name");
			NamedValue<T> namedValue;
			lock (_syncRoot)
			{
				if (_values.TryGetValue(name.ToLower(), out namedValue))
				{
					return namedValue.Value;
				}
			}
			return _parent != null ? _parent.GetValue(name) : default(T);
		}

		public void SetValue(string name, T value)
		{
			NamedValue<T> namedValue = new NamedValue<T>(name, value);
			NamedValue<T> existing;
			lock (_syncRoot)
			{
				if (!_values.TryGetValue(namedValue._normalizedName, out existing))
				{
					namedValue.ValueChanged += namedValue_ValueChanged;
					_values.Add(namedValue._normalizedName, namedValue);
				}
			}
			if (existing != null)
			{
				// The value's own ValueChanged raises NamedValueChanged, and only on a real change.
				existing.Value = value;
			}
			else if (NamedValueAdded != null)
			{
				NamedValueAdded(this, new NamedValueEventArgs<T>(namedValue));
			}
		}

		public bool Remove(string name)
		{
			ArgumentAid.AssertNotNull(name, "name");
			NamedValue<T> namedValue;
			lock (_syncRoot)
			{
				if (!_values.TryGetValue(name.ToLower(), out namedValue))
				{
					return false;
				}
				_values.Remove(namedValue._normalizedName);
				namedValue.ValueChanged -= namedValue_ValueChanged;
			}
			if (NamedValueRemoved != null)
			{
				NamedValueRemoved(this, new NamedValueEventArgs<T>(namedValue));
			}
			return true;
		}

		private void namedValue_ValueChanged(object sender, NamedValueEventArgs<T> e)
		{
			if (NamedValueChanged != null)
			{
				NamedValueChanged(this, e);
			}
		}
	}
}
