// Stand-in for ScottPlot.WPF's WpfPlot, which no registry here serves. It holds a real
// ScottPlot.Plot and renders it to a bitmap shown in the control on Refresh.
using System.IO;
using System.Windows.Controls;
using System.Windows.Media.Imaging;

namespace ScottPlot.WPF
{
    public class WpfPlot : UserControl
    {
        private readonly System.Windows.Controls.Image _image = new System.Windows.Controls.Image();

        public Plot Plot { get; } = new Plot();

        public WpfPlot()
        {
            Content = _image;
        }

        public void Refresh()
        {
            int width = Math.Max(1, (int)ActualWidth), height = Math.Max(1, (int)ActualHeight);
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.StreamSource = new MemoryStream(Plot.GetImageBytes(width, height, ImageFormat.Png));
            bitmap.EndInit();
            _image.Source = bitmap;
        }
    }
}
