using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using Indispensable;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Argument checks and small object helpers (hashing, cloning, streams) used across the
    /// product. The checks forward to <see cref="ArgumentAid"/> where it has the same check.
    /// </summary>
    public static class ArgumentHelper
    {
        #region Assertions

        public static void AssertNotNull(object value, string name)
        {
            ArgumentAid.AssertNotNull(value, name);
        }

        public static void AssertNotNull<T>(T value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name, string.Format("{0} cannot be null.", name));
            }
        }

        public static void AssertNotNullOrEmpty(string value, string name)
        {
            ArgumentAid.AssertNotNull(value, name);
            ArgumentAid.AssertNotEmpty(value, name);
        }

        public static void AssertNotOutOfRange(int value, int min, int max, string name)
        {
            ArgumentAid.AssertNotOutOfRange(value, min, max, name);
        }

        public static void AssertNotOutOfRange(long value, long min, long max, string name)
        {
            if (value < min)
            {
                throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be less than {2}.", name, value, min));
            }
            if (value > max)
            {
                throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) cannot be greater than {2}.", name, value, max));
            }
        }

        /// <summary>
        /// Throws when the value is not a declared member of its enum type. Flag combinations of
        /// declared members are not accepted.
        /// </summary>
        public static void AssertEnumMember<T>(T value)
        {
            AssertEnumMember(value, "value");
        }

        public static void AssertEnumMember<T>(T value, string name)
        {
            Type type = typeof(T);
            if (!type.IsEnum)
            {
                throw new ArgumentException(string.Format("{0} is not an enumeration type.", type), name);
            }
            if (!Enum.IsDefined(type, value))
            {
                throw new ArgumentOutOfRangeException(name, value, string.Format("{0} ({1}) is not a member of {2}.", name, value, type.Name));
            }
        }

        #endregion

        #region Matching

        /// <summary>
        /// True when value equals any candidate, ignoring case. A null value matches nothing.
        /// </summary>
        public static bool AnyMatch(string value, params string[] candidates)
        {
            return AnyMatch(value, false, candidates);
        }

        public static bool AnyMatch(string value, bool caseSensitive, params string[] candidates)
        {
            if (value == null || candidates == null)
            {
                return false;
            }
            StringComparison comparison = caseSensitive ? StringComparison.CurrentCulture : StringComparison.CurrentCultureIgnoreCase;
            foreach (string candidate in candidates)
            {
                if (candidate != null && string.Equals(value, candidate, comparison))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when any of the values equals any candidate, ignoring case.
        /// </summary>
        public static bool AnyMatch(IEnumerable<string> values, params string[] candidates)
        {
            if (values == null)
            {
                return false;
            }
            foreach (string value in values)
            {
                if (AnyMatch(value, false, candidates))
                {
                    return true;
                }
            }
            return false;
        }

        #endregion

        #region Hashing

        /// <summary>
        /// Combines the hash codes of the values; a null value counts as zero. The same values in
        /// the same order always give the same result.
        /// </summary>
        public static int GetHashCode(params object[] values)
        {
            unchecked
            {
                int hash = 17;
                if (values != null)
                {
                    foreach (object value in values)
                    {
                        hash = hash * 31 + (value == null ? 0 : value.GetHashCode());
                    }
                }
                return hash;
            }
        }

        #endregion

        #region Reflection and serialization

        /// <summary>
        /// Returns a delegate that writes the named instance field (public or not) of the given
        /// object.
        /// </summary>
        public static Action<TValue> CreateDelegateToSetInstancePrivateMember<TValue, TInstance>(TInstance instance, string fieldName)
        {
            AssertNotNull(instance, "instance");
            AssertNotNullOrEmpty(fieldName, "fieldName");

            FieldInfo field = null;
            for (Type type = instance.GetType(); type != null && field == null; type = type.BaseType)
            {
                field = type.GetField(fieldName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly);
            }
            if (field == null)
            {
                throw new MissingFieldException(typeof(TInstance).FullName, fieldName);
            }

            object target = instance;
            return delegate(TValue value) { field.SetValue(target, value); };
        }

        /// <summary>
        /// Writes the serializable fields that the base types of obj declare, for a class that
        /// implements ISerializable on top of a base class that does not. With allBaseTypes
        /// false only the direct base type is written.
        /// </summary>
        public static void SerializeBaseType(object obj, bool allBaseTypes, SerializationInfo info, StreamingContext context)
        {
            AssertNotNull(obj, "obj");
            AssertNotNull(info, "info");

            foreach (Type type in GetBaseTypes(obj.GetType(), allBaseTypes))
            {
                foreach (FieldInfo field in GetDeclaredSerializableFields(type))
                {
                    info.AddValue(GetSerializedName(type, field), field.GetValue(obj), field.FieldType);
                }
            }
        }

        /// <summary>
        /// Reads back what <see cref="SerializeBaseType"/> wrote. Fields missing from the data
        /// (written by an older version) keep their current value.
        /// </summary>
        public static void DeserializeBaseType(object obj, bool allBaseTypes, SerializationInfo info, StreamingContext context)
        {
            AssertNotNull(obj, "obj");
            AssertNotNull(info, "info");

            Dictionary<string, bool> names = new Dictionary<string, bool>(StringComparer.Ordinal);
            foreach (SerializationEntry entry in info)
            {
                names[entry.Name] = true;
            }

            foreach (Type type in GetBaseTypes(obj.GetType(), allBaseTypes))
            {
                foreach (FieldInfo field in GetDeclaredSerializableFields(type))
                {
                    string name = GetSerializedName(type, field);
                    if (names.ContainsKey(name))
                    {
                        field.SetValue(obj, info.GetValue(name, field.FieldType));
                    }
                }
            }
        }

        private static IEnumerable<Type> GetBaseTypes(Type type, bool allBaseTypes)
        {
            for (Type baseType = type.BaseType; baseType != null && baseType != typeof(object); baseType = baseType.BaseType)
            {
                if (!baseType.IsSerializable)
                {
                    yield break;
                }
                yield return baseType;
                if (!allBaseTypes)
                {
                    yield break;
                }
            }
        }

        private static IEnumerable<FieldInfo> GetDeclaredSerializableFields(Type type)
        {
            foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (!field.IsNotSerialized)
                {
                    yield return field;
                }
            }
        }

        private static string GetSerializedName(Type type, FieldInfo field)
        {
            return type.Name + "+" + field.Name;
        }

        /// <summary>
        /// Copies an object: a deep copy through serialization when its type is serializable,
        /// otherwise a member-wise (shallow) copy.
        /// </summary>
        public static T Clone<T>(T value)
        {
            if (value == null)
            {
                return value;
            }
            if (value.GetType().IsSerializable)
            {
                return (T)CloneSerializableObject((object)value);
            }
            MethodInfo memberwiseClone = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
            return (T)memberwiseClone.Invoke(value, null);
        }

        /// <summary>
        /// Deep copy by writing the object graph with the binary formatter and reading it back.
        /// </summary>
        public static T CloneSerializableObject<T>(T value)
        {
            return (T)CloneSerializableObject((object)value);
        }

        /// <summary>
        /// Copies of the framework's classes that the policy models hold and that are not
        /// serializable: an e-mail address (by its text) and a network credential.
        /// </summary>
        private static readonly SurrogateSelector CloneSurrogates = NewCloneSurrogates();

        private static SurrogateSelector NewCloneSurrogates()
        {
            var selector = new SurrogateSelector();
            var context = new StreamingContext(StreamingContextStates.Clone);
            selector.AddSurrogate(typeof(MailAddress), context, new CopySurrogate(o => new object[] { o.ToString() }, v => new MailAddress((string)v[0])));
            selector.AddSurrogate(typeof(NetworkCredential), context, new CopySurrogate(
                o => new object[] { ((NetworkCredential)o).UserName, ((NetworkCredential)o).Password, ((NetworkCredential)o).Domain },
                v => new NetworkCredential((string)v[0], (string)v[1], (string)v[2])));
            return selector;
        }

        private sealed class CopySurrogate : ISerializationSurrogate
        {
            private readonly Func<object, object[]> write;
            private readonly Func<object[], object> read;

            public CopySurrogate(Func<object, object[]> write, Func<object[], object> read)
            {
                this.write = write;
                this.read = read;
            }

            public void GetObjectData(object obj, SerializationInfo info, StreamingContext context)
            {
                info.AddValue("values", write(obj));
            }

            public object SetObjectData(object obj, SerializationInfo info, StreamingContext context, ISurrogateSelector selector)
            {
                return read((object[])info.GetValue("values", typeof(object[])));
            }
        }

        public static object CloneSerializableObject(object value)
        {
            if (value == null)
            {
                return null;
            }
            BinaryFormatter formatter = new BinaryFormatter(CloneSurrogates, new StreamingContext(StreamingContextStates.Clone));
            using (MemoryStream stream = new MemoryStream())
            {
                formatter.Serialize(stream, value);
                stream.Position = 0;
                return formatter.Deserialize(stream);
            }
        }

        #endregion

        #region Streams

        /// <summary>
        /// Closes a stream if there is one; a failure while closing is logged, not thrown.
        /// </summary>
        public static void CloseStream(Stream stream)
        {
            if (stream == null)
            {
                return;
            }
            try
            {
                stream.Close();
            }
            catch (Exception e)
            {
                Logger.Debug("Error closing stream: " + e.Message);
            }
        }

        /// <summary>
        /// Copies up to count bytes from source to destination and rewinds a seekable destination
        /// to its start. Returns true when at least one byte was copied.
        /// </summary>
        public static bool CopyStream(Stream source, Stream destination, int count)
        {
            AssertNotNull(source, "source");
            AssertNotNull(destination, "destination");
            AssertNotOutOfRange(count, 0, int.MaxValue, "count");

            byte[] buffer = new byte[Math.Min(count, 64 * 1024) > 0 ? Math.Min(count, 64 * 1024) : 1];
            int copied = 0;
            while (copied < count)
            {
                int read = source.Read(buffer, 0, Math.Min(buffer.Length, count - copied));
                if (read <= 0)
                {
                    break;
                }
                destination.Write(buffer, 0, read);
                copied += read;
            }
            destination.Flush();
            if (destination.CanSeek)
            {
                destination.Position = 0;
            }
            return copied > 0;
        }

        #endregion
    }
}
