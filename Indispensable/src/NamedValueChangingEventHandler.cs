/*
 * Declares a generic handler taking a sender and NamedValueChangingEventArgs.
 */
using Indispensable.Collections;

namespace Indispensable
{
    public delegate void NamedValueChangingEventHandler<T>(object sender, NamedValueChangingEventArgs<T> e);
}
