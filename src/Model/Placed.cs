namespace PcbTrace.Model;

/// <summary>The outcome of placing a part: the part, or the error that stopped it.</summary>
public sealed record Placed(
    Part? Part, string? Error, IReadOnlyList<string> NoHole, string? Off)
{
    /// <summary>A record with nothing worked out, which is how every refusal here comes back.</summary>
    public static Placed Failed(string error) => new(null, error, Array.Empty<string>(), null);
}
