/*
 * Paints a fixed-size round badge: a disc in the given fill with a centred mark on top. A check
 * mark is drawn as an icon glyph when the icon font lookup succeeds; any other mark is drawn as
 * plain text. The accessible name is derived from the mark so screen readers announce its meaning.
 */
using System.Drawing;
using System.Windows.Forms;

internal sealed class StepBadge : Control
{
    private readonly string mark;
    private readonly Color fill;

    public StepBadge(string mark, Color fill)
    {
        this.mark = mark;
        this.fill = fill;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint |
            ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw, true);
        Size = new Size(Ui.S(28), Ui.S(28));
        Margin = Ui.P(0, 2, 0, 0);
        AccessibleRole = AccessibleRole.Graphic;
        // Marks other than the three symbols are read as step numbers, so "3" becomes "Step 3".
        AccessibleName = mark == "✓" ? "Done" : mark == "!" ? "Needs attention"
            : mark == "?" ? "Unknown" : "Step " + mark;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // The whole rectangle is cleared first so the corners outside the disc are repainted on
        // every paint.
        g.Clear(Ui.Under(this));
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        using (SolidBrush b = new SolidBrush(fill))
            g.FillEllipse(b, 0, 0, Width - 1, Height - 1);
        // When the icon lookup returns null, the literal check character is drawn in the text font
        // instead.
        bool done = mark == "✓" && Ui.Icon(10) != null;
        TextRenderer.DrawText(g, done ? "\uE73E" : mark, done ? Ui.Icon(10.5f) : Ui.Semi(10),
            ClientRectangle, Ui.OnAccent, TextFormatFlags.HorizontalCenter |
            TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix);
    }
}
