/*
 * Renders chart series to a PNG with GDI+, drawing a 3D view by projecting points through a
 * camera's yaw, pitch, zoom and pan. Export checks the size and target folder, then scales a fixed
 * 1200 by 800 layout uniformly and centers it in the bitmap. DrawChart paints the title, axes,
 * legend, surface quads and point series. GetBounds takes per-axis ranges from finite points only,
 * and Normalize maps coordinates into -1..1, so projection and depth sorting share one space.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace Desktop.Documents.OpenGL;

public static class OpenGlChartPngExporter
{
    public static void Export(
        string path,
        int width,
        int height,
        OpenGlChartData data,
        OpenGlCameraState camera)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ArgumentNullException.ThrowIfNull(data);
        // Each side must lie in 128..8192 inclusive; either side out of range raises the same
        // exception.
        if (width is < 128 or > 8192 || height is < 128 or > 8192)
        {
            throw new ArgumentOutOfRangeException(
                nameof(width),
                "PNG dimensions must be between 128 and 8,192 pixels per side.");
        }
        // GetFullPath resolves a relative path against the current directory first, so a bare file
        // name targets the working directory; no folder is ever created here.
        string? directory = Path.GetDirectoryName(Path.GetFullPath(path));
        if (directory == null || !Directory.Exists(directory))
        {
            throw new DirectoryNotFoundException(
                "Choose an existing folder for the PNG export.");
        }
        using Bitmap bitmap = new(width, height, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(bitmap))
        {
            graphics.Clear(Color.White);
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
            graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
            // The smaller ratio keeps the whole 1200x800 layout visible. For example, 2400x800
            // gives min(2, 1) = 1, so the layout is drawn at native size and shifted right by
            // (2400 - 1200) / 2 = 600 pixels.
            float scale = Math.Min(width / 1200f, height / 800f);
            graphics.TranslateTransform(
                (width - 1200f * scale) / 2f,
                (height - 800f * scale) / 2f);
            graphics.ScaleTransform(scale, scale);
            DrawChart(graphics, data, camera);
        }
        // Only the DPI metadata changes; the pixel size stays width by height.
        bitmap.SetResolution(300f, 300f);
        bitmap.Save(path, ImageFormat.Png);
    }

    private static void DrawChart(
        Graphics graphics,
        OpenGlChartData data,
        OpenGlCameraState camera)
    {
        // Plot area in layout units, and all projected geometry is centered in it; the axis labels
        // (y 735) and legend (y 765 and below) sit under it at fixed positions.
        Rectangle plot = new(70, 95, 1060, 620);
        var (minX, maxX, minY, maxY, minZ, maxZ) = GetBounds(data);

        // Maps data coordinates into the normalized -1..1 cube using the captured bounds before
        // projecting.
        PointF ProjectPoint(OpenGlChartPoint point) => Project(
            Normalize(point.X, minX, maxX),
            Normalize(point.Y, minY, maxY),
            Normalize(point.Z, minZ, maxZ));

        // Rotates by yaw about Z, then tilts by pitch; screen x is the yawed x, and screen y mixes
        // the rotated forward component with z. At zoom 1 with no pan, a unit offset moves 620 *
        // 0.39 ≈ 242 units from the plot center. Screen y is subtracted because GDI+ y grows
        // downward.
        PointF Project(double x, double y, double z)
        {
            double cosYaw = Math.Cos(camera.Yaw);
            double sinYaw = Math.Sin(camera.Yaw);
            double cosPitch = Math.Cos(camera.Pitch);
            double sinPitch = Math.Sin(camera.Pitch);
            double xYaw = x * cosYaw - y * sinYaw;
            double yPitch = (x * sinYaw + y * cosYaw) * sinPitch + z * cosPitch;
            // With the fixed 1060x620 plot, aspect is about 1.71, so x is multiplied by about
            // 0.585 and y is left unscaled.
            double aspect = (double)plot.Width / plot.Height;
            double horizontalScale = aspect > 1 ? 1.0 / aspect : 1.0;
            double verticalScale = aspect < 1 ? aspect : 1.0;
            return new PointF(
                plot.Left + plot.Width / 2f
                    + (float)((xYaw * horizontalScale * camera.Zoom
                        + camera.PanX) * plot.Height * 0.39),
                plot.Top + plot.Height / 2f
                    - (float)((yPitch * verticalScale * camera.Zoom
                        + camera.PanY) * plot.Height * 0.39));
        }

        // Gives the view-direction component used only to order surface faces; larger values are
        // painted first, so faces with smaller depth overlap them.
        double ProjectDepth(OpenGlChartPoint point)
        {
            double x = Normalize(point.X, minX, maxX);
            double y = Normalize(point.Y, minY, maxY);
            double z = Normalize(point.Z, minZ, maxZ);
            double forward = x * Math.Sin(camera.Yaw) + y * Math.Cos(camera.Yaw);
            return forward * Math.Cos(camera.Pitch) - z * Math.Sin(camera.Pitch);
        }

        using SolidBrush plotBrush = new(Color.FromArgb(21, 26, 34));
        graphics.FillRectangle(plotBrush, plot);
        using Font titleFont = new("Segoe UI", 18f, FontStyle.Bold);
        using Font axisFont = new("Segoe UI", 11f, FontStyle.Bold);
        using Font labelFont = new("Segoe UI", 10f);
        using SolidBrush textBrush = new(Color.FromArgb(33, 40, 50));
        graphics.DrawString(data.Title, titleFont, textBrush, new PointF(70, 28));
        // The normalized position of data zero picks which face of the cube holds the axes and
        // frame. X range 10..30 gives Normalize(0) = clamp(-2) = -1, so the marker is -1. Range
        // -30..10 gives 0.5, so the marker is 1; exactly 0 also gives 1.
        double x0 = Normalize(0, minX, maxX);
        double y0 = Normalize(0, minY, maxY);
        double z0 = Normalize(0, minZ, maxZ);
        double xMarker = x0 < 0 ? -1 : 1;
        double yMarker = y0 < 0 ? -1 : 1;
        double zMarker = z0 < 0 ? -1 : 1;
        using Pen xPen = new(Color.FromArgb(245, 105, 75), 3f);
        using Pen yPen = new(Color.FromArgb(70, 190, 140), 3f);
        using Pen zPen = new(Color.FromArgb(95, 155, 250), 3f);
        using Pen framePen = new(Color.FromArgb(55, 74, 95));
        // Each colored axis spans -1..1 along its own dimension and is fixed at the marker value
        // on the other two.
        graphics.DrawLine(
            xPen,
            Project(-1, yMarker, zMarker),
            Project(1, yMarker, zMarker));
        graphics.DrawLine(
            yPen,
            Project(xMarker, -1, zMarker),
            Project(xMarker, 1, zMarker));
        graphics.DrawLine(
            zPen,
            Project(xMarker, yMarker, -1),
            Project(xMarker, yMarker, 1));
        // These four lines outline the square in the plane z = zMarker.
        graphics.DrawLine(
            framePen,
            Project(-1, -1, zMarker),
            Project(1, -1, zMarker));
        graphics.DrawLine(
            framePen,
            Project(1, -1, zMarker),
            Project(1, 1, zMarker));
        graphics.DrawLine(
            framePen,
            Project(1, 1, zMarker),
            Project(-1, 1, zMarker));
        graphics.DrawLine(
            framePen,
            Project(-1, 1, zMarker),
            Project(-1, -1, zMarker));

        // The pen brushes are reused so each label matches its axis color.
        graphics.DrawString(
            $"X: {data.XAxisLabel}", axisFont, xPen.Brush, new PointF(84, 735));
        graphics.DrawString(
            $"Y: {data.YAxisLabel}", axisFont, yPen.Brush, new PointF(430, 735));
        graphics.DrawString(
            $"Z: {data.ZAxisLabel}", axisFont, zPen.Brush, new PointF(800, 735));
        float legendX = 84;
        float legendY = 765;
        // Only the first six series are listed, two rows per column. y goes 765, then 783, and the
        // next step (801) passes 783, so the column wraps 350 units right.
        foreach (OpenGlChartSeries series in data.Series.Take(6))
        {
            using SolidBrush marker = new(series.Color);
            graphics.FillEllipse(
                marker,
                legendX,
                legendY,
                12,
                12);
            graphics.DrawString(
                series.Name,
                labelFont,
                textBrush,
                new PointF(legendX + 19, legendY - 2));
            legendY += 18;
            if (legendY > 783)
            {
                legendX += 350;
                legendY = 765;
            }
        }
        List<(double Depth, PointF[] Polygon, Color Color)> surfaceFaces = [];
        foreach (OpenGlChartSeries series in data.Series)
        {
            // A series counts as a row-major grid only when both dimensions exceed 1 and its point
            // count equals rows times columns. Series that fail this get no faces but still get
            // points and lines below.
            if (data.SurfaceRows > 1
                && data.SurfaceColumns > 1
                && data.SurfaceRows * data.SurfaceColumns
                    == series.Points.Count)
            {
                for (int row = 0; row < data.SurfaceRows - 1; row++)
                {
                    for (int column = 0; column < data.SurfaceColumns - 1;
                        column++)
                    {
                        // The corners are taken in order around the cell (same row, then the next
                        // row reversed), so the quad does not self-intersect.
                        OpenGlChartPoint p0 =
                            series.Points[row * data.SurfaceColumns + column];
                        OpenGlChartPoint p1 =
                            series.Points[
                                row * data.SurfaceColumns + column + 1];
                        OpenGlChartPoint p2 =
                            series.Points[
                                (row + 1) * data.SurfaceColumns + column + 1];
                        OpenGlChartPoint p3 =
                            series.Points[
                                (row + 1) * data.SurfaceColumns + column];
                        // A cell with any non-finite corner is skipped and leaves a hole in the
                        // surface.
                        if (!IsFinite(p0) || !IsFinite(p1) ||
                            !IsFinite(p2) || !IsFinite(p3))
                        {
                            continue;
                        }
                        PointF[] polygon = [
                            ProjectPoint(p0), ProjectPoint(p1),
                            ProjectPoint(p2), ProjectPoint(p3)];
                        double depth = (ProjectDepth(p0) +
                            ProjectDepth(p1) + ProjectDepth(p2) +
                            ProjectDepth(p3)) / 4;
                        // Green uses the raw Z values, not normalized ones. Corner Z values
                        // summing to 10 give 135 + 20 = 155; the result is clamped to 45..225.
                        int green = Math.Clamp(
                            (int)(135 + (p0.Z + p1.Z + p2.Z + p3.Z) * 2),
                            45,
                            225);
                        surfaceFaces.Add((
                            depth, polygon,
                            Color.FromArgb(220, 45, green, 185)));
                    }
                }
            }
        }
        // Painter's ordering: faces with larger depth are filled first and nearer ones cover them.
        foreach (var face in surfaceFaces.OrderByDescending(item => item.Depth))
        {
            PointF[] polygon = face.Polygon;
            using SolidBrush fill = new(face.Color);
            using Pen edge = new(Color.FromArgb(95, 22, 38, 55));
            graphics.FillPolygon(fill, polygon);
            graphics.DrawPolygon(edge, polygon);
        }
        // Series are drawn after all faces, so lines and markers stay on top of surfaces.
        foreach (OpenGlChartSeries series in data.Series)
        {
            using Pen linePen = new(series.Color, 2f);
            PointF? previous = null;
            // Non-finite points are dropped; since previous keeps the last finite point, a
            // connected line bridges the gap.
            foreach (OpenGlChartPoint point in series.Points.Where(IsFinite))
            {
                PointF projected = ProjectPoint(point);
                if (series.ConnectPoints && previous.HasValue)
                {
                    graphics.DrawLine(linePen, previous.Value, projected);
                }
                using SolidBrush pointBrush = new(
                    point.IsHighlighted ? Color.Gold : series.Color);
                // The marker is centered on the projected point; highlighted points are gold and
                // 12 units wide instead of 7.
                float size = point.IsHighlighted ? 12f : 7f;
                graphics.FillEllipse(
                    pointBrush,
                    projected.X - size / 2,
                    projected.Y - size / 2,
                    size,
                    size);
                previous = projected;
            }
        }
    }

    private static (
        double minX,
        double maxX,
        double minY,
        double maxY,
        double minZ,
        double maxZ
    ) GetBounds(OpenGlChartData data)
    {
        // Bounds span all series together, so every series shares one scale.
        OpenGlChartPoint[] points = data.Series.SelectMany(series =>
            series.Points).Where(IsFinite).ToArray();
        if (points.Length == 0)
        {
            // With no finite points, each axis uses -1..1, so Normalize leaves values unchanged
            // inside that range.
            return (-1, 1, -1, 1, -1, 1);
        }
        // A single repeated value becomes a range one unit wide; all X = 3 gives 2.5..3.5, and
        // Normalize(3) = 0 centers it.
        var (minX, maxX) = ExpandIfFlat(
            points.Min(point => point.X),
            points.Max(point => point.X));
        var (minY, maxY) = ExpandIfFlat(
            points.Min(point => point.Y),
            points.Max(point => point.Y));
        var (minZ, maxZ) = ExpandIfFlat(
            points.Min(point => point.Z),
            points.Max(point => point.Z));
        return (minX, maxX, minY, maxY, minZ, maxZ);
    }

    private static double Normalize(double value, double minimum, double maximum)
    {
        // A zero-width range maps to the center instead of dividing by zero.
        if (minimum == maximum)
        {
            return 0;
        }
        // Maps minimum to -1 and maximum to 1; 25 in 10..30 gives 2 * 15 / 20 - 1 = 0.5, and
        // out-of-range values clamp to the cube face.
        return Math.Clamp(2 * (value - minimum) / (maximum - minimum) - 1, -1, 1);
    }

    private static bool IsFinite(OpenGlChartPoint point) => double.IsFinite(point.X)
        && double.IsFinite(point.Y)
        && double.IsFinite(point.Z);

    internal static (double minimum, double maximum) ExpandIfFlat(
        double min,
        double max)
    {
        // Returns distinct bounds unchanged and widens equal ones by 0.5 on each side.
        return min != max ? (min, max) : (min - 0.5, max + 0.5);
    }
}
