namespace Indispensable {

	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.ComponentModel;

	/// <summary>
	/// Provides methods that aid when using enumerations.
	/// </summary>
	public static class EnumAid {

		/// <summary>
		/// Returns the descriptors of the described members of an enumeration type.
		/// </summary>
		/// <param name="type">The enumeration type.</param>
		/// <returns>The descriptors of the members that carry a <see cref="DescriptionAttribute"/>.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="type"/> is null.</exception>
		/// <exception cref="ArgumentOutOfRangeException"><paramref name="type"/> is not an <see langword="enum"/>.</exception>
		public static ReadOnlyCollection<EnumDescriptor> GetEnumDescriptors(Type type) {
			ArgumentAid.AssertNotNull(type, "type");

			if (!type.IsEnum) {
				throw new ArgumentOutOfRangeException("type", "type must be an Enum");
			}

			List<EnumDescriptor> descriptions = new List<EnumDescriptor>();
			object[] attributes;
			// GetFields also returns the value__ instance field, which has no DescriptionAttribute
			// and is skipped. Reflection does not guarantee that fields come back in declaration
			// order.
			foreach (System.Reflection.FieldInfo enumItem in type.GetFields()) {
				attributes = enumItem.GetCustomAttributes(typeof(DescriptionAttribute), false);
				// Members without a DescriptionAttribute are left out entirely, unlike in
				// GetEnumDescription, which falls back to the name. Only the first attribute is
				// read.
				if (attributes.Length > 0) {
					// The argument to GetValue is ignored for these static literal fields.
					descriptions.Add(new EnumDescriptor((Enum) enumItem.GetValue(0), ((DescriptionAttribute) (attributes[0])).Description));
				}	
			}
			
			return descriptions.AsReadOnly();
		}

		/// <summary>
		/// Returns the descriptors of the described members of an enumeration type.
		/// </summary>
		/// <typeparam name="T">The enumeration type.</typeparam>
		/// <returns>The descriptors of the members that carry a <see cref="DescriptionAttribute"/>.</returns>
		public static ReadOnlyCollection<EnumDescriptor<T>> GetEnumDescriptors<T>() {
			// T is not checked to be an enum here, unlike in the Type overload; an enum type
			// argument is expected.
			List<EnumDescriptor<T>> descriptions = new List<EnumDescriptor<T>>();
			object[] attributes;
			foreach (System.Reflection.FieldInfo enumItem in typeof(T).GetFields()) {
				attributes = enumItem.GetCustomAttributes(typeof(DescriptionAttribute), false);
				if (attributes.Length > 0) {
					descriptions.Add(new EnumDescriptor<T>((T) enumItem.GetValue(0), ((DescriptionAttribute) (attributes[0])).Description));
				}
			}

			return descriptions.AsReadOnly();
		}

