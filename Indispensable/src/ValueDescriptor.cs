/*
 * Wraps a struct value and leaves its text to a subclass's GetDescription through a sealed
 * ToString. Equality and hashing follow the wrapped value alone, so a descriptor equals any
 * descriptor of the same T, or a boxed T, holding an equal value.
 */
using System;

namespace Indispensable {
    public abstract class ValueDescriptor<T> where T : struct {
        private readonly T value;

        protected abstract string GetDescription(T value);

        protected ValueDescriptor(T value) {
            this.value = value;
        }

        public T Value {
            get { return value; }
        }

        public override int GetHashCode() {
            return value.GetHashCode();
        }

        public override bool Equals(object obj) {
            var descriptor = obj as ValueDescriptor<T>;
            if (descriptor != null)
                return value.Equals(descriptor.value);
            if (obj is T)
                return value.Equals((T)obj);
            return false;
        }

        public sealed override string ToString() {
            return GetDescription(value);
        }

        public static explicit operator T(ValueDescriptor<T> ed) {
            return ed.value;
        }
    }
}
