/*
 * Loads a 3D model file through Assimp and flattens it into an unindexed triangle list for OpenGL,
 * with one batch per mesh that produced triangles, each pointing at an optional base-color
 * texture. Import walks the meshes, picks each mesh's color from its material or a fixed palette,
 * and resolves its texture once per path through a shared cache. It then emits three vertices for
 * each valid, non-degenerate triangle while growing a bounding box. After the last mesh, positions
 * are recentered and scaled so the largest extent spans two units. Textures come from data
 * embedded in the scene or from files beside the model, and are converted to RGBA bytes with rows
 * reversed to match OpenGL's bottom-left origin.
 */
using Assimp;
using OpenTK.Mathematics;
using Serilog;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace Desktop.Documents.OpenGL;

internal static class OpenGlModelImporter
{
    /// <summary>
    /// Fallback colors for meshes with neither a diffuse color nor a base-color texture, cycled by
    /// mesh index: with six entries, mesh 7 takes entry 1.
    /// </summary>
    private static readonly Color[] MeshColors =
    [
        Color.FromArgb(110, 178, 235),
        Color.FromArgb(247, 176, 92),
        Color.FromArgb(125, 205, 155),
        Color.FromArgb(207, 151, 231),
        Color.FromArgb(238, 127, 131),
        Color.FromArgb(120, 203, 205)
    ];

