/*
 * Stand-in for Windows' WinRT API: the namespaces the app imports without calling into them
 * (Windows.Graphics.Capture, Windows.Media.Transcoding). A namespace exists only with a type in it,
 * so each holds one internal marker.
 */
namespace Windows.Graphics.Capture { internal static class Marker { } }
namespace Windows.Media.Transcoding { internal static class Marker { } }
