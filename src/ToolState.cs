using System;
using VectorEdit.Core;

namespace VectorEdit.App;

/// <summary>Aktivní nástroj + nastavení nástrojů (ovládané panely, dělá plátno).</summary>
public sealed class ToolState
{
    public static ToolState Shared { get; } = new();

    /// <summary>Aktivní nástroj; při změně se vyvolá ToolChanged.</summary>
    private Tool _activeTool;
    public Tool ActiveTool
    {
        get => _activeTool;
        // The event is raised only on a real change, so setting the same tool again does nothing.
        set { if (_activeTool != value) { _activeTool = value; ToolChanged?.Invoke(); } }
    }

    public event Action? ToolChanged;
    /// <summary>
    /// Property setters raise nothing; callers that change style settings must call
    /// RaiseStyleChanged.
    /// </summary>
    public event Action? StyleChanged;

    /// <summary>Cíl vykreslení (výplň/tah).</summary>
    public PaintTarget ActiveTarget { get; set; }

    public Paint CurrentFill { get; set; } =
        Paint.Solid(new Rgba(160, 190, 255));
    public Paint CurrentStroke { get; set; } =
        Paint.Solid(new Rgba(30, 30, 30));
    public StrokeStyle CurrentStrokeStyle { get; set; } = new() { Width = 2 };

    /// <summary>Parametry parametrických útvarů (obdélník, polygon, hvězda).</summary>
    public double CornerRadius { get; set; } = 0;       // px; 0 = ostré rohy
    public int PolygonSides { get; set; } = 6;
    public int StarPoints { get; set; } = 5;
    public double StarInnerRatio { get; set; } = 0.5;

    public string FontFamily { get; set; } = "Segoe UI";
    public double FontSize { get; set; } = 24;
    public bool Bold { get; set; }
    public bool Italic { get; set; }
    public double LineSpacing { get; set; } = 1.2;       // násobek

    public double PencilTolerance { get; set; } = 2.0;   // px

    /// <summary>Režim gradientu: radiální (kruh) nebo lineární (pás).</summary>
    public bool GradientRadial { get; set; }

    /// <summary>Jednotné vyvolání překreslení canvasu + ovládacích prvků stylu.</summary>
    public void RaiseStyleChanged() => StyleChanged?.Invoke();

    /// <summary>
    /// Clones are used so that later edits to the current settings do not alter styles already
    /// given to shapes.
    /// </summary>
    public Style MakeStyle() => new()
    {
        Fill = CurrentFill.Clone(),
        Stroke = CurrentStroke.Clone(),
        StrokeStyle = CurrentStrokeStyle.Clone(),
    };
}
