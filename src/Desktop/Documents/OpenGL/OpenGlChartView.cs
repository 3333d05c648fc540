/*
 * Draws a 3D chart of points, lines and grid surfaces with OpenGL inside a WinForms control,
 * framed by a projected cube of axes. Incoming data goes through Snapshot for validation and
 * copying. Each paint then runs Render, which builds the shader program and vertex buffer on first
 * use, computes bounds over all finite points, normalizes coordinates into -1..1 and rotates them
 * on the CPU in Project; the shaders pass the results straight through. Yaw, pitch, zoom and pan
 * live in fields shared by the mouse handlers, the view buttons, SetView, ResetView and the nested
 * orientation cube, and every change invalidates the GL control so a new frame is drawn. Render
 * errors are reported through RenderFailed and are not rethrown from Paint.
 */
using System.Drawing.Drawing2D;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using OpenTK.GLControl;
using OpenTK.Graphics;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;
using ContextAPI = OpenTK.Windowing.Common.ContextAPI;
using Point = System.Drawing.Point;
using PrimitiveType = OpenTK.Graphics.OpenGL4.PrimitiveType;

namespace Desktop.Documents.OpenGL;

/// <summary>
/// Owns one GL program, vertex array and buffer, created on first render and deleted in Dispose;
/// every draw call reuses the same buffer and re-uploads its contents.
/// </summary>
public sealed class OpenGlChartView : UserControl {
    private readonly GLControl _gl;
    private readonly Label _xLabel;
    private readonly Label _yLabel;
    private readonly Label _zLabel;
    private readonly OrientationCubeControl _orientationCube;
    private static readonly Color AxisX = Color.FromArgb(245, 105, 75);
    private static readonly Color AxisY = Color.FromArgb(70, 190, 140);
    private static readonly Color AxisZ = Color.FromArgb(95, 155, 250);
    private readonly Label _title;
    /// <summary>
    /// Always holds a validated Snapshot, and SetData replaces it as a whole instead of changing
    /// it.
    /// </summary>
    private OpenGlChartData _data;
    /// <summary>
    /// Yaw and pitch are in radians: SetCameraOrientation limits pitch to ±1.35 but leaves yaw
    /// unbounded, and the wheel handler keeps zoom within 0.1..20. Pan is in normalized viewport
    /// units, where the full width spans 2.
    /// </summary>
    private double _yaw = -0.68, _pitch = 0.45, _zoom = 1, _panX, _panY;
    private bool _dragging;
    private Point _lastMouse;
    private int _program, _vertexArray, _vertexBuffer;
    /// <summary>
    /// _renderFailureRaised stops repeated RenderFailed events until a frame succeeds, and
    /// _disposed makes Dispose release GL objects only once.
    /// </summary>
    private bool _initialized, _disposed, _renderFailureRaised;

    /// <summary>Raised when OpenGL rendering fails; repeated failures are reported once until a render succeeds.</summary>
    public event Action<Exception>? RenderFailed;
    /// <summary>Gets a snapshot of the source data.</summary>
    public OpenGlChartData Data => Snapshot(_data);
    /// <summary>Gets the current camera state.</summary>
    public OpenGlCameraState Camera => new(_yaw, _pitch, _zoom, _panX, _panY);

