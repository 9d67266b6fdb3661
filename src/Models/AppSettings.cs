namespace DeskNote.Models;

/// <summary>
/// Everything about the note's window and look that is kept between runs.
/// </summary>
public class AppSettings
{
    public bool IsVisible { get; set; } = true;
    public bool IsLocked { get; set; }

    // NaN means no position has been stored yet; MainWindow then picks its default spot.
    public double Left { get; set; } = double.NaN;
    public double Top { get; set; } = double.NaN;
    public double Width { get; set; } = 340;
    public double Height { get; set; } = 440;

    // Any text that WPF's ColorConverter reads.
    public string BackgroundColor { get; set; } = "#FFF8C5";
    public string TextColor { get; set; } = "#2B2619";
    public string AccentColor { get; set; } = "#D99B00";

    /// <summary>Opacity of the card's background as a percentage, 0 to 100.</summary>
    public double BackgroundOpacity { get; set; } = 90;
    public double FontSize { get; set; } = 14;

    /// <summary>0 is the notes tab, 1 the todo tab.</summary>
    public int ActiveTab { get; set; }
    public bool AutoFadeToolbar { get; set; } = true;
}
