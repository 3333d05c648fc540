/*
 * Tests of model import and of the model window. ModelFiles writes a small OBJ file and its MTL
 * material library into a temporary folder. The tests import that file with OpenGlModelImporter
 * and check the batches, vertex colours, scaling, textures and errors, or open it through
 * Program.Open and click the window's toolbar.
 */
using Desktop.Documents.OpenGL;

namespace Desktop.Tests;

/// <summary>Writes small model files for the tests.</summary>
internal static class ModelFiles
{
    /// <summary>A red quad and a triangle with a texture map, as two objects with two materials.</summary>
    public static string TwoObjects(string folder, string texture = "texture.png")
    {
        // Red has diffuse colour 1 0 0, and Textured is white with a diffuse map whose file name
        // the caller can point at a file that doesn't exist.
        File.WriteAllText(Path.Combine(folder, "two.mtl"), $"newmtl Red\nKd 1 0 0\nnewmtl Textured\nKd 1 1 1\nmap_Kd {texture}\n");
        string path = Path.Combine(folder, "two.obj");
        // The quad uses vertices 1 to 4 at z 0 and the triangle uses vertices 5 to 7 at z 4, so
        // the model spans 0 to 2 in x and y and 0 to 4 in z.
        File.WriteAllText(path, """
            mtllib two.mtl
            v 0 0 0
            v 2 0 0
            v 2 2 0
            v 0 2 0
            v 0 0 4
            v 2 0 4
            v 1 2 4
            vt 0 0
            vt 1 0
            vt 1 1
            o Quad
            usemtl Red
            f 1/1 2/2 3/3 4/1
            o Triangle
            usemtl Textured
            f 5/1 6/2 7/3
            """);
        return path;
    }
}

public class ModelTests
{
    [Fact]
    public void Imports_one_batch_per_mesh_coloured_by_its_material_and_fitted_to_the_unit_cube()
    {
        OpenGlModelData model = OpenGlModelImporter.Import(ModelFiles.TwoObjects(Ui.TempFolder()));

        // The quad is split into 2 triangles, giving 3 in all and 6 plus 3 vertices; no texture
        // file exists in this folder, so both batches are untextured.
        Assert.Equal((2, 3), (model.MeshCount, model.TriangleCount));
        Assert.Equal([new OpenGlModelBatch(0, 6, -1), new OpenGlModelBatch(6, 3, -1)], model.Batches);
        Assert.All(model.Vertices.Take(6), vertex => Assert.Equal((1f, 0f, 0f, 1f), (vertex.Color.X, vertex.Color.Y, vertex.Color.Z, vertex.Color.W)));
        float[] xs = [.. model.Vertices.Select(vertex => vertex.Position.X)];
        float[] ys = [.. model.Vertices.Select(vertex => vertex.Position.Y)];
        float[] zs = [.. model.Vertices.Select(vertex => vertex.Position.Z)];
        // The longest side, 4 in z, is scaled to 2 and every axis is centred: z 0 to 4 becomes -1
        // to 1, and x and y 0 to 2 become -0.5 to 0.5.
        Assert.Equal((-0.5f, 0.5f, -0.5f, 0.5f, -1f, 1f), (xs.Min(), xs.Max(), ys.Min(), ys.Max(), zs.Min(), zs.Max()));
    }

    [Fact]
    public void Loads_a_texture_beside_the_model_bottom_row_first_and_leaves_a_missing_one_untextured()
    {
        string folder = Ui.TempFolder();
        // A new Bitmap starts with every pixel 0, so only the two pixels set here are non-zero in
        // the texture.
        using (Bitmap bitmap = new(2, 3))
        {
            bitmap.SetPixel(0, 0, Color.FromArgb(255, 10, 20, 30));
            bitmap.SetPixel(1, 2, Color.FromArgb(255, 40, 50, 60));
            bitmap.Save(Path.Combine(folder, "texture.png"));
        }

        OpenGlModelData textured = OpenGlModelImporter.Import(ModelFiles.TwoObjects(folder));
        OpenGlModelData untextured = OpenGlModelImporter.Import(ModelFiles.TwoObjects(folder, "missing.png"));

        Assert.Equal(0, textured.Batches[1].TextureIndex);
        OpenGlModelTexture texture = Assert.Single(textured.Textures);
        Assert.Equal((2, 3), (texture.Width, texture.Height));
        // 2 by 3 RGBA pixels take 24 bytes; the top-left pixel (0, 0) lands in the last row at (2
        // × 2 + 0) × 4 = 16, and the bottom-right pixel (1, 2) lands in the first row at (0 × 2 +
        // 1) × 4 = 4.
        byte[] expected = new byte[24];
        new byte[] { 10, 20, 30, 255 }.CopyTo(expected, 16);
        new byte[] { 40, 50, 60, 255 }.CopyTo(expected, 4);
        Assert.Equal(expected, texture.RgbaPixels);
        Assert.Equal(-1, untextured.Batches[1].TextureIndex);
        Assert.Empty(untextured.Textures);
    }

    [Fact]
    public void A_model_without_renderable_triangles_is_invalid_data_naming_the_file()
    {
        string path = Path.Combine(Ui.TempFolder(), "flat.obj");
        // The three points lie on one line, so the only face has no area.
        File.WriteAllText(path, "v 0 0 0\nv 1 0 0\nv 2 0 0\nf 1 2 3\n");

        InvalidDataException error = Assert.Throws<InvalidDataException>(() => OpenGlModelImporter.Import(path));

        Assert.Contains("flat.obj", error.Message);
    }

    [Fact]
    public void The_model_window_renders_the_imported_model_and_its_toolbar_through_the_OpenGL_stand_in()
    {
        List<Exception> failures = [];
        using Form form = Program.Open(ModelFiles.TwoObjects(Ui.TempFolder()), (exception, _) => failures.Add(exception))!;
        form.Show();

        foreach (string button in new[] { "Reset view", "Front", "Back", "Top" })
        {
            Ui.Find<Button>(form, button).PerformClick();
        }
        Ui.Find<CheckBox>(form, "Wireframe").Checked = true;
        Ui.Render(form);

        Assert.Equal("two.obj - 2 meshes, 3 triangles", form.Text);
        Assert.Empty(failures);
    }

    [Fact]
    public void SetModel_on_a_disposed_view_throws()
    {
        OpenGlModelData model = OpenGlModelImporter.Import(ModelFiles.TwoObjects(Ui.TempFolder()));
        OpenGlModelView view = new();
        view.Dispose();

        Assert.Throws<ObjectDisposedException>(() => view.SetModel(model));
    }
}
