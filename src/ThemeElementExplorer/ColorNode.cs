/*
 * Tree node that shows one color property. It paints its selection background and text, then fills
 * a swatch of the stored color, offset and sized for the current DPI.
 */
using VallaVio.Shared.Controls;
using System.Drawing;
using System.Windows.Forms;

namespace ThemeElementExplorer;

class ColorNode: PineappleTreeNode
{
    Color color;

    public ColorNode(string text, Color color): base(text)
    {
        this.color = color;
    }

    public override void DrawNode(Graphics g, Rectangle bounds, ListItemRenderFlags flags)
    {
        Color sForeColor;

        if (CanUseThemesRenderer())
            DrawThemedSelection(g, bounds, flags, out sForeColor);
        else
            DrawSelection(g, bounds, flags, out sForeColor);

        // text
        TextRenderer.DrawText(g, Text, TreeView.Font, bounds, sForeColor, TextFormatFlags.VerticalCenter);

        // rectangle
        float dpi = g.DpiX / 96f;
        // At 144 DPI the factor is 1.5, so the swatch starts 300 px right of the row's left edge
        // and is 150 px wide. It is inset 1 px at the top and bottom.
        using(Brush brush = new SolidBrush(color))
            g.FillRectangle(brush, bounds.X+(200*dpi), bounds.Y+1, 100*dpi, bounds.Height-2);
    }
}
