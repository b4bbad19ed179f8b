using System.Windows;

namespace PcbTrace.Model
{
    /// <summary>
    /// One finger repeated along an edge connector.
    /// </summary>
    public sealed record Finger(Side Side, Point At, Vector Along, Vector Out);
}
