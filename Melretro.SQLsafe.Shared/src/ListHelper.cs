/*
 * Each method walks its input once and builds a new result, treating a null sequence as empty,
 * while a null predicate, converter or list fails the argument check. The predicate methods try
 * items in order, and Exists and Find stop at the first match. Union filters repeats through a
 * hash set, and the SubList overloads check their range before copying by index.
 */
using System;
using System.Collections.Generic;

namespace Melretro.SQLsafe.Shared
{
    /// <summary>
    /// Small list operations over any sequence. Results are new lists; inputs are not changed.
    /// </summary>
    public static class ListHelper
    {
        /// <summary>The items that match, in their original order.</summary>
        public static List<T> Filter<T>(IEnumerable<T> items, Predicate<T> match)
        {
            // Only the predicate is checked; a null items sequence is not an error and yields an
            // empty list.
            ArgumentHelper.AssertNotNull(match, "match");
            List<T> result = new List<T>();
            if (items != null)
            {
                foreach (T item in items)
                {
                    if (match(item)) result.Add(item);
                }
            }
            return result;
        }

        /// <summary>The positions of the items that match.</summary>
        public static List<int> FilterIndex<T>(IEnumerable<T> items, Predicate<T> match)
        {
            ArgumentHelper.AssertNotNull(match, "match");
            List<int> result = new List<int>();
            if (items != null)
            {
                // The index counts every item, matched or not, so the results are positions in the
                // whole sequence.
                int index = 0;
                foreach (T item in items)
                {
                    if (match(item)) result.Add(index);
                    index++;
                }
            }
            return result;
        }

        public static bool Exists<T>(IEnumerable<T> items, Predicate<T> match)
        {
            ArgumentHelper.AssertNotNull(match, "match");
            if (items != null)
            {
                foreach (T item in items)
                {
                    if (match(item)) return true;
                }
            }
            return false;
        }

        /// <summary>The first item that matches, or the default value when none does.</summary>
        public static T Find<T>(IEnumerable<T> items, Predicate<T> match)
        {
            ArgumentHelper.AssertNotNull(match, "match");
            if (items != null)
            {
                foreach (T item in items)
                {
                    if (match(item)) return item;
                }
            }
            // With no match, a reference type gives null and a value type its zero value, which
            // cannot be told apart from a matching item equal to that default.
            return default(T);
        }

        /// <summary>The items of both sequences without repeats, first sequence first.</summary>
        public static List<T> Union<T>(IEnumerable<T> first, IEnumerable<T> second)
        {
            List<T> result = new List<T>();
            // The set uses T's default equality, and Add returns false for a repeat, so only the
            // first occurrence is kept; for example, first 1, 2, 2 and second 2, 3 give 1, 2, 3.
            HashSet<T> seen = new HashSet<T>();
            foreach (IEnumerable<T> items in new IEnumerable<T>[] { first, second })
            {
                if (items == null) continue;
                foreach (T item in items)
                {
                    if (seen.Add(item)) result.Add(item);
                }
            }
            return result;
        }

        /// <summary>The items from start to the end of the list.</summary>
        public static List<T> SubList<T>(IList<T> list, int start)
        {
            ArgumentHelper.AssertNotNull(list, "list");
            // Math.Max keeps the derived count from going negative when start is past the end; for
            // example, 5 items with start 2 gives count 3, which is items 2 to 4.
            return SubList(list, start, Math.Max(0, list.Count - start));
        }

        public static List<T> SubList<T>(IList<T> list, int start, int count)
        {
            ArgumentHelper.AssertNotNull(list, "list");
            ArgumentHelper.AssertNotOutOfRange(start, 0, Math.Max(0, list.Count), "start");
            // This check of count against list.Count - start is what keeps start + count within
            // the list for the copy loop below.
            ArgumentHelper.AssertNotOutOfRange(count, 0, list.Count - start, "count");
            List<T> result = new List<T>(count);
            for (int i = start; i < start + count; i++)
            {
                result.Add(list[i]);
            }
            return result;
        }

        /// <summary>Converts every item.</summary>
        public static List<TOutput> Map2<TInput, TOutput>(IEnumerable<TInput> items, Converter<TInput, TOutput> converter)
        {
            ArgumentHelper.AssertNotNull(converter, "converter");
            List<TOutput> result = new List<TOutput>();
            if (items != null)
            {
                foreach (TInput item in items)
                {
                    result.Add(converter(item));
                }
            }
            return result;
        }

        public static T[] ToArray2<T>(IEnumerable<T> items)
        {
            // Copying through a new list gives an array separate from the input; a null sequence
            // gives an empty array.
            return items == null ? new T[0] : new List<T>(items).ToArray();
        }
    }
}
