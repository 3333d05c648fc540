namespace Desktop.Documents.OpenGL;

/// <summary>The values that a 3D chart document shows.</summary>
public sealed record OpenGlChartData(
    string Title,
    string XAxisLabel,
    string YAxisLabel,
    string ZAxisLabel,
    IReadOnlyList<OpenGlChartSeries> Series,
    int SurfaceRows,
    int SurfaceColumns);

/// <summary>One named series of chart points.</summary>
public sealed record OpenGlChartSeries(
    string Name,
    IReadOnlyList<OpenGlChartPoint> Points,
    Color Color,
    bool ConnectPoints);

/// <summary>One chart point in data coordinates.</summary>
public readonly record struct OpenGlChartPoint(double X, double Y, double Z, bool IsHighlighted);

/// <summary>The chart camera: rotation, zoom and pan.</summary>
public readonly record struct OpenGlCameraState(
    double Yaw,
    double Pitch,
    double Zoom,
    double PanX,
    double PanY);
