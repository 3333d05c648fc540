// Stand-in for OpenTK.GLControl 4 (not served here). OpenGL itself is not rebuilt: this is a plain
// UserControl without an OpenGL context, so the views' code runs to its end and no pixels are drawn.
using System.Windows.Forms;

namespace OpenTK.GLControl;

/// <summary>The context that a <see cref="GLControl"/> asks for.</summary>
public sealed class GLControlSettings
{
    public Version? APIVersion { get; set; }

    public OpenTK.Windowing.Common.ContextAPI API { get; set; }

    public OpenTK.Windowing.Common.ContextProfile Profile { get; set; }

    public int NumberOfSamples { get; set; }

    public bool IsEventDriven { get; set; }
}

/// <summary>A control whose context is valid once its handle exists and while it isn't disposed.</summary>
public class GLControl : UserControl
{
    /// <summary>Creates the control; the stand-in has no context to configure with the settings.</summary>
    public GLControl(GLControlSettings settings)
    {
    }

    public bool HasValidContext => IsHandleCreated && !IsDisposed;

    public void MakeCurrent()
    {
    }

    public void SwapBuffers()
    {
    }
}
