/*
 * Tests of the 3D chart document, driven through its real window. OpenExample opens a fresh copy
 * of the shipped example chart through Program.Open, with a callback that collects each reported
 * exception into _failures, then shows the form and pumps messages once. The tests find controls
 * by type and text with the Ui helpers, raise mouse events by reflection, and read back the view's
 * Camera and Data or the form's status label. Export drives the PNG tab as a user would and waits
 * for a "Saved" or "Warning" status, while a few tests call OpenGlChartView and
 * OpenGlChartPngExporter directly.
 */
using Desktop.Documents.OpenGL;

namespace Desktop.Tests;

public class ChartTests
{
    /// <summary>
    /// Four points at the corners of a unit square, with x and y each 0 or 1 and heights 0 to 3, so
    /// they fill a surface of 2 rows by 2 columns; only the last is highlighted.
    /// </summary>
    private static readonly OpenGlChartPoint[] Grid = [new(0, 0, 0, false), new(1, 0, 1, false), new(0, 1, 2, false), new(1, 1, 3, true)];

    /// <summary>
    /// xUnit builds a new instance for each test, so this list starts empty every time and holds
    /// only the exceptions reported while that test ran.
    /// </summary>
    private readonly List<Exception> _failures = [];

    [Fact]
    public void The_chart_document_shows_its_tabs_labels_orientation_cube_and_view_buttons_and_renders()
    {
        using OpenGlChartDocumentForm form = OpenExample();

        Assert.Equal("3D OpenGL Chart - Hill survey", form.Text);
        Assert.Equal(["3D Chart", "PNG Export", "About"], Ui.All(form).OfType<TabPage>().Select(page => page.Text));
        Assert.All(new[] { "Hill survey", "X: East (m)", "Y: North (m)", "Z: Height (m)" }, text => Ui.Find<Label>(form, text));
        Assert.All(new[] { "Front", "Back", "Left", "Right", "Top", "Bottom" }, text => Assert.True(Ui.Find<Button>(form, text).Visible));
        Control cube = Ui.All(form).Single(control => control.GetType().Name == "OrientationCubeControl");
        Ui.Render(form);
        Assert.Empty(_failures);

        // Seen from the top, the cube's top face is one plain area: no edge and no face behind it crosses it above the labels.
        Ui.Find<Button>(form, "Top").PerformClick();
        using Bitmap picture = new(cube.Width, cube.Height);
        // The checked block is 13 pixels wide, starting two left of centre, and 2 rows high,
        // starting nine above centre; on a 100 by 100 cube that is x 48 to 60 and y 41 to 42, and
        // all of it must be the top face's colour.
        cube.DrawToBitmap(picture, cube.ClientRectangle);
        Assert.All(
            from x in Enumerable.Range(cube.Width / 2 - 2, 13) from y in Enumerable.Range(cube.Height / 2 - 9, 2) select picture.GetPixel(x, y),
            pixel => Assert.Equal(Color.FromArgb(70, 104, 145).ToArgb(), pixel.ToArgb()));
    }

    [Fact]
    public void Chart_data_breaking_a_rule_is_refused()
    {
        OpenGlChartData valid = Chart("Valid", 2, 2);
        OpenGlChartSeries series = valid.Series[0];
        // The unchanged data is accepted, so each entry below fails only because of the one change
        // it makes.
        new OpenGlChartView(valid).Dispose();
        // The 100,001 points in one entry are default points, all at the origin, with the surface
        // switched off; Grid's 4 points are not 3 rows of 2 columns; and the last entry pairs Grid
        // with a second series of only 3 points.
        OpenGlChartData[] invalid =
        [
            valid with { Title = " " },
            valid with { ZAxisLabel = "" },
            valid with { Series = Enumerable.Repeat(series, 65).ToArray() },
            valid with { Series = [series with { Name = " " }] },
            valid with { Series = [series with { Points = new OpenGlChartPoint[100_001] }], SurfaceRows = 0, SurfaceColumns = 0 },
            valid with { SurfaceRows = -2 },
            valid with { SurfaceColumns = 1 },
            valid with { SurfaceRows = 3 },
            valid with { Series = [series, series with { Points = Grid.Take(3).ToArray() }] }
        ];

        Assert.All(invalid, data => Assert.ThrowsAny<ArgumentException>(() => new OpenGlChartView(data)));
    }

