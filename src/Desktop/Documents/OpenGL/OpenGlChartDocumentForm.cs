/*
 * A WinForms document window that shows a live OpenGL chart in one tab, with a PNG export tab and
 * an About tab beside it. Data comes in through the constructor or SetData. SetData moves the call
 * onto the UI thread, passes the data to the chart view and refreshes the title and the suggested
 * export path. An export reads the path, quality and aspect choices and sizes the image through
 * GetDimensions. It then takes the chart's current data and camera on the UI thread and renders on
 * a worker task through OpenGlChartPngExporter, while a flag blocks overlapping exports. A
 * cancellation source that is cancelled when the form closes is passed to that worker task.
 */
using OpenTK.GLControl;

namespace Desktop.Documents.OpenGL;

public sealed class OpenGlChartDocumentForm : Form
{
    private readonly OpenGlChartView _chart;
    private readonly Action<Exception, string> _exceptionReporter;
    /// <summary>
    /// Set only after export input passes validation and cleared in ExportAsync's finally block. It
    /// ignores repeat clicks during an export and stops SetData from rewriting the path text
    /// meanwhile.
    /// </summary>
    private bool _exporting;
    private readonly TextBox _exportPath = new()
    {
        Dock = DockStyle.Top,
        PlaceholderText = "PNG output path"
    };
    private readonly ComboBox _aspectRatio = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 160
    };
    private readonly ComboBox _quality = new()
    {
        DropDownStyle = ComboBoxStyle.DropDownList,
        Width = 120
    };
    private readonly Label _exportStatus = new()
    {
        Dock = DockStyle.Bottom,
        AutoSize = true,
        Text = "PNG exports render a high-resolution view from the current chart data and camera."
    };
    /// <summary>
    /// Cancelled and disposed in FormClosed. Its token goes to Task.Run, and an
    /// OperationCanceledException is swallowed only when this source has been cancelled.
    /// </summary>
    private readonly CancellationTokenSource _lifetime = new();

    public OpenGlChartDocumentForm(
        OpenGlChartData data,
        Action<Exception, string> exceptionReporter)
    {
        ArgumentNullException.ThrowIfNull(data);
        ArgumentNullException.ThrowIfNull(exceptionReporter);
        _exceptionReporter = exceptionReporter;
        Text = $"3D OpenGL Chart - {data.Title}";
        Size = new Size(1100, 780);
        _chart = new OpenGlChartView(data);
        // Render failures from the view go to the reporter with a fixed context label.
        _chart.RenderFailed += exception =>
            _exceptionReporter(exception, "Render OpenGL chart");
        TabControl tabs = new() { Dock = DockStyle.Fill };
        TabPage chartPage = new("3D Chart");
        chartPage.Controls.Add(_chart);
        tabs.TabPages.Add(chartPage);
        tabs.TabPages.Add(CreateExportPage());
        tabs.TabPages.Add(new TabPage("About")
        {
            Controls = {
                new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    ReadOnly = true,
                    Text = "This document renders live 3D data with OpenTK and "
                        + "OpenTK.GLControl. The linked document can call SetData "
                        + "whenever its values change. Use the top-right orientation "
                        + "cube or view buttons to rotate, drag the chart to pan, and "
                        + "use the mouse wheel to zoom. PNG export uses the current "
                        + "chart data, view angle, zoom, and pan."
                }
            }
        });
        Controls.Add(tabs);
        // The default path is the Pictures folder plus the cleaned title plus "-4k.png", which
        // matches the 4K quality picked below. On Windows, for example, the title "Sales: Q1"
        // gives "Sales_ Q1-4k.png".
        _exportPath.Text = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
            $"{SafeFileName(data.Title)}-4k.png");
        // CreateExportPage has already run at this point and filled both combo boxes. Index 2 is
        // "4K - 4096 px" and index 0 is 16:9; setting these before the items exist would throw.
        _quality.SelectedIndex = 2;
        _aspectRatio.SelectedIndex = 0;
        FormClosed += (_, _) =>
        {
            _lifetime.Cancel();
            _lifetime.Dispose();
        };
    }

    /// <summary>Gets the chart data currently displayed by the OpenGL view.</summary>
    public OpenGlChartData Data => _chart.Data;

    /// <summary>Replaces the displayed data on the owning UI thread.</summary>
    public void SetData(OpenGlChartData data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Checked before InvokeRequired, so a disposed form throws at once instead of trying to
        // marshal the call.
        if (IsDisposed)
        {
            throw new ObjectDisposedException(nameof(OpenGlChartDocumentForm));
        }
        if (InvokeRequired)
        {
            // Queues the call on the UI thread and returns without waiting. The queued call
            // re-enters SetData, where InvokeRequired is false.
            BeginInvoke(() => SetData(data));
            return;
        }
        _chart.SetData(data);
        Text = $"3D OpenGL Chart - {data.Title}";
        // The suggested path is refreshed only when no export is running. When it is refreshed, it
        // replaces any path the user typed.
        if (!_exporting)
        {
            _exportPath.Text = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),
                $"{SafeFileName(data.Title)}-4k.png");
        }
    }

    private TabPage CreateExportPage()
    {
        TabPage page = new("PNG Export");
        TableLayoutPanel layout = new()
        {
            Dock = DockStyle.Top,
            ColumnCount = 2,
            RowCount = 5,
            Padding = new Padding(18),
            AutoSize = true
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // Each of the five declared rows gets an AutoSize style, though only rows 0 to 3 receive
        // controls.
        for (int row = 0; row < 5; row++)
        {
            layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        }
        layout.Controls.Add(new Label
        {
            Text = "Save PNG to",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Padding = new Padding(0, 8, 8, 8)
        }, 0, 0);
        layout.Controls.Add(_exportPath, 1, 0);
        layout.Controls.Add(new Label
        {
            Text = "Aspect ratio",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Padding = new Padding(0, 8, 8, 8)
        }, 0, 1);
        // The item order must match the index switch in GetDimensions (0 = 16:9 through 4 = 21:9).
        _aspectRatio.Items.AddRange(new object[]
        {
            "16:9 (widescreen)",
            "4:3 (standard)",
            "3:2 (photo)",
            "1:1 (square)",
            "21:9 (ultrawide)"
        });
        layout.Controls.Add(_aspectRatio, 1, 1);
        layout.Controls.Add(new Label
        {
            Text = "Image quality",
            AutoSize = true,
            Anchor = AnchorStyles.Left,
            Padding = new Padding(0, 8, 8, 8)
        }, 0, 2);
        // The item order must match the index switch in ExportAsync (0 = 1024 through 3 = 7680).
        _quality.Items.AddRange(new object[]
        {
            "1K - 1024 px",
            "2K - 2048 px",
            "4K - 4096 px",
            "8K - 7680 px"
        });
        layout.Controls.Add(_quality, 1, 2);
        Button export = new()
        {
            Text = "Export current view as PNG",
            AutoSize = true
        };
        // An async void handler, so ExportAsync catches its own exceptions instead of letting them
        // escape to the message loop.
        export.Click += async (_, _) => await ExportAsync();
        layout.Controls.Add(export, 1, 3);
        RichTextBox notes = new()
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            Text = "The selected resolution is the image's longest dimension "
                + "(8K = 7680 pixels). Export preserves the chart's current "
                + "rotation, pan, and zoom. At 8K, allow additional time and "
                + "memory for rendering."
        };
        // The Fill control is added first and the docked controls after it. WinForms docks
        // later-added controls first, so the notes box gets the space left below the layout and
        // above the status label.
        Panel exportRoot = new() { Dock = DockStyle.Fill };
        exportRoot.Controls.Add(notes);
        exportRoot.Controls.Add(_exportStatus);
        exportRoot.Controls.Add(layout);
        page.Controls.Add(exportRoot);
        return page;
    }

    private async Task ExportAsync()
    {
        // A click during a running export does nothing.
        if (_exporting)
        {
            return;
        }
        try
        {
            string path;
            try
            {
                path = _exportPath.Text.Trim();
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new ArgumentException(
                        "Enter a full output path for the PNG image.");
                }
                // For example, "chart" becomes "chart.png", while "chart.PNG" is kept as it is.
                if (!path.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                {
                    path += ".png";
                }
                // The quality index becomes the longest image side in pixels. With no selection
                // (-1), the switch throws, and the exception is reported through
                // _exceptionReporter rather than shown as a warning.
                int longestSide = _quality.SelectedIndex switch
                {
                    0 => 1024,
                    1 => 2048,
                    2 => 4096,
                    3 => 7680,
                    _ => throw new InvalidOperationException(
                        "Select an image quality before exporting.")
                };
                (int width, int height) = GetDimensions(
                    longestSide,
                    _aspectRatio.SelectedIndex);
                // A relative path is resolved against the process's current directory. Invalid
                // paths throw ArgumentException, NotSupportedException or PathTooLongException,
                // which are shown below as warnings.
                string fullPath = Path.GetFullPath(path);
                string? directory = Path.GetDirectoryName(fullPath);
                // The target folder must already exist; nothing here creates it.
                if (directory == null || !Directory.Exists(directory))
                {
                    throw new ArgumentException(
                        "Choose a PNG output path in an existing folder.",
                        nameof(path));
                }
                // The data and camera are read on the UI thread before the worker starts, so the
                // worker never touches the control.
                OpenGlChartData data = _chart.Data;
                OpenGlCameraState camera = _chart.Camera;
                // Set only after every check has passed; the outer finally clears it on every
                // path.
                _exporting = true;
                _exportStatus.Text = $"Rendering {width:N0} × {height:N0} pixels...";
                // The token cancels the work only if it has not started yet. After the await,
                // WinForms resumes on the UI thread, so the status label can be updated directly.
                await Task.Run(
                    () => OpenGlChartPngExporter.Export(
                        fullPath,
                        width,
                        height,
                        data,
                        camera),
                    _lifetime.Token);
                _exportStatus.Text =
                    $"Saved {width:N0} × {height:N0} PNG to {fullPath}";
                Serilog.Log.Information(
                    "Exported OpenGL chart {ChartTitle} to {ImagePath} at {ImageWidth}x{ImageHeight}",
                    data.Title,
                    fullPath,
                    width,
                    height);
            }
            catch (OperationCanceledException) when (_lifetime.IsCancellationRequested)
            {
            }
            catch (Exception exception) when (
                exception is ArgumentException
                or NotSupportedException
                or PathTooLongException)
            {
                // Input and path problems are shown in the status label, with no error report.
                _exportStatus.Text = $"Warning: {exception.Message}";
            }
            catch (Exception exception)
            {
                // Any other failure, including errors thrown by the exporter, goes to the
                // reporter.
                _exceptionReporter(exception, "Export OpenGL chart to PNG");
            }
        }
        finally
        {
            // Runs even when validation throws before the flag was set, which leaves the flag
            // false.
            _exporting = false;
        }
    }

    private static (int width, int height) GetDimensions(
        int longestSide,
        int aspectIndex)
    {
        // Each index pairs with the combo box item at the same position.
        var (widthRatio, heightRatio) = aspectIndex switch
        {
            0 => (16, 9),
            1 => (4, 3),
            2 => (3, 2),
            3 => (1, 1),
            4 => (21, 9),
            _ => throw new InvalidOperationException(
                "Select an aspect ratio before exporting.")
        };
        // The longest side goes to the larger ratio term. For 16:9 at 4096, the height is
        // round(4096×9/16) = 2304. For 21:9 at 7680, it is round(3291.43) = 3291, and 1:1 gives a
        // square. None of the five ratios is taller than it is wide, so only the second branch is
        // reached.
        return widthRatio < heightRatio
            ? (
                (int)Math.Round(longestSide * (double)widthRatio / heightRatio),
                longestSide)
            : (
                longestSide,
                (int)Math.Round(longestSide * (double)heightRatio / widthRatio));
    }

    private static string SafeFileName(string title)
    {
        // Each character that is invalid in a file name on the current platform becomes '_', and
        // the result is then trimmed. An empty or whitespace-only result falls back to "3d-chart".
        string name = string.Concat(
            from character in title
            select Path.GetInvalidFileNameChars().Contains(character)
                ? '_'
                : character).Trim();
        return string.IsNullOrWhiteSpace(name) ? "3d-chart" : name;
    }
}
