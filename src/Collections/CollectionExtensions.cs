using System.Text.RegularExpressions;

namespace QuaraNo.Common.Collections;

public static class CollectionExtensions
{
    /// <summary>
    /// Adds the item unless it is null and returns the same list, so calls can be chained.
    /// </summary>
    public static List<T> AddNotNull<T>(this List<T> list, T? item)
    {
        if (item != null)
        {
            list.Add(item);
        }
        return list;
    }

    public static string Combine(this IEnumerable<string> items, string separator) => string.Join(separator, items);

    /// <summary>
    /// The text trimmed, with each run of whitespace folded into one space.
    /// </summary>
    public static string Slim(this string text) => Regex.Replace(text, @"\s+", " ").Trim();
}
