namespace Indispensable {
	
	using System;
	using System.Diagnostics;
    using System.Runtime.CompilerServices;

	/// <summary>
	/// Represents a value that can be uniquely identified by a string name.
	/// </summary>
	/// <typeparam name="T">The type of value.</typeparam>
	[DebuggerDisplay("{this.ToString()}")]
	[Serializable]
	public class NamedValue<T>{

		private readonly string _name;

		/// <summary>
		/// The normalized name used to determine equality.
		/// </summary>
		internal readonly string _normalizedName;

		private T _value;

        /// <summary>
        /// Occurs when a value has changed.
        /// </summary>
        public event NamedValueEventHandler<T> ValueChanged;

		/// <summary>
		/// Raises the ValueChanged event.
		/// </summary>
		/// <param name="e">The event parameters.</param>
		protected void OnNamedValueChanged(NamedValueEventArgs<T> e) {
			if (ValueChanged != null) {
				ValueChanged(this, e);
			}
		}


        /// <summary>
        /// Occurs when a value is changing.
        /// </summary>
        public event NamedValueChangingEventHandler<T> ValueChanging;

		/// <summary>
		/// Raises the ValueChanging event.
		/// </summary>
		/// <param name="e">The event parameters.</param>
		protected void OnNamedValueChanging(NamedValueChangingEventArgs<T> e) {
			if (ValueChanging != null) {
				ValueChanging(this, e);
			}
		}

		/// <summary>
		/// Initializes an instance of the <see cref="NamedValue&lt;T&gt;"/> class.
		/// </summary>
		/// <param name="name">The name of the value.</param>
		/// <param name="value">The value.</param>
		public NamedValue(string name, T value) {
			// Null is rejected here first, because AssertNotEmpty lets null through and ToLower
			// below needs an instance.
			ArgumentAid.AssertNotNull(name, "name");
			ArgumentAid.AssertNotEmpty(name, "name");

			_name = name;
			// Equality and hashing use this lowered copy, so "Path" and "PATH" are equal whatever
			// their values. ToLower uses the current culture.
			_normalizedName = name.ToLower();
			_value = value;
		}

		/// <summary>
		/// Gets the name of the value.
		/// </summary>
		public string Name {
			get {
				return _name;
			}
		}

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		public T Value {
			get {
				return _value;
			}
			set {
				// Assigning an equal value, or null over null, raises no events. For a
				// non-nullable value type the null tests are always false, so Equals decides.
				if (((value == null) && (_value == null)) || ((value != null) && value.Equals(_value))) {
					return;
				}

				// ValueChanging runs before the store. A handler that sets Cancel keeps the old
				// value and suppresses ValueChanged.
				NamedValueChangingEventArgs<T> e = new NamedValueChangingEventArgs<T>(this, value);
				OnNamedValueChanging(e);
		
				if (!e.Cancel) {
					// NewValue is read-only on the arguments, so this always stores the assigned
					// value.
					_value = e.NewValue;
					// Raised after the store, so handlers read the new value through
					// NamedValue.Value. The old value is not passed.
					OnNamedValueChanged(new NamedValueEventArgs<T>(this));
				}
			}
		}

		/// <summary>
		/// Determines whether this instance and a specified <see cref="Object"/> are equal.
		/// </summary>
		/// <param name="obj">Another <see cref="Object"/> to compare to.</param>
		/// <returns><see langword="true"/> if the given <see cref="Object"/> is a <see cref="NamedValue&lt;T&gt;"/> object whose normalized name equals the normalied name of this instance; otherwise <see langword="false"/>.</returns>
		public override bool Equals(object obj) {
			if ((obj == null) || (GetType() != obj.GetType())) {
				return false;
			}

			NamedValue<T> objValue = (NamedValue<T>) obj;
			// Only the normalized names are compared; Value is ignored.
			return _normalizedName.Equals(objValue._normalizedName);
		}

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>A 32-bit signed integer hash code.</returns>
		public override int GetHashCode() {
			// Derived from the name only, so changing Value never changes the hash, and an
			// instance keeps its place in a hash-based collection.
			return _normalizedName.GetHashCode();
		}

