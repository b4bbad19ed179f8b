using System;
using System.Windows;
using System.Windows.Media.Imaging;
using ArchiveTools.Shared.Processing.Imaging;

namespace PcbTrace.Processing
{
    /// <summary>
    /// Turning a decoded scan upright and writing it out, using the <b>same</b>
    /// affine that points afterwards <see cref="Model.BoardFrame">use</see>.
    /// </summary>
    public static class Warp
    {
        /// <summary>
        /// The turn that stands a rectangle of <paramref name="width"/> ×
        /// <paramref name="height"/> up by <paramref name="turn"/> degrees about its
        /// centre, and the size of the picture that comes out.
        /// </summary>
        public static (Affine ToPicture, int Width, int Height) Straightening(int width, int height, double turn)
        {
            // Degrees to radians; the absolute sine and cosine give the bounding box of the turned
            // rectangle for any quarter, e.g. 100 × 50 turned 90° gives 50 × 100.
            double angle = turn * Math.PI / 180;
            double cos = Math.Abs(Math.Cos(angle));
            double sin = Math.Abs(Math.Sin(angle));
            const double epsilon = 1e-6;
            // The small epsilon keeps floating error from rounding an exact size up by one pixel,
            // so a 90° turn stays 50 wide and not 51.
            int w = (int)Math.Ceiling(width * cos + height * sin - epsilon);
            int h = (int)Math.Ceiling(width * sin + height * cos - epsilon);

            // Centre the source on the origin, turn it, then put the centre in the middle of the
            // new picture; the order matters, as turning first would swing the picture about its
            // corner.
            Affine turned = Affine.Move(-width / 2.0, -height / 2.0).Then(Affine.Turned(-turn)).Then(Affine.Move(w / 2.0, h / 2.0));
            return (turned, w, h);
        }

        /// <summary>
        /// Resampling the source through <paramref name="scanToPicture"/> over
        /// pixels, bilinear. Alpha 0 marks points that fall outside the source, so
        /// the panel shows nothing there.
        /// </summary>
        public static BitmapSource Draw(Raster scan, Affine scanToPicture, int width, int height) {
            // Each output pixel is pulled from the source through the inverse, so every output
            // pixel gets exactly one value and none are left as holes.
            Affine back = scanToPicture.Inverse();
            var pixels = new byte[width * height * 4];
            byte[] src = scan.Pixels;
            int sw = scan.Width, sh = scan.Height, ch = scan.Channels;
            System.Threading.Tasks.Parallel.For(0, height, y => {
                for (int x = 0; x < width; x++) {
                    Point sp = back.Apply(new Point(x + 0.5, y + 0.5));
                    // Pixel centres sit at half coordinates; shifting by 0.5 puts sample positions
                    // on the source grid.
                    double fx = sp.X - 0.5, fy = sp.Y - 0.5;
                    // Points more than half a pixel outside the source are skipped and keep alpha
                    // 0 from the zeroed array.
                    if (fx < -0.5 || fy < -0.5 || fx > sw - 0.5 || fy > sh - 0.5) continue;
                    // Clamping lets samples in the half-pixel border reuse the edge pixel instead
                    // of reading past the array.
                    int x0 = Math.Clamp((int)Math.Floor(fx), 0, sw - 1), y0 = Math.Clamp((int)Math.Floor(fy), 0, sh - 1);
                    int x1 = Math.Min(x0 + 1, sw - 1), y1 = Math.Min(y0 + 1, sh - 1);
                    double u = Math.Clamp(fx - x0, 0, 1), v = Math.Clamp(fy - y0, 0, 1);
                    int o = (y * width + x) * 4;
                    for (int c = 0; c < 3; c++) {
                        // A one-channel scan feeds its grey value to all three colour channels.
                        int k = ch == 1 ? 0 : c;
                        double v00 = At(x0, y0), v10 = At(x1, y0), v01 = At(x0, y1), v11 = At(x1, y1);
                        // Bilinear blend of the four neighbours weighted by u and v.
                        double lerp = (v00 * (1 - u) + v10 * u) * (1 - v) + (v01 * (1 - u) + v11 * u) * v;
                        pixels[o + c] = (byte)Math.Clamp(Math.Round(lerp), 0, 255);

                        double At(int xx, int yy) => src[(yy * sw + xx) * ch + k];
                    }
                    pixels[o + 3] = 255;
                }
            });
            // Bgra32 at 96 dpi makes one picture pixel one device-independent unit; the stride is
            // four bytes per pixel.
            var bitmap = BitmapSource.Create(width, height, 96, 96, System.Windows.Media.PixelFormats.Bgra32, null,
                pixels, width * 4);
            // Freezing lets the bitmap be used from other threads than the one that made it.
            bitmap.Freeze();
            return bitmap;
        }
    }
}
