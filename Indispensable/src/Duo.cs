namespace Indispensable {

	using System;
	using System.Collections.Generic;

	/// <summary>
	/// Encapsulates a pair of values.
	/// </summary>
	/// <typeparam name="TValue1">The first value in the pair.</typeparam>
	/// <typeparam name="TValue2">The second value in the pair.</typeparam>
	[Serializable]
	public class Duo<TValue1, TValue2> {

		/// <summary>
		/// One shared instance per closed generic type. Its fields are readonly, so callers cannot
		/// alter it through this type.
		/// </summary>
		private static readonly Duo<TValue1, TValue2> _empty = new Duo<TValue1, TValue2>(default(TValue1), default(TValue2));

		private readonly TValue1 _value1;

		private readonly TValue2 _value2;

		/// <summary>
		/// Initialize a new <see cref="Duo&lt;TValue1, TValue2&gt;"/> instance.
		/// </summary>
		/// <param name="value1">The first value in the pair.</param>
		/// <param name="value2">The second value in the pair.</param>
		public Duo(TValue1 value1, TValue2 value2) {
			_value1 = value1;
			_value2 = value2;
		}

		/// <summary>
		/// Gets an instance of a <see cref="Duo&lt;TValue1, TValue2&gt;"/> with default values.
		/// </summary>
		/// <value>A <see cref="Duo&lt;TValue1, TValue2&gt;"/> instance with default values.</value>
		public static Duo<TValue1, TValue2> Empty {
			get {
				return _empty;
			}
		}

		/// <summary>
		/// Gets the first value in the pair.
		/// </summary>
		/// <value>The first value in the pair.</value>
		public TValue1 Value1 {
			get {
				return _value1;
			}
		}

		/// <summary>
		/// Gets the second value in the pair.
		/// </summary>
		/// <value>The second value in the pair.</value>
		public TValue2 Value2 {
			get {
				return _value2;
			}
		}

		/// <summary>
		/// Determines whether this instance and a specified <see cref="Object"/> are equal.
		/// </summary>
		/// <param name="obj">Another <see cref="Object"/>.</param>
		/// <returns>true if obj is <see cref="Duo&lt;TValue1, TValue2&gt;"/> and its value is equal to this instance; otherwise, false.</returns>
		public override bool Equals(object obj) {
			// The runtime types must match exactly, so a derived-type instance never equals a
			// base-type Duo, and the reverse also holds.
			if ((obj == null) || (GetType() != obj.GetType())) {
				return false;
			}

			Duo<TValue1, TValue2> objDouble = (Duo<TValue1, TValue2>) obj;
			// Overload resolution picks the private helpers by argument type. This call compares
			// the values in order, so for Duo<int, int>, (1, 2) does not equal (2, 1).
			return Equals(objDouble._value2, objDouble._value1);
		}

		private bool Equals(TValue1 value1, TValue2 value2) {
			// Crossed comparison through object.Equals; null matches only null.
			return (ReferenceEquals(_value1, null) ? ReferenceEquals(value2, null) : _value1.Equals(value2)) && (ReferenceEquals(_value2, null) ? ReferenceEquals(value1, null) : _value2.Equals(value1));
		}

		private bool Equals(TValue2 value1, TValue1 value2) {
			// Straight comparison through the default comparers: Value1 with Value1, and Value2
			// with Value2.
			return EqualityComparer<TValue1>.Default.Equals(_value1, value2) && EqualityComparer<TValue2>.Default.Equals(_value2, value1);
		}

		/// <summary>
		/// Returns the hash code for this instance.
		/// </summary>
		/// <returns>A 32-bit signed integer hash code.</returns>
		public override int GetHashCode() {
			int hash = 23;
			// Overflow wraps in the default unchecked context. With both values null: 23 << 5 =
			// 736, * 37 = 27232; then 27232 << 5 = 871424, * 37 = 32242688.
			hash = (hash << 5)*37 ^ GetHashCode(_value1);
			hash = (hash << 5)*37 ^ GetHashCode(_value2);
			return hash;
		}

		private static int GetHashCode(TValue1 value) {
			return ReferenceEquals(value, null) ? 0 : value.GetHashCode();
		}

		private static int GetHashCode(TValue2 value) {
			return ReferenceEquals(value, null) ? 0 : value.GetHashCode();
		}

		/// <summary>
		/// Converts the value of the current <see cref="Duo&lt;TValue1, TValue2&gt;"/> object to its equivalent string representation.
		/// </summary>
		/// <returns>A string representation of the value of the current <see cref="Duo&lt;TValue1, TValue2&gt;"/> object, as specified by format and provider.</returns>
		public override string ToString() {
			return string.Format("Value1: {0}, Value2: {1}", _value1, _value2);
		}

		/// <summary>
		/// Indicates whether the left <see cref="Duo&lt;TValue1, TValue2&gt;"/> object is equal to the right <see cref="Duo&lt;TValue1, TValue2&gt;"/> object.
		/// </summary>
		/// <param name="x">A <see cref="Duo&lt;TValue1, TValue2&gt;"/> object.</param>
		/// <param name="y">A <see cref="Duo&lt;TValue1, TValue2&gt;"/> object.</param>
		/// <returns>True if left is equal to right; otherwise, false. </returns>
		public static bool operator ==(Duo<TValue1, TValue2> x, Duo<TValue1, TValue2> y) {
			// A null left operand equals only a null right operand. A null right operand makes
			// Equals return false.
			return ReferenceEquals(x, null) ? ReferenceEquals(y, null) : x.Equals(y);
		}

		/// <summary>
		/// Indicates whether the left <see cref="Duo&lt;TValue1, TValue2&gt;"/> object is not equal to the right <see cref="Duo&lt;TValue1, TValue2&gt;"/> object.
		/// </summary>
		/// <param name="x">A <see cref="Duo&lt;TValue1, TValue2&gt;"/> object.</param>
		/// <param name="y">A <see cref="Duo&lt;TValue1, TValue2&gt;"/> object.</param>
		/// <returns>True if left is not equal to right; otherwise, false. </returns>
		public static bool operator !=(Duo<TValue1, TValue2> x, Duo<TValue1, TValue2> y) {
			return ReferenceEquals(x, null) ? !ReferenceEquals(y, null) : !x.Equals(y);
		}
	}
}
