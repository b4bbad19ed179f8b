using System.Collections;
using System.ComponentModel;

namespace PcbTrace;

/// <summary>
/// Orders the rows of the parts and nets lists by a named property — numbers by value,
/// names the natural way, empty names last.
/// </summary>
public sealed class ReadOrder(string member, ListSortDirection direction) : IComparer
{
    string _member = member;
    /// <summary>
    /// Applied to numbers and non-empty names only, so empty names stay last in either direction.
    /// </summary>
    readonly int _way = direction == ListSortDirection.Ascending ? 1 : -1;

    /// <summary>Smallest number first, names the same way; an empty name goes last either way.</summary>
    public int Compare(object? x, object? y)
    {
        // A row without the property, or with a null value, reads as an empty name.
        object low = Value(x), high = Value(y);
        // A number set against a name, or any other mix, compares as equal.
        int compare = low is int a && high is int b
            ? _way * a.CompareTo(b)
            : low is string ax && high is string bx
                ? ax.Length == 0 || bx.Length == 0
                    ? (ax.Length == 0 ? (bx.Length != 0 ? 1 : 0) : -1)
                    : _way * Text(ax, bx)
                : 0;

        return compare;
    }

    /// <summary>The named property of a row — a number or a name.</summary>
    object Value(object? row) => row?.GetType().GetProperty(_member)?.GetValue(row) switch
    {
        int n => n,
        null => "",
        object o => o.ToString() ?? ""
    };

    /// <summary>
    /// Names the natural way, case ignored, numbers by value — 'DD2' before 'DD10',
    /// 'u3' with 'U3'.
    /// </summary>
    public static int Text(string a, string b)
    {
        // The two indexes move apart once digit runs of different lengths have been read.
        int additional = 0, remainder = 0;

        while (additional < a.Length && remainder < b.Length)
        {
            if (char.IsAsciiDigit(a[additional]) && char.IsAsciiDigit(b[remainder]))
            {
                int first = additional, second = remainder;

                while (additional < a.Length && char.IsAsciiDigit(a[additional])) additional++;
                while (remainder < b.Length && char.IsAsciiDigit(b[remainder])) remainder++;

                // Leading zeros are dropped so '007' and '7' compare equal; with no zeros kept,
                // the longer run is the larger number, which avoids overflow on long runs.
                string x = a[first..additional].TrimStart('0'), y = b[second..remainder].TrimStart('0');
                int result = x.Length == y.Length ? string.CompareOrdinal(x, y) : x.Length.CompareTo(y.Length);

                if (result != 0) return result;
            }
            else
            {
                int result = string.Compare(a[additional].ToString(), b[remainder].ToString(), StringComparison.CurrentCultureIgnoreCase);

                if (result != 0) return result;

                additional++;
                remainder++;
            }
        }

        // When one name is a prefix of the other, the shorter comes first: 'U1' before 'U1A'.
        return (a.Length - additional).CompareTo(b.Length - remainder);
    }
}
