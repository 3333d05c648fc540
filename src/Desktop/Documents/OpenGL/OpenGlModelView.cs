/*
 * Shows a model's triangle batches in an OpenGL 3.3 core context hosted in a docked GLControl,
 * with a toolbar and mouse handlers that drive the camera. SetModel only stores the vertex array
 * and model and marks geometry and textures dirty. The next Render, run on Load or Paint, creates
 * the shader program and vertex array once, uploads whatever is dirty, and builds matrices from
 * the shared yaw, pitch, zoom and pan fields. Toolbar buttons and mouse events only change those
 * fields and call Invalidate, which leads to a Paint and so a Render. Dispose deletes the GL
 * objects with the context made current.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using OpenTK.GLControl;
using OpenTK.Graphics.OpenGL4;
using OpenTK.Mathematics;
using OpenTK.Windowing.Common;

namespace Desktop.Documents.OpenGL;

/// <summary>
/// 3D model viewer backed by OpenGL.
/// </summary>
public sealed class OpenGlModelView : UserControl
{
    /// <summary>
    /// Child control that owns the GL context; every GL call here runs after making its context
    /// current.
    /// </summary>
    private readonly GLControl _gl;
    private OpenGlModelData? _model;
    /// <summary>
    /// Render sizes the upload as twelve floats per element, which must match the attribute layout
    /// set in InitializeOpenGl.
    /// </summary>
    private OpenGlModelVertex[] _vertices;
    /// <summary>
    /// GL texture names, indexed like the model's Textures; a batch whose TextureIndex falls
    /// outside this array is drawn with vertex colour only.
    /// </summary>
    private int[] _textureIds;
    /// <summary>
    /// Camera angles in radians; these defaults are the same values ResetView restores.
    /// </summary>
    private double _yaw = -0.62;
    private double _pitch = 0.38;
    /// <summary>
    /// Uniform scale applied to the model, kept between 0.04 and 50 by the wheel handler.
    /// </summary>
    private float _zoom = 1f;
    /// <summary>
    /// Pan offsets in world units, applied after rotation so panning follows screen axes.
    /// </summary>
    private float _panX;
    private float _panY;
    private bool _rotating;
    private bool _panning;
    private bool _wireframe;
    private Point _lastMouse;
    private int _program;
    private int _vertexArray;
    private int _vertexBuffer;
    private int _modelLocation;
    private int _viewLocation;
    private int _projectionLocation;
    private int _textureSamplerLocation;
    private int _hasTextureLocation;
    /// <summary>
    /// Set once the program, vertex array and buffer exist; Dispose deletes GL objects only when it
    /// is set.
    /// </summary>
    private bool _initialized;
    /// <summary>
    /// Set by SetModel and cleared by Render, because uploads need the current context that Render
    /// makes current.
    /// </summary>
    private bool _geometryDirty;
    private bool _texturesDirty;
    private bool _disposed;
    /// <summary>
    /// Stops RenderFailed firing on every repaint while the same failure repeats; a successful
    /// frame clears it.
    /// </summary>
    private bool _renderFailureRaised;

    /// <summary>Create a new 3D view with tumble, pan, zoom and front/back/top camera presets.</summary>
    public OpenGlModelView()
    {
        // Version 3.3 core matches the "#version 330 core" shaders; event-driven means frames are
        // drawn only in response to Invalidate or a resize.
        _gl = new GLControl(new GLControlSettings
        {
            APIVersion = new Version(3, 3, 0, 0),
            API = ContextAPI.OpenGL,
            Profile = ContextProfile.Core,
            NumberOfSamples = 4,
            IsEventDriven = true,
        })
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(21, 26, 34),
        };
        _vertices = [];
        _textureIds = [];
        Dock = DockStyle.Fill;
        BackColor = Color.FromArgb(21, 26, 34);
        var toolbar = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(6),
            BackColor = Color.FromArgb(31, 39, 50),
        };
        // Each preset only rewrites yaw and pitch (or, for Reset view, also zoom and pan) and
        // invalidates.
        toolbar.Controls.Add(CreateButton("Reset view", ResetView));
        toolbar.Controls.Add(CreateButton("Front", () => SetOrientation(0, 0)));
        toolbar.Controls.Add(CreateButton("Back", () => SetOrientation(Math.PI, 0)));
        // Pitch 1.45 stays below the ±1.52 limit that dragging enforces, and yaw keeps its default
        // of -0.62.
        toolbar.Controls.Add(CreateButton("Top", () => SetOrientation(-0.62, 1.45)));
        var wireframe = new CheckBox
        {
            Text = "Wireframe",
            AutoSize = true,
            ForeColor = Color.White,
            BackColor = Color.FromArgb(31, 39, 50),
            Margin = new Padding(10, 7, 4, 0),
        };
        // Read at draw time to choose line or fill polygon mode.
        wireframe.CheckedChanged += (_, _) => { _wireframe = wireframe.Checked; _gl.Invalidate(); };
        toolbar.Controls.Add(wireframe);
        Controls.Add(_gl);
        // Added after the GL control so it is docked first at the top and the Fill control takes
        // only the space below it.
        Controls.Add(toolbar);
        _gl.Load += (_, _) => Render();
        // Paint renders the whole frame; Resize just requests a repaint, and Render reads the new
        // client size for the viewport and aspect ratio.
        _gl.Paint += (_, _) => Render();
        _gl.Resize += (_, _) => _gl.Invalidate();
        // Focus is taken on hover so wheel events reach the control without a click.
        _gl.MouseEnter += (_, _) => _gl.Focus();
        _gl.MouseDown += (_, e) =>
        {
            if (e.Button is MouseButtons.Left or MouseButtons.Right or MouseButtons.Middle)
            {
                // Left drag rotates, while Shift+Left, Right or Middle drag pans; Capture keeps
                // move events coming when the cursor leaves the control.
                _rotating = e.Button == MouseButtons.Left && (ModifierKeys & Keys.Shift) == 0;
                _panning = e.Button is MouseButtons.Right or MouseButtons.Middle ||
                           (e.Button == MouseButtons.Left && (ModifierKeys & Keys.Shift) != 0);
                _lastMouse = e.Location;
                _gl.Capture = true;
                _gl.Cursor = _rotating ? Cursors.SizeAll : Cursors.Hand;
            }
        };
        _gl.MouseUp += (_, e) =>
        {
            if (e.Button is MouseButtons.Left or MouseButtons.Right or MouseButtons.Middle)
            {
                // Releasing any of the three buttons ends both modes, even if a different button
                // started the drag.
                _rotating = false;
                _panning = false;
                _gl.Capture = false;
                _gl.Cursor = Cursors.Default;
            }
        };
        _gl.MouseMove += (_, e) =>
        {
            // Deltas come from the last reported position, which MouseDown resets so a drag never
            // jumps.
            var dx = e.X - _lastMouse.X;
            var dy = e.Y - _lastMouse.Y;
            if (_rotating)
            {
                // 0.01 radians per pixel; for example dragging 10 pixels down lowers pitch by 0.1,
                // and the clamp keeps pitch just under ±π/2.
                _yaw += dx * 0.01;
                _pitch = Math.Clamp(_pitch - dy * 0.01, -1.52, 1.52);
            }
            else if (_panning)
            {
                // Scales panning to the viewport: at height 400 and zoom 1 one pixel is 0.01
                // units, at zoom 2 it is 0.005; Max avoids division by zero.
                var unitsPerPixel = 4f / Math.Max(1, _gl.ClientSize.Height) / _zoom;
                _panX += dx * unitsPerPixel;
                // Screen Y grows downward while world Y grows upward, hence the subtraction.
                _panY -= dy * unitsPerPixel;
            }
            _lastMouse = e.Location;
            if (_rotating || _panning)
            {
                _gl.Invalidate();
            }
        };
        _gl.MouseWheel += (_, e) =>
        {
            // Only the sign of Delta counts: each event multiplies or divides zoom by 1.12 before
            // clamping.
            _zoom = Math.Clamp(_zoom * (e.Delta > 0 ? 1.12f : 1f / 1.12f), 0.04f, 50f);
            _gl.Invalidate();
        };
    }

    /// <summary>Raised when OpenGL rendering fails so the host can show a concise diagnostic.</summary>
    public event Action<Exception>? RenderFailed;

    /// <summary>
    /// Can be called from any thread once the handle exists; the call is then re-posted to the UI
    /// thread, and the actual upload waits for the next Render.
    /// </summary>
    internal void SetModel(OpenGlModelData model)
    {
        ArgumentNullException.ThrowIfNull(model);
        if (IsDisposed)
        {
            throw new ObjectDisposedException(nameof(OpenGlModelView));
        }

        if (InvokeRequired && IsHandleCreated)
        {
            BeginInvoke(new Action(() => SetModel(model)));
            return;
        }

        _model = model;
        _vertices = model.Vertices;
        _geometryDirty = true;
        _texturesDirty = true;
        // Also invalidates, so the new model is drawn on the next paint.
        ResetView();
    }

    /// <summary>Restore the default dimetric viewing angle, zoom and pan.</summary>
    public void ResetView()
    {
        _yaw = -0.62;
        _pitch = 0.38;
        _zoom = 1f;
        _panX = 0f;
        _panY = 0f;
        _gl.Invalidate();
    }

    /// <summary>
    /// Builds a flat, dark-themed toolbar button whose Click runs the given action.
    /// </summary>
    private static Button CreateButton(string label, Action action)
    {
        var button = new Button { Text = label, AutoSize = true, FlatStyle = FlatStyle.Flat, UseVisualStyleBackColor = false };
        button.BackColor = Color.FromArgb(55, 75, 96);
        button.ForeColor = Color.White;
        button.Margin = new Padding(3);
        button.Padding = new Padding(5, 2, 5, 2);
        button.FlatAppearance.BorderColor = Color.FromArgb(125, 150, 175);
        button.FlatAppearance.MouseOverBackColor = Color.FromArgb(72, 98, 124);
        button.FlatAppearance.MouseDownBackColor = Color.FromArgb(42, 59, 76);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>
    /// Leaves zoom and pan as they are.
    /// </summary>
    private void SetOrientation(double yaw, double pitch)
    {
        _yaw = yaw;
        _pitch = pitch;
        _gl.Invalidate();
    }

    private void InitializeOpenGl()
    {
        // Returns without work when a context is not available yet; Render calls again on later
        // frames until it succeeds.
        if (_initialized || _gl.IsDisposed || !_gl.HasValidContext)
        {
            return;
        }
        _gl.MakeCurrent();
        // Normals go through the inverse-transpose of the model matrix so they stay perpendicular
        // to surfaces after transformation.
        var vertexShader = CompileShader(ShaderType.VertexShader, """
            #version 330 core
            layout(location=0) in vec3 aPosition;
            layout(location=1) in vec3 aNormal;
            layout(location=2) in vec4 aColor;
            layout(location=3) in vec2 aTextureCoordinate;
            uniform mat4 uModel;
            uniform mat4 uView;
            uniform mat4 uProjection;
            out vec3 vNormal;
            out vec4 vColor;
            out vec2 vTextureCoordinate;
            void main(){gl_Position=uProjection*uView*uModel*vec4(aPosition,1.0);vNormal=mat3(transpose(inverse(uModel)))*aNormal;vColor=aColor;vTextureCoordinate=aTextureCoordinate;}
            """);
        // Back faces get a flipped normal so both sides are lit; intensity runs from 0.28 (facing
        // away from the light) to 1.0 (facing it), and a texture is multiplied by vertex colour.
        var fragmentShader = CompileShader(ShaderType.FragmentShader, """
            #version 330 core
            in vec3 vNormal;
            in vec4 vColor;
            in vec2 vTextureCoordinate;
            uniform sampler2D uBaseColorTexture;
            uniform int uHasTexture;
            out vec4 fragmentColor;
            void main(){vec3 normal=normalize(vNormal);if(!gl_FrontFacing)normal=-normal;vec3 light=normalize(vec3(-0.4,0.6,1.0));float diffuse=max(dot(normal,light),0.0);float intensity=0.28+0.72*diffuse;vec4 baseColor=uHasTexture!=0?texture(uBaseColorTexture,vTextureCoordinate)*vColor:vColor;fragmentColor=vec4(baseColor.rgb*intensity,baseColor.a);}
            """);
        _program = GL.CreateProgram();
        GL.AttachShader(_program, vertexShader);
        GL.AttachShader(_program, fragmentShader);
        GL.LinkProgram(_program);
        GL.GetProgram(_program, GetProgramParameterName.LinkStatus, out var linked);
        // The exception propagates to Render's catch, which reports it through RenderFailed.
        if (linked == 0)
        {
            throw new InvalidOperationException("3D model shader link failed: " + GL.GetProgramInfoLog(_program));
        }
        // The linked program keeps the compiled code, so the shader objects can be released.
        GL.DetachShader(_program, vertexShader);
        GL.DetachShader(_program, fragmentShader);
        GL.DeleteShader(vertexShader);
        GL.DeleteShader(fragmentShader);
        _modelLocation = GL.GetUniformLocation(_program, "uModel");
        _viewLocation = GL.GetUniformLocation(_program, "uView");
        _projectionLocation = GL.GetUniformLocation(_program, "uProjection");
        _textureSamplerLocation = GL.GetUniformLocation(_program, "uBaseColorTexture");
        _hasTextureLocation = GL.GetUniformLocation(_program, "uHasTexture");
        _vertexArray = GL.GenVertexArray();
        _vertexBuffer = GL.GenBuffer();
        GL.BindVertexArray(_vertexArray);
        GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
        // 48-byte interleaved vertex: position at byte 0, normal at 12, colour at 24, texture
        // coordinate at 40, matching the shader's locations 0 to 3.
        var stride = 12 * sizeof(float);
        GL.EnableVertexAttribArray(0);
        GL.VertexAttribPointer(0, 3, VertexAttribPointerType.Float, false, stride, 0);
        GL.EnableVertexAttribArray(1);
        GL.VertexAttribPointer(1, 3, VertexAttribPointerType.Float, false, stride, 3 * sizeof(float));
        GL.EnableVertexAttribArray(2);
        GL.VertexAttribPointer(2, 4, VertexAttribPointerType.Float, false, stride, 6 * sizeof(float));
        GL.EnableVertexAttribArray(3);
        GL.VertexAttribPointer(3, 2, VertexAttribPointerType.Float, false, stride, 10 * sizeof(float));
        GL.Enable(EnableCap.DepthTest);
        GL.Enable(EnableCap.Multisample);
        _initialized = true;
    }

    /// <summary>
    /// On a compile error the shader is deleted before throwing with the driver's info log.
    /// </summary>
    private static int CompileShader(ShaderType type, string source)
    {
        var shader = GL.CreateShader(type);
        GL.ShaderSource(shader, source);
        GL.CompileShader(shader);
        GL.GetShader(shader, ShaderParameter.CompileStatus, out var status);
        if (status == 0)
        {
            var log = GL.GetShaderInfoLog(shader);
            GL.DeleteShader(shader);
            throw new InvalidOperationException("3D model shader compilation failed: " + log);
        }
        return shader;
    }

    private void Render()
    {
        // Skips minimised or zero-sized views, which would give a zero viewport and a division by
        // zero in the aspect ratio.
        if (!_gl.HasValidContext || _gl.ClientSize.Width <= 0 || _gl.ClientSize.Height <= 0)
        {
            return;
        }
        try
        {
            if (!_initialized)
            {
                InitializeOpenGl();
            }
            _gl.MakeCurrent();
            GL.Viewport(0, 0, _gl.ClientSize.Width, _gl.ClientSize.Height);
            GL.ClearColor(0.08f, 0.10f, 0.13f, 1f);
            GL.Clear(ClearBufferMask.ColorBufferBit | ClearBufferMask.DepthBufferBit);
            // With no vertices the frame is cleared and shown with nothing drawn.
            if (_vertices.Length == 0)
            {
                _gl.SwapBuffers();
                return;
            }
            GL.UseProgram(_program);
            GL.BindVertexArray(_vertexArray);
            GL.BindBuffer(BufferTarget.ArrayBuffer, _vertexBuffer);
            if (_geometryDirty)
            {
                // Uploads once per SetModel; later frames reuse the buffer.
                GL.BufferData(BufferTarget.ArrayBuffer, _vertices.Length * 12 * sizeof(float), _vertices, BufferUsageHint.StaticDraw);
                _geometryDirty = false;
            }
            if (_texturesDirty)
            {
                UploadTextures();
            }
            // OpenTK composes left to right: scale, yaw about Y, pitch about X, then pan, so
            // panning is never rotated.
            var model = Matrix4.CreateScale(_zoom) *
                        Matrix4.CreateRotationY((float)_yaw) * Matrix4.CreateRotationX((float)_pitch) *
                        Matrix4.CreateTranslation(_panX, _panY, 0);
            // The camera is fixed at z = 4 looking at the origin; all interaction moves the model
            // instead.
            var view = Matrix4.LookAt(new Vector3(0, 0, 4), Vector3.Zero, Vector3.UnitY);
            var aspect = (float)_gl.ClientSize.Width / _gl.ClientSize.Height;
            var projection = Matrix4.CreatePerspectiveFieldOfView(MathHelper.DegreesToRadians(45), aspect, 0.1f, 100f);
            GL.UniformMatrix4(_modelLocation, false, ref model);
            GL.UniformMatrix4(_viewLocation, false, ref view);
            GL.UniformMatrix4(_projectionLocation, false, ref projection);
            // The sampler reads unit 0, the unit made active before each batch binds its texture.
            GL.Uniform1(_textureSamplerLocation, 0);
            GL.PolygonMode(TriangleFace.FrontAndBack, _wireframe ? PolygonMode.Line : PolygonMode.Fill);
            if (_model is not null)
            {
                foreach (var batch in _model.Batches)
                {
                    // For example TextureIndex -1 binds texture 0 and sets uHasTexture to 0, so
                    // only vertex colour shows.
                    var textured = batch.TextureIndex >= 0 && batch.TextureIndex < _textureIds.Length;
                    GL.ActiveTexture(TextureUnit.Texture0);
                    GL.BindTexture(TextureTarget.Texture2D, textured ? _textureIds[batch.TextureIndex] : 0);
                    GL.Uniform1(_hasTextureLocation, textured ? 1 : 0);
                    // Start and Count are vertex positions within the single uploaded buffer.
                    GL.DrawArrays(PrimitiveType.Triangles, batch.Start, batch.Count);
                }
            }
            // Restores fill mode so wireframe state does not carry into other GL use of this
            // context.
            GL.PolygonMode(TriangleFace.FrontAndBack, PolygonMode.Fill);
            _gl.SwapBuffers();
            _renderFailureRaised = false;
        }
        catch (Exception exception)
        {
            // Only the first failure in a run is raised; later ones are swallowed until a frame
            // succeeds.
            if (!_renderFailureRaised)
            {
                _renderFailureRaised = true;
                RenderFailed?.Invoke(exception);
            }
        }
    }

    private void UploadTextures()
    {
        // Textures from the previous model are deleted before new names are generated.
        if (_textureIds.Length > 0)
        {
            GL.DeleteTextures(_textureIds.Length, _textureIds);
            _textureIds = [];
        }
        if (_model is not null && _model.Textures.Length > 0)
        {
            _textureIds = new int[_model.Textures.Length];
            GL.GenTextures(_textureIds.Length, _textureIds);
            for (var i = 0; i < _model.Textures.Length; i++)
            {
                var texture = _model.Textures[i];
                GL.BindTexture(TextureTarget.Texture2D, _textureIds[i]);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMinFilter, (int)TextureMinFilter.LinearMipmapLinear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureMagFilter, (int)TextureMagFilter.Linear);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapS, (int)TextureWrapMode.Repeat);
                GL.TexParameter(TextureTarget.Texture2D, TextureParameterName.TextureWrapT, (int)TextureWrapMode.Repeat);
                // Pixels are read as tightly packed 8-bit RGBA of Width × Height, then mipmaps are
                // built for the trilinear minification filter.
                GL.TexImage2D(TextureTarget.Texture2D, 0, PixelInternalFormat.Rgba8, texture.Width, texture.Height, 0,
                    PixelFormat.Rgba, PixelType.UnsignedByte, texture.RgbaPixels);
                GL.GenerateMipmap(GenerateMipmapTarget.Texture2D);
            }
            GL.BindTexture(TextureTarget.Texture2D, 0);
        }
        // Cleared even when the model has no textures, so the upload is not retried every frame.
        _texturesDirty = false;
    }

    /// <summary>Release all GPU resources owned by this view.</summary>
    protected override void Dispose(bool disposing)
    {
        // Runs cleanup once; GL objects are deleted only while the context is still usable, after
        // making it current so the deletions act on this context.
        if (disposing && !_disposed)
        {
            _disposed = true;
            if (_initialized && _gl.HasValidContext && !_gl.IsDisposed)
            {
                _gl.MakeCurrent();
                if (_textureIds.Length > 0)
                {
                    GL.DeleteTextures(_textureIds.Length, _textureIds);
                }
                GL.DeleteBuffer(_vertexBuffer);
                GL.DeleteVertexArray(_vertexArray);
                GL.DeleteProgram(_program);
            }
        }
        base.Dispose(disposing);
    }
}
