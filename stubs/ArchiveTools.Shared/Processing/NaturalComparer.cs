// Stands in for the maker's shared library ArchiveTools.Shared (not served by any registry).
namespace ArchiveTools.Shared.Processing;

/// <summary>Orders text the way people read it: runs of digits by their value, so R2 comes before R10.</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static NaturalComparer Instance { get; } = new();

    public int Compare(string? a, string? b)
    {
        if (a is null || b is null) return a is null ? b is null ? 0 : -1 : 1;
        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsAsciiDigit(a[i]) && char.IsAsciiDigit(b[j]))
            {
                int si = i, sj = j;
                while (i < a.Length && char.IsAsciiDigit(a[i])) i++;
                while (j < b.Length && char.IsAsciiDigit(b[j])) j++;
                ReadOnlySpan<char> x = a.AsSpan(si, i - si).TrimStart('0'), y = b.AsSpan(sj, j - sj).TrimStart('0');
                // More digits, leading zeros aside, is the larger number; then digit by digit.
                int by = x.Length != y.Length ? x.Length.CompareTo(y.Length) : x.SequenceCompareTo(y);
                if (by != 0) return by;
                continue;
            }
            int c = string.Compare(a, i, b, j, 1, StringComparison.OrdinalIgnoreCase);
            if (c != 0) return c;
            i++;
            j++;
        }
        int rest = (a.Length - i).CompareTo(b.Length - j);
        return rest != 0 ? rest : string.CompareOrdinal(a, b);
    }
}
