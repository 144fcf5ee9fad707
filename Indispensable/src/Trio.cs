/*
 * Holds three values of possibly different types as an immutable triple whose equality ignores
 * order. Equals tries all six arrangements of the other triple's values against this one's fields
 * through six private overloads, and GetHashCode adds the field hashes so that any rearrangement
 * hashes alike. The == and != operators settle null operands before falling back to Equals.
 */
using System;

namespace Indispensable {
    [Serializable]
    public class Trio<TValue1, TValue2, TValue3> {
        private readonly TValue1 _value1;
        private readonly TValue2 _value2;
        private readonly TValue3 _value3;

        public Trio(TValue1 value1, TValue2 value2, TValue3 value3) {
            _value1 = value1;
            _value2 = value2;
            _value3 = value3;
        }

        /// <summary>
        /// One shared instance per closed generic type, holding the default of each type parameter.
        /// </summary>
        public static Trio<TValue1, TValue2, TValue3> Empty {
            get {
                return _empty;
            }
        }

        public TValue1 Value1 {
            get {
                return _value1;
            }
        }

        public TValue2 Value2 {
            get {
                return _value2;
            }
        }

        public TValue3 Value3 {
            get {
                return _value3;
            }
        }

        private static readonly Trio<TValue1, TValue2, TValue3> _empty = new Trio<TValue1, TValue2, TValue3>(default(TValue1), default(TValue2), default(TValue3));

        #region Public methods
        public override bool Equals(object obj) {
            // Only an instance of the very same closed type can be equal, so a Trio<int, string,
            // int> never equals a Trio<int, int, string> with the same values.
            if (null == obj || GetType() != obj.GetType())
                return false;

            var rhs = (Trio<TValue1, TValue2, TValue3>)obj;

            // Each call passes rhs's values in one of the six orders, and overload resolution
            // picks the private Equals whose parameter types match. Example: for Trio<int, int,
            // int>, (1, 2, 3) equals (3, 1, 2) because one arrangement lines up 1, 2, 3 with this
            // one's fields.
            return (Equals(rhs._value1, rhs._value2, rhs._value3) ||
                    Equals(rhs._value1, rhs._value3, rhs._value2) ||
                    Equals(rhs._value2, rhs._value1, rhs._value3) ||
                    Equals(rhs._value2, rhs._value3, rhs._value1) ||
                    Equals(rhs._value3, rhs._value2, rhs._value1) ||
                    Equals(rhs._value3, rhs._value1, rhs._value2) ? true : false);
        }

        private bool Equals(TValue1 value1, TValue2 value2, TValue3 value3) {
            // Two nulls match, a null against a non-null does not, and otherwise the field's own
            // Equals decides.
            if ((null == this._value1 && null == value1) || (null != this._value1 && this._value1.Equals(value1)))
                if ((null == this._value2 && null == value2) || (null != this._value2 && this._value2.Equals(value2)))
                    if ((null == this._value3 && null == value3) || (null != this._value3 && this._value3.Equals(value3)))
                        return true;
            return false;
        }

        private bool Equals(TValue1 value1, TValue3 value2, TValue2 value3) {
            if ((null == this._value1 && null == value1) || (null != this._value1 && this._value1.Equals(value1)))
                if ((null == this._value2 && null == value2) || (null != this._value2 && this._value2.Equals(value2)))
                    if ((null == this._value3 && null == value3) || (null != this._value3 && this._value3.Equals(value3)))
                        return true;
            return false;
        }

        private bool Equals(TValue2 value1, TValue1 value2, TValue3 value3) {
            if ((null == this._value1 && null == value1) || (null != this._value1 && this._value1.Equals(value1)))
                if ((null == this._value2 && null == value2) || (null != this._value2 && this._value2.Equals(value2)))
                    if ((null == this._value3 && null == value3) || (null != this._value3 && this._value3.Equals(value3)))
                        return true;
            return false;
        }

        private bool Equals(TValue2 value1, TValue3 value2, TValue1 value3) {
            if ((null == this._value1 && null == value1) || (null != this._value1 && this._value1.Equals(value1)))
                if ((null == this._value2 && null == value2) || (null != this._value2 && this._value2.Equals(value2)))
                    if ((null == this._value3 && null == value3) || (null != this._value3 && this._value3.Equals(value3)))
                        return true;
            return false;
        }

        private bool Equals(TValue3 value1, TValue2 value2, TValue1 value3) {
            if ((null == this._value1 && null == value1) || (null != this._value1 && this._value1.Equals(value1)))
                if ((null == this._value2 && null == value2) || (null != this._value2 && this._value2.Equals(value2)))
                    if ((null == this._value3 && null == value3) || (null != this._value3 && this._value3.Equals(value3)))
                        return true;
            return false;
        }

        private bool Equals(TValue3 value1, TValue1 value2, TValue2 value3) {
            if ((null == this._value1 && null == value1) || (null != this._value1 && this._value1.Equals(value1)))
                if ((null == this._value2 && null == value2) || (null != this._value2 && this._value2.Equals(value2)))
                    if ((null == this._value3 && null == value3) || (null != this._value3 && this._value3.Equals(value3)))
                        return true;
            return false;
        }

        public override int GetHashCode() {
            // Addition ignores order, matching the unordered Equals: ints (1, 2, 3) and (3, 1, 2)
            // both hash to 23 + 1 + 2 + 3 = 29, and a null field adds 0.
            int hash = 23;
            hash += GetHashCode(_value1);
            hash += GetHashCode(_value2);
            hash += GetHashCode(_value3);
            return hash;
        }

        private static int GetHashCode(TValue1 value) {
            return (null != value ? value.GetHashCode() : 0);
        }
        private static int GetHashCode(TValue2 value) {
            return (null != value ? value.GetHashCode() : 0);
        }
        private static int GetHashCode(TValue3 value) {
            return (null != value ? value.GetHashCode() : 0);
        }

        /// <summary>
        /// Shows the fields in stored order even though equality ignores order.
        /// </summary>
        public override string ToString() {
            return string.Format("Value1: {0}, Value2: {1}, Value3: {2}", _value1, _value2, _value3);
        }

        public static bool operator ==(Trio<TValue1, TValue2, TValue3> x, Trio<TValue1, TValue2, TValue3> y) {
            // The two-argument Equals here is object.Equals, which checks references and null
            // first, so the operator does not call itself; two nulls are equal and a null against
            // a non-null is not.
            return Equals(x, null) ? Equals(y, null) : x.Equals(y);
        }

        public static bool operator !=(Trio<TValue1, TValue2, TValue3> x, Trio<TValue1, TValue2, TValue3> y) {
            return Equals(x, null) ? !Equals(y, null) : !x.Equals(y);
        }
        #endregion

    }
}
