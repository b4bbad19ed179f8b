using System.Windows;
using PcbTrace.Infrastructure;

namespace PcbTrace.Model;

public static partial class KiCadSchematic
{
	/// <summary>The boxes that the shown reference and value texts of a placed symbol cover.</summary>
	/// <remarks>
	/// An unturned symbol keeps the positions its library gives the fields. There the
	/// <c>justify</c> setting decides which side of the anchor the text grows towards.
	/// A turned symbol uses the places worked out for its fields.
	/// </remarks>
	static IEnumerable<Rect> Boxes(Symbol symbol, int unit, Part part, int turn)
	{
		if (turn != 0)
		{
			var (reference, value) = FieldPlaces(symbol, unit, part, turn);
			foreach (var (at, text) in new[] { (reference, part.Name), (value, Value(part)) })
			{
				double length = TextLength(text);
				// Each box is 2 tall and centred on its place.
				yield return new Rect(at.X - length / 2, at.Y - 1, length, 2);
			}
			yield break;
		}
		foreach (var field in new[] { "Reference", "Value" })
		{
			// Fields that are hidden or have no position cover no box and are skipped.
			if (symbol.Property(field) is not { } property || property.One("at") is not { } at
				|| property.One("effects")?.One("hide") != null)
				continue;
			// Library field positions are Y-up while the boxes are Y-down, so the Y coordinate is
			// negated; a field stored at (5.08, 2.54) anchors at (5.08, -2.54).
			Point anchor = new(at.Num(0), -at.Num(1));
			double length = TextLength(field == "Reference" ? part.Name : Value(part));
			var justify = property.One("effects")?.One("justify");
			(double left, double right) = justify != null && justify.Items.Any(i => i.Atom == "left") ? (0d, length)
				: justify != null && justify.Items.Any(i => i.Atom == "right") ? (-length, 0d)
				: (-length / 2, length / 2);
			yield return new Rect(anchor.X + left, anchor.Y - 1, right - left, 2);
		}
	}
}
