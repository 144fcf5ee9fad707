using System.Collections.Generic;

namespace Indispensable.Collections {

	/// <summary>
	/// A dictionary that holds several values under one key.
	/// </summary>
	/// <typeparam name="TKey">The type of key.</typeparam>
	/// <typeparam name="TValue">The type of value.</typeparam>
	public class MultiDictionary<TKey, TValue> {

		private readonly Dictionary<TKey, List<TValue>> _values;

		public MultiDictionary() {
			_values = new Dictionary<TKey, List<TValue>>();
		}

		public MultiDictionary(IEqualityComparer<TKey> comparer) {
			_values = new Dictionary<TKey, List<TValue>>(comparer);
		}

		public ICollection<TKey> Keys {
			get { return _values.Keys; }
		}

		public void Add(TKey key, TValue value) {
			List<TValue> values;
			if (!_values.TryGetValue(key, out values)) {
				values = new List<TValue>();
				_values.Add(key, values);
			}
			values.Add(value);
		}

		/// <summary>
		/// Gives the values held under the key; values is left as it was when the key is absent.
		/// </summary>
		public bool TryGetValues(TKey key, ref ICollection<TValue> values) {
			List<TValue> found;
			if (!_values.TryGetValue(key, out found)) {
				return false;
			}
			values = found;
			return true;
		}

		public void Clear() {
			_values.Clear();
		}
	}
}
