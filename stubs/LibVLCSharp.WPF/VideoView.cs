// Stand-in for LibVLCSharp.WPF's VideoView, which no registry here serves. It only holds the
// MediaPlayer the window hands it; it draws no video.
using System.Windows.Controls;
using LibVLCSharp.Shared;

namespace LibVLCSharp.WPF
{
    public class VideoView : ContentControl
    {
        public MediaPlayer? MediaPlayer { get; set; }
    }
}
