namespace Indispensable {
	using System;
	using System.Globalization;
	using System.Collections;

	/// <summary>
	/// Provides methods to assist when validating arguments.
	/// </summary>
	public static class ArgumentAid {

		/// <summary>
		/// Ensures that a argument is not null.
		/// </summary>
		/// <param name="value">The object to check.</param>
		/// <param name="name">The name of the object to check.</param>
		/// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
		public static void AssertNotNull(object value, string name) {

			// Only null is rejected; an empty string or a default value type passes. The name is
			// used both as ParamName and inside the message.
			if (value == null) {
				throw new ArgumentNullException(name, string.Format("{0} cannot be null.", name));
			}
		}


		/// <summary>
		/// Ensures that a argument is not empty.
		/// </summary>
		/// <param name="value">The object to check.</param>
		/// <param name="name">The name of the object to check.</param>
		/// <exception cref="ArgumentException"><paramref name="value"/> is empty.</exception>
		public static void AssertNotEmpty(string value, string name) {
			// Null passes this check, because only an exact match with the empty string throws.
			// Whitespace also passes. Callers that must reject null call AssertNotNull first.
			if (value == string.Empty) {
				throw new ArgumentException(string.Format("{0} cannot be empty.", name));
			}
		}

		/// <summary>
		/// Ensures that a numeric value is supplied.
		/// </summary>
		/// <param name="value">The object to check.</param>
		/// <param name="name">The name of the object to check.</param>
		/// <exception cref="ArgumentException"><paramref name="value"/> does not contain an numeric value.</exception>
		public static void AssertIsNumeric(string value, string name) {
			// Parsed as a decimal with NumberStyles.Any in the current culture. So "1e3", "(5)", "
			// -2.5 ", and values with group separators or the culture's currency symbol are all
			// accepted. The parsed value is discarded.
			try {
				decimal.Parse(value, NumberStyles.Any);
			} catch (OverflowException ex) {
				throw new ArgumentException(string.Format("{0} ({1}) is not a numeric value because it is either too small or too large.", name, value), name, ex);
			} catch (ArgumentNullException ex) {
				throw new ArgumentException(string.Format("{0} is not an integer value because it is null.", name), name, ex);
			} catch (FormatException ex) {
				throw new ArgumentException(string.Format("{0} ({1}) is not a numeric value because it is incorrectly formatted.", name, value), ex);
			}
		}

		/// <summary>
		/// Ensures that a value is in an integer format.
		/// </summary>
		/// <param name="value">The object to check.</param>
		/// <param name="name">The name of the object to check.</param>
		/// <exception cref="ArgumentException"><paramref name="value"/> is not an integer value.</exception>
		public static void AssertIsInteger(string value, string name) {

			// int.Parse uses NumberStyles.Integer and the current culture. Surrounding whitespace
			// and a leading sign are allowed, but "1.0" and "1,000" are format errors and
			// "2147483648" overflows.
			try {
				int.Parse(value);
			} catch (OverflowException ex) {
				throw new ArgumentException(string.Format("{0} ({1}) is not an integer value because it is either too small or too large.", name, value), name, ex);
			} catch (ArgumentNullException ex) {
				throw new ArgumentException(string.Format("{0} is not an integer value because it is null.", name), name, ex);
			} catch (FormatException ex) {
				throw new ArgumentException(string.Format("{0} ({1}) is not an integer value because it is incorrectly formatted.", name, value), name, ex);
			}
		}

		/// <summary>
		/// Ensures that the <paramref name="value"/> is the <paramref name="type"/> or can be converted to the <paramref name="type"/>.
		/// </summary>
		/// <param name="type">The <see cref="Type"/> that is expected.</param>
		/// <param name="value">The <see cref="Object"/> presented.</param>
		/// <param name="name">The name of the object to check.</param>
		/// <exception cref="ArgumentNullException"><paramref name="value"/> is <see langword="null"/>.</exception>
		/// <exception cref="ArgumentException"><paramref name="value"/> is nto the expected <paramref name="type"/> or can not be converted.</exception>
		public static void AssertIsTypeOf(Type type, object value, string name) {

			if (value == null) {
				throw new ArgumentNullException(name, string.Format("{0} is not an instance of {1} because it is null.", name, type));
			}

			// This is an instance test only: derived types and implemented interfaces pass, but no
			// conversion is tried. The string "5", for example, fails for Int32.
			if (!type.IsInstanceOfType(value)) {
				throw new ArgumentException(string.Format("{0} is not an instance of {1}.", name, type));
			}
		}

		/// <summary>
		/// Ensures that a value is below the upper limit and above the lower limit.
		/// </summary>
		/// <param name="value">The value to test.</param>
		/// <param name="min">The lower limit.</param>
		/// <param name="max">The upper limit.</param>
		/// <param name="name">The name of the value being tested.</param>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="value"/> is out of range.</exception>
		public static void AssertNotOutOfRange(int value, int min, int max, string name) {

			// Both limits are inclusive, so a value equal to min or max passes. If min exceeds
			// max, every value is rejected.
			if (value < min) {
				throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));
			}

			if (value > max) {
				throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
			}
		}
		
		/// <summary>
		/// Valid indexes run from 0 to Count - 1, so an empty collection rejects every index. A
		/// null collection is reported under "collection", not under name.
		/// </summary>
		public static void AssertNotOutOfRange(ICollection collection, int index, string name) {
			if (collection == null) {
				throw new ArgumentNullException("collection");
			}
			if (index < 0) {
				throw new ArgumentOutOfRangeException(name, index, string.Format("{0} ({1}) cannot be less than 0.", name, index));
			}
			if (index >= collection.Count) {
				throw new ArgumentOutOfRangeException(name, index, string.Format("{0} ({1}) cannot be greater than {2}.", name, index, collection.Count - 1));
			}
		}


		/// <summary>
		/// Ensures that a value is below the upper limit and above the lower limit.
		/// </summary>
		/// <param name="value">The value to test.</param>
		/// <param name="min">The lower limit.</param>
		/// <param name="max">The upper limit.</param>
		/// <param name="name">The name of the value being tested.</param>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="value"/> is out of range.</exception>
		public static void AssertNotOutOfRange(float value, float min, float max, string name) {

			if (value < min) {
				throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));
			}

			if (value > max) {
				throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
			}
		}


		/// <summary>
		/// Ensures that a value is within the upper and lower limit.
		/// </summary>
		/// <param name="value">The value to test.</param>
		/// <param name="min">The lower limit.</param>
		/// <param name="max">The upper limit.</param>
		/// <exception cref="ArgumentOutOfRangeException">The <paramref name="value"/> is out of range.</exception>
		public static void AssertNotOutOfRange(float value, float min, float max) {
			// Errors from this overload report the parameter as "value".
			AssertNotOutOfRange(value, min, max, "value");
		}
	}
}