    [Fact]
    public void The_chart_keeps_a_copy_that_later_changes_to_the_callers_lists_dont_reach()
    {
        List<OpenGlChartPoint> points = [.. Grid];
        List<OpenGlChartSeries> series = [new("Grid", points, Color.Teal, false)];
        using OpenGlChartView view = new(new OpenGlChartData("Copy", "X", "Y", "Z", series, 2, 2));

        points[0] = new OpenGlChartPoint(9, 9, 9, true);
        series.Add(series[0]);

        // Assert.Single shows that the appended series didn't reach the view, and the equality
        // with Grid shows that the replaced point didn't either.
        Assert.Equal(Grid, Assert.Single(view.Data.Series).Points);
    }

    [Fact]
    public void View_buttons_and_SetView_turn_the_camera_to_a_side_and_ResetView_restores_it()
    {
        using OpenGlChartDocumentForm form = OpenExample();
        OpenGlChartView view = Ui.All(form).OfType<OpenGlChartView>().Single();

        Ui.Find<Button>(form, "Top").PerformClick();
        // The Top button keeps the default yaw and zoom that ResetView restores below, and changes
        // only the pitch.
        Assert.Equal(new OpenGlCameraState(-0.68, 1.121997376282069, 1, 0, 0), view.Camera);
        view.SetView("back");
        Assert.Equal((Math.PI, 0.0), (view.Camera.Yaw, view.Camera.Pitch));
        Assert.Throws<ArgumentOutOfRangeException>(() => view.SetView("Diagonal"));
        // One wheel step first moves the zoom away from 1, so the final check shows that ResetView
        // restores the zoom as well as the angles.
        Ui.Raise(Ui.All(view).OfType<OpenTK.GLControl.GLControl>().Single(), "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
        view.ResetView();
        Assert.Equal(new OpenGlCameraState(-0.68, 0.45, 1, 0, 0), view.Camera);
    }

    [Fact]
    public void The_wheel_zooms_within_bounds_middle_drag_pans_and_turns_the_orientation_cube()
    {
        using OpenGlChartDocumentForm form = OpenExample();
        OpenGlChartView view = Ui.All(form).OfType<OpenGlChartView>().Single();
        Control gl = Ui.All(view).OfType<OpenTK.GLControl.GLControl>().Single();
        Control cube = Ui.All(view).Single(control => control.GetType().Name == "OrientationCubeControl");

        for (int step = 0; step < 40; step++)
        {
            Ui.Raise(gl, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, 120));
        }
        // The zoom ends at exactly 20 after the steps in and at exactly 0.1 after the steps out,
        // so it is held at those bounds and doesn't go past them.
        Assert.Equal(20, view.Camera.Zoom);
        for (int step = 0; step < 80; step++)
        {
            Ui.Raise(gl, "OnMouseWheel", new MouseEventArgs(MouseButtons.None, 0, 0, 0, -120));
        }
        Assert.Equal(0.1, view.Camera.Zoom);

        // A middle-button drag across half the control's client width moves PanX to about 1,
        // checked to 2 decimal places.
        Ui.Raise(gl, "OnMouseDown", new MouseEventArgs(MouseButtons.Middle, 1, 10, 10, 0));
        Ui.Raise(gl, "OnMouseMove", new MouseEventArgs(MouseButtons.Middle, 0, 10 + gl.ClientSize.Width / 2, 10, 0));
        Ui.Raise(gl, "OnMouseUp", new MouseEventArgs(MouseButtons.Middle, 1, 10 + gl.ClientSize.Width / 2, 10, 0));
        Assert.Equal(1, view.Camera.PanX, 2);

        // On the cube, a middle drag 10 pixels to the right adds 0.2 to the yaw, and a drag 550
        // pixels up leaves the pitch at exactly 1.35.
        Ui.Raise(cube, "OnMouseDown", new MouseEventArgs(MouseButtons.Middle, 1, 50, 50, 0));
        Ui.Raise(cube, "OnMouseMove", new MouseEventArgs(MouseButtons.Middle, 0, 60, -500, 0));
        Assert.Equal(-0.68 + 0.2, view.Camera.Yaw, 6);
        Assert.Equal(1.35, view.Camera.Pitch);
    }

