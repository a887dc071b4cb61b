// Stands in for ZalnoRia.Core.WPF's ImageHelper.
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ZalnoRia.Core.WPF.Images;

public static class ImageHelper
{
    /// <summary>An image compiled as a resource into <paramref name="assemblyName"/>, at <paramref name="path"/>.</summary>
    public static ImageSource GetResourceImage(string assemblyName, string path)
        => new BitmapImage(new Uri($"pack://application:,,,/{assemblyName};component/{path.TrimStart('/')}", UriKind.Absolute));
}
