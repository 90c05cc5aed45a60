/*
 * Builds one tray icon per sync phase on first request and caches it, so repeated status changes
 * reuse the same icon. For locks the dictionary, so concurrent callers build each icon once; Draw
 * renders a 32×32 bitmap with a coloured disc and a white letter and converts it to an icon.
 */
using System.Drawing.Drawing2D;

namespace CalvaZa;

/// <summary>Tray icons drawn in code, one per sync phase: a coloured disc with the letter C.</summary>
internal static class TrayIcons
{
    private static readonly Dictionary<SyncPhase, Icon> Icons = [];

    public static Icon For(SyncPhase phase)
    {
        lock (Icons)
        {
            if (!Icons.TryGetValue(phase, out var icon))
                Icons[phase] = icon = Draw(phase switch
                {
                    SyncPhase.Ok => Color.SeaGreen,
                    SyncPhase.Syncing => Color.DodgerBlue,
                    SyncPhase.Error => Color.Firebrick,
                    _ => Color.Gray
                });
            return icon;
        }
    }

    private static Icon Draw(Color color)
    {
        using var bitmap = new Bitmap(32, 32);
        using (var g = Graphics.FromImage(bitmap))
        using (var brush = new SolidBrush(color))
        using (var font = new Font(FontFamily.GenericSansSerif, 18, FontStyle.Bold, GraphicsUnit.Pixel))
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.Clear(Color.Transparent);
            g.FillEllipse(brush, 1, 1, 30, 30);
            using var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
            g.DrawString("C", font, Brushes.White, new RectangleF(0, 0, 32, 32), format);
        }
        // GetHicon makes a separate icon handle, so the icon remains usable after the bitmap is
        // disposed.
        return Icon.FromHandle(bitmap.GetHicon());
    }
}
