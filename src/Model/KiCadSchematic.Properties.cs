/*
 * Builds the property entries for one placed schematic symbol from the library symbol's own
 * property lists. Properties whose name starts with ki_ are skipped. Reference, Value and
 * Footprint take the part's text, and each kept entry gets a fresh position on the sheet. When the
 * part is turned, Reference and Value go to spots from FieldPlaces, offset from origin; every
 * other property is moved with OnSheet.
 */
using System.Windows;
using PcbTrace.Infrastructure;
using static PcbTrace.Infrastructure.Sx;

namespace PcbTrace.Model;

/// <summary>The symbols of a KiCad schematic.</summary>
public static partial class KiCadSchematic
{
    /// <summary>
    /// The symbol's properties for one placed part, each moved onto the sheet at <paramref name="origin"/>.
    /// Reference, Value and Footprint take the part's own; the <c>ki_</c> ones are left out.
    /// </summary>
    private static IEnumerable<Sx> Properties(Symbol symbol, int unit, Part part, Point origin, int turn, string footprint)
    {
        (Vector Reference, Vector Value)? places = turn != 0 ? FieldPlaces(symbol, unit, part, turn) : null;

        foreach (Sx property in symbol.Tree.All("property"))
        {
            string name = property.Text(0);
            if (name.StartsWith("ki_", StringComparison.Ordinal))
                continue;

            // Items are the head, the name and the value, so any other property keeps its own
            // Items[2] unchanged.
            Sx text = name switch
            {
                "Reference" => Str(part.Name),
                "Value" => Str(Value(part)),
                "Footprint" => Str(footprint),
                _ => property.Items[2],
            };

            Sx? at = property.One("at");
            double x, y;
            string angle;
            if (at != null)
            {
                x = at.Num(0);
                y = at.Num(1);
                // An at list of only head, x and y has no angle item, so the angle falls back to
                // "0".
                angle = at.Items.Count <= 3 ? "0" : at.Items[3].Atom;
            }
            else
            {
                x = 0d;
                y = 0d;
                angle = "0";
            }

            // Everything after head, name and value is kept, except the old at, because a new one
            // is built below.
            List<Sx> rest = property.Items.Skip(3)
                .Where(item => item.Items.Count == 0 || item.Items[0].Atom != "at")
                .ToList();

            Point place;
            if (places is { } fields && (name == "Reference" || name == "Value"))
            {
                place = origin + (name == "Reference" ? fields.Reference : fields.Value);
                // Only quarter turns stand the text upright: 90 and 270 give "90", and any other
                // non-zero turn gives "0".
                angle = turn is 90 or 270 ? "90" : "0";
                // The justify entries are stripped from effects so that a justification from the
                // unturned symbol does not shift the text away from its new place.
                rest = rest.Select(item => item.Items.Count > 0 && item.Items[0].Atom == "effects"
                        ? new Sx { Items = item.Items.Where(e => e.Items.Count == 0 || e.Items[0].Atom != "justify").ToList() }
                        : item)
                    .ToList();
            }
            else
            {
                // This covers every property when turn is 0, because then places is null.
                place = OnSheet(origin, new Point(x, y), turn);
            }

            Sx moved = List(new[] { Word("at"), Word(KiCadPcb.N(place.X)), Word(KiCadPcb.N(place.Y)), Word(angle) });

            // The new entry is laid out as head, name, new text and new at, followed by the kept
            // rest.
            var items = new List<Sx> { property.Items[0], property.Items[1], text, moved };
            items.AddRange(rest);
            yield return new Sx { Items = items };
        }
    }
}
