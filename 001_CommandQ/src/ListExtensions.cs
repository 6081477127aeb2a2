/*
 * Unions two sequences where either may be null, treating null as empty; duplicates are dropped by
 * default equality, and evaluation is deferred.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace CommandQ
{
    internal static class ListExtensions
    {
        public static IEnumerable<T> SafeUnion<T>(this IEnumerable<T> first, IEnumerable<T> second)
        {
            return (first ?? Enumerable.Empty<T>()).Union(second ?? Enumerable.Empty<T>());
        }
    }
}
