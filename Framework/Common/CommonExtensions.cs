/*
 * Small helpers over LINQ and strings: membership tests against a params list, joining projected
 * items with a separator, and a null-or-empty check called on the string itself.
 */
namespace Brarovo.Framework.Common
{
    using System;
    using System.Collections.Generic;
    using System.Linq;

    /// <summary>
    /// General-purpose extension methods.
    /// </summary>
    public static class CommonExtensions
    {
        public static bool In<T>(this T value, params T[] values)
        {
            // This uses the default equality comparer, so a null value matches a null entry;
            // 3.In(1, 2, 3) is true.
            return values.Contains(value);
        }

        public static bool NotIn<T>(this T value, params T[] values)
        {
            return !value.In(values);
        }

        public static string Join<T>(this IEnumerable<T> source, string separator, Func<T, string> selector)
        {
            return string.Join(separator, source.Select(selector));
        }

        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }
    }
}