    public OpenGlChartView(OpenGlChartData data) {
        ArgumentNullException.ThrowIfNull(data);
        // The 3.3 core context matches the "#version 330 core" shaders. Frames come only from the
        // Load and Paint handlers below, so every state change calls Invalidate.
        _gl = new GLControl(new GLControlSettings { APIVersion = new Version(3, 3), API = ContextAPI.OpenGL, Profile = ContextProfile.Core, NumberOfSamples = 4, IsEventDriven = true }) { Dock = DockStyle.Fill, BackColor = Color.FromArgb(21, 26, 34) };
        _xLabel = CreateAxisLabel(AxisX);
        _yLabel = CreateAxisLabel(AxisY);
        _zLabel = CreateAxisLabel(AxisZ);
        _data = Snapshot(data);
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(21, 26, 34);
        var axisBar = new FlowLayoutPanel { Dock = DockStyle.Right, Width = 195, FlowDirection = FlowDirection.TopDown, WrapContents = false, Padding = new Padding(6), BackColor = Color.FromArgb(31, 39, 50) };
        // The cube reads the camera through a getter and writes through SetCameraOrientation, so
        // it and the chart share one yaw and pitch.
        _orientationCube = new OrientationCubeControl(() => (_yaw, _pitch), SetCameraOrientation) { Width = 112, Height = 96, Margin = new Padding(30, 2, 4, 2) };
        axisBar.Controls.Add(_orientationCube);
        var standardViews = new TableLayoutPanel { ColumnCount = 3, RowCount = 2, Width = 180, Height = 58, Margin = new Padding(0, 2, 0, 0) };
        for (var column = 0; column < 3; column++) standardViews.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 33.333f));
        for (var row = 0; row < 2; row++) standardViews.RowStyles.Add(new RowStyle(SizeType.Percent, 50f));
        // Arguments are the label, yaw, pitch, then table column and row, giving three views in
        // each of two rows; the yaw and pitch pairs match the table in SetView.
        AddViewButton(standardViews, "Front", 0, 0, 0, 0);
        AddViewButton(standardViews, "Back", Math.PI, 0, 1, 0);
        AddViewButton(standardViews, "Left", -Math.PI / 2, 0, 2, 0);
        AddViewButton(standardViews, "Right", Math.PI / 2, 0, 0, 1);
        AddViewButton(standardViews, "Top", -0.68, 1.121997376282069, 1, 1);
        AddViewButton(standardViews, "Bottom", -0.68, -1.121997376282069, 2, 1);
        axisBar.Controls.Add(standardViews);
        var stackedLabels = new FlowLayoutPanel { Dock = DockStyle.Left, AutoSize = true, WrapContents = false, Padding = new Padding(8, 9, 0, 0), BackColor = Color.FromArgb(31, 39, 50) };
        stackedLabels.Controls.AddRange([_xLabel, _yLabel, _zLabel]);
        _title = new Label { Text = _data.Title, Dock = DockStyle.Fill, ForeColor = Color.White, Font = new Font("Segoe UI", 11, FontStyle.Bold), TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.FromArgb(31, 39, 50) };
        var controls = new Panel { Dock = DockStyle.Top, Height = 172, BackColor = Color.FromArgb(31, 39, 50) };
        controls.Controls.Add(axisBar);
        controls.Controls.Add(stackedLabels);
        controls.Controls.Add(_title);
        Controls.Add(_gl);
        Controls.Add(controls);
        _xLabel.Tag = _data.XAxisLabel; _yLabel.Tag = _data.YAxisLabel; _zLabel.Tag = _data.ZAxisLabel;
        UpdateAxisLabels();

        _gl.Load += (_, _) => Render();
        _gl.Paint += (_, _) => Render();
        _gl.Resize += (_, _) => _gl.Invalidate();
        _gl.MouseEnter += (_, _) => _gl.Focus();
        // Only the middle button starts a pan. Capture keeps MouseMove and MouseUp arriving while
        // the pointer is outside the control.
        _gl.MouseDown += (_, e) => {
            if (e.Button != MouseButtons.Middle) return;
            _dragging = true; _lastMouse = e.Location; _gl.Capture = true; _gl.Cursor = Cursors.Hand;
        };
        _gl.MouseUp += (_, e) => { if (e.Button != MouseButtons.Middle) return; _dragging = false; _gl.Capture = false; _gl.Cursor = Cursors.Default; };
        _gl.MouseMove += (_, e) => {
            if (!_dragging) return;
            // The pixel delta is scaled so a drag across the full width moves 2 units: 100 px on
            // an 800 px control adds 0.25, which Project later multiplies by its camera scale. Y
            // is subtracted because screen Y grows downward while clip Y grows upward.
            _panX += 2.0 * (e.X - _lastMouse.X) / Math.Max(1, _gl.ClientSize.Width);
            _panY -= 2.0 * (e.Y - _lastMouse.Y) / Math.Max(1, _gl.ClientSize.Height);
            _lastMouse = e.Location; _gl.Invalidate();
        };
        // Each step multiplies or divides by 1.15, clamped to 0.1..20, so two steps in from 1 give
        // 1.3225.
        _gl.MouseWheel += (_, e) => { _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.15 : 1 / 1.15), .1, 20); _gl.Invalidate(); };
    }

    /// <summary>Hot-swaps immutable chart data. Must be called on the owning UI thread.</summary>
    public void SetData(OpenGlChartData data) {
        // Validation and copying happen before the disposal check and the thread hop, so bad data
        // throws on the caller's thread and only the copy crosses threads.
        ArgumentNullException.ThrowIfNull(data);
        var snapshot = Snapshot(data);
        if (IsDisposed) throw new ObjectDisposedException(nameof(OpenGlChartView));
        // An off-thread call posts the same snapshot to the UI thread and returns at once; the
        // re-entered call then applies it.
        if (InvokeRequired && IsHandleCreated) { BeginInvoke(new Action(() => SetData(snapshot))); return; }
        _data = snapshot;
        _title.Text = snapshot.Title;
        UpdateAxisLabels();
        _gl.Invalidate();
    }

    /// <summary>Sets the rotated-cube orientation control's absolute camera.</summary>
    private void SetCameraOrientation(double yaw, double pitch) {
        _yaw = yaw;
        // Both controls are invalidated because the cube reads these same fields when it paints.
        _pitch = Math.Clamp(pitch, -1.35, 1.35);
        _gl.Invalidate();
        _orientationCube.Invalidate();
    }

    /// <summary>Frames an orthogonal unit-cube side by name.</summary>
    public void SetView(string side) {
        // Matching ignores case. Unlike ResetView, this leaves zoom and pan unchanged.
        var (yaw, pitch) = side.ToUpperInvariant() switch {
            "FRONT" => (0.0, 0.0), "BACK" => (Math.PI, 0.0), "LEFT" => (-Math.PI / 2, 0.0),
            "RIGHT" => (Math.PI / 2, 0.0), "TOP" => (-0.68, 1.121997376282069), "BOTTOM" => (-0.68, -1.121997376282069),
            _ => throw new ArgumentOutOfRangeException(nameof(side), side, "Select Front, Back, Left, Right, Top, or Bottom."),
        };
        SetCameraOrientation(yaw, pitch);
    }

    /// <summary>Resets the camera to its initial orientation.</summary>
    public void ResetView() { _zoom = 1; _panX = 0; _panY = 0; SetCameraOrientation(-0.68, 0.45); }

    private void AddViewButton(TableLayoutPanel panel, string text, double yaw, double pitch,
        int column, int row) {
        var button = new Button { Text = text, Dock = DockStyle.Fill, Margin = new Padding(1), AccessibleName = "View from " + text };
        // Each button's closure captures its own yaw and pitch.
        button.Click += (_, _) => SetCameraOrientation(yaw, pitch);
        panel.Controls.Add(button, column, row);
    }

    private void UpdateAxisLabels() {
        _xLabel.Text = "X: " + _data.XAxisLabel;
        _yLabel.Text = "Y: " + _data.YAxisLabel;
        _zLabel.Text = "Z: " + _data.ZAxisLabel;
        // Rebuilt on every data change so the accessible description follows the current title and
        // axis names.
        AccessibleName = $"{_data.Title}; axes: {_data.XAxisLabel}, {_data.YAxisLabel}, {_data.ZAxisLabel}; mouse wheel zooms; drag pans";
    }

    /// <summary>
    /// Render calls this inside its try block. A compile or link exception therefore reaches
    /// RenderFailed, and because _initialized stays false, the next paint tries again.
    /// </summary>
    private void InitializeOpenGl() {
        if (_initialized || _gl.IsDisposed || !_gl.HasValidContext) return;
        _gl.MakeCurrent();
        // No transformation happens here: Project already delivers clip-space positions, and the
        // per-vertex size becomes gl_PointSize.
        var vertex = CompileShader(ShaderType.VertexShader, """
            #version 330 core
            layout(location=0) in vec3 aPosition;
            layout(location=1) in vec4 aColor;
            layout(location=2) in float aSize;
            out vec4 vColor;
            void main(){gl_Position=vec4(aPosition,1.0);gl_PointSize=aSize;vColor=aColor;}
            """);
        var fragment = CompileShader(ShaderType.FragmentShader, """
            #version 330 core
            in vec4 vColor;
            out vec4 fragmentColor;
            void main(){fragmentColor=vColor;}
            """);
        _program = GL.CreateProgram();
        GL.AttachShader(_program, vertex);
        GL.AttachShader(_program, fragment);
        GL.LinkProgram(_program);
        GL.GetProgram(_program, GetProgramParameterName.LinkStatus, out var linked);
        if (linked == 0) throw new InvalidOperationException("OpenGL chart shader link failed: " + GL.GetProgramInfoLog(_program));
        // The linked program keeps the compiled code, so the shader objects can be detached and
        // deleted. A link failure throws before this step.
        GL.DetachShader(_program, vertex); GL.DetachShader(_program, fragment);
        GL.DeleteShader(vertex); GL.DeleteShader(fragment);
        _vertexArray = GL.GenVertexArray();
        _vertexBuffer = GL.GenBuffer();
        GL.BindVertexArray(_vertexArray);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
        // Each vertex is 8 floats (32 bytes): position at byte 0, RGBA at 12 and size at 28. This
        // must match the field order of RenderVertex and the byte count in Draw.
        var stride = sizeof(float) * 8;
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, 0);
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 4, VertexAttribPointerType.Float, false, stride, sizeof(float) * 3);
        GL.EnableVertexAttribArray(2);
        GL.VertexAttribPointer(2, 1, VertexAttribPointerType.Float, false, stride, sizeof(float) * 7);
        GL.Enable(EnableCap.DepthTest);
        // ProgramPointSize lets the gl_PointSize written by the shader take effect. Source-alpha
        // blending mixes translucent colours, such as the surface alpha of 210, with what is
        // already drawn.
        GL.Enable(EnableCap.ProgramPointSize);
        GL.Enable(EnableCap.Blend);
        GL.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        _initialized = true;
    }

    /// <summary>
    /// Returns the shader name on success. On failure it reads the log, deletes the shader and
    /// throws with that log.
    /// </summary>
    private static int CompileShader(ShaderType type, string source) {
        var shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out var status);
        if (status == 0) {
            var log = GL.GetShaderInfoLog(shader);
            GL.DeleteShader(shader);
            throw new InvalidOperationException("OpenGL chart shader compilation failed: " + log);
        }
        return shader;
    }

    private void Render() {
        // With no context or a zero-sized client area, the frame is skipped without touching the
        // failure flag.
        if (!_gl.HasValidContext || _gl.ClientSize.Width <= 0 || _gl.ClientSize.Height <= 0) return;
        try {
            if (!_initialized) InitializeOpenGl();
            _gl.MakeCurrent();
            GL.Viewport(0, 0, _gl.ClientSize.Width, _gl.ClientSize.Height);
            GL.ClearColor(.08f, .1f, .13f, 1); GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            // One program, VAO and buffer serve all draws; these bindings must be in place before
            // Draw uploads data.
            GL.UseProgram(_program); GL.BindVertexArray(_vertexArray); GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
            DrawAxes(); DrawSeries();
            _gl.SwapBuffers();
            // Cleared on success so the next failure is reported again.
            _renderFailureRaised = false;
        } catch (Exception error) {
            // The exception is swallowed here, so RenderFailed subscribers are the only place it
            // surfaces.
            if (!_renderFailureRaised) { _renderFailureRaised = true; RenderFailed?.Invoke(error); }
        }
    }

    private void DrawAxes() {
        // Uses the same bounds as DrawSeries, so the axes and the data share one normalization.
        var (minX, maxX, minY, maxY, minZ, maxZ) = GetBounds(_data);
        var originX = Normalize(0, minX, maxX);
        var originY = Normalize(0, minY, maxY);
        var originZ = Normalize(0, minZ, maxZ);
        // Example: X data 0..10 puts 0 at -1, so sx is -1 and the Y and Z axis lines run along the
        // x = -1 edge. A range of -10..10 gives 0, so sx is +1.
        var sx = originX < 0 ? -1.0 : 1.0;
        var sy = originY < 0 ? -1.0 : 1.0;
        var sz = originZ < 0 ? -1.0 : 1.0;
        // Each axis spans the full normalized range along the cube edge on the side of the data origin.
        Draw(PrimitiveType.Lines, [
            Project(-1, sy, sz, AxisX, 2), Project(1, sy, sz, AxisX, 2),
            Project(sx, -1, sz, AxisY, 2), Project(sx, 1, sz, AxisY, 2),
            Project(sx, sy, -1, AxisZ, 2), Project(sx, sy, 1, AxisZ, 2),
            // Outline of the cube face on the Z origin side.
            Project(-1, -1, sz, Color.FromArgb(55, 74, 95)), Project(1, -1, sz, Color.FromArgb(55, 74, 95)),
            Project(1, -1, sz, Color.FromArgb(55, 74, 95)), Project(1, 1, sz, Color.FromArgb(55, 74, 95)),
            Project(1, 1, sz, Color.FromArgb(55, 74, 95)), Project(-1, 1, sz, Color.FromArgb(55, 74, 95)),
            Project(-1, 1, sz, Color.FromArgb(55, 74, 95)), Project(-1, -1, sz, Color.FromArgb(55, 74, 95))]);
    }

    /// <summary>
    /// For each series, the surface is drawn first, then the optional line strip, and point markers
    /// last.
    /// </summary>
    private void DrawSeries() {
        var (minX, maxX, minY, maxY, minZ, maxZ) = GetBounds(_data);
        foreach (var series in _data.Series) {
            // The filtered points feed the line and the markers. The surface reads the unfiltered
            // series.Points so grid positions stay aligned.
            var points = series.Points.Where(IsFinite).ToArray();
            if (points.Length == 0) continue;
            // A series with no finite points was already skipped by the continue above, surface
            // included. Snapshot guarantees that grid series have exactly rows×columns points.
            if (_data.SurfaceRows > 1 && _data.SurfaceColumns > 1 && _data.SurfaceRows * _data.SurfaceColumns == series.Points.Count) {
                // Triangulated grid surface. Each pair of triangles covers one full grid cell.
                var surfaceVertices = new List<RenderVertex>((_data.SurfaceRows - 1) * (_data.SurfaceColumns - 1) * 6);
                // Example: 3 rows by 4 columns make 2×3 = 6 cells, or 36 vertices. With
                // a=(row,col), b=(row,col+1), c=(row+1,col+1) and d=(row+1,col), triangles a-b-c
                // and a-c-d split each cell along a-c.
                for (var row = 0; row < _data.SurfaceRows - 1; row++) for (var column = 0; column < _data.SurfaceColumns - 1; column++) {
                    var a = series.Points[row * _data.SurfaceColumns + column]; var b = series.Points[row * _data.SurfaceColumns + column + 1];
                    var c = series.Points[(row + 1) * _data.SurfaceColumns + column + 1]; var d = series.Points[(row + 1) * _data.SurfaceColumns + column];
                    // A cell with any non-finite corner is left as a hole.
                    if (!IsFinite(a) || !IsFinite(b) || !IsFinite(c) || !IsFinite(d)) continue;
                    // Green is 135 plus twice the sum of the four raw Z values, clamped to
                    // 45..225; corners summing to 20 give 175.
                    var color = Color.FromArgb(210, 45, Math.Clamp((int)(135 + (a.Z + b.Z + c.Z + d.Z) * 2), 45, 225), 185);
                    surfaceVertices.Add(NormalizedVertex(a, color, minX, maxX, minY, maxY, minZ, maxZ, 1));
                    surfaceVertices.Add(NormalizedVertex(b, color, minX, maxX, minY, maxY, minZ, maxZ, 1));
                    surfaceVertices.Add(NormalizedVertex(c, color, minX, maxX, minY, maxY, minZ, maxZ, 1));
                    surfaceVertices.Add(NormalizedVertex(a, color, minX, maxX, minY, maxY, minZ, maxZ, 1));
                    surfaceVertices.Add(NormalizedVertex(c, color, minX, maxX, minY, maxY, minZ, maxZ, 1));
                    surfaceVertices.Add(NormalizedVertex(d, color, minX, maxX, minY, maxY, minZ, maxZ, 1));
                }
                Draw(PrimitiveType.Triangles, surfaceVertices);
            }
            // Joins the filtered points in list order, so a non-finite point is bridged by
            // connecting its neighbours.
            if (series.ConnectPoints && points.Length > 1) Draw(PrimitiveType.LineStrip, points.Select(point => NormalizedVertex(point, series.Color, minX, maxX, minY, maxY, minZ, maxZ, 2)).ToArray());
            // Highlighted points are drawn gold at 12 px; the rest use the series colour at 7 px.
            Draw(PrimitiveType.Points, points.Select(point => NormalizedVertex(point, point.IsHighlighted ? Color.Gold : series.Color, minX, maxX, minY, maxY, minZ, maxZ, point.IsHighlighted ? 12 : 7)).ToArray());
        }
    }

    /// <summary>
    /// Maps raw data into the -1..1 cube, then projects it; size passes through to gl_PointSize.
    /// </summary>
    private RenderVertex NormalizedVertex(OpenGlChartPoint point, Color color,
        double minX, double maxX, double minY, double maxY, double minZ, double maxZ, float size) =>
        Project(Normalize(point.X, minX, maxX), Normalize(point.Y, minY, maxY),
            Normalize(point.Z, minZ, maxZ), color, size);

    /// <summary>
    /// Yaw rotates within the X-Y plane and pitch then tilts the rotated Y against Z; "tilted"
    /// becomes screen up and "depth" becomes clip Z. At yaw 0 and pitch 0, (1,1,1) gives rx 1,
    /// tilted 1 and depth 1.
    /// </summary>
    private RenderVertex Project(double x, double y, double z, Color color, float size = 1) {
        var cosYaw = Math.Cos(_yaw); var sinYaw = Math.Sin(_yaw);
        var cosPitch = Math.Cos(_pitch); var sinPitch = Math.Sin(_pitch);
        var rx = x * cosYaw - y * sinYaw;
        var ry = x * sinYaw + y * cosYaw;
        var tilted = ry * sinPitch + z * cosPitch;
        var depth = ry * cosPitch - z * sinPitch;
        // The longer side is shrunk: 800×400 gives aspect 2, so scaleX is 0.5 and scaleY is 1.
        var aspect = (double)_gl.ClientSize.Width / Math.Max(1, _gl.ClientSize.Height);
        var scaleX = aspect > 1 ? 1 / aspect : 1;
        var scaleY = aspect < 1 ? aspect : 1;
        // Keep the cube entirely inside the viewport at default zoom, including corner extents.
        const double cameraScale = .78;
        // Pan is added after zoom, so it does not grow with zoom; both are scaled by 0.78.
        // Example: x=1 at zoom 1 with no pan on 800×400 gives 1×0.5×0.78 = 0.39.
        var px = (rx * scaleX * _zoom + _panX) * cameraScale;
        var py = (tilted * scaleY * _zoom + _panY) * cameraScale;
        // Depth inside the cube is at most √3 (about 1.73), and ×0.24 maps it to about 0.42,
        // within the -1..1 clip range used by the depth test. Colour bytes become 0..1 floats.
        return new RenderVertex((float)px, (float)py, (float)(depth * .24), color.R / 255f,
            color.G / 255f, color.B / 255f, color.A / 255f, size);
    }

    /// <summary>
    /// An empty batch is skipped. Otherwise the buffer is re-specified on each call and drawn with
    /// whatever VAO Render bound.
    /// </summary>
    private void Draw(PrimitiveType primitive, IReadOnlyCollection<RenderVertex> vertices) {
        if (vertices.Count == 0) return;
        // Arrays are used as they are; lists are copied into one.
        var array = vertices as RenderVertex[] ?? vertices.ToArray();
        GL.BufferData(BufferTarget.ArrayBuffer, array.Length * sizeof(float) * 8, array, BufferUsageHint.StreamDraw);
        GL.DrawArrays(primitive, 0, array.Length);
    }

    private static (double minX, double maxX, double minY, double maxY, double minZ, double maxZ)
        GetBounds(OpenGlChartData data) {
        // Non-finite values must not affect axes and must not be sent to the GPU.
        var points = data.Series.SelectMany(series => series.Points).Where(IsFinite).ToArray();
        // With no finite point at all, a unit range is returned so the axes still draw.
        if (points.Length == 0) return (-1, 1, -1, 1, -1, 1);
        // Each axis is padded on its own; for example, an X range of 3..3 becomes 2.5..3.5.
        var (minX, maxX) = PadDegenerate(points.Min(point => point.X), points.Max(point => point.X));
        var (minY, maxY) = PadDegenerate(points.Min(point => point.Y), points.Max(point => point.Y));
        var (minZ, maxZ) = PadDegenerate(points.Min(point => point.Z), points.Max(point => point.Z));
        return (minX, maxX, minY, maxY, minZ, maxZ);
    }

    private static double Normalize(double value, double minimum, double maximum) {
        // Example: 5 within 0..10 gives 0, and 15 gives 2, clamped to 1. A non-finite result, such
        // as an overflowing range, maps to the centre.
        if (minimum == maximum) return 0;
        var normalized = 2 * (value - minimum) / (maximum - minimum) - 1;
        return double.IsFinite(normalized) ? Math.Clamp(normalized, -1, 1) : 0;
    }

    private static bool IsFinite(OpenGlChartPoint point) =>
        double.IsFinite(point.X) && double.IsFinite(point.Y) && double.IsFinite(point.Z);

    /// <summary>
    /// Throws ArgumentException on any broken rule; otherwise returns a new record whose series and
    /// point lists are fresh arrays.
    /// </summary>
    private static OpenGlChartData Snapshot(OpenGlChartData data) {
        ArgumentException.ThrowIfNullOrWhiteSpace(data.Title);
        ArgumentException.ThrowIfNullOrWhiteSpace(data.XAxisLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(data.YAxisLabel);
        ArgumentException.ThrowIfNullOrWhiteSpace(data.ZAxisLabel);
        ArgumentNullException.ThrowIfNull(data.Series);
        if (data.Series.Count > 64) throw new ArgumentException("Charts can contain at most 64 data series.", nameof(data));
        // Each count must be 0 or at least 2; negative values and 1 are rejected.
        if (data.SurfaceRows < 0 || data.SurfaceColumns < 0 || data.SurfaceRows == 1 || data.SurfaceColumns == 1) throw new ArgumentException("Surface row and column counts must both be zero or at least two.", nameof(data));
        var series = data.Series.Select(item => {
            if (string.IsNullOrWhiteSpace(item.Name)) throw new ArgumentException("Every chart series must have a name.", nameof(data));
            ArgumentNullException.ThrowIfNull(item.Points);
            if (item.Points.Count > 100_000) throw new ArgumentException("Each chart series can contain at most 100,000 points.", nameof(data));
            return item with { Points = item.Points.ToArray() };
        }).ToArray(); // Defensive copy: later caller mutations must not alter displayed data.
        // Runs only when SurfaceRows > 0; then every series must have exactly rows×columns points.
        if (data.SurfaceRows > 0 && series.Any(item => item.Points.Count != data.SurfaceRows * data.SurfaceColumns)) throw new ArgumentException("Surface dimensions must match every grid series' point count.", nameof(data));
        return data with { Series = series };
    }

    internal static (double minimum, double maximum) PadDegenerate(double minimum, double maximum) {
        // Center a single-valued axis instead of dividing by a zero-width range.
        return minimum == maximum ? (minimum - .5, maximum + .5) : (minimum, maximum);
    }

    private static Label CreateAxisLabel(Color color) => new() { AutoSize = true, ForeColor = color, Font = new Font("Segoe UI", 9, FontStyle.Bold), Margin = new Padding(0, 0, 12, 0) };

    /// <summary>
    /// GL objects are deleted only if they were created and the context is still valid, and that
    /// context is made current first. The base Dispose always runs.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing && !_disposed) {
            _disposed = true;
            if (_initialized && _gl.HasValidContext && !_gl.IsDisposed) {
                _gl.MakeCurrent();
                GL.DeleteBuffer(_vertexBuffer); GL.DeleteVertexArray(_vertexArray); GL.DeleteProgram(_program);
            }
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// The field order is the GPU vertex layout: 8 floats, matching the attribute offsets set in
    /// InitializeOpenGl.
    /// </summary>
    private readonly record struct RenderVertex(float X, float Y, float Z,
        float R, float G, float B, float A, float Size);

    /// <summary>Interactive rotating-cube control. Dragging a face rotates the shared camera.</summary>
    private sealed class OrientationCubeControl : Control {
        private readonly Func<(double yaw, double pitch)> _getCamera;
        private readonly Action<double, double> _setCamera;
        private bool _dragging;
        private Point _last;

        /// <summary>Initializes the shared-camera-backed cube control.</summary>
        public OrientationCubeControl(Func<(double yaw, double pitch)> getCamera,
            Action<double, double> setCamera) {
                _getCamera = getCamera;
                _setCamera = setCamera;
            }

        /// <summary>
        /// Uses a fixed (0,0) camera and discards drag updates.
        /// </summary>
        public OrientationCubeControl()
            : this(() => (0, 0), (_, _) => { }) {
        }

        /// <summary>Draws the flat shaded rotating cube.</summary>
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            e.Graphics.Clear(BackColor);
            // The camera is read fresh at each paint.
            var (yaw, pitch) = _getCamera();
            var cube = CubePoints(yaw, pitch, out var depths);
            using var edge = new Pen(Color.Gainsboro, 2);
            using var fill = new SolidBrush(Color.FromArgb(70, 104, 145));
            using var shade = new SolidBrush(Color.FromArgb(46, 60, 78));
            // Faces are sorted by average corner depth, largest first. A larger depth gives a
            // smaller perspective factor, so far faces are painted first and near ones over them.
            // Corner index bits are 0 for X, 1 for Y and 2 for Z, so {0,1,3,2} is the z=-1 face
            // and {4,5,7,6} is z=+1.
            foreach (var face in new[] { new[] { 0, 1, 3, 2 }, new[] { 4, 5, 7, 6 }, new[] { 0, 1, 5, 4 }, new[] { 1, 3, 7, 5 }, new[] { 3, 2, 6, 7 }, new[] { 2, 0, 4, 6 } }.OrderByDescending(indices => indices.Average(index => depths[index]))) {
                var points = face.Select(index => cube[index]).ToArray();
                e.Graphics.FillPolygon(fill, points); e.Graphics.DrawPolygon(edge, points);
            }
            // Labels sit at corner 1 (+X,-Y,-Z), corner 2 (-X,+Y,-Z) and corner 6 (-X,+Y,+Z).
            TextRenderer.DrawText(e.Graphics, "X", Font, Point.Round(cube[1]), Color.FromArgb(255, 125, 100));
            TextRenderer.DrawText(e.Graphics, "Y", Font, Point.Round(cube[2]), Color.FromArgb(100, 220, 160));
            TextRenderer.DrawText(e.Graphics, "Z", Font, Point.Round(cube[6]), Color.FromArgb(125, 170, 255));
        }

        /// <summary>Starts dragging on middle mouse-down.</summary>
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e); if (e.Button != MouseButtons.Middle) return; _dragging = true; _last = e.Location; Capture = true;
        }
        /// <summary>Continues dragging and updates the shared camera.</summary>
        protected override void OnMouseMove(MouseEventArgs e) {
            base.OnMouseMove(e);
            if (!_dragging) return;
            var (yaw, pitch) = _getCamera();
            // At 0.02 radians per pixel, a 50 px drag right adds 1 radian of yaw, and moving down
            // lowers pitch. The setter repaints both controls, so this control does not invalidate
            // itself.
            _setCamera(yaw + (e.X - _last.X) * .02, Math.Clamp(pitch - (e.Y - _last.Y) * .02, -1.35, 1.35));
            _last = e.Location;
        }
        /// <summary>Stops dragging on mouse-up.</summary>
        protected override void OnMouseUp(MouseEventArgs e) {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Middle) return; _dragging = false; Capture = false;
        }
        /// <summary>
        /// Uses the same yaw and pitch formulas as Project, plus a perspective factor and 28 px per
        /// unit around the control's centre.
        /// </summary>
        private PointF[] CubePoints(double yaw, double pitch, out double[] depths) {
            var result = new PointF[8];
            depths = new double[8];
            for (var i = 0; i < 8; i++) {
                var x = (i & 1) == 0 ? -1 : 1;
                var y = (i & 2) == 0 ? -1 : 1;
                var z = (i & 4) == 0 ? -1 : 1;
                var rx = x * Math.Cos(yaw) - y * Math.Sin(yaw);
                var ry = x * Math.Sin(yaw) + y * Math.Cos(yaw);
                var tilted = ry * Math.Sin(pitch) + z * Math.Cos(pitch);
                var depth = ry * Math.Cos(pitch) - z * Math.Sin(pitch);
                // The divisor is floored at 0.3 so it never reaches zero or goes negative. At yaw
                // 0 and pitch 0, corner 0 has depth -1, giving 1.2/2.35 ≈ 0.51 and an X offset of
                // about -14.3 px.
                var perspective = 1.2 / Math.Max(.3, 2.6 + depth * .25);
                depths[i] = depth;
                // Screen Y is subtracted because pixel Y grows downward.
                result[i] = new PointF(Width / 2f + (float)(rx * 28 * perspective), Height / 2f - (float)(tilted * 28 * perspective));
            }
            return result;
        }
    }
}
