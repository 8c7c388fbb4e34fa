// Stand-in for OpenTK's GLWpfControl, which no registry here serves. It creates no OpenGL
// context, so it never raises Ready or Render and the 3D view stays blank.
using System.Windows.Controls;

namespace OpenTK.Wpf
{
    public class GLWpfControlSettings
    {
        public int MajorVersion { get; set; }
        public int MinorVersion { get; set; }
        public bool RenderContinuously { get; set; }
    }

    public class GLWpfControl : Control
    {
        public event Action? Ready;
        public event Action<TimeSpan>? Render;

        public void Start(GLWpfControlSettings settings)
        {
        }
    }
}
