/*
 * Compares strings position by position: runs of digits compare by numeric value, and other
 * characters compare case-insensitively.
 */
namespace ElbeBex.Scanning;

/// <summary>Ordem "natural": "final_2.png" vem antes de "final_10.png". Ordinal puro
/// ordenaria final_10 antes de final_2.</summary>
public sealed class NaturalComparer : IComparer<string>
{
    public static readonly NaturalComparer Instance = new();

    public int Compare(string a, string b)
    {
        // When either side is null, ordinal comparison decides, which puts null before any string.
        if (a == null || b == null)
            return string.CompareOrdinal(a, b);

        int i = 0, j = 0;
        while (i < a.Length && j < b.Length)
        {
            if (char.IsDigit(a[i]) && char.IsDigit(b[j]))
            {
                int starti = i, startj = j;
                while (i < a.Length && char.IsDigit(a[i])) i++;
                while (j < b.Length && char.IsDigit(b[j])) j++;

                // zeros à esquerda não contam: "001" e "1" são o mesmo número
                string da = a.Substring(starti, i - starti).TrimStart('0');
                string db = b.Substring(startj, j - startj).TrimStart('0');
                // With leading zeros stripped, the longer run is the larger number, so "10"
                // against "2" is decided here. Comparing the runs as text means long runs never
                // overflow.
                if (da.Length != db.Length)
                    return da.Length.CompareTo(db.Length);
                int c = string.CompareOrdinal(da, db);
                if (c != 0) return c;
            }
            else
            {
                int c = char.ToUpperInvariant(a[i]).CompareTo(char.ToUpperInvariant(b[j]));
                if (c != 0) return c;
                i++; j++;
            }
        }
        // When one string runs out, the one with characters left sorts later. "a1" against "a01"
        // gives zero, since both end together.
        return (a.Length - i).CompareTo(b.Length - j);
    }
}
