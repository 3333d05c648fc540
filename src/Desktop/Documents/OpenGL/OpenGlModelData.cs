using OpenTK.Mathematics;

namespace Desktop.Documents.OpenGL;

/// <summary>An imported model: triangle vertices, their batches and textures, and the source bounds.</summary>
public sealed record OpenGlModelData(
    OpenGlModelVertex[] Vertices,
    OpenGlModelBatch[] Batches,
    OpenGlModelTexture[] Textures,
    int MeshCount,
    int TriangleCount,
    Vector3 Minimum,
    Vector3 Maximum);

/// <summary>A run of vertices drawn with one texture (−1 for none).</summary>
public readonly record struct OpenGlModelBatch(int Start, int Count, int TextureIndex);

/// <summary>A texture's RGBA pixels, bottom row first.</summary>
public sealed record OpenGlModelTexture(int Width, int Height, byte[] RgbaPixels);

/// <summary>One vertex as uploaded to OpenGL: 12 floats.</summary>
public record struct OpenGlModelVertex(
    Vector3 Position,
    Vector3 Normal,
    Vector4 Color,
    Vector2 TextureCoordinates);
