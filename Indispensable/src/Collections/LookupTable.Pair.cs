using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Indispensable.Collections {
    /// <summary>
    /// Provides a reverse lookup table.
    /// </summary>
    [Serializable]
    public class LookupTable<A, B> : LookupTableBase<object> {
        private readonly TaggedListKeyedCollection<A, B> _indexA;
        private readonly TaggedListKeyedCollection<B, A> _indexB;
        private readonly TypeListKeyedCollection<object> _indexT;

        public LookupTable() {
            _indexA = new TaggedListKeyedCollection<A, B>();
            _indexB = new TaggedListKeyedCollection<B, A>();
            _indexT = new TypeListKeyedCollection<object>();
        }

        #region Add/Clear/Remove methods
        /// <summary>
        /// Adds the specified <paramref name="a"/> of type <typeparamref name="A"/>
        /// and the specified <paramref name="b"/> of type <typeparamref name="B"/>.
        /// </summary>
        public void Add(A a, B b) {
            if (null == a || null == b)
                return;

            // Links are stored in both directions, one index per side, so a lookup works from
            // either type.
            _indexA.GetList(a).Add(b);
            _indexB.GetList(b).Add(a);
            // Both values go into one type index keyed by runtime type, so A and B values of the
            // same runtime type share one group.
            _indexT.GetList(a.GetType()).Add(a);
            _indexT.GetList(b.GetType()).Add(b);
        }

        /// <summary>
        /// Adds the specified <paramref name="b"/> of type <typeparamref name="B"/>
        /// and the specified <paramref name="a"/> of type <typeparamref name="A"/>.
        /// </summary>
        public void Add(B b, A a) {
            if (null == a || null == b)
                return;

            _indexA.GetList(a).Add(b);
            _indexB.GetList(b).Add(a);
            _indexT.GetList(a.GetType()).Add(a);
            _indexT.GetList(b.GetType()).Add(b);
        }

        public void Clear() {
            _indexA.Clear();
            _indexB.Clear();
            _indexT.Clear();
        }

        public void Remove(A a, B b) {
            if (null == a || null == b)
                return;
            // A pair that is not linked leaves the type lists alone.
            if (!_indexA.Contains(a) || !_indexA[a].Contains(b))
                return;

            _indexA.Remove(a, b);
            _indexB.Remove(b, a);
            _indexT.Remove(a.GetType(), a);
            _indexT.Remove(b.GetType(), b);
        }

        public void Remove(A value) {
            if (null == value)
                return;

            // Copied first, because each Remove changes the list being enumerated.
            var reference = new List<B>(GetValues(value));
            foreach (B item in reference)
                Remove(value, item);
        }

        public void Remove(B value) {
            if (null == value)
                return;

            var reference = new List<A>(GetValues(value));
            foreach (A item in reference)
                Remove(item, value);
        }

        public void Remove(Type type) {
            if (null == type)
                throw new ArgumentNullException("type");

            var reference = new List<object>(GetValues(type));
            foreach (object item in reference) {
                // Values are tested against A before B, so a value that is both goes through the A
                // path.
                if (item is A)
                    Remove((A)item);
                else if (item is B)
                    Remove((B)item);
            }
        }
        #endregion

        #region Contains/CountOf methods
        public bool Contains(A value) {
            // The count test guards against an empty list that GetList may have left behind.
            return _indexA.Contains(value) && 0 < _indexA[value].Count;
        }

        public bool Contains(B value) {
            return _indexB.Contains(value) && 0 < _indexB[value].Count;
        }

        public bool Contains(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");
            return _indexT.Contains(type) && 0 < _indexT[type].Count;
        }

        public int CountOf(A value) {
            if (!_indexA.Contains(value))
                return 0;
            return _indexA.GetList(value).Count;
        }

        public int CountOf(B value) {
            if (!_indexB.Contains(value))
                return 0;
            return _indexB.GetList(value).Count;
        }

        public int CountOf(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            if (_indexT.Contains(type))
                return _indexT.GetList(type).Count;
            return 0;
        }
        #endregion

        #region GetValue/GetValues methods
        /// <summary>
        /// Gets a single <typeparamref name="A"/> instance by <paramref name="value"/>
        /// of type <typeparamref name="B"/>
        /// </summary>
        /// <param name="value">The value (of type B) that is associated to the
        /// requested object of type A</param>
        /// <returns>The requested object of type A</returns>
        public A GetSingleValue(B value) {
            IList<A> values = GetValues(value);
            if (0 < values.Count)
                return values[0];
            return default(A);
        }

        /// <summary>
        /// Gets a single <typeparamref name="B"/> instance by <paramref name="value"/>
        /// of type <typeparamref name="A"/>
        /// </summary>
        /// <param name="value">The value (of type A) that is associated to the
        /// requested object of type B</param>
        /// <returns>The requested object of type B</returns>
        public B GetSingleValue(A value) {
            IList<B> values = GetValues(value);
            if (0 < values.Count)
                return values[0];
            return default(B);
        }

        public object GetSingleValue(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            IList<object> values = GetValues(type);
            // Returns null when nothing of that type is stored.
            return (0 < values.Count) ? values[0] : null;
        }

        /// <summary>
        /// Live read-only view, or an empty one when the value is unknown.
        /// </summary>
        public ReadOnlyCollection<A> GetValues(B value) {
            if (_indexB.Contains(value))
                return _indexB.GetList(value).AsReadOnly();

            return new List<A>().AsReadOnly();
        }

        public ReadOnlyCollection<B> GetValues(A value) {
            if (_indexA.Contains(value))
                return _indexA.GetList(value).AsReadOnly();

            return new List<B>().AsReadOnly();
        }

        public ReadOnlyCollection<object> GetValues(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            if (_indexT.Contains(type))
                return _indexT.GetList(type).AsReadOnly();

            return new List<object>().AsReadOnly();
        }
        #endregion
    }
}
