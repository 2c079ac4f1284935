using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VectorEdit.App;

/// <summary>Ikony z dat cesty v mřížce 24×24.</summary>
public static class Icons
{
    /// <summary>Nová cesta (prvek má jen jednoho rodiče) o velikosti size px; výplň bere zděděnou barvu popředí.</summary>
    public static Path Make(string data, double size)
    {
        var p = new Path { Data = Geometry.Parse(data), Width = 24, Height = 24, LayoutTransform = new ScaleTransform(size / 24, size / 24) };
        p.SetBinding(Shape.FillProperty, new Binding { Path = new(TextElement.ForegroundProperty), RelativeSource = RelativeSource.Self });
        return p;
    }
}
