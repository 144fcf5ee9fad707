/*
 * Extends the framework keyed collection with a read-only view over its live item list and a
 * TryGetValue that yields false and a default value for a null or absent key instead of throwing.
 */
using System;
using System.Collections.ObjectModel;

namespace Indispensable.Collections {
    [Serializable]
    public abstract class KeyedCollection<K, T> : System.Collections.ObjectModel.KeyedCollection<K, T> {
        public ReadOnlyCollection<T> AsReadOnly() {
            return new ReadOnlyCollection<T>(Items);
        }

        public bool TryGetValue(K key, out T value) {
            if(key == null) {
                value = default(T);
                return false;
            }
            if (Contains(key)) {
                value = this[key];
                return true;
            }
            value = default(T);
            return false;
        }
    }
}
