// Stand-in for OpenTK.Graphics.OpenGL4 (not served here). OpenGL, the driver and the GPU, is not
// rebuilt: every call is accepted and draws nothing. Create and Gen calls hand out fresh ids,
// shaders compile and programs link, and the info logs are empty.
namespace OpenTK.Graphics.OpenGL4;

public static class GL
{
    private static int _lastId;

    public static void ActiveTexture(TextureUnit texture) { }
    public static void AttachShader(int program, int shader) { }
    public static void BindBuffer(BufferTarget target, int buffer) { }
    public static void BindTexture(TextureTarget target, int texture) { }
    public static void BindVertexArray(int array) { }
    public static void BlendFunc(BlendingFactor source, BlendingFactor destination) { }
    public static void BufferData<T>(BufferTarget target, int size, T[] data, BufferUsageHint usage) where T : struct { }
    public static void Clear(ClearBufferMask mask) { }
    public static void ClearColor(float red, float green, float blue, float alpha) { }
    public static void CompileShader(int shader) { }
    public static int CreateProgram() => NextId();
    public static int CreateShader(ShaderType type) => NextId();
    public static void DeleteBuffer(int buffer) { }
    public static void DeleteProgram(int program) { }
    public static void DeleteShader(int shader) { }
    public static void DeleteTextures(int count, int[] textures) { }
    public static void DeleteVertexArray(int array) { }
    public static void DetachShader(int program, int shader) { }
    public static void DrawArrays(PrimitiveType mode, int first, int count) { }
    public static void Enable(EnableCap capability) { }
    public static void EnableVertexAttribArray(int index) { }
    public static int GenBuffer() => NextId();
    public static void GenerateMipmap(GenerateMipmapTarget target) { }
    public static int GenVertexArray() => NextId();
    public static void GetProgram(int program, GetProgramParameterName name, out int value) => value = 1;
    public static string GetProgramInfoLog(int program) => string.Empty;
    public static void GetShader(int shader, ShaderParameter name, out int value) => value = 1;
    public static string GetShaderInfoLog(int shader) => string.Empty;
    /// <summary>
    /// Every name gets location 0 here, which is a valid location, whereas OpenGL returns -1 for a
    /// name that is not an active uniform.
    /// </summary>
    public static int GetUniformLocation(int program, string name) => 0;
    public static void LinkProgram(int program) { }
    public static void PolygonMode(TriangleFace face, PolygonMode mode) { }
    public static void ShaderSource(int shader, string source) { }
    public static void TexParameter(TextureTarget target, TextureParameterName name, int value) { }
    public static void Uniform1(int location, int value) { }
    public static void UniformMatrix4(int location, bool transpose, ref OpenTK.Mathematics.Matrix4 matrix) { }
    public static void UseProgram(int program) { }
    public static void Viewport(int x, int y, int width, int height) { }

    public static void GenTextures(int count, int[] textures)
    {
        for (int i = 0; i < count; i++)
        {
            textures[i] = NextId();
        }
    }

    public static void TexImage2D(TextureTarget target, int level, PixelInternalFormat internalFormat, int width, int height,
        int border, PixelFormat format, PixelType type, byte[] pixels) { }

    public static void VertexAttribPointer(int index, int size, VertexAttribPointerType type, bool normalized, int stride,
        int offset) { }

    /// <summary>
    /// One counter serves every object kind and starts at 1, so ids never repeat across buffers,
    /// textures, shaders and programs, unlike OpenGL, where each kind numbers its own names.
    /// </summary>
    private static int NextId() => Interlocked.Increment(ref _lastId);
}

/// <summary>
/// These enum members take C#'s default values 0, 1, 2 and so on, not OpenGL's constants, so
/// casting one to int does not give the value the real enum holds.
/// </summary>
public enum ShaderType { FragmentShader, VertexShader }
public enum GetProgramParameterName { LinkStatus }
public enum ShaderParameter { CompileStatus }
public enum BufferTarget { ArrayBuffer }
public enum VertexAttribPointerType { Float }
public enum EnableCap { Blend, DepthTest, Multisample, ProgramPointSize }
public enum BlendingFactor { SrcAlpha, OneMinusSrcAlpha }
[Flags] public enum ClearBufferMask { DepthBufferBit = 1, ColorBufferBit = 2 }
public enum BufferUsageHint { StreamDraw, StaticDraw }
public enum PrimitiveType { Points, Lines, LineStrip, Triangles }
public enum TriangleFace { FrontAndBack }
public enum PolygonMode { Line, Fill }
public enum TextureUnit { Texture0 }
public enum TextureTarget { Texture2D }
public enum TextureParameterName { TextureMagFilter, TextureMinFilter, TextureWrapS, TextureWrapT }
public enum TextureMinFilter { LinearMipmapLinear }
public enum TextureMagFilter { Linear }
public enum TextureWrapMode { Repeat }
public enum PixelInternalFormat { Rgba8 }
public enum PixelFormat { Rgba }
public enum PixelType { UnsignedByte }
public enum GenerateMipmapTarget { Texture2D }