    public static OpenGlModelData Import(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        // The directory of the absolute model path is the base that LoadTexture uses for relative
        // texture file names.
        string modelDirectory = Path.GetDirectoryName(Path.GetFullPath(path))!;
        using AssimpContext importer = new();
        // Triangulate splits polygons and PreTransformVertices bakes node transforms into the mesh
        // vertices, so the meshes can be read directly without walking the node tree;
        // GenerateSmoothNormals supplies normals when the file has none.
        Scene scene = importer.ImportFile(path, Assimp.PostProcessSteps.JoinIdenticalVertices | Assimp.PostProcessSteps.Triangulate | Assimp.PostProcessSteps.GenerateSmoothNormals | Assimp.PostProcessSteps.PreTransformVertices);
        List<OpenGlModelVertex> vertices = [];
        List<OpenGlModelBatch> batches = [];
        List<OpenGlModelTexture> textures = [];
        // Maps a texture path, case-insensitively, to its index in textures; failed paths are
        // stored as -1 so they are not loaded again for later meshes.
        Dictionary<string, int> textureIndices = new(StringComparer.OrdinalIgnoreCase);
        // Starting at opposite infinities lets the first triangle's corners replace both bounds;
        // if no triangle is added, the empty-model exception fires before these are read.
        Vector3 minimum = new(float.PositiveInfinity);
        Vector3 maximum = new(float.NegativeInfinity);
        int triangleCount = 0;

        for (int meshIndex = 0; meshIndex < scene.Meshes.Count; meshIndex++)
        {
            Mesh mesh = scene.Meshes[meshIndex];
            // A material index outside the scene's material list is treated as no material, which
            // leads to the palette color.
            Material? material = mesh.MaterialIndex >= 0 && mesh.MaterialIndex < scene.Materials.Count
                ? scene.Materials[mesh.MaterialIndex]
                : null;
            TextureSlot? baseColor = GetBaseColorTexture(material);
            // Priority is the diffuse color, then white so a base-color texture shows unchanged,
            // then the palette entry.
            Vector4 color = material?.HasColorDiffuse == true
                ? new Vector4(material.ColorDiffuse.X, material.ColorDiffuse.Y, material.ColorDiffuse.Z, material.ColorDiffuse.W)
                : baseColor.HasValue
                    ? Vector4.One
                : ToVector4(MeshColors[meshIndex % MeshColors.Length]);
            int uvChannel = baseColor?.UVIndex ?? 0;
            int textureIndex = -1;
            // The texture is used only when the mesh has coordinates in the slot's UV channel;
            // otherwise the batch keeps index -1 and every UV is zero.
            bool hasTextureCoordinates = baseColor.HasValue && uvChannel >= 0 && mesh.HasTextureCoords(uvChannel);
            if (hasTextureCoordinates)
            {
                textureIndex = GetTextureIndex(scene, baseColor!.Value.FilePath, modelDirectory, textures, textureIndices);
            }
            // Marks where this mesh's vertices start so its batch covers exactly the triangles
            // added below.
            int firstVertex = vertices.Count;
            foreach (Face face in mesh.Faces)
            {
                // Points and lines have fewer than three indices and produce nothing.
                if (face.Indices.Count < 3)
                {
                    continue;
                }

                // Fans around the face's first index: a quad 0,1,2,3 yields (0,1,2) and (0,2,3);
                // after Triangulate a face normally gives one triangle.
                for (int triangle = 1; triangle < face.Indices.Count - 1; triangle++)
                {
                    int first = face.Indices[0];
                    int second = face.Indices[triangle];
                    int third = face.Indices[triangle + 1];
                    // A triangle referencing a vertex outside the mesh's vertex array is dropped
                    // rather than read out of range.
                    if (!IsValidIndex(mesh, first) || !IsValidIndex(mesh, second) || !IsValidIndex(mesh, third))
                    {
                        continue;
                    }

                    Vector3 p0 = ToVector3(mesh.Vertices[first]);
                    Vector3 p1 = ToVector3(mesh.Vertices[second]);
                    Vector3 p2 = ToVector3(mesh.Vertices[third]);
                    // The face normal stands in for missing or zero vertex normals; a squared
                    // length under 1e-12 means a near-zero-area triangle, which is skipped
                    // entirely.
                    Vector3 fallbackNormal = Vector3.Cross(p1 - p0, p2 - p0);
                    if (fallbackNormal.LengthSquared < 1e-12f)
                    {
                        continue;
                    }
                    fallbackNormal = Vector3.Normalize(fallbackNormal);

                    vertices.Add(CreateVertex(mesh, first, uvChannel, hasTextureCoordinates, p0, GetNormal(mesh, first, fallbackNormal), color));
                    vertices.Add(CreateVertex(mesh, second, uvChannel, hasTextureCoordinates, p1, GetNormal(mesh, second, fallbackNormal), color));
                    vertices.Add(CreateVertex(mesh, third, uvChannel, hasTextureCoordinates, p2, GetNormal(mesh, third, fallbackNormal), color));
                    // The box grows from raw model-space positions and is returned unchanged after
                    // the vertices are normalized.
                    minimum = Vector3.ComponentMin(minimum, Vector3.ComponentMin(p0, Vector3.ComponentMin(p1, p2)));
                    maximum = Vector3.ComponentMax(maximum, Vector3.ComponentMax(p0, Vector3.ComponentMax(p1, p2)));
                    triangleCount++;
                }
            }

            // A mesh whose faces were all skipped adds no batch.
            if (vertices.Count > firstVertex)
            {
                batches.Add(new OpenGlModelBatch(firstVertex, vertices.Count - firstVertex, textureIndex));
            }
        }

        if (vertices.Count == 0)
        {
            throw new InvalidDataException("No renderable triangles were found in '" + Path.GetFileName(path) + "'.");
        }

        // Example: bounds (-1,0,0) to (3,2,1) give center (1,1,0.5), extent 4 and scale 0.5, so X
        // ends up spanning -1 to 1.
        Vector3 center = (minimum + maximum) * 0.5f;
        float maxExtent = Math.Max(maximum.X - minimum.X, Math.Max(maximum.Y - minimum.Y, maximum.Z - minimum.Z));
        // Guards the division below against a zero or non-finite extent by falling back to a scale
        // of 2.
        if (!float.IsFinite(maxExtent) || maxExtent <= 0.0f)
        {
            maxExtent = 1.0f;
        }
        float scale = 2.0f / maxExtent;
        OpenGlModelVertex[] normalizedVertices = [.. vertices.Select(vertex =>
        {
            OpenGlModelVertex normalized = vertex;
            normalized.Position = (vertex.Position - center) * scale;
            return normalized;
        })];

        // The mesh count includes meshes that produced no batch.
        return new OpenGlModelData(normalizedVertices, [.. batches], [.. textures], scene.Meshes.Count, triangleCount, minimum, maximum);
    }

