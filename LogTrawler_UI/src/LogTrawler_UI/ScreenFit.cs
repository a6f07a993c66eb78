namespace LogTrawler_UI;

/// <summary>
/// Sizes and places a window when it is shown: its design size, cut down to the working area of
/// its target screen but never below its minimum, centred over its owner when there is one,
/// otherwise in that working area, and kept inside it.
/// </summary>
internal static class ScreenFit
{
    /// <summary>The screen to fit: its working area, and the owner's bounds to centre over
    /// (null = centre in the working area).</summary>
    internal readonly struct Target(Rectangle workingArea, Rectangle? ownerBounds)
    {
        public Rectangle WorkingArea { get; } = workingArea;
        public Rectangle? OwnerBounds { get; } = ownerBounds;
    }

    /// <summary>
    /// Size.Empty as the minimum means none. The target is asked for when the window loads, since
    /// a dialog's owner is only known once it is shown.
    /// </summary>
    public static void Init(Form form, Size size, Size minimum, Func<Form, Target> target)
    {
        form.StartPosition = FormStartPosition.Manual;
        form.MinimumSize = minimum;
        form.Size = size;
        form.Load += (_, _) => form.Bounds = Place(size, minimum, target(form));
    }

    /// <summary>Where a window of this size goes on the target.</summary>
    internal static Rectangle Place(Size size, Size minimum, Target target)
    {
        var area = target.WorkingArea;
        var width = Math.Max(Math.Min(size.Width, area.Width), minimum.Width);
        var height = Math.Max(Math.Min(size.Height, area.Height), minimum.Height);
        var around = target.OwnerBounds ?? area;
        // Centred, then pushed back inside the working area; a window larger than the area keeps
        // its top-left corner (and its title bar) on screen.
        var x = Math.Max(area.Left, Math.Min(around.Left + (around.Width - width) / 2, area.Right - width));
        var y = Math.Max(area.Top, Math.Min(around.Top + (around.Height - height) / 2, area.Bottom - height));
        return new Rectangle(x, y, width, height);
    }
}
