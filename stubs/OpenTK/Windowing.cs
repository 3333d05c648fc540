// Stand-in for OpenTK.Windowing.Common 4 (not served here): the context settings that the views name.
namespace OpenTK.Windowing.Common;

/// <summary>
/// Only OpenGL here; OpenTK also defines NoAPI and OpenGLES.
/// </summary>
public enum ContextAPI
{
    OpenGL
}

public enum ContextProfile
{
    Core
}
