using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Indispensable.Collections {

	/// <summary>
	/// A list that holds each item at most once; adding an item that is already there does nothing.
	/// </summary>
	/// <typeparam name="T">The type of item.</typeparam>
	public class UniqueItemCollection<T> : Collection<T> {

		protected override void InsertItem(int index, T item) {
			if (Contains(item)) {
				return;
			}
			base.InsertItem(index, item);
		}

		protected override void SetItem(int index, T item) {
			int existing = IndexOf(item);
			if (existing >= 0 && existing != index) {
				return;
			}
			base.SetItem(index, item);
		}

		public ReadOnlyCollection<T> AsReadOnly() {
			return new ReadOnlyCollection<T>(this);
		}
	}
}
