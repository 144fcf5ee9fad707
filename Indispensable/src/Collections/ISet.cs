/*
 * Declares a generic set contract on ICollection, with a bool-returning Add that hides
 * ICollection's void Add, plus intersection, difference (optionally symmetric), union and subset
 * (optionally proper) operations.
 */
using System.Collections;
using System.Collections.Generic;

namespace Indispensable.Collections
{
	public interface ISet<T> : ICollection<T>, IEnumerable<T>, IEnumerable
	{
		new bool Add(T item);

		IEnumerable<T> Intersection(ISet<T> set);
		IEnumerable<T> Difference(ISet<T> set);
		IEnumerable<T> Difference(ISet<T> set, bool symmetric);
		IEnumerable<T> Union(ISet<T> set);
		
		bool IsSubset(ICollection<T> collection);
		bool IsSubset(ICollection<T> collection, bool proper);
	}
}
