/*
 * Loads the embedded logo named by BrandSelectionManager as a frozen bitmap, or returns null when
 * the resource is missing.
 */
using System.Reflection;
using System.Windows.Media.Imaging;

namespace BraveRio.Desktop;

internal static class BrandImageLoader
{
    public static BitmapSource? Load()
    {
        return LoadForLightSurface();
    }

    public static BitmapSource? LoadForLightSurface()
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(BrandSelectionManager.ResourceName);
        if (stream is null) return null;

        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad decodes the whole stream inside EndInit, so the image stays usable after the
        // using block disposes the stream; Freeze makes it shareable across threads.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }
}
