/*
 * Starts the viewer on the single file named on the command line and runs its window until it
 * closes, exiting with 2 on wrong usage, 1 when opening fails and 0 afterwards. Open picks a chart
 * form or a 3D model form by the file's extension. Every failure in opening, reloading or
 * rendering goes to one report callback, which Main sets to Report so it is logged and shown in a
 * message box.
 */
using Desktop.Documents.OpenGL;
using Newtonsoft.Json;
using Serilog;

namespace Desktop;

internal static class Program
{
    [STAThread]
    internal static int Main(string[] args)
    {
        Log.Logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: Desktop <chart.json | model file>");
            return 2;
        }
        Application.EnableVisualStyles();
        Form? form = Open(args[0], Report);
        if (form is null)
        {
            return 1;
        }
        Application.Run(form);
        return 0;
    }

    /// <summary>Opens a chart file (.json) in the chart document, any other file in the model window.</summary>
    internal static Form? Open(string path, Action<Exception, string> report)
    {
        try
        {
            // The extension test ignores case, so chart.JSON also opens as a chart, while a path
            // with no extension gives an empty string and goes to the model window.
            return Path.GetExtension(path).Equals(".json", StringComparison.OrdinalIgnoreCase)
                ? OpenChart(path, report)
                : OpenModel(path, report);
        }
        catch (Exception exception)
        {
            report(exception, "Open " + Path.GetFileName(path));
            return null;
        }
    }

    private static OpenGlChartDocumentForm OpenChart(string path, Action<Exception, string> report)
    {
        OpenGlChartDocumentForm form = new(ReadChart(path), report);
        string fullPath = Path.GetFullPath(path);
        // The chart file is the linked document: saving it hot-swaps the chart's data.
        FileSystemWatcher watcher = new(Path.GetDirectoryName(fullPath)!, Path.GetFileName(fullPath));
        // Watcher events arrive on a worker thread, so the reload is posted to the form's UI
        // thread; if the file fails to parse, SetData is not called and the failure is only
        // reported.
        void Reload(object sender, FileSystemEventArgs e) => form.BeginInvoke(() =>
        {
            try
            {
                form.SetData(ReadChart(fullPath));
            }
            catch (Exception exception)
            {
                report(exception, "Reload " + Path.GetFileName(fullPath));
            }
        });
        watcher.Changed += Reload;
        watcher.Created += Reload;
        watcher.Renamed += Reload;
        // Events are raised only once the form has loaded and its handle exists, since BeginInvoke
        // needs a handle to post to.
        form.Load += (_, _) => watcher.EnableRaisingEvents = true;
        form.FormClosed += (_, _) => watcher.Dispose();
        return form;
    }

    private static Form OpenModel(string path, Action<Exception, string> report)
    {
        OpenGlModelData model = OpenGlModelImporter.Import(path);
        OpenGlModelView view = new();
        view.SetModel(model);
        view.RenderFailed += exception => report(exception, "Render 3D model");
        Form form = new()
        {
            Text = $"{Path.GetFileName(path)} - {model.MeshCount} meshes, {model.TriangleCount} triangles",
            Size = new Size(1100, 780)
        };
        form.Controls.Add(view);
        return form;
    }

    /// <summary>
    /// A file whose JSON is the literal null deserializes to null, which becomes an
    /// InvalidDataException rather than an empty chart.
    /// </summary>
    private static OpenGlChartData ReadChart(string path) =>
        JsonConvert.DeserializeObject<OpenGlChartData>(File.ReadAllText(path))
            ?? throw new InvalidDataException($"'{Path.GetFileName(path)}' holds no chart.");

    private static void Report(Exception exception, string action)
    {
        Log.Error("{Action} failed: {Message}", action, exception.Message);
        MessageBox.Show(exception.Message, action, MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
