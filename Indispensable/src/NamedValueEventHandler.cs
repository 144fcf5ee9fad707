/*
 * Declares a generic handler taking a sender and NamedValueEventArgs.
 */
using Indispensable.Collections;

namespace Indispensable
{
    public delegate void NamedValueEventHandler<T>(object sender, NamedValueEventArgs<T> e);
}
