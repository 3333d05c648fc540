// Replacement for AssimpNet (not served here): imports model files through Debian's libassimp5
// (libassimp.so.5) by P/Invoke of its C API, and copies what the importer reads out of the native
// scene before it is released.
using System.Runtime.InteropServices;
using System.Text;

namespace Assimp;

/// <summary>Imports model files with libassimp.</summary>
public sealed class AssimpContext : IDisposable
{
    /// <summary>Imports a file; throws with libassimp's own error text when it can't.</summary>
    public Scene ImportFile(string path, PostProcessSteps steps)
    {
        IntPtr scene = Native.aiImportFile(path, (uint)steps);
        if (scene == IntPtr.Zero)
        {
            // A failed import throws InvalidDataException with libassimp's error text here,
            // whereas AssimpNet throws its own AssimpException.
            throw new InvalidDataException(Marshal.PtrToStringAnsi(Native.aiGetErrorString()));
        }
        try
        {
            return new Scene(Marshal.PtrToStructure<Native.AiScene>(scene));
        }
        finally
        {
            Native.aiReleaseImport(scene);
        }
    }

    public void Dispose()
    {
    }
}

/// <summary>libassimp's post-processing steps, with its own flag values.</summary>
[Flags]
public enum PostProcessSteps
{
    /// <summary>
    /// Only four of AssimpNet's post-processing flags exist in this stub; their values match
    /// libassimp's, so the cast in ImportFile passes them straight to aiImportFile.
    /// </summary>
    JoinIdenticalVertices = 0x2,
    Triangulate = 0x8,
    GenerateSmoothNormals = 0x40,
    PreTransformVertices = 0x100
}

/// <summary>libassimp's C API and the leading members of its structs (assimp/scene.h, mesh.h, texture.h).</summary>
internal static class Native
{
    private const string Library = "libassimp.so.5";

    internal const int TextureTypeDiffuse = 1;
    internal const int TextureTypeBaseColor = 12;

    [DllImport(Library)]
    internal static extern IntPtr aiImportFile(string file, uint flags);

    [DllImport(Library)]
    internal static extern void aiReleaseImport(IntPtr scene);

    [DllImport(Library)]
    internal static extern IntPtr aiGetErrorString();

    [DllImport(Library)]
    internal static extern int aiGetMaterialColor(IntPtr material, string key, uint type, uint index,
        out System.Numerics.Vector4 color);

    [DllImport(Library)]
    internal static extern uint aiGetMaterialTextureCount(IntPtr material, int type);

    [DllImport(Library)]
    internal static extern int aiGetMaterialTexture(IntPtr material, int type, uint index, out AiString path,
        IntPtr mapping, ref uint uvIndex, IntPtr blend, IntPtr operation, IntPtr mapMode, IntPtr flags);

    internal static T[] ReadArray<T>(IntPtr array, uint count, Func<IntPtr, T> read) =>
        [.. Enumerable.Range(0, (int)count).Select(index => read(Marshal.ReadIntPtr(array, index * IntPtr.Size)))];

    internal static List<System.Numerics.Vector3> ReadVectors(IntPtr vectors, uint count)
    {
        if (vectors == IntPtr.Zero)
        {
            return [];
        }
        float[] values = new float[count * 3];
        Marshal.Copy(vectors, values, 0, values.Length);
        return [.. Enumerable.Range(0, (int)count)
            .Select(index => new System.Numerics.Vector3(values[index * 3], values[index * 3 + 1], values[index * 3 + 2]))];
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AiScene
    {
        public uint Flags;
        public IntPtr RootNode;
        public uint NumMeshes;
        public IntPtr Meshes;
        public uint NumMaterials;
        public IntPtr Materials;
        public uint NumAnimations;
        public IntPtr Animations;
        public uint NumTextures;
        public IntPtr Textures;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AiMesh
    {
        public uint PrimitiveTypes;
        public uint NumVertices;
        public uint NumFaces;
        public IntPtr Vertices;
        public IntPtr Normals;
        public IntPtr Tangents;
        public IntPtr Bitangents;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public IntPtr[] Colors;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public IntPtr[] TextureCoords;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 8)]
        public uint[] NumUVComponents;
        public IntPtr Faces;
        public uint NumBones;
        public IntPtr Bones;
        public uint MaterialIndex;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AiFace
    {
        public uint NumIndices;
        public IntPtr Indices;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AiTexture
    {
        public uint Width;
        public uint Height;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 9)]
        public byte[] FormatHint;
        public IntPtr Data;
        public AiString FileName;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct AiString
    {
        public uint Length;
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 1024)]
        public byte[] Data;

        public override readonly string ToString() => Encoding.UTF8.GetString(Data, 0, (int)Length);
    }
}
