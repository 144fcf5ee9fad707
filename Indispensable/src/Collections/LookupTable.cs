/*
 * Keeps a two-way link table between non-null values of one type T, built on the helper
 * collections of LookupTableBase. Add records each link under both ends in _index and puts both
 * values into _indexT, a per-runtime-type set that counts how many link ends each value holds;
 * Remove takes one link out of both, and the helpers drop lists and sets that become empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Indispensable.Collections {
    [Serializable]
    public class LookupTable<T> : LookupTableBase<T> {
        /// <summary>
        /// Maps each value to the list of its partners; a value keeps an entry only while that list
        /// is non-empty.
        /// </summary>
        private readonly TaggedListKeyedCollection<T, T> _index;
        /// <summary>
        /// Maps each runtime type to a counted set of values, so CountOf(Type) gives distinct
        /// values, not links.
        /// </summary>
        private readonly TypeListKeyedCollection<T> _indexT;

        public LookupTable() {
            _index = new TaggedListKeyedCollection<T, T>();
            _indexT = new TypeListKeyedCollection<T>();
        }

        public void Add(T a, T b) {
            if (null == a || null == b)
                return;

            _index.GetList(a).Add(b);
            _index.GetList(b).Add(a);
            _indexT.GetList(a.GetType()).Add(a);
            _indexT.GetList(b.GetType()).Add(b);
        }

        public void Clear() {
            _index.Clear();
            _indexT.Clear();
        }

        /// <summary>
        /// Removes one occurrence of the link in each direction and one link end from each value's
        /// type count.
        /// </summary>
        public void Remove(T a, T b) {
            if (null == a || null == b)
                return;
            // A pair that is not linked leaves the type lists alone.
            if (!_index.Contains(a) || !_index[a].Contains(b))
                return;

            _index.Remove(a, b);
            _index.Remove(b, a);
            _indexT.Remove(a.GetType(), a);
            _indexT.Remove(b.GetType(), b);
        }

        public void Remove(T value) {
            if (null == value)
                return;

            // GetValues wraps the live partner list, so it is copied before the loop removes
            // entries from it.
            var reference1 = new List<T>(GetValues(value));
            foreach (T reference in reference1)
                Remove(reference, value);

            var reference2 = new List<T>(GetValues(value));
            foreach (T reference in reference2)
                Remove(value, reference);
        }

        public void Remove(Type type) {
            if (null == type)
                throw new ArgumentNullException("type");

            // Values are matched by exact runtime type, and each then loses all of its links.
            var reference = new List<T>(GetValues(type));
            foreach (T item in reference)
                Remove(item);
        }

        public bool Contains(T value) {
            return _index.Contains(value) || _index.Contains(value);
        }

        public bool Contains(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            return _indexT.Contains(type);
        }

        public int CountOf(T value) {
            if (!_index.Contains(value))
                return 0;
            return _index.GetList(value).Count;
        }

        public int CountOf(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            if (!_indexT.Contains(type))
                return 0;
            return _indexT.GetList(type).Count;
        }

        public T GetSingleValue(T value) {
            IList<T> values = GetValues(value);
            if (values.Count > 0)
                return values[0];
            return default(T);
        }

        /// <summary>
        /// Returns the earliest added value of this type still present, or the default of T when
        /// there is none.
        /// </summary>
        public object GetSingleValue(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            IList<T> values = GetValues(type);
            T result = 0 >= values.Count ? default(T) : values[0];
            return result;
        }

        public ReadOnlyCollection<T> GetValues(T value) {
            if (_index.Contains(value))
                return _index.GetList(value).AsReadOnly();

            return new List<T>().AsReadOnly();
        }

        public ReadOnlyCollection<T> GetValues(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            if (_indexT.Contains(type))
                return _indexT.GetList(type).AsReadOnly();

            return new List<T>().AsReadOnly();
        }
    }
}
