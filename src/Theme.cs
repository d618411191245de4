using System.Drawing;
using System.Windows.Forms;

namespace PrivaFen;

/// <summary>The shared look of PrivaFen's windows.</summary>
internal static class Theme {
    public static readonly Color Paper = Color.FromArgb(246, 244, 239), Ink = Color.FromArgb(32, 36, 44), Muted = Color.FromArgb(118, 122, 130);
    public static Font Font(float size, FontStyle style = FontStyle.Regular) => new("Segoe UI", size, style);
    /// <summary>A max above 0 wraps the text at that width in pixels.</summary>
    public static Label Label(string text, float size, bool bold = false, int max = 0) => new() {
        Text = text, AutoSize = true, Font = Font(size, bold ? FontStyle.Bold : FontStyle.Regular), ForeColor = Ink,
        MaximumSize = new(max, 0),
    };
    public static Button Button(string text) => new() {
        Text = text, AutoSize = true, Font = Font(12), ForeColor = Ink, BackColor = Color.White, Padding = new(10, 4, 10, 4),
    };
}