    /// <summary>
    /// A PBR base-color texture wins over the diffuse texture; null when the material has neither.
    /// </summary>
    private static TextureSlot? GetBaseColorTexture(Material? material)
    {
        if (material is null)
        {
            return null;
        }
        if (material.IsPBRMaterial && material.PBR.HasTextureBaseColor)
        {
            return material.PBR.TextureBaseColor;
        }
        return material.HasTextureDiffuse ? material.TextureDiffuse : null;
    }

    /// <summary>
    /// Returns the texture's index in textures or -1, loading each distinct path at most once
    /// whether it succeeds or fails.
    /// </summary>
    private static int GetTextureIndex(
        Scene scene,
        string? texturePath,
        string modelDirectory,
        List<OpenGlModelTexture> textures,
        Dictionary<string, int> textureIndices)
    {
        if (string.IsNullOrWhiteSpace(texturePath))
        {
            return -1;
        }
        if (textureIndices.TryGetValue(texturePath, out int existingIndex))
        {
            return existingIndex;
        }
        try
        {
            OpenGlModelTexture? texture = LoadTexture(scene, texturePath, modelDirectory);
            // A null result from LoadTexture is cached and logged as -1, just like a thrown
            // failure.
            int index = texture is null ? -1 : textures.Count;
            if (texture is not null)
            {
                textures.Add(texture);
            }
            textureIndices.Add(texturePath, index);
            if (index < 0)
            {
                Log.Warning("No readable base-color texture was found for model texture {TexturePath}", texturePath);
            }
            return index;
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or ArgumentException or NotSupportedException or ExternalException or OutOfMemoryException)
        {
            textureIndices.Add(texturePath, -1);
            Log.Warning(exception, "Unable to load model base-color texture {TexturePath}", texturePath);
            return -1;
        }
    }

    private static OpenGlModelTexture? LoadTexture(Scene scene, string texturePath, string modelDirectory)
    {
        // The path is first looked up among the scene's embedded textures and is treated as a file
        // name only when none matches.
        EmbeddedTexture? embedded = scene.GetEmbeddedTexture(texturePath);
        if (embedded is not null)
        {
            // Compressed data holds an encoded image file decoded through System.Drawing; raw
            // texels are converted only when the width and height are positive.
            if (embedded.HasCompressedData)
            {
                using MemoryStream stream = new(embedded.CompressedData);
                using Image image = Image.FromStream(stream, useEmbeddedColorManagement: true, validateImageData: true);
                using Bitmap decoded = new(image);
                return ConvertBitmap(decoded);
            }
            return embedded.HasNonCompressedData && embedded.Width > 0 && embedded.Height > 0 ? ConvertEmbeddedTexture(embedded) : null;
        }

        // Relative paths resolve against the model's directory; a missing file yields null instead
        // of an exception.
        string resolvedPath = Path.IsPathRooted(texturePath) ? texturePath : Path.GetFullPath(Path.Combine(modelDirectory, texturePath));
        if (!File.Exists(resolvedPath))
        {
            return null;
        }
        using FileStream file = new(resolvedPath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Write | FileShare.Delete);
        using Image sourceImage = Image.FromStream(file, useEmbeddedColorManagement: true, validateImageData: true);
        using Bitmap source = new(sourceImage);
        return ConvertBitmap(source);
    }

