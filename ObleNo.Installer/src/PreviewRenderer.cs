/*
 * Draws the window's root content into a 960x670 PNG at 96 DPI without showing the window, for UI
 * verification previews.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace ObleNo.Installer;

internal static class PreviewRenderer
{
    internal static void Save(MainWindow window, string path)
    {
        var root = (FrameworkElement)window.Content;
        // A fixed size followed by Measure, Arrange and UpdateLayout gives the unshown element a
        // completed layout before it is rendered.
        root.Width = 960; root.Height = 670;
        root.Measure(new Size(960, 670));
        root.Arrange(new Rect(0, 0, 960, 670));
        root.UpdateLayout();
        var image = new RenderTargetBitmap(960, 670, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        image.Render(root);
        // GetFullPath means a bare file name still yields a folder to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(image)); encoder.Save(stream);
    }
}
