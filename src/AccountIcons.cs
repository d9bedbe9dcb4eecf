/*
 * Converts a picture file into a small square PNG carried as Base64 text, and turns such text back
 * into a XAML image. Shrink reads the whole file into memory, scales and center-crops it, then
 * re-encodes it as PNG. Picture reverses this and keeps results in a shared static dictionary
 * keyed by the Base64 text itself, so equal strings share one BitmapImage.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Imaging;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.Streams;

namespace Zalvavio;

// Profile pictures are kept as Base64 PNG text and turned into
// XAML image sources on demand.
internal static class AccountIcons
{
    /// <summary>
    /// Used both as the output width and height in pixels.
    /// </summary>
    private const uint Side = 96;

    /// <summary>
    /// Keyed by the full Base64 string, not by account; filled and cleared only by Picture.
    /// </summary>
    private static readonly Dictionary<string, ImageSource> decoded = [];

    // Crops the picture at the given path to a square PNG of Side
    // pixels and returns it as Base64.
    public static async Task<string> Shrink(string path)
    {
        var wide = new InMemoryRandomAccessStream();
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            await wide.WriteAsync(bytes.AsBuffer());
            wide.Seek(0);

            var source = await BitmapDecoder.CreateAsync(wide);
            var orientedWidth = source.OrientedPixelWidth;
            var orientedHeight = source.OrientedPixelHeight;
            // Scales the shorter side to Side so the picture covers the square; for 400x300, cover
            // = 96/300 = 0.32, giving 128x96 and a crop at X=16, Y=0.
            var cover = Side / (double)Math.Min(orientedWidth, orientedHeight);
            // Math.Max keeps rounding from dropping below Side, so the uint subtraction in Bounds
            // cannot underflow.
            var scaledWidth = Math.Max(Side, (uint)Math.Round(orientedWidth * cover));
            var scaledHeight = Math.Max(Side, (uint)Math.Round(orientedHeight * cover));
            var crop = new BitmapTransform
            {
                ScaledWidth = scaledWidth,
                ScaledHeight = scaledHeight,
                InterpolationMode = BitmapInterpolationMode.Fant,
                Bounds = new()
                {
                    X = (scaledWidth - Side) / 2,
                    Y = (scaledHeight - Side) / 2,
                    Width = Side,
                    Height = Side,
                },
            };
            // EXIF orientation is respected here, which is why the scale above uses the oriented
            // dimensions.
            var pixels = await source.GetPixelDataAsync(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                crop,
                ExifOrientationMode.RespectExifOrientation,
                ColorManagementMode.ColorManageToSRgb);
            using var encoded = new InMemoryRandomAccessStream();
            var encoder = await BitmapEncoder.CreateAsync(
                BitmapEncoder.PngEncoderId, encoded);
            // Format, alpha mode and Side x Side size must match the pixel data requested above.
            encoder.SetPixelData(
                BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied,
                Side, Side, 96.0, 96.0,
                pixels.DetachPixelData());
            await encoder.FlushAsync();
            // After FlushAsync, Size is the full PNG length, read back from the start.
            var shrunk = new byte[encoded.Size];
            encoded.Seek(0);
            await encoded.ReadAsync(
                shrunk.AsBuffer(), (uint)encoded.Size, InputStreamOptions.None);
            return Convert.ToBase64String(shrunk);
        }
        finally
        {
            // Read or decode failures propagate to the caller after the stream is disposed.
            wide.Dispose();
        }
    }

    public static async Task<ImageSource?> Picture(string png)
    {
        if (decoded.TryGetValue(png, out var cached))
        {
            return cached;
        }
        try
        {
            var stream = new InMemoryRandomAccessStream();
            try
            {
                await stream.WriteAsync(Convert.FromBase64String(png).AsBuffer());
                stream.Seek(0);
                var image = new BitmapImage();
                await image.SetSourceAsync(stream);
                // One per distinct account in practice; the cap bounds
                // the cache should many distinct pictures arrive.
                if (decoded.Count > 200)
                {
                    decoded.Clear();
                }
                decoded[png] = image;
                return image;
            }
            finally
            {
                stream.Dispose();
            }
        }
        catch (Exception exception) when (exception is FormatException
            or COMException)
        {
            // Not a decodable picture.
            return null;
        }
    }
}
