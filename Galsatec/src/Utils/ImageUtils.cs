using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Galsatec.Logging;

namespace Galsatec.Utils;

public static class ImageUtils
{
    private static readonly byte[] PngSignature = [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A];
    private static readonly byte[] IcoSignature = [0x00, 0x00, 0x01, 0x00];

    /// <summary>
    /// A Windows icon as a WPF image source.
    /// </summary>
    public static ImageSource ImageSourceForIcon(System.Drawing.Icon icon)
    {
        var source = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
        source.Freeze();
        return source;
    }

    /// <summary>
    /// An image embedded in the program by its file name, e.g. "dropbox.png"; null when there is
    /// none.
    /// </summary>
    public static BitmapImage ImageNamed(string fileName)
    {
        using var stream = FindIconInResources(fileName);
        if (stream == null)
        {
            return null;
        }

        var image = new BitmapImage();
        image.BeginInit();
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// The embedded resource whose name ends with the file name (any case), whatever folder it
    /// was embedded from; null when there is none. The caller disposes the stream.
    /// </summary>
    public static Stream FindIconInResources(string fileName)
    {
        var assembly = Assembly.GetExecutingAssembly();
        string resourceName = assembly.GetManifestResourceNames()
            .FirstOrDefault(name => name.Equals(fileName, StringComparison.OrdinalIgnoreCase)
                                    || name.EndsWith("." + fileName, StringComparison.OrdinalIgnoreCase));
        if (resourceName == null)
        {
            Logger.w("ImageUtils: No embedded image named " + fileName);
            return null;
        }

        return assembly.GetManifestResourceStream(resourceName);
    }

    /// <summary>
    /// Writes an .ico file from a PNG (wrapped as the icon's one image, as Windows Vista and
    /// later read it) or from bytes that already are an .ico. The file is written beside its
    /// destination and then moved over it, so a reader such as Explorer never sees half an icon.
    /// False, with nothing written, for any other data or a failure.
    /// </summary>
    public static async Task<bool> SavePngToIcoFileAtomic(Stream pngStream, string icoFilePath)
    {
        string tempPath = icoFilePath + ".tmp";
        try
        {
            using var buffer = new MemoryStream();
            await pngStream.CopyToAsync(buffer);
            byte[] image = buffer.ToArray();

            byte[] ico;
            if (StartsWith(image, IcoSignature))
            {
                ico = image;
            }
            else if (StartsWith(image, PngSignature) && image.Length >= 24)
            {
                ico = IcoForPng(image);
            }
            else
            {
                Logger.w("ImageUtils: Cannot make an icon of " + icoFilePath + " - not a PNG or ICO image");
                return false;
            }

            await File.WriteAllBytesAsync(tempPath, ico);
            File.Move(tempPath, icoFilePath, true);
            return true;
        }
        catch (Exception e)
        {
            Logger.w("ImageUtils: Failed to save icon " + icoFilePath + ". Reason: " + e.Message);
            try
            {
                File.Delete(tempPath);
            }
            catch (Exception)
            {
                // Nothing more can be done about a leftover temporary file.
            }
            return false;
        }
    }

    /// <summary>
    /// ICONDIR (6 bytes) + one ICONDIRENTRY (16 bytes) + the PNG. The size comes from the PNG's
    /// IHDR chunk; 256 pixels and more are written as 0, as the format asks.
    /// </summary>
    private static byte[] IcoForPng(byte[] png)
    {
        int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        int height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];

        using var ico = new MemoryStream();
        using var writer = new BinaryWriter(ico);
        writer.Write((short)0);     // reserved
        writer.Write((short)1);     // type: icon
        writer.Write((short)1);     // one image
        writer.Write((byte)(width >= 256 ? 0 : width));
        writer.Write((byte)(height >= 256 ? 0 : height));
        writer.Write((byte)0);      // no palette
        writer.Write((byte)0);      // reserved
        writer.Write((short)1);     // colour planes
        writer.Write((short)32);    // bits per pixel
        writer.Write(png.Length);   // image size
        writer.Write(6 + 16);       // image offset
        writer.Write(png);
        writer.Flush();
        return ico.ToArray();
    }

    private static bool StartsWith(byte[] data, byte[] prefix)
    {
        return data.Length >= prefix.Length && data.AsSpan(0, prefix.Length).SequenceEqual(prefix);
    }
}