		/// <summary>
		/// Converts the value of the current <see cref="NamedValue&lt;T&gt;"/> object to its equivalent string representation.
		/// </summary>
		/// <returns>A string representation of the value of the current <see cref="NamedValue&lt;T&gt;"/> object, as specified by format and provider.</returns>
		public override string ToString() {
			return string.Format("Name: {0}, Value: {1}", _name, _value);
		}

		/// <summary>
		/// Indicates whether the left <see cref="NamedValue&lt;T&gt;"/> object is equal to the right <see cref="NamedValue&lt;T&gt;"/> object.
		/// </summary>
		/// <param name="x">A <see cref="NamedValue&lt;T&gt;"/> object.</param>
		/// <param name="y">A <see cref="NamedValue&lt;T&gt;"/> object.</param>
		/// <returns>True if left is equal to right; otherwise, false. </returns>
		public static bool operator ==(NamedValue<T> x, NamedValue<T> y) {
			return ReferenceEquals(x, null) ? ReferenceEquals(y, null) : x.Equals(y);
		}

		/// <summary>
		/// Indicates whether the left <see cref="NamedValue&lt;T&gt;"/> object is not equal to the right <see cref="NamedValue&lt;T&gt;"/> object.
		/// </summary>
		/// <param name="x">A <see cref="NamedValue&lt;T&gt;"/> object.</param>
		/// <param name="y">A <see cref="NamedValue&lt;T&gt;"/> object.</param>
		/// <returns>True if left is not equal to right; otherwise, false. </returns>
		public static bool operator !=(NamedValue<T> x, NamedValue<T> y) {
			return ReferenceEquals(x, null) ? !ReferenceEquals(y, null) : !x.Equals(y);
		}
	}
	
	/// <summary>
	/// Provides data for the ValueChanged and ValueChanging events.
	/// </summary>
	/// <typeparam name="T">The type of value.</typeparam>
	public class NamedValueEventArgs<T> : EventArgs {
		
		/// <summary>
		/// Represents the event arguments.
		/// </summary>
		private readonly NamedValue<T> _namedValue;

        /// <summary>
        /// Initializes an instance of the <see cref="NamedValueEventArgs&lt;T&gt;"/> class.
        /// </summary>
		/// <param name="namedValue">The changed value.</param>
		public NamedValueEventArgs(NamedValue<T> namedValue) {
			_namedValue = namedValue;
		}

		/// <summary>
        /// Gets the changed value.
		/// </summary>
        public NamedValue<T> NamedValue {
			get {
				return _namedValue;
			}
		}
	}

	/// <summary>
	/// Provides data for the ValueChanging event.
	/// </summary>
	/// <typeparam name="T">The type of value.</typeparam>
	public class NamedValueChangingEventArgs<T> : NamedValueEventArgs<T> {

		private readonly T _newValue;
		/// <summary>
		/// Starts false. A ValueChanging handler sets it to keep the current value.
		/// </summary>
		private bool _cancel;

        /// <summary>
        /// Initializes an instance of the <see cref="NamedValueChangingEventArgs&lt;T&gt;"/> class.
        /// </summary>
        /// <param name="namedValue">The value that is changing.</param>
        /// <param name="newValue">The new value.</param>
		public NamedValueChangingEventArgs(NamedValue<T> namedValue, T newValue) : base(namedValue) {
			_newValue = newValue;
			_cancel = false;
		}

		/// <summary>
		/// Gets and sets a value indicating whether the event should be canceled.
		/// </summary>
		public bool Cancel {
			get {
				return _cancel;
			}
			set {
				_cancel = value;
			}
		}

		/// <summary>
		/// Gets the new value.
		/// </summary>
		public T NewValue {
			get {
				return _newValue;
			}
		}
	}
}
