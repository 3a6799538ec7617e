using System.Collections;

/// <summary>
/// Collection of List or IEnumerable extension methods
/// </summary>
public static class UKListExtension
{
    /// <summary>
    /// Helper function to output the list content into a string for debug purpose
    /// </summary>
    /// <param name="l">List which content is to be written out</param>
    /// <returns>string containing the list content</returns>
    public static string ContentToString(this IEnumerable l)
    {
        // A null collection gives the text "NULL" instead of throwing.
        if (l == null)
        {
            return "NULL";
        }

        // else
        System.Text.StringBuilder builder = new System.Text.StringBuilder();

        builder.Append("[");

        // Every element is followed by ", ", so {1, 2} prints "[1, 2, ]" and an empty collection
        // prints "[]".
        foreach (var e in l)
        {
            builder.Append(e == null ? "NULL" : e.ToString());
            builder.Append(", ");
        }

        builder.Append("]");

        return builder.ToString();
    }
}
