using System.Globalization;
using System.Text;

namespace PcbTrace.Infrastructure;

/// <summary>KiCad's own record notation: a word or a number <c>Atom</c>, with a <c>Quoted</c> one a
/// string; a list's <c>Items</c>, whose first one is its <c>Head</c>.</summary>
public sealed class Sx
{
    public string? Atom { get; init; }
    public bool Quoted { get; init; }
    public List<Sx> Items { get; init; } = [];

    /// <summary>
    /// An atom with a null text is a list; a quoted atom is never a list.
    /// </summary>
    public bool IsList => Atom is null;
    /// <summary>
    /// An empty list, or one headed by a list, has an empty head.
    /// </summary>
    public string Head => Items.Count > 0 ? Items[0].Atom ?? "" : "";

    /// <summary>The lists in this one with that head; <see cref="One"/> gives the first.</summary>
    public IEnumerable<Sx> All(string head) => Items.Where(i => i.Head == head);
    public Sx? One(string head) => All(head).FirstOrDefault();

    /// <summary>The text of the atom at <paramref name="i"/> of this list: a name, a number, a string;
    /// a string's escapes are as KiCad writes them.</summary>
    public string Text(int i) => Unescape(Items[i + 1].Atom ?? "");
    /// <summary>
    /// Numbers are read in the invariant culture, since KiCad always writes a point, not a comma.
    /// </summary>
    public double Num(int i) => double.Parse(Items[i + 1].Atom!, CultureInfo.InvariantCulture);

    /// <summary>A list of these items.</summary>
    public static Sx List(params Sx[] items) => new() { Items = items.ToList() };
    public static Sx Word(string atom) => new() { Atom = atom };

    /// <summary>A <c>"</c>string<c>"</c>, with its quote and backslash and newline written as KiCad
    /// reads them.</summary>
    public static Sx Str(string text) => new() { Atom = text.Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\n", "\\n"), Quoted = true };

    public static string Unescape(string written)
    {
        if (!written.Contains('\\')) return written;
        StringBuilder text = new();
        for (var i = 0; i < written.Length; i++)
            if (written[i] == '\\' && i + 1 < written.Length)
                text.Append(++i < written.Length ? written[i] switch { 'n' => '\n', 't' => '\t', 'r' => '\r', var c => c } : ' ');
            else
                text.Append(written[i]);
        return text.ToString();
    }

    /// <summary>Read one expression from <paramref name="text"/> at <paramref name="at"/>.</summary>
    public static Sx Parse(string text, int at = 0) => Read(text, ref at);

    /// <summary>
    /// Input past the end throws IndexOutOfRangeException rather than returning a partial tree,
    /// which the table reader catches.
    /// </summary>
    private static Sx Read(string s, ref int at)
    {
        while (char.IsWhiteSpace(s[at])) at++;
        if (s[at] == '(')
        {
            at++;
            var list = new Sx();
            while (true)
            {
                while (char.IsWhiteSpace(s[at])) at++;
                if (s[at] == ')') { at++; return list; }
                list.Items.Add(Read(s, ref at));
            }
        }
        if (s[at] == '"')
        {
            var begin = ++at;
            while (s[at] != '"') at += s[at] == '\\' ? 2 : 1;
            return new Sx { Atom = s[begin..at++], Quoted = true };
        }
        var start = at;
        while (!char.IsWhiteSpace(s[at]) && s[at] != '(' && s[at] != ')') at++;
        return new Sx { Atom = s[start..at] };
    }

    /// <summary>Write this expression into <paramref name="text"/>, its lines indented one level a
    /// <c>depth</c>: a list with no list in it on one line, one with them with its first atom on the
    /// head's line and each list on its own, so a symbol file reads as one that KiCad wrote.</summary>
    public void Write(StringBuilder text, int depth)
    {
        // A quoted atom is written back with the escapes it already holds, without escaping again.
        if (!IsList) { text.Append(Quoted ? $"\"{Atom}\"" : Atom); return; }
        if (Items.All(i => !i.IsList))
        {
            text.Append('(');
            for (var i = 0; i < Items.Count; i++) { if (i > 0) text.Append(' '); Items[i].Write(text, depth); }
            text.Append(')');
            return;
        }
        text.Append('(');
        Items[0].Write(text, depth);
        foreach (var item in Items.Skip(1))
        {
            // Each nested list goes on its own line, one tab deeper than its parent.
            if (item.IsList) { text.Append('\n').Append('\t', depth + 1); item.Write(text, depth + 1); }
            else { text.Append(' '); item.Write(text, depth); }
        }
        text.Append('\n').Append('\t', depth).Append(')');
    }
}
