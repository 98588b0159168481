/*
 * Tree node for one defined theme element. It draws that element live in the extra columns: column
 * 1 shows the background, column 2 shows sample text, and column 3 shows the true part size.
 */
using VallaVio.Shared.Controls;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.VisualStyles;

namespace ThemeElementExplorer;

class StyleElementNode: PineappleTreeNode
{
    readonly VisualStyleRenderer renderer;
    /// <summary>
    /// Row height at 96 DPI. MeasureNodeHeight scales it, so 144 DPI gives 36 px.
    /// </summary>
    const int HEIGHT = 24;

    public StyleElementNode(VisualStyleRenderer renderer, string text): base(text)
    {
        this.renderer = renderer;
        ToolTipText = $"Class: {renderer.Class}\nPart: {renderer.Part}\nState: {renderer.State}";
    }

    public VisualStyleRenderer Renderer => renderer;

    public override int MeasureNodeHeight(Graphics g, int x, int width)
    {
        return (int)(HEIGHT * (g.DpiX / 96f));
    }

    protected override void DrawCell(Graphics g, Rectangle bounds, Color foreColor, PineappleTreeColumn column, string? text, Font? font, int highlightIndex,
        int columnIndex)
    {
        // Columns 1 to 3 ignore the placeholder subitem text and draw from the renderer instead.
        // Column 0 and any other column fall back to normal text drawing.
        switch (columnIndex)
        {
            case 1:
                renderer.DrawBackground(g, bounds);
                break;

            case 2:
                // The rectangle is 2 px shorter than the cell.
                renderer.DrawText(g, new Rectangle(bounds.X, bounds.Y, bounds.Width, bounds.Height-2),
                    "Text", false, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
                break;

            case 3:
                // ThemeSizeType.True asks for the part's unscaled size. It is shown as text such
                // as "13x13".
                Size size = renderer.GetPartSize(g, ThemeSizeType.True);
                base.DrawCell(g, bounds, foreColor, column, $"{size.Width}x{size.Height}", font,
                    highlightIndex, columnIndex);
                break;

            default:
                base.DrawCell(g, bounds, foreColor, column, text, font, highlightIndex, columnIndex);
                break;
        }
    }
}
