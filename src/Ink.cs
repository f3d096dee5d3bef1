/*
 * The named inks of the chart's palette, in the order ChartRenderer.Color lists them. Wash comes
 * first, so an element that sets no ink is drawn in the faint wash rather than in a text colour.
 */
namespace ChartroomAtSea
{
    internal enum Ink
    {
        Wash, Shade, Line, Grid, GridFine, ToolGold, ToolPurple, ToolGrey, Text, Muted, Accent,
        Land, LandEdge, Town, Rock, Halo, Paper, Disabled, Sheet, LabelHalo, NoteRed, NoteBlue, NoteGreen
    }
}