		/// <summary>
		/// Returns the description of an enumerator.
		/// </summary>
		/// <param name="value">The enumerator.</param>
		/// <returns>The enumerator's description, or its name if it has no description.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="value"/> is null.</exception>
		public static string GetEnumDescription(Enum value) {
			ArgumentAid.AssertNotNull(value, "value");

			// A combined flags value such as "Read, Write", or an undefined value such as 42,
			// names no field. GetField then returns null and the ToString text is returned.
			System.Reflection.FieldInfo fieldInfo = value.GetType().GetField(value.ToString());
			if (fieldInfo != null) {
				object[] attributes = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), false);
				if (attributes.Length > 0) {
					return ((DescriptionAttribute) (attributes[0])).Description;
				}
			}
			return value.ToString();
		}

		/// <summary>
		/// Returns a flag if specified flags are set in an enumerator.
		/// </summary>
		/// <param name="value">The enumerator to test.</param>
		/// <param name="flags">The flag or flags to test in the enumerator.</param>
		/// <returns><see langword="true"/> if the flags are set; otherwise <see langword="false"/>.</returns>
		public static bool GetFlags<T>(T value, params T[] flags) where T : struct {
			if (!typeof (T).IsEnum) {
				throw new ArgumentException("type of argument must be an Enum");
			}

			// The requested flags are ORed into one mask, and all of them must be set. With no
			// flags the mask is 0, so the result is always true. Convert.ToUInt64 throws
			// OverflowException for members with negative underlying values.
			ulong flag = 0;
			for (int i = 0; i < flags.Length; i++) {
				flag |= Convert.ToUInt64(flags[i]);
			}

			return (Convert.ToUInt64(value) & flag) == flag;
		}

		/// <summary>
		/// Returns a flag if specified flag is set in an enumerator.
		/// </summary>
		/// <param name="value">The enumerator to test.</param>
		/// <param name="flags">The flag to test in the enumerator.</param>
		/// <returns><see langword="true"/> if the flags are set; otherwise <see langword="false"/>.</returns>
		public static bool GetFlags<T>(this T value, T flags) where T : struct {
			if (!typeof (T).IsEnum) {
				throw new ArgumentException("type of argument must be an Enum");
			}

			// Example: value 3 (0b011) with flags 2 gives 3 & 2 == 2, which is true. Flags 0
			// always gives true.
			ulong flag = Convert.ToUInt64(flags);
			return (Convert.ToUInt64(value) & flag) == flag;
		}


		/// <summary>
		/// Sets the specified flags of an enumerator to true.
		/// </summary>
		/// <param name="value">The enumerator to set the flags on.</param>
		/// <param name="flags">The flags to set.</param>
		/// <returns>The new flag state of the enumerator.</returns>
		public static T SetFlags<T>(T value, params T[] flags) where T : struct {
			if (!typeof (T).IsEnum) {
				throw new ArgumentException("type of argument must be an Enum");
			}

			// Starts from value and ORs in each flag, so value 1 with flags 2 and 4 gives 7.
			// Enum.ToObject accepts combinations that have no named member.
			ulong flag = Convert.ToUInt64(value);
			for (int i = 0; i < flags.Length; i++) {
				flag |= Convert.ToUInt64(flags[i]);
			}

			return (T) Enum.ToObject(typeof (T), flag);
		}

		/// <summary>
		/// Sets the specified flag of an enumerator to true.
		/// </summary>
		/// <param name="value">The enumerator to set the flag on.</param>
		/// <param name="flags">The flag to set.</param>
		/// <returns>The new flag state of the enumerator.</returns>
		public static T SetFlags<T>(T value, T flags) where T : struct {
			if (!typeof (T).IsEnum) {
				throw new ArgumentException("type of argument must be an Enum");
			}

			ulong flag = Convert.ToUInt64(value) | Convert.ToUInt64(flags);
			return (T) Enum.ToObject(typeof (T), flag);
		}

		/// <summary>
		/// Sets the specified flags of an enumerator to false.
		/// </summary>
		/// <param name="value">The enumerator to clear the flags on.</param>
		/// <param name="flags">The flags to clear.</param>
		/// <returns>The new flag state of the enumerator.</returns>
		public static T ClearFlags<T>(T value, params T[] flags) where T : struct {
			if (!typeof (T).IsEnum) {
				throw new ArgumentException("type of argument must be an Enum");
			}

			ulong flag = Convert.ToUInt64(value);
			for (int i = 0; i < flags.Length; i++) {
				// The complement is taken on the 64-bit value, so value 7 with flag 2 gives 7 & ~2
				// = 5.
				flag &= Convert.ToUInt64(~Convert.ToUInt64(flags[i]));
			}

			return (T) Enum.ToObject(typeof (T), flag);
		}

		/// <summary>
		/// Sets the specified flag of an enumerator to false.
		/// </summary>
		/// <param name="value">The enumerator to clear the flag on.</param>
		/// <param name="flags">The flag to clear.</param>
		/// <returns>The new flag state of the enumerator.</returns>
		public static T ClearFlags<T>(T value, T flags) where T : struct {
			if (!typeof (T).IsEnum) {
				throw new ArgumentException("type of argument must be an Enum");
			}

			ulong flag = Convert.ToUInt64(value) & Convert.ToUInt64(~Convert.ToUInt64(flags));
			return (T) Enum.ToObject(typeof (T), flag);
		}
	}
	
	/// <summary>
	/// ToString returns the description, so list controls that display items through ToString show
	/// the description. Instances are created only inside this assembly.
	/// </summary>
	public class EnumDescriptor<T> {
		
		private readonly T _value;
		private readonly string _description;

		internal EnumDescriptor(T enumValue, string description) {
			_value = enumValue;
			_description = description;
		}

		public T Value {
			get { return _value; }
		}

		public string Description {
			get { return _description; }
		}
		
		public override string ToString() {
			return _description;
		}
	}
	
	/// <summary>
	/// Non-generic form returned by the Type overload; Value holds the member boxed as Enum.
	/// </summary>
	public class EnumDescriptor : EnumDescriptor<Enum> {

		internal EnumDescriptor(Enum enumValue, string description) : base(enumValue, description) {
		}
	}
}
