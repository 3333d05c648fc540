/*
 * Tests of Program's entry points: opening each kind of file, the usage exit code, and failures
 * passed to the Report callback along with their action text.
 */
using Desktop.Documents.OpenGL;

namespace Desktop.Tests;

public class ProgramTests
{
    private readonly List<(Exception Exception, string Action)> _reports = [];

    [Fact]
    public void Opens_a_chart_file_in_the_chart_document_and_any_other_file_in_the_model_window()
    {
        using Form? chart = Program.Open(Ui.ExampleChart(), Report);
        using Form? model = Program.Open(ModelFiles.TwoObjects(Ui.TempFolder()), Report);

        Assert.Equal("Hill survey", Assert.IsType<OpenGlChartDocumentForm>(chart).Data.Title);
        // The model window's only direct child is the OpenGlModelView.
        Assert.IsType<OpenGlModelView>(Assert.Single(model!.Controls.Cast<Control>()));
        Assert.Empty(_reports);
    }

    [Fact]
    public void Without_an_argument_prints_the_usage_line_and_exits_with_2()
    {
        TextWriter error = Console.Error;
        StringWriter captured = new();
        Console.SetError(captured);
        try
        {
            // Standard error is swapped for a StringWriter and restored in the finally block, so
            // the usage text can be read even if Main throws.
            Assert.Equal(2, Program.Main([]));
        }
        finally
        {
            Console.SetError(error);
        }
        Assert.StartsWith("Usage: Desktop", captured.ToString());
    }

    [Fact]
    public void Reports_a_file_that_cant_be_read_or_fails_the_data_rules()
    {
        string folder = Ui.TempFolder();
        File.WriteAllText(Path.Combine(folder, "broken.json"), "{ \"title\": ");
        File.WriteAllText(Path.Combine(folder, "blank.json"), File.ReadAllText(Ui.ExampleChart()).Replace("Hill survey", " "));
        File.WriteAllText(Path.Combine(folder, "notes.obj"), "not a model");
        // Each file fails in a different way: a missing file, truncated JSON, a chart with a blank
        // title, text that is not a model, and a missing STL file.
        string[] files = ["missing.json", "broken.json", "blank.json", "notes.obj", "missing.stl"];

        Assert.All(files, file => Assert.Null(Program.Open(Path.Combine(folder, file), Report)));

        Assert.Equal(files.Select(file => "Open " + file), _reports.Select(report => report.Action));
        // The third report, for the blank title, comes from the chart data rules as an
        // ArgumentException.
        Assert.IsAssignableFrom<ArgumentException>(_reports[2].Exception);
    }

    private void Report(Exception exception, string action) => _reports.Add((exception, action));
}
