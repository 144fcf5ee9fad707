/*
 * Keeps a many-to-many, two-way link table between non-null objects and indexes every linked
 * object by its exact runtime type. Add records each link in both directions in _innerLookupTable,
 * where each value maps to its partners grouped by runtime type, and raises a per-value link count
 * in _innerTypeLookupTable. Remove undoes both and prunes emptied lists and tables, so a value
 * stays a key only while it has a link. The queries read these two maps without changing them, and
 * the bulk removals first take an array of the values they will walk, because each pair removal
 * edits the live lists.
 */
using System;
using System.Collections;
using System.Collections.Specialized;

namespace Indispensable.Collections {
    /// <summary>
    /// Provides a reverse lookup table.
    /// </summary>
    [Serializable]
    public class LookupTable {
        /// <summary>
        /// Maps each linked value to a HybridDictionary from partner runtime Type to an ArrayList
        /// of partners, with duplicate links kept as repeated entries. Example: after Add("a", 1)
        /// and Add("a", 2) it holds "a" -&gt; {int: [1, 2]}, 1 -&gt; {string: ["a"]} and 2 -&gt;
        /// {string: ["a"]}.
        /// </summary>
        private readonly HybridDictionary _innerLookupTable;
        /// <summary>
        /// Maps each runtime Type to a HybridDictionary from value to the number of link ends it
        /// holds; in the example above, string -&gt; {"a": 2} and int -&gt; {1: 1, 2: 1}.
        /// </summary>
        private readonly HybridDictionary _innerTypeLookupTable;

        public LookupTable() {
            _innerLookupTable = new HybridDictionary();
            _innerTypeLookupTable = new HybridDictionary();
        }

        #region Public properties
        /// <summary>
        /// Number of distinct values that currently have at least one link, not the number of
        /// links.
        /// </summary>
        public int Count {
            get {
                return _innerLookupTable.Count;
            }
        }

        public ICollection Keys {
            get {
                return _innerLookupTable.Keys;
            }
        }
        #endregion

        #region Add/Clear/Remove methods
        public void Add(object value1, object value2) {
            // A null on either side is ignored rather than rejected.
            if (null == value1 || null == value2)
                return;

            var table1 = _innerLookupTable[value1] as HybridDictionary;
            var table2 = _innerLookupTable[value2] as HybridDictionary;

            if (null == table1) {
                table1 = new HybridDictionary();
                _innerLookupTable[value1] = table1;
            }

            if (null == table2) {
                table2 = new HybridDictionary();
                _innerLookupTable[value2] = table2;
            }

            Type type1 = value1.GetType();
            Type type2 = value2.GetType();

            // Each call adds one link end, so a value linked n times carries a count of n in the
            // type table.
            AddValueType(value1);
            AddValueType(value2);

            var list1 = table1[type2] as ArrayList;
            var list2 = table2[type1] as ArrayList;

            if (null == list1) {
                list1 = new ArrayList();
                table1[type2] = list1;
            }

            if (null == list2) {
                list2 = new ArrayList();
                table2[type1] = list2;
            }

            // Lists are appended without a check, so adding the same pair twice stores it twice
            // and takes two Remove calls to undo.
            list1.Add(value2);
            list2.Add(value1);
        }

        public void Clear() {
            _innerLookupTable.Clear();
            _innerTypeLookupTable.Clear();
        }

        /// <summary>
        /// Removes one occurrence of the link in each direction; a pair that is not linked is a
        /// no-op.
        /// </summary>
        public void Remove(object value1, object value2) {
            if (null == value1 || null == value2)
                return;

            var table1 = _innerLookupTable[value1] as HybridDictionary;
            var table2 = _innerLookupTable[value2] as HybridDictionary;

            if (null == table1 || null == table2)
                return;

            Type type1 = value1.GetType();
            Type type2 = value2.GetType();

            // Counts are lowered only after the link is found in the pair lists, so a link that
            // is not found leaves the counts alone.
            var list1 = table1[type2] as ArrayList;
            var list2 = table2[type1] as ArrayList;

            if (null == list1 || null == list2 || !list1.Contains(value2) || !list2.Contains(value1))
                return;

            RemoveValueType(value1);
            RemoveValueType(value2);

            list1.Remove(value2);
            list2.Remove(value1);

            // Empty lists and then empty sub-tables are dropped, so Contains(object) and Count see
            // only values that still have a link.
            if (0 == list1.Count) {
                table1.Remove(type2);
                if (0 == table1.Count)
                    _innerLookupTable.Remove(value1);

            }
            if (0 == list2.Count) {
                table2.Remove(type1);
                if (0 == table2.Count)
                    _innerLookupTable.Remove(value2);
            }
        }

        public void Remove(object value) {
            if (null == value)
                return;

            // GetValues builds a fresh array, so removing pairs inside the loop does not disturb
            // the enumeration.
            Array values = GetValues(value);
            foreach (object item in values)
                Remove(value, item);
        }

        public void Remove(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            // The array holds the distinct values of exactly this runtime type, and each then
            // loses all its links; values of derived types are keyed under their own type and are
            // not touched.
            Array values = GetValues(type);
            foreach (object item in values)
                Remove(item);
        }
        #endregion

