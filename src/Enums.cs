/*
 * The small enums that the tray, the editor, the plans and the UI kit share.
 */
namespace Valroria
{
    /// <summary>What a capture grabs; TrayApp.StartCapture and Execute switch on it.</summary>
    internal enum CaptureMode { Region, Window, Monitor, AllScreens, Text, Scroll, Repeat }

    /// <summary>The editor's tools, in the order of EditorForm.Hints.</summary>
    internal enum Tool { Select, Arrow, Rect, Ellipse, Line, Pen, Marker, Text, Step, Pixelate, Redact, Spotlight, Callout, Loupe, Stamp, Sticker, Crop }

    /// <summary>The plan a user is on.</summary>
    internal enum PlanTier { Free, Pro, ProMax }

    /// <summary>How a FluentButton is filled.</summary>
    internal enum ButtonKind { Standard, Accent, Subtle }

    /// <summary>Which text colour a FluentLabel takes.</summary>
    internal enum TextRole { Primary, Secondary, Tertiary }
}
