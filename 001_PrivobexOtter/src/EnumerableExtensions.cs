using System;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Otter
{
    /// <summary>
    /// Defines several utility methods for enumerables.
    /// </summary>
    public static class EnumerableExtensions
    {
        /// <summary>
        /// Adds a range of elements to a collection.
        /// </summary>
        /// <typeparam name="T">Type of objects contained in the collection.</typeparam>
        /// <param name="source">The collection to add items to.</param>
        /// <param name="range">The items to add.</param>
        public static void AddRange<T>(this ICollection<T> source, IEnumerable<T> range)
        {
            // Both arguments are checked before any item is added, so a null argument leaves the
            // collection untouched.
            if (source == null)
                throw new ArgumentNullException("source");
            if (range == null)
                throw new ArgumentNullException("range");

            foreach (var item in range)
                source.Add(item);
        }
        /// <summary>
        /// Determines whether only one element of a specified sequence satisfies a condition.
        /// </summary>
        /// <typeparam name="TSource">Type of objects contained in the collection.</typeparam>
        /// <param name="source">A sequence whose elements to test for a condition.</param>
        /// <param name="predicate">A potential condition to test each element for.</param>
        public static bool OnlyOne<TSource>(this IEnumerable<TSource> source, Func<TSource, bool> predicate)
        {
            bool exists = false;
            foreach (var item in source)
            {
                if (!predicate(item))
                    continue;
                if (exists)
                    return false;

                exists = true;
            }

            return exists;
        }
        /// <summary>
        /// Returns the enumerable, including all of its dependencies.
        /// </summary>
        /// <param name="source">A sequence of values.</param>
        /// <param name="getDependencies">A function that returns the dependencies of an element.</param>
        public static IEnumerable<T> GetAllDependenciesInclusive<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> getDependencies)
        {
            // A null comparer falls back to the default equality comparer for T.
            return GetAllDependenciesInclusive(source, getDependencies, null);
        }
        /// <summary>
        /// Returns the enumerable, including all of its dependencies.
        /// </summary>
        /// <param name="source">A sequence of values.</param>
        /// <param name="getDependencies">A function that returns the dependencies of an element.</param>
        /// <param name="comparer">An IEqualityComparer to use to check for equatability.</param>
        public static IEnumerable<T> GetAllDependenciesInclusive<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> getDependencies, IEqualityComparer<T> comparer)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (getDependencies == null)
                throw new ArgumentNullException("getDependencies");

            // This set is shared by every recursive call, so an element reached through several
            // paths, or through a cycle, is yielded once and cycles do not recurse forever.
            var inclused = new HashSet<T>(comparer ?? EqualityComparer<T>.Default);

            return source.SelectMany(item => GetDependenciesInternal(item)).Distinct(comparer ?? EqualityComparer<T>.Default);

            IEnumerable<T> GetDependenciesInternal(T item)
            {
                // Add returns false for an element already seen, which stops the walk at that
                // element and skips its dependencies too.
                if (!inclused.Add(item))
                    yield break;

                // Each element is yielded before its dependencies, so the order is parent first.
                // For A depending on B, and B on C, the result is A, B, C.
                yield return item;
                foreach (T dep in getDependencies(item))
                    foreach (var transitiveDep in GetDependenciesInternal(dep))
                        yield return transitiveDep;
            }
        }

        /// <summary>
        /// Returns the enumerable, topologically sorted.
        /// </summary>
        /// <param name="source">A sequence of values.</param>
        /// <param name="getEdges">A function that returns the edges of an element.</param>
        public static IEnumerable<T> TopologicalSort<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> getEdges)
        {
            // A null comparer falls back to the default equality comparer for T.
            return TopologicalSort(source, getEdges, null);
        }
        /// <summary>
        /// Returns the enumerable, topologically sorted.
        /// </summary>
        /// <param name="source">A sequence of values.</param>
        /// <param name="getEdges">A function that returns the edges of an element.</param>
        /// <param name="comparer">An IEqualityComparer to use to check for equatability.</param>
        public static IEnumerable<T> TopologicalSort<T>(this IEnumerable<T> source, Func<T, IEnumerable<T>> getEdges, IEqualityComparer<T> comparer)
        {
            if (source == null)
                throw new ArgumentNullException("source");
            if (getEdges == null)
                throw new ArgumentNullException("getEdges");

            // Unlike GetAllDependenciesInclusive, the whole sort runs here, so a cycle throws at
            // the call rather than during enumeration.
            var sorted = new List<T>();
            var inclusedSet = new HashSet<T>(comparer ?? EqualityComparer<T>.Default);
            // Holds the nodes on the current recursion path. Meeting one of them again means the
            // graph has a cycle.
            var tempMarkedSet = new HashSet<T>(comparer ?? EqualityComparer<T>.Default);

            // Nodes reachable through getEdges are included even when they are not in the source
            // sequence. Recursion depth grows with the longest edge chain.
            foreach (T item in source)
                Visit(item);

            return sorted;

            void Visit(T node)
            {
                if (tempMarkedSet.Contains(node))
                    throw new InvalidOperationException("Sequence contains circular dependencies.");

                // A node already placed is not visited again, so each node appears once.
                if (inclusedSet.Contains(node))
                    return;

                tempMarkedSet.Add(node);

                foreach (var neighbor in getEdges(node))
                    Visit(neighbor);

                // A node is added only after all of its edges are visited, so every node comes
                // after everything it reaches. For A to B and B to C, the result is C, B, A.
                inclusedSet.Add(node);
                tempMarkedSet.Remove(node);
                sorted.Add(node);
            }
        }
    }
}
