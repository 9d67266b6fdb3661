namespace DeskNote.Native;

/// <summary>
/// The edge or corner of the note that a resize border drags.
/// </summary>
public enum ResizeEdge
{
    Top,
    Bottom,
    Left,
    Right,
    TopLeft,
    TopRight,
    BottomLeft,
    BottomRight
}
