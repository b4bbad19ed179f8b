using System.Collections.Generic;
using System.Linq;
using System.Windows;
using PcbTrace.Processing;

namespace PcbTrace.Model
{
    /// <summary>
    /// Where a scan's picture and the board it shows have their edges: for each
    /// side, the affine from scan pixels to board millimetres.
    /// </summary>
    public sealed class BoardFrame
    {
        private readonly Affine? _top;
        private readonly Affine? _bottom;

        private BoardFrame(Affine? top, Affine? bottom)
        {
            _top = top;
            _bottom = bottom;
        }

        public Affine? ToBoard(Side side) => side == Side.Top ? _top : _bottom;

        /// <returns>Where a point on the board is in that side's scan, or
        /// <see langword="null"/> where that side has no frame.</returns>
        public Affine? ToScan(Side side) => ToBoard(side) is { } board ? board.Inverse() : null;

        /// <returns><see langword="null"/> if the project has no scan of either
        /// side. With a top, the bottom is only given once the sides are
        /// <see cref="SidesLinedUp">lined up</see>.</returns>
        public static BoardFrame? Of(PcbProject project)
        {
            // The top scan sets the board frame; the bottom is placed through the line-up move
            // into top scan coordinates and then through the top's frame.
            if (project.Top is { } top) {
                Affine topBoard = ToBoard(top, mirror: false);
                // Without a good line-up, the bottom is left without a frame instead of guessing
                // its place.
                Affine? bottomBoard = project is { Bottom: { }, LinedUp.Good: true }
                    ? project.LinedUp.Move.Then(topBoard)
                    : null;
                return new BoardFrame(topBoard, bottomBoard);
            }

            // A lone bottom scan is mirrored so its picture reads as seen from the top.
            if (project.Bottom is { } bottom)
                return new BoardFrame(null, ToBoard(bottom, mirror: true));

            return null;
        }

        private static Affine ToBoard(ScanSide scan, bool mirror)
        {
            var (toPicture, width, height) = Warp.Straightening(scan.Width, scan.Height, scan.Turn);
            // Mirroring happens after straightening, across the straightened picture's width.
            Affine picture = mirror ? toPicture.Then(Affine.Mirror(width)) : toPicture;
            // With no outline the board origin is the picture's own top-left corner.
            var corners = scan.Outline.Count == 0
                ? new List<Point> { picture.Apply(new Point(0, 0)) }
                : scan.Outline.Select(s => picture.Apply(s.ToPoint())).ToList();
            // The outline's top-left corner becomes board millimetre 0,0.
            double left = corners.Min(p => p.X), top = corners.Min(p => p.Y);
            // Pixels to millimetres: 25.4 mm per inch over the scan's dots per inch, e.g. at 600
            // dpi one pixel is about 0.0423 mm.
            return picture.Then(Affine.Move(-left, -top)).Then(Affine.Scaled(25.4 / scan.Dpi));
        }
    }
}