    /// <summary>
    /// Redrawing onto a 32bpp ARGB bitmap brings any source pixel format into one known byte layout
    /// before copying.
    /// </summary>
    private static OpenGlModelTexture ConvertBitmap(Bitmap source)
    {
        using Bitmap normalized = new(source.Width, source.Height, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(normalized))
        {
            graphics.DrawImageUnscaled(source, 0, 0);
        }
        Rectangle bounds = new(0, 0, normalized.Width, normalized.Height);
        BitmapData data = normalized.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
        try
        {
            // The checked multiplication throws OverflowException rather than allocating a
            // wrapped, too-small buffer.
            byte[] pixels = new byte[checked(normalized.Width * normalized.Height * 4)];
            byte[] row = new byte[checked(normalized.Width * 4)];
            for (int y = 0; y < normalized.Height; y++)
            {
                // Rows are copied one at a time from Scan0 plus y times Stride, because Stride can
                // include padding beyond width times four.
                Marshal.Copy(data.Scan0 + y * data.Stride, row, 0, row.Length);
                // Reverses row order: with height 4, source row 0 lands in output row 3.
                int destinationRow = (normalized.Height - 1 - y) * row.Length;
                for (int x = 0; x < normalized.Width; x++)
                {
                    int sourceOffset = x * 4;
                    int destination = destinationRow + sourceOffset;
                    // Format32bppArgb stores each pixel in memory as B,G,R,A; this reorders the
                    // bytes to R,G,B,A.
                    pixels[destination] = row[sourceOffset + 2];
                    pixels[destination + 1] = row[sourceOffset + 1];
                    pixels[destination + 2] = row[sourceOffset];
                    pixels[destination + 3] = row[sourceOffset + 3];
                }
            }
            return new OpenGlModelTexture(normalized.Width, normalized.Height, pixels);
        }
        finally
        {
            // Runs even if copying throws, so the bitmap is never left locked when it is disposed.
            normalized.UnlockBits(data);
        }
    }

    /// <summary>
    /// Texels already carry separate R, G, B and A fields, so only the vertical flip is applied.
    /// </summary>
    private static OpenGlModelTexture ConvertEmbeddedTexture(EmbeddedTexture texture)
    {
        byte[] pixels = new byte[checked(texture.Width * texture.Height * 4)];
        Texel[] source = texture.NonCompressedData;
        int pixelCount = checked(texture.Width * texture.Height);
        if (source.Length < pixelCount)
        {
            throw new InvalidDataException("Embedded model texture pixel data is incomplete.");
        }
        for (int y = 0; y < texture.Height; y++)
        {
            for (int x = 0; x < texture.Width; x++)
            {
                Texel texel = source[y * texture.Width + x];
                // Example: width 2, height 3, texel x=1, y=0 goes to ((2*2)+1)*4 = byte 20, the
                // start of the last row.
                int destination = ((texture.Height - 1 - y) * texture.Width + x) * 4;
                pixels[destination] = texel.R;
                pixels[destination + 1] = texel.G;
                pixels[destination + 2] = texel.B;
                pixels[destination + 3] = texel.A;
            }
        }
        return new OpenGlModelTexture(texture.Width, texture.Height, pixels);
    }

    private static bool IsValidIndex(Mesh mesh, int index)
    {
        return index >= 0 && index < mesh.Vertices.Count;
    }

    private static Vector3 GetNormal(Mesh mesh, int index, Vector3 fallback)
    {
        // Falls back to the face normal when the mesh has no normals or too few of them for this
        // index; a zero-length stored normal also falls back.
        if (!mesh.HasNormals || index >= mesh.Normals.Count)
        {
            return fallback;
        }
        Vector3 value = ToVector3(mesh.Normals[index]);
        return value.LengthSquared < 1e-12f ? fallback : Vector3.Normalize(value);
    }

    private static OpenGlModelVertex CreateVertex(
        Mesh mesh,
        int index,
        int uvChannel,
        bool hasTextureCoordinates,
        Vector3 position,
        Vector3 normal,
        Vector4 color)
    {
        Vector2 textureCoordinates = Vector2.Zero;
        // Checks the index against the channel's length, leaving UV (0,0) when it is missing.
        if (hasTextureCoordinates && index < mesh.TextureCoordinateChannels[uvChannel].Count)
        {
            // Assimp stores texture coordinates as three components; only X and Y are used.
            System.Numerics.Vector3 uv = mesh.TextureCoordinateChannels[uvChannel][index];
            textureCoordinates = new Vector2(uv.X, uv.Y);
        }
        return new OpenGlModelVertex(position, normal, color, textureCoordinates);
    }

    private static Vector3 ToVector3(System.Numerics.Vector3 value)
    {
        return new Vector3(value.X, value.Y, value.Z);
    }

    private static Vector4 ToVector4(Color color)
    {
        // Maps 0–255 channels to 0–1; for example 110 becomes about 0.431.
        return new Vector4(color.R / 255.0f, color.G / 255.0f, color.B / 255.0f, color.A / 255.0f);
    }
}
