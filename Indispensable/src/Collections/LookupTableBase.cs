/*
 * Provides the nested collections that the generic lookup tables build on: a list tagged with its
 * key, a keyed collection of such lists that creates them on demand and drops them when they
 * empty, and a reference-counted set grouped by runtime type in the same way. The derived tables
 * call GetList to add and the two-argument Remove to take away, which keeps every stored list or
 * set non-empty.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Indispensable.Collections {
    [Serializable]
    public abstract class LookupTableBase<TBase> {
        protected internal LookupTableBase() {
        }

        #region General implementation
        #region TaggedList
        [Serializable]
        protected class TaggedList<TTag, TItem> : List<TItem> {
            readonly TTag _tag;

            public TaggedList(TTag tag) {
                _tag = tag;
            }

            public TTag Tag {
                get { return _tag; }
            }
        }
        #endregion

        #region TaggedListKeyedCollection
        [Serializable]
        protected class TaggedListKeyedCollection<TTag, TItem> : KeyedCollection<TTag, TaggedList<TTag, TItem>> {
            protected override TTag GetKeyForItem(TaggedList<TTag, TItem> item) {
                return item.Tag;
            }

            /// <summary>
            /// Creates an empty list for an unseen tag so callers can add through the result
            /// directly; calling it only to read would leave that empty list stored.
            /// </summary>
            public TaggedList<TTag, TItem> GetList(TTag tag) {
                if (!Contains(tag))
                    Add(new TaggedList<TTag, TItem>(tag));
                return this[tag];
            }

            /// <summary>
            /// Removes only the first matching item and drops the tag once its list is empty; an
            /// unknown tag is ignored.
            /// </summary>
            public void Remove(TTag tag, TItem item) {
                if (Contains(tag)) {
                    TaggedList<TTag, TItem> list = this[tag];
                    list.Remove(item);
                    if (0 == list.Count)
                        Remove(tag);
                }
            }
        }
        #endregion

        #region CountedKeyedCollection
        [Serializable]
        protected class CountedKeyedCollection<T> : KeyedCollection<T, T> {
            private readonly Type _type;
            /// <summary>
            /// Holds how many times each item was added; an item stays in the collection while its
            /// count is above zero.
            /// </summary>
            private readonly Dictionary<T, int> _refCount;

            public CountedKeyedCollection(Type type) {
                _type = type;
                _refCount = new Dictionary<T, int>();
            }

            public Type Type {
                get { return _type; }
            }

            /// <summary>
            /// Hides rather than overrides the base Add, so the count is kept only when the call is
            /// made through this type.
            /// </summary>
            public new void Add(T item) {
                if (!Contains(item)) {
                    base.Add(item);
                    _refCount.Add(item, 1);
                } else {
                    _refCount[item]++;
                }
            }

            /// <summary>
            /// Example: two Adds of x give count 2; the first Remove lowers it to 1 and keeps x,
            /// the second removes it.
            /// </summary>
            public new void Remove(T item) {
                if (Contains(item)) {
                    _refCount[item]--;
                    if (0 == _refCount[item]) {
                        base.Remove(item);
                        _refCount.Remove(item);
                    }
                }
            }

            protected override T GetKeyForItem(T item) {
                return item;
            }

            public ReadOnlyCollection<T> AsReadOnly() {
                return new ReadOnlyCollection<T>(Items);
            }
        }
        #endregion

        #region TypeListKeyedCollection
        [Serializable]
        protected class TypeListKeyedCollection<T> : KeyedCollection<Type, CountedKeyedCollection<T>> {
            protected override Type GetKeyForItem(CountedKeyedCollection<T> item) {
                return item.Type;
            }

            public CountedKeyedCollection<T> GetList(Type type) {
                if (!Contains(type))
                    Add(new CountedKeyedCollection<T>(type));
                return this[type];
            }

            public void Remove(Type type, T item) {
                if (Contains(type)) {
                    CountedKeyedCollection<T> list = this[type];
                    list.Remove(item);
                    if (0 == list.Count)
                        Remove(type);
                }
            }
        }
        #endregion
        #endregion
    }
}
