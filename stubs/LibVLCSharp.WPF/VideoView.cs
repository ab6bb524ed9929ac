// Stand-in for LibVLCSharp.WPF's VideoView, whose package is not served here. It is the surface a
// renderer draws on and is not rebuilt: a plain ContentControl that holds the MediaPlayer it is given.
using System.Windows.Controls;

namespace LibVLCSharp.WPF;

public class VideoView : ContentControl
{
    public LibVLCSharp.Shared.MediaPlayer MediaPlayer { get; set; }
}