    [Fact]
    public void Saving_the_chart_file_hot_swaps_the_title_labels_and_export_path()
    {
        string path = Ui.ExampleChart();
        using OpenGlChartDocumentForm form = OpenExample(path);

        // Only the file on disk is changed. PumpUntil then runs the UI thread until the form's
        // title shows the new name, and fails after 60 seconds.
        File.WriteAllText(path, File.ReadAllText(path).Replace("Hill survey", "Valley survey").Replace("Height (m)", "Depth (m)"));
        Ui.PumpUntil(() => form.Text == "3D OpenGL Chart - Valley survey");

        Ui.Find<Label>(form, "Z: Depth (m)");
        Ui.Find<Label>(form, "Valley survey");
        // The export path's file name is built from the title, so it changes along with it.
        Assert.EndsWith("Valley survey-4k.png", ExportPath(form).Text);
    }

    [Fact]
    public void SetData_from_another_thread_is_marshalled_to_the_UI_thread()
    {
        using OpenGlChartDocumentForm form = OpenExample();

        // The thread has finished before pumping starts, and the title is then awaited while
        // PumpUntil runs the UI thread's messages; with 0 rows and 0 columns the new data has no
        // surface.
        Thread thread = new(() => form.SetData(Chart("Background", 0, 0)));
        thread.Start();
        thread.Join();
        Ui.PumpUntil(() => form.Text == "3D OpenGL Chart - Background");

        Assert.Equal("Background", form.Data.Title);
        Assert.Empty(_failures);
    }

    [Fact]
    public void PNG_export_writes_the_chosen_size_of_the_current_view()
    {
        using OpenGlChartDocumentForm form = OpenExample();
        string path = Path.Combine(Ui.TempFolder(), "hill");

        string status = Export(form, path);

        // The default size is 4096 by 2304, and a path given without an extension is saved with
        // ".png" added; the N0 format puts in the current culture's group separators.
        Assert.Equal($"Saved {4096:N0} × {2304:N0} PNG to {path}.png", status);
        using Image image = Image.FromFile(path + ".png");
        Assert.Equal(new Size(4096, 2304), image.Size);
    }

    [Fact]
    public void The_PNG_shows_a_legend_row_for_each_series_and_paints_near_surface_cells_over_far_ones()
    {
        // Seen from the front, the near cell (heights 0 to 10, green 175) hides the far one (10 to 5, green 195) where they overlap.
        OpenGlChartPoint[] cells = [new(0, 0, 0, false), new(1, 0, 0, false), new(0, 1, 10, false), new(1, 1, 10, false), new(0, 2, 5, false), new(1, 2, 5, false)];
        // Three series share the same six cells and differ only in their colour and name.
        OpenGlChartSeries[] series = [.. new[] { Color.Teal, Color.Orange, Color.Magenta }.Select(color => new OpenGlChartSeries(color.Name, cells, color, false))];
        string path = Path.Combine(Ui.TempFolder(), "cells.png");

        // The camera looks straight from the front, with yaw and pitch 0, and the output is 1200
        // by 800 pixels.
        OpenGlChartPngExporter.Export(path, 1200, 800, new OpenGlChartData("Cells", "X", "Y", "Z", series, 3, 2), new OpenGlCameraState(0, 0, 1, 0, 0));

        using Bitmap image = new(path);
        // Pixel (600, 284) must show the near cell's green of about 175, not the far cell's 195.
        Assert.InRange(image.GetPixel(600, 284).G, 170, 180);
        // Some pixel in the bottom 84 rows, y 716 to 799, must be exactly magenta, the colour of
        // the third series.
        Assert.Contains(
            from x in Enumerable.Range(0, 1200) from y in Enumerable.Range(716, 84) select image.GetPixel(x, y).ToArgb(),
            pixel => pixel == Color.Magenta.ToArgb());
    }

