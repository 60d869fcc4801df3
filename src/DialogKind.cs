namespace NvrViewer;

/// <summary>What a MessageWindow is for; it sets the glyph and its colour.</summary>
public enum DialogKind
{
    Info,
    Warning,
    Question,
}
