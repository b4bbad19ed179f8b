// Stands in for the maker's shared library ArchiveTools.Shared (not served by any registry):
// reading a picture file with WPF's own decoders (TIFF, PNG, JPEG, BMP).
using System.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ArchiveTools.Shared.Processing.Imaging;

public static class ImageFile
{
    /// <summary>What a picture file's header says of it.</summary>
    public sealed record Info(int Width, int Height, double DpiX, double DpiY);

    public static Info Header(string path)
    {
        // Only the header is read: the frame is not decoded, so the stream stays open meanwhile.
        using var stream = File.OpenRead(path);
        BitmapFrame frame = BitmapDecoder.Create(stream, BitmapCreateOptions.DelayCreation, BitmapCacheOption.None).Frames[0];
        return new Info(frame.PixelWidth, frame.PixelHeight, frame.DpiX, frame.DpiY);
    }

    /// <summary>The picture as three-channel colour, shrunk where its longer side passes <paramref name="maxSide"/>.</summary>
    public static Raster ReadColour(string path, int maxSide)
    {
        BitmapSource source;
        using (var stream = File.OpenRead(path))
            source = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        int longer = Math.Max(source.PixelWidth, source.PixelHeight);
        if (longer > maxSide)
        {
            double scale = (double)maxSide / longer;
            source = new TransformedBitmap(source, new ScaleTransform(scale, scale));
        }
        source = new FormatConvertedBitmap(source, PixelFormats.Bgr24, null, 0);
        int width = source.PixelWidth, height = source.PixelHeight, stride = width * 3;
        var pixels = new byte[stride * height];
        source.CopyPixels(pixels, stride, 0);
        return new Raster(width, height, 3, pixels);
    }
}