    [Fact]
    public void PNG_export_warns_of_an_empty_path_or_a_missing_folder()
    {
        using OpenGlChartDocumentForm form = OpenExample();

        // A blank path and a path in a folder that doesn't exist each produce a warning in the
        // status label, and neither one is reported as a failure.
        Assert.StartsWith("Warning: Enter a full output path", Export(form, " "));
        Assert.StartsWith("Warning: Choose a PNG output path in an existing folder", Export(form, "/no/such/folder/chart.png"));
        Assert.Empty(_failures);
    }

    [Fact]
    public void The_exporter_refuses_sides_outside_128_to_8192_and_a_missing_folder()
    {
        OpenGlChartData data = Chart("Export", 2, 2);
        string path = Path.Combine(Ui.TempFolder(), "chart.png");

        // 127 and 8193 lie just outside 128 to 8192, and with valid sides a folder that doesn't
        // exist throws DirectoryNotFoundException; default gives a camera with every field 0.
        Assert.Throws<ArgumentOutOfRangeException>(() => OpenGlChartPngExporter.Export(path, 127, 128, data, default));
        Assert.Throws<ArgumentOutOfRangeException>(() => OpenGlChartPngExporter.Export(path, 128, 8193, data, default));
        Assert.Throws<DirectoryNotFoundException>(() => OpenGlChartPngExporter.Export("/no/such/folder/chart.png", 128, 128, data, default));
    }

    private static OpenGlChartData Chart(string title, int rows, int columns) =>
        new(title, "X", "Y", "Z", [new OpenGlChartSeries("Grid", Grid, Color.Teal, true)], rows, columns);

    /// <summary>
    /// The form holds exactly one text box, the export path.
    /// </summary>
    private static TextBox ExportPath(Form form) => Ui.All(form).OfType<TextBox>().Single();

    private static string Export(Form form, string path)
    {
        // Installs a Windows Forms synchronization context on the test thread, so work posted back
        // to it runs when PumpUntil pumps messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        Label status = Ui.All(form).OfType<Label>().Single(label => label.Dock == DockStyle.Bottom);
        // Clearing the status first keeps the wait below from ending on a message left over from
        // an earlier export.
        status.Text = "";
        // Index 1 is "PNG Export", the second of the three tabs.
        Ui.All(form).OfType<TabControl>().Single().SelectedIndex = 1;
        ExportPath(form).Text = path;
        Ui.Find<Button>(form, "Export current view as PNG").PerformClick();
        Ui.PumpUntil(() => status.Text.StartsWith("Saved") || status.Text.StartsWith("Warning"));
        return status.Text;
    }

    private OpenGlChartDocumentForm OpenExample(string? path = null)
    {
        // Open returns null when it reports a failure, hence the null-forgiving operator; the
        // callback ignores the action text it is given.
        OpenGlChartDocumentForm form = (OpenGlChartDocumentForm)Program.Open(path ?? Ui.ExampleChart(), (exception, _) => _failures.Add(exception))!;
        // Showing the form and handling its pending messages creates the control handles, which
        // Ui.Render needs before it can paint.
        form.Show();
        Application.DoEvents();
        return form;
    }
}
