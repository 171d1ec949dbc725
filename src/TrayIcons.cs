/*
 * Paints the two tray icons once, when the type is first used. Each is a filled gamepad outline in
 * one colour with dark cut-outs, drawn on a 32 px bitmap. The bitmap is turned into a native icon
 * handle, copied into a managed Icon, and the native handle is then destroyed.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;

namespace LantaVex;

/// <summary>
/// A vector gamepad painted at 32 px for the tray, coloured by the state:
/// grey when no phone is connected, green when one is.
/// No assets scattered over the disk.
/// </summary>
internal static class TrayIcons
{
    public static Icon Waiting { get; } = Draw(Color.FromArgb(154, 166, 184));
    public static Icon Connected { get; } = Draw(Color.FromArgb(67, 209, 122));

    private static Icon Draw(Color color)
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            using var body = new GraphicsPath();
            // Two side ellipses, a centre rectangle and a top ellipse make up the body outline.
            body.AddEllipse(1, 9, 14, 20);
            body.AddEllipse(17, 9, 14, 20);
            body.AddRectangle(new RectangleF(7, 8, 18, 13));
            body.AddEllipse(5, 6, 22, 10);
            using var brush = new SolidBrush(color);
            using (var region = new Region(body))
            {
                g.FillRegion(brush, region);
                using var cut = new SolidBrush(Color.FromArgb(16, 24, 40));
                // Two crossing rectangles form a plus shape, and two small circles are added on
                // the other side.
                g.FillRectangle(cut, 6, 13, 7, 3);
                g.FillRectangle(cut, 8, 11, 3, 7);
                g.FillEllipse(cut, 21, 11, 4, 4);
                g.FillEllipse(cut, 24, 15, 4, 4);
            }
        }
        // GetHicon makes a native handle that the caller must free. FromHandle does not take
        // ownership, so Clone makes an independent copy before DestroyIcon releases the handle.
        var hicon = bitmap.GetHicon();
        try
        {
            using var icon = Icon.FromHandle(hicon);
            return (Icon)icon.Clone();
        }
        finally
        {
            DestroyIcon(hicon);
        }
    }

    [DllImport("user32.dll")]
    private static extern bool DestroyIcon(IntPtr handle);
}
