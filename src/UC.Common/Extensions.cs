using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UC.Common.Extensions
{
    public static class Extensions
    {
        /// <summary>
        /// Returns defaultValue when the key is absent; a null key still throws from
        /// Dictionary.TryGetValue.
        /// </summary>
        public static TValue GetValueOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default)
        {
            return dictionary.TryGetValue(key, out var value) ? value : defaultValue;
        }

        public static T ThrowIfNull<T>(this T value, string name) where T : class
        {
            return value ?? throw new ArgumentNullException(name);
        }

        /// <summary>
        /// Decodes Base64 into UTF-8 text; null stays null.
        /// </summary>
        public static string FromBase64String(this string value)
        {
            // Invalid Base64 throws FormatException; bytes that are not valid UTF-8 become
            // replacement characters.
            return value == null ? null : Encoding.UTF8.GetString(Convert.FromBase64String(value));
        }

        /// <summary>
        /// Encodes UTF-8 text as Base64; null stays null.
        /// </summary>
        public static string ToBase64(this string value)
        {
            return value == null ? null : Convert.ToBase64String(Encoding.UTF8.GetBytes(value));
        }

        public static IEnumerable<T> ToEnumerableWithNullCheck<T>(this IEnumerable<T> items)
        {
            // Lets callers loop over an optional sequence without their own null check.
            return items ?? Enumerable.Empty<T>();
        }

        public static void Raise(this EventHandler handler, object sender)
        {
            // The null check covers an event with no handlers.
            handler?.Invoke(sender, EventArgs.Empty);
        }
    }
}