        #region Contains/CountOf methods
        /// <summary>
        /// True only when key has at least one partner whose runtime type is exactly type.
        /// </summary>
        public bool Contains(object key, Type type) {
            if (null == key)
                return false;
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            var subTable = _innerLookupTable[key] as HybridDictionary;
            return null != subTable && subTable.Contains(type);
        }

        public bool Contains(object key) {
            if (null == key)
                return false;

            return _innerLookupTable.Contains(key);
        }

        public bool Contains(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            return _innerTypeLookupTable.Contains(type);
        }

        public int CountOf(object key, Type type) {
            if (null == key)
                return 0;
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            var subTable = _innerLookupTable[key] as HybridDictionary;
            if (null != subTable) {
                var list = subTable[type] as ArrayList;
                if (null == list)
                    return 0;
                return list.Count;
            }

            return 0;
        }

        /// <summary>
        /// Sums every partner list, so duplicate links count each time; in the example CountOf("a")
        /// is 2.
        /// </summary>
        public int CountOf(object key) {
            if (null == key)
                return 0;

            var subTable = _innerLookupTable[key] as HybridDictionary;
            var count = 0;
            if (null != subTable) {
                foreach (ArrayList list in subTable.Values)
                    count += list.Count;
            }
            return count;
        }

        /// <summary>
        /// Counts distinct values of this type, not their links; in the example
        /// CountOf(typeof(string)) is 1 although "a" holds two links.
        /// </summary>
        public int CountOf(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            var table = _innerTypeLookupTable[type] as HybridDictionary;
            if (null != table)
                return table.Count;
            return 0;
        }
        #endregion

        #region GetValue/GetValues methods
        public object GetSingleValue(object key, Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            if (null != key) {
                var subTable = _innerLookupTable[key] as HybridDictionary;
                if (null != subTable) {
                    var list = subTable[type] as ArrayList;
                    if (null != list && 0 < list.Count)
                        return list[0];
                }
            }
            return null;
        }

        /// <summary>
        /// Returns the first entry of the first non-empty list in the order the sub-table
        /// enumerates its types, or null for a null or unlinked key.
        /// </summary>
        public object GetSingleValue(object key) {
            if (null != key) {
                var subTable = _innerLookupTable[key] as HybridDictionary;
                if (null != subTable && 0 < subTable.Count) {
                    foreach (ArrayList list in subTable.Values) {
                        if (list != null) {
                            if (0 < list.Count)
                                return list[0];
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns whichever value of the type the table enumerates first, or null when none is
        /// linked.
        /// </summary>
        public object GetSingleValue(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            var table = _innerTypeLookupTable[type] as HybridDictionary;
            if (null != table && 0 < table.Count) {
                foreach (object key in table.Keys)
                    return key;
            }
            return null;
        }

        public Array GetValues(object key, Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            if (null != key) {
                var subTable = _innerLookupTable[key] as HybridDictionary;
                if (null != subTable) {
                    var list = subTable[type] as ArrayList;
                    if (null != list) {
                        // The array is typed by type, and CopyTo fits because the list holds only
                        // partners of exactly that runtime type.
                        Array values = Array.CreateInstance(type, list.Count);
                        list.CopyTo(values);
                        return values;
                    }
                }
            }
            return Array.CreateInstance(type, 0);
        }

        /// <summary>
        /// Concatenates the partner lists of all types into one object array, keeping duplicates.
        /// </summary>
        public Array GetValues(object key) {
            if (null != key) {
                var subTable = _innerLookupTable[key] as HybridDictionary;
                if (null != subTable) {
                    var list = new ArrayList();
                    foreach (ArrayList sub in subTable.Values)
                        list.AddRange(sub);

                    return list.ToArray();
                }
            }
            return new object[0];
        }

        public Array GetValues(Type type) {
            if (null == type)
                throw new ArgumentNullException("type", "type cannot be null");

            var table = _innerTypeLookupTable[type] as HybridDictionary;
            var values = default(Array);
            if (null != table) {
                values = Array.CreateInstance(type, table.Count);
                table.Keys.CopyTo(values, 0);
            }
            // An unknown type yields an empty typed array rather than null.
            return values ?? Array.CreateInstance(type, 0);
        }
        #endregion

        #region Private Methods
        private void AddValueType(object value) {
            Type type = value.GetType();
            var table = _innerTypeLookupTable[type] as HybridDictionary;
            if (null == table) {
                table = new HybridDictionary();
                _innerTypeLookupTable[type] = table;
            }
            // Counts are stored as boxed ints; the first link end sets 1.
            if (table.Contains(value)) {
                var count = (int)table[value];
                table[value] = ++count;
            } else {
                table[value] = 1;
            }
        }

        private void RemoveValueType(object value) {
            Type type = value.GetType();
            var table = _innerTypeLookupTable[type] as HybridDictionary;
            if (null == table)
                return;
            if (table.Contains(value)) {
                int count = (int)table[value];
                // At count 1 the value leaves the table instead of keeping a zero, and an emptied
                // type table is removed next so Contains(Type) turns false.
                if (1 == count) {
                    table.Remove(value);
                } else {
                    table[value] = --count;
                }
            }
            if (0 == table.Count)
                _innerTypeLookupTable.Remove(type);
        }
        #endregion
    }
}
