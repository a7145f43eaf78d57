/*
 * Lays out a row as a three-column table: a fixed 44-unit badge column, a text column that takes
 * all remaining width, and a column sized to its action. Both rows size to their content. The row
 * paints its own bottom hairline, indented to the width of the badge column.
 */
using System.Drawing;
using System.Windows.Forms;

// One numbered step: badge · message + detail · action. Rows are separated by
// hairlines.
internal sealed class StepRow : TableLayoutPanel
{
    public Control Action;
    public FlowLayoutPanel TextBlock;
    /// <summary>
    /// Read on every paint; set it to false to leave the bottom line out.
    /// </summary>
    public bool Divider = true;

    public StepRow()
    {
        ColumnCount = 3; RowCount = 2; AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        BackColor = Ui.Card; Margin = Padding.Empty;
        Padding = Ui.P(0, 12, 0, 12);
        // ResizeRedraw forces a full repaint on resize, so the line is redrawn at the new width
        // instead of leaving the old one behind.
        DoubleBuffered = true; ResizeRedraw = true;
        ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, Ui.S(44)));
        ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
        RowStyles.Add(new RowStyle(SizeType.AutoSize));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        if (!Divider) return;
        using (Pen p = new Pen(Ui.Divider))
            e.Graphics.DrawLine(p, Ui.S(44), Height - 1, Width, Height - 1);
    }
}
