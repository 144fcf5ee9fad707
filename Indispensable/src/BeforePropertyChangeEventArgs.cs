namespace Indispensable {

	using System;

	/// <summary>
	/// Provides data for a property change that can be canceled.
	/// </summary>
	public sealed class BeforePropertyChangeEventArgs : EventArgs {

		/// <summary>
		/// Holds the name, the current value and the proposed value, all fixed at construction.
		/// </summary>
		private readonly string propertyName;

		private readonly object value;

		private readonly object newValue;

		/// <summary>
		/// Starts false. Nothing in this class acts on it: whoever raises the event must read it
		/// after the handlers return, and skip the change when it is true.
		/// </summary>
		private bool cancel;

		/// <summary>
		/// Initializes an instance of the <see cref="BeforePropertyChangeEventArgs"/> class.
		/// </summary>
		/// <param name="propertyName">The name of the property that is changing.</param>
		/// <param name="value">The current value of the property.</param>
		/// <param name="newValue">The new value of the property.</param>
		public BeforePropertyChangeEventArgs(string propertyName, object value, object newValue) {

			this.propertyName = propertyName;
			// Value is the current value and NewValue is the proposed one. Both are fixed here, so
			// a handler can veto the change but cannot put another value in its place.
			this.value = value;
			this.newValue = newValue;
		}


		/// <summary>
		/// Gets and sets the flag that determines whether the property change should be canceled.
		/// </summary>
		/// <value>Indicates whether the property change should be canceled.</value>
		/// <returns><see langword="true"/> if the property change should be canceled; otherwise <see langword="false"/>.</returns>
		public bool Cancel {
			get {
				return cancel;
			}
			set {
				cancel = value;
			}
		}

		/// <summary>
		/// Gets the name of the property that is changing.
		/// </summary>
		/// <value>The name of the property that is changing.</value>
		/// <returns>The name of the property that is changing.</returns>
		public string PropertyName {
			get {
				return propertyName;
			}
		}

		/// <summary>
		/// Gets the current value of the property.
		/// </summary>
		/// <value>The current value of the property.</value>
		/// <returns>The current value of the property.</returns>
		public object Value {
			get {
				return value;
			}
		}

		/// <summary>
		/// Gets the new value of the property.
		/// </summary>
		/// <value>The new value of the property.</value>
		/// <returns>The new value of the property.</returns>
		public object NewValue {
			get {
				return newValue;
			}
		}
	}
}
