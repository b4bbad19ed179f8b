using System.Globalization;
using System.Windows;
using PcbTrace.Infrastructure;

namespace PcbTrace.Model;

public static partial class KiCadSchematic
{
	/// <summary>
	/// A pin of the plain box symbol, in the form the library's pins take. <paramref name="angle"/> 90
	/// is the left row and 270 the right: the pin stands at -<paramref name="x"/> or <paramref name="x"/>
	/// and points into the box, its end one grid step out from the box's side.
	/// </summary>
	private static Sx PinAt(string number, int angle, double x, double y)
	{
		// KiCad's angle is the way the pin runs from its end: 0 right, into the box from the left.
		int kicad = (angle + 270) % 360;
		double at = kicad == 0 ? -Math.Abs(x) : Math.Abs(x);
		return Sx.List(Sx.Word("pin"), Sx.Word("passive"), Sx.Word("line"),
			Sx.List(Sx.Word("at"), Sx.Word(Num(at)), Sx.Word(Num(y)), Sx.Word(kicad.ToString(CultureInfo.InvariantCulture))),
			Sx.List(Sx.Word("length"), Sx.Word(Num(Grid))),
			Sx.List(Sx.Word("name"), Sx.Str("~"), Effects(false)),
			Sx.List(Sx.Word("number"), Sx.Str(number), Effects(false)));
	}

	/// <summary>
	/// Where the Reference and Value texts' middles go from a turned unit's origin: beside an
	/// upright body, one above the other; above and below a lying one, as a symbol's own texts
	/// stand. They keep <see cref="FieldGapMm"/> from the body and <see cref="FieldMm"/> between them.
	/// </summary>
	private static (Vector Reference, Vector Value) FieldPlaces(Symbol symbol, int unit, Part part, int turn)
	{
		Rect body = TurnedBody(symbol, unit, turn);
		double middleY = body.Top + body.Height / 2, middleX = body.Left + body.Width / 2;
		if (body.Height > body.Width)
		{
			// To the right, each text starting FieldGapMm clear of the body.
			double reference = TextLength(part.Name), value = TextLength(Value(part));
			return (new Vector(body.Right + FieldGapMm + reference / 2, middleY - FieldMm / 2 - 1),
				new Vector(body.Right + FieldGapMm + value / 2, middleY + FieldMm / 2 + 1));
		}
		// A text is 2 tall, so its middle stands one more than the gap off the body.
		return (new Vector(middleX, body.Top - FieldGapMm - 1), new Vector(middleX, body.Bottom + FieldGapMm + 1));
	}

	sealed partial class Layout
	{
		/// <summary>
		/// The pins of a piece that would carry a label: its shown pins on a net, with the net as
		/// their text; a net drawn as a power symbol counts only where <paramref name="powered"/>.
		/// </summary>
		private IEnumerable<(Spot Spot, string Text)> LabelParts(Piece piece, bool powered) =>
			Spots(piece.Symbol, piece.Unit, netOf[piece.Part])
				.Where(s => s.Net is { } net && !s.Pin.Hidden && (powered || !Powered(net)))
				.Select(s => (s, s.Net));

		/// <summary>Where that pin of the piece ends on the sheet.</summary>
		private static Point PinTerminal(Piece piece, (Spot Spot, string Text) pin) => OnSheet(piece.At, pin.Spot.Pin.End, piece.Turn);

		/// <summary>The key an order of parts is kept under: their names, joined by a character no name holds.</summary>
		private static string Join(List<Part> order) => string.Join('\0', order.Select(p => p.Name));
	}
}
