// Stand-in for the QRCoder.Xaml package (not served here): draws the modules of QRCoder's
// QRCodeData into a WPF DrawingImage.
using System.Windows;
using System.Windows.Media;

namespace QRCoder.Xaml;

public class XamlQRCode
{
    private readonly QRCodeData _data;

    public XamlQRCode(QRCodeData data)
    {
        _data = data;
    }

    /// <summary>
    /// One square of pixelsPerModule per module (quiet zone included): dark modules in
    /// darkColorHex over a background of lightColorHex, colours as "#AARRGGBB" or "#RRGGBB".
    /// </summary>
    public DrawingImage GetGraphic(int pixelsPerModule, string darkColorHex, string lightColorHex)
    {
        var matrix = _data.ModuleMatrix;
        var size = matrix.Count * pixelsPerModule;

        var modules = new GeometryGroup { FillRule = FillRule.Nonzero };
        for (var y = 0; y < matrix.Count; y++)
        {
            for (var x = 0; x < matrix[y].Length; x++)
            {
                if (matrix[y][x])
                    modules.Children.Add(new RectangleGeometry(new Rect(x * pixelsPerModule, y * pixelsPerModule, pixelsPerModule, pixelsPerModule)));
            }
        }

        var drawing = new DrawingGroup();
        drawing.Children.Add(new GeometryDrawing(ToBrush(lightColorHex), null, new RectangleGeometry(new Rect(0, 0, size, size))));
        drawing.Children.Add(new GeometryDrawing(ToBrush(darkColorHex), null, modules));

        var image = new DrawingImage(drawing);
        image.Freeze();
        return image;
    }

    private static SolidColorBrush ToBrush(string hex) => new((Color)ColorConverter.ConvertFromString(hex));
}
