// Replacement for AssimpNet's scene classes (not served here): copies of what libassimp5 imported,
// read out of the native scene by AssimpContext.
using System.Runtime.InteropServices;

namespace Assimp;

/// <summary>An imported scene: its meshes, materials and embedded textures.</summary>
public sealed class Scene
{
    private readonly EmbeddedTexture[] _textures;

    internal Scene(Native.AiScene scene)
    {
        Meshes = [.. Native.ReadArray(scene.Meshes, scene.NumMeshes, mesh => new Mesh(Marshal.PtrToStructure<Native.AiMesh>(mesh)))];
        Materials = [.. Native.ReadArray(scene.Materials, scene.NumMaterials, material => new Material(material))];
        _textures = Native.ReadArray(scene.Textures, scene.NumTextures,
            texture => new EmbeddedTexture(Marshal.PtrToStructure<Native.AiTexture>(texture)));
    }

    public List<Mesh> Meshes { get; }

    public List<Material> Materials { get; }

    /// <summary>Gets texture N for "*N", else the embedded texture with the path's file name, else null.</summary>
    public EmbeddedTexture? GetEmbeddedTexture(string path)
    {
        if (path.StartsWith("*", StringComparison.Ordinal) && int.TryParse(path.Substring(1), out int index))
        {
            return index >= 0 && index < _textures.Length ? _textures[index] : null;
        }
        string fileName = Path.GetFileName(path);
        return _textures.FirstOrDefault(texture =>
            string.Equals(Path.GetFileName(texture.FileName), fileName, StringComparison.OrdinalIgnoreCase));
    }
}

/// <summary>A mesh's vertices, normals, texture coordinates and faces.</summary>
public sealed class Mesh
{
    /// <summary>
    /// This stub copies only positions, normals, texture-coordinate channels, faces and the
    /// material index, while AssimpNet's Mesh also carries tangents, vertex colours and bones.
    /// </summary>
    internal Mesh(Native.AiMesh mesh)
    {
        Vertices = Native.ReadVectors(mesh.Vertices, mesh.NumVertices);
        Normals = Native.ReadVectors(mesh.Normals, mesh.NumVertices);
        TextureCoordinateChannels = [.. mesh.TextureCoords.Select(channel => Native.ReadVectors(channel, mesh.NumVertices))];
        int faceSize = Marshal.SizeOf<Native.AiFace>();
        Faces = [.. Enumerable.Range(0, (int)mesh.NumFaces).Select(index =>
            new Face(Marshal.PtrToStructure<Native.AiFace>(mesh.Faces + index * faceSize)))];
        MaterialIndex = (int)mesh.MaterialIndex;
    }

    public List<System.Numerics.Vector3> Vertices { get; }

    public List<System.Numerics.Vector3> Normals { get; }

    public bool HasNormals => Normals.Count > 0;

    public List<Face> Faces { get; }

    public int MaterialIndex { get; }

    public List<System.Numerics.Vector3>[] TextureCoordinateChannels { get; }

    public bool HasTextureCoords(int channel) =>
        channel >= 0 && channel < TextureCoordinateChannels.Length && TextureCoordinateChannels[channel].Count > 0;
}

/// <summary>A polygon's vertex indices.</summary>
public sealed class Face
{
    internal Face(Native.AiFace face)
    {
        int[] indices = new int[face.NumIndices];
        Marshal.Copy(face.Indices, indices, 0, indices.Length);
        Indices = [.. indices];
    }

    public List<int> Indices { get; }
}

/// <summary>A material's diffuse colour and its diffuse and base-colour textures.</summary>
public sealed class Material
{
    /// <summary>
    /// This stub reads only the diffuse colour, the first diffuse and base-colour textures, and
    /// whether a base colour is set, while AssimpNet's Material keeps every property of the
    /// material.
    /// </summary>
    internal Material(IntPtr material)
    {
        HasColorDiffuse = Native.aiGetMaterialColor(material, "$clr.diffuse", 0, 0, out System.Numerics.Vector4 diffuse) == 0;
        ColorDiffuse = diffuse;
        TextureSlot? textureDiffuse = ReadTexture(material, Native.TextureTypeDiffuse);
        HasTextureDiffuse = textureDiffuse.HasValue;
        TextureDiffuse = textureDiffuse.GetValueOrDefault();
        PBR = new PbrProperties(ReadTexture(material, Native.TextureTypeBaseColor));
        IsPBRMaterial = PBR.HasTextureBaseColor || Native.aiGetMaterialColor(material, "$clr.base", 0, 0, out _) == 0;
    }

    public bool HasColorDiffuse { get; }

    public System.Numerics.Vector4 ColorDiffuse { get; }

    public bool HasTextureDiffuse { get; }

    public TextureSlot TextureDiffuse { get; }

    public bool IsPBRMaterial { get; }

    public PbrProperties PBR { get; }

    /// <summary>
    /// Only texture 0 of each type is read, and only its path and channel, while AssimpNet's
    /// TextureSlot also holds the mapping, blend factor, operation and wrap modes.
    /// </summary>
    private static TextureSlot? ReadTexture(IntPtr material, int type)
    {
        uint uvIndex = 0;
        if (Native.aiGetMaterialTextureCount(material, type) == 0
            || Native.aiGetMaterialTexture(material, type, 0, out Native.AiString path, IntPtr.Zero, ref uvIndex,
                IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero) != 0)
        {
            return null;
        }
        return new TextureSlot(path.ToString(), (int)uvIndex);
    }
}

/// <summary>A material's physically based properties: its base-colour texture.</summary>
public sealed class PbrProperties(TextureSlot? baseColor)
{
    public bool HasTextureBaseColor => baseColor.HasValue;

    public TextureSlot TextureBaseColor => baseColor.GetValueOrDefault();
}

/// <summary>A texture's file path (or "*N" for embedded texture N) and its texture-coordinate channel.</summary>
public readonly struct TextureSlot(string filePath, int uvIndex)
{
    public string FilePath { get; } = filePath;

    public int UVIndex { get; } = uvIndex;
}

/// <summary>A texture stored in the model file: compressed image bytes, or texels.</summary>
public sealed class EmbeddedTexture
{
    internal EmbeddedTexture(Native.AiTexture texture)
    {
        FileName = texture.FileName.ToString();
        if (texture.Height == 0)
        {
            CompressedData = new byte[texture.Width];
            Marshal.Copy(texture.Data, CompressedData, 0, CompressedData.Length);
            return;
        }
        Width = (int)texture.Width;
        Height = (int)texture.Height;
        byte[] bgra = new byte[checked(Width * Height * 4)];
        Marshal.Copy(texture.Data, bgra, 0, bgra.Length);
        NonCompressedData = [.. Enumerable.Range(0, Width * Height)
            .Select(index => new Texel(bgra[index * 4 + 2], bgra[index * 4 + 1], bgra[index * 4], bgra[index * 4 + 3]))];
    }

    internal string FileName { get; }

    public bool HasCompressedData => CompressedData.Length > 0;

    public byte[] CompressedData { get; } = [];

    public bool HasNonCompressedData => NonCompressedData.Length > 0;

    public int Width { get; }

    public int Height { get; }

    public Texel[] NonCompressedData { get; } = [];
}

/// <summary>One texel (libassimp stores it as b, g, r, a).</summary>
public readonly struct Texel(byte r, byte g, byte b, byte a)
{
    public byte R { get; } = r;

    public byte G { get; } = g;

    public byte B { get; } = b;

    public byte A { get; } = a;
}
