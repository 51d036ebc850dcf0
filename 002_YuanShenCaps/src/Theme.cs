/*
 * A shared palette and rounded-rectangle painting used by owner-drawn controls. Each control first
 * clears with Backdrop, the colour of what sits behind it, so the pixels outside its rounded
 * corners blend with the parent. SoftButton chooses fill and text colours from its state flags and
 * scales radius, strokes and font by UiScale. SmoothLabel aligns its text from ContentAlignment
 * bits and can draw a status dot. Card paints a rounded panel whose Fill becomes the backdrop for
 * its children.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Windows.Forms;

/// <summary>UI 主题：配色、字体、圆角绘制。</summary>
internal static class Theme
{
    // 微软雅黑
    internal const string FontName = "Microsoft YaHei UI";

    internal static readonly Color Surface = Color.FromArgb(246, 248, 244);
    internal static readonly Color Card = Color.White;
    internal static readonly Color Line = Color.FromArgb(222, 231, 221);
    internal static readonly Color Ink = Color.FromArgb(24, 63, 54);
    internal static readonly Color Muted = Color.FromArgb(101, 124, 113);
    internal static readonly Color Faint = Color.FromArgb(146, 164, 154);
    internal static readonly Color Accent = Color.FromArgb(30, 132, 106);          // 主色 #1E846A
    internal static readonly Color AccentHover = Color.FromArgb(24, 116, 93);
    internal static readonly Color AccentPressed = Color.FromArgb(18, 98, 78);
    internal static readonly Color Mint = Color.FromArgb(222, 242, 225);
    internal static readonly Color Soft = Color.FromArgb(236, 244, 237);
    internal static readonly Color SoftHover = Color.FromArgb(224, 238, 227);
    internal static readonly Color SoftPressed = Color.FromArgb(210, 229, 215);
    internal static readonly Color Disabled = Color.FromArgb(234, 237, 233);
    internal static readonly Color Field = Color.FromArgb(250, 252, 249);
    internal static readonly Color FieldBorder = Color.FromArgb(204, 219, 207);
    internal static readonly Color FieldHover = Color.FromArgb(166, 195, 176);
    internal static readonly Color Warning = Color.FromArgb(178, 112, 18);
    internal static readonly Color WarningSoft = Color.FromArgb(253, 245, 229);
    internal static readonly Color WarningLine = Color.FromArgb(240, 221, 184);
    internal static readonly Color Danger = Color.FromArgb(184, 70, 56);

    /// <summary>
    /// side is the corner arc's diameter, limited to twice the radius and to the shorter edge.
    /// Example: a 100×30 rect with radius 10 gives side 20, but radius 40 gives side 30, i.e. full
    /// semicircular ends. The 0.1 floor keeps AddArc from getting a zero size.
    /// </summary>
    internal static GraphicsPath RoundPath(RectangleF rect, float radius)
    {
        var path = new GraphicsPath();
        float side = System.Math.Max(0.1f, System.Math.Min(radius * 2, System.Math.Min(rect.Width, rect.Height)));
        path.AddArc(rect.Left, rect.Top, side, side, 180, 90);
        path.AddArc(rect.Right - side, rect.Top, side, side, 270, 90);
        path.AddArc(rect.Right - side, rect.Bottom - side, side, side, 0, 90);
        path.AddArc(rect.Left, rect.Bottom - side, side, side, 90, 90);
        path.CloseFigure();
        return path;
    }

    /// <summary>
    /// A colour with alpha 0, such as Color.Empty, skips that part, so it means "no fill" or "no
    /// border".
    /// </summary>
    internal static void Box(Graphics graphics, RectangleF rect, float radius, Color fill, Color border, float borderWidth = 1f)
    {
        using (var path = RoundPath(rect, radius))
        {
            if (fill.A > 0)
            {
                using (var brush = new SolidBrush(fill)) { graphics.FillPath(brush, path); }
            }
            if (border.A > 0)
            {
                using (var pen = new Pen(border, borderWidth)) { graphics.DrawPath(pen, path); }
            }
        }
    }

    /// <summary>
    /// Example: a label inside a Card gets Card.Fill, not the panel's BackColor. A control with no
    /// parent falls back to Surface.
    /// </summary>
    internal static Color Backdrop(Control control)
    {
        var card = control.Parent as Card;
        return card != null ? card.Fill : (control.Parent != null ? control.Parent.BackColor : Surface);
    }
}

/// <summary>
/// Plain data holder with no logic of its own.
/// </summary>
internal sealed class LayoutInfo
{
    internal Rectangle Bounds;
    internal float FontPixels;
    internal FontStyle Style;
    internal AnchorStyles Anchor;
}

/// <summary>自绘滑顺按钮：圆角胶囊 + 平滑文字，深绿 / 浅薄荷两种风格。</summary>
internal sealed class SoftButton : System.Windows.Forms.Button, IScaled
{
    public float UiScale { get; set; }
    /// <summary>
    /// Paint precedence is disabled, then Primary, Quiet, Checked, and finally the default soft
    /// style.
    /// </summary>
    internal bool Primary, Quiet, Placeholder, Checked;
    /// <summary>
    /// Base size, multiplied by UiScale at paint time.
    /// </summary>
    internal float TextPixels = 14f;
    private bool hovered, pressed;

    internal SoftButton()
    {
        UiScale = 1f;
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderSize = 0;
        Cursor = Cursors.Hand;
        // OnPaint draws everything itself, double-buffered so that hover and press repaints do not
        // flicker.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }

    protected override void OnMouseEnter(System.EventArgs e)
    {
        hovered = true;
        Invalidate();
        base.OnMouseEnter(e);
    }

    protected override void OnMouseLeave(System.EventArgs e)
    {
        // Leaving also clears pressed, so dragging off the button drops the pressed look.
        hovered = pressed = false;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // Only the left button shows the pressed look.
        if (e.Button == MouseButtons.Left)
        {
            pressed = true;
            Invalidate();
        }
        base.OnMouseDown(e);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        pressed = false;
        Invalidate();
        base.OnMouseUp(e);
    }

    protected override void OnEnabledChanged(System.EventArgs e)
    {
        Invalidate();
        base.OnEnabledChanged(e);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clears to the parent's colour so the corners outside the capsule match it.
        g.Clear(Theme.Backdrop(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;

        Color fill, ink;
        if (!Enabled)
        {
            fill = Quiet ? Color.Empty : Theme.Disabled;   // 次级按钮禁用时透明
            ink = Theme.Faint;
        }
        else if (Primary)
        {
            fill = pressed ? Theme.AccentPressed : hovered ? Theme.AccentHover : Theme.Accent;
            ink = Color.White;
        }
        else if (Quiet)
        {
            fill = pressed ? Theme.SoftPressed : hovered ? Theme.Soft : Color.Empty;   // 通透：悬停才显底色
            ink = Theme.Accent;
        }
        else if (Checked)
        {
            fill = pressed ? Theme.SoftPressed : Theme.Mint;      // 当前选中的分段/选项
            ink = Theme.Accent;
        }
        else
        {
            fill = pressed ? Theme.SoftPressed : hovered ? Theme.SoftHover : Theme.Soft;
            ink = Placeholder ? Theme.Faint : Theme.Ink;
        }
        // The half-pixel offset centres 1 px strokes on pixels, and the −1 keeps the right and
        // bottom edges inside the control.
        var rect = new RectangleF(0.5f, 0.5f, Width - 1, Height - 1);
        // 圆角随缩放跟进：基准半径 10px，最多半高
        float radius = System.Math.Min(rect.Height / 2f, 10f * UiScale);
        // 选中状态加主色描边
        bool outlined = Checked && Enabled && !Primary;
        float borderW = 1.2f * UiScale;
        // The outline is inset by half its width so the whole stroke stays inside the control.
        Theme.Box(g, outlined ? RectangleF.Inflate(rect, -borderW / 2f, -borderW / 2f) : rect, radius, fill, outlined ? Theme.Accent : Color.Empty, borderW);
        // The focus ring sits 1.5×scale inside. Its radius shrinks by the same amount to stay
        // concentric, but never below 1.
        if (Focused && ShowFocusCues)
        {
            float focusWidth = 1.5f * UiScale;
            Theme.Box(g, RectangleF.Inflate(rect, -focusWidth, -focusWidth),
                System.Math.Max(1f, radius - focusWidth), Color.Empty, Primary ? Color.White : Theme.Accent, 1.5f * UiScale);
        }
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        // Example: 14 px at scale 1.25 draws a 17.5 px bold font.
        using (var font = new Font(Theme.FontName, TextPixels * UiScale, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var brush = new SolidBrush(ink))
        using (var sf = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
        {
            // Text is drawn on a single line, centred on the whole control and cut with an
            // ellipsis.
            g.DrawString(Text, font, brush, new RectangleF(0, 0, Width, Height), sf);
        }
    }
}

/// <summary>平滑文字标签。带 Dot 时左侧画状态圆点。</summary>
internal sealed class SmoothLabel : System.Windows.Forms.Label
{
    /// <summary>
    /// Color.Empty means no dot is drawn.
    /// </summary>
    internal System.Drawing.Color Dot = System.Drawing.Color.Empty;

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Theme.Backdrop(this));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.TextRenderingHint = TextRenderingHint.AntiAliasGridFit;
        // ContentAlignment is a bit set: the top row is 1, 2 and 4, the middle row 16, 32 and 64,
        // and the bottom row 256, 512 and 1024. Masking with 112 (16|32|64) detects the middle
        // row.
        int align = (int)TextAlign;
        bool vCenter = (align & 112) != 0, vBottom = (align & ((int)ContentAlignment.BottomLeft | (int)ContentAlignment.BottomCenter | (int)ContentAlignment.BottomRight)) != 0;
        bool hCenter = (align & (2 | 32 | 512)) != 0, hRight = (align & (4 | 64 | 1024)) != 0;   // Center/Right 各三行
        var bounds = new RectangleF(0, 0, Width, Height);
        if (Dot.A > 0)
        {
            // Example: an em of 20 gives a 7.6 px dot. The text then shifts right by 7.6 + 9 =
            // 16.6 px, with its width reduced by the same amount.
            float em = Font.GetHeight(g);
            float d = em * 0.38f;
            float top = vCenter ? (Height - em) / 2f : 0f;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            using (var brush = new SolidBrush(Dot))
            {
                g.FillEllipse(brush, 1f, top + (em - d) / 2f, d, d);
            }
            bounds.X += d + em * 0.45f;
            bounds.Width -= d + em * 0.45f;
        }
        using (var brush = new SolidBrush(ForeColor))
        using (var sf = new StringFormat())
        {
            sf.Alignment = hRight ? StringAlignment.Far : hCenter ? StringAlignment.Center : StringAlignment.Near;
            sf.LineAlignment = vCenter ? StringAlignment.Center : vBottom ? StringAlignment.Far : StringAlignment.Near;
            sf.Trimming = StringTrimming.EllipsisCharacter;
            g.DrawString(Text, Font, brush, bounds, sf);
        }
    }
}

/// <summary>圆角白色卡片面板。</summary>
internal sealed class Card : System.Windows.Forms.Panel, IScaled
{
    public float UiScale { get; set; }
    internal Color Fill = Theme.Card;

    /// <summary>
    /// ResizeRedraw repaints the whole panel on resize so the corners do not smear.
    /// </summary>
    internal Card() { UiScale = 1f; DoubleBuffered = true; SetStyle(ControlStyles.ResizeRedraw, true); }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Theme.Backdrop(this));
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // The corner radius scales with UiScale, but the border stays 1 px.
        Theme.Box(e.Graphics, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), 14f * UiScale, Fill, Theme.Line, 1f);
    }
}
