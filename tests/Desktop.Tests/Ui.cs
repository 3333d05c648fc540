using System.Reflection;
using OpenTK.GLControl;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Desktop.Tests;

/// <summary>Finds controls, raises their input events and pumps the UI thread's messages.</summary>
internal static class Ui
{
    /// <summary>
    /// Depth first, each control before its children.
    /// </summary>
    public static IEnumerable<Control> All(Control root) =>
        root.Controls.Cast<Control>().SelectMany(control => All(control).Prepend(control));

    public static T Find<T>(Control root, string text) where T : Control =>
        All(root).OfType<T>().Single(control => control.Text == text);

    public static void PumpUntil(Func<bool> done)
    {
        // A wait that never ends fails after 60 seconds instead of hanging the run.
        DateTime end = DateTime.UtcNow.AddSeconds(60);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < end, "Timed out waiting for the UI.");
            Application.DoEvents();
            Thread.Sleep(10);
        }
    }

    /// <summary>
    /// The On… input methods are protected, so they are found and called by reflection on Control.
    /// </summary>
    public static void Raise(Control control, string method, EventArgs e) =>
        typeof(Control).GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, [e]);

    /// <summary>Paints every GL control under the root, so its view renders through the OpenGL stand-in.</summary>
    public static void Render(Control root)
    {
        foreach (GLControl gl in All(root).OfType<GLControl>())
        {
            // Painting needs a live context and a non-empty client area.
            Assert.True(gl.HasValidContext && gl.ClientSize.Width > 0 && gl.ClientSize.Height > 0);
            bool painted = false;
            gl.Paint += (_, _) => painted = true;
            gl.Refresh();
            PumpUntil(() => painted);
        }
    }

    public static string TempFolder()
    {
        // A new GUID folder per call keeps tests from sharing files.
        string folder = Path.Combine(Path.GetTempPath(), "desktop-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    /// <summary>Gets a copy of the shipped example chart in a new temporary folder.</summary>
    public static string ExampleChart()
    {
        string path = Path.Combine(TempFolder(), "chart.json");
        // Tests rewrite the chart file, so each works on a copy, never the shipped one.
        File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "chart.json"), path);
        return path;
    }
}
