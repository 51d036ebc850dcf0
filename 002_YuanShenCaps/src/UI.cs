/*
 * Custom-painted WinForms controls that share the Theme palette and its Box helper for rounded
 * shapes, plus a helper that lists other running windowed processes. RoundedInput wraps a
 * borderless TextBox and paints the border itself. ChipList lays out removable values, collapses
 * what doesn't fit into a "more" chip and a context menu, and raises Removed rather than changing
 * its own list. Pill and MenuRenderer are smaller painted pieces; ChipList's overflow menu uses
 * MenuRenderer. Each painted control clears to Theme.Backdrop first, and sizes in the IScaled
 * controls are multiplied by UiScale.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// A text box with a real radius and rest/hover/focus borders. The editor
// lives on the ground rather than inside it, so every outline is the box's;
// WinForms textboxes can't be rounded or framed on their own.
internal sealed class RoundedInput : Panel, IScaled
{
    /// <summary>
    /// The hosted editor, added as the only child control; LayoutBox sets its bounds.
    /// </summary>
    internal readonly TextBox Box;
    private readonly string placeholder;
    private float scale;
    private bool hovered;

    /// <summary>
    /// Unicode marshalling passes the string lParam as a wide string, which the cue-banner message
    /// needs.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr SendMessage(IntPtr window, int message, IntPtr wParam, string lParam);

    public float UiScale
    {
        get { return scale; }
        // Padding depends on scale, so the editor is re-laid out as soon as the scale changes.
        set { scale = value; LayoutBox(); }
    }

    internal RoundedInput(TextBox box, string placeholder)
    {
        // Starts at 1 so any layout that runs before UiScale is assigned uses unscaled padding.
        scale = 1f;
        Box = box;
        this.placeholder = placeholder;
        DoubleBuffered = true;
        SetStyle(ControlStyles.ResizeRedraw, true);
        Cursor = Cursors.IBeam;
        box.BorderStyle = BorderStyle.None;
        box.BackColor = Theme.Field;
        box.ForeColor = Theme.Ink;
        // EM_SETCUEBANNER: shown while the caption is empty and unfocused.
        box.HandleCreated += delegate { SendMessage(box.Handle, 0x1501, new IntPtr(1), this.placeholder); };
        // The border's colour and thickness come from Box.Focused, so each focus change must
        // repaint the wrapper.
        box.GotFocus += delegate { Invalidate(); };
        box.LostFocus += delegate { Invalidate(); };
        // When the pointer moves from the padding onto the editor, the panel gets MouseLeave
        // first, and this handler sets hover again, so the border stays in its hover colour.
        box.MouseEnter += delegate { SetHover(true); };
        box.MouseLeave += delegate { SetHover(false); };
        Controls.Add(box);
    }

    private void SetHover(bool value)
    {
        hovered = value;
        Invalidate();
    }

    protected override void OnMouseEnter(EventArgs e) { SetHover(true); base.OnMouseEnter(e); }
    protected override void OnMouseLeave(EventArgs e) { SetHover(false); base.OnMouseLeave(e); }

    protected override void OnMouseDown(MouseEventArgs e)
    {
        // So the wrapper never takes focus instead of the field: hits on its
        // padding still type into the caption.
        Box.Focus();
        base.OnMouseDown(e);
    }

    protected override void OnFontChanged(EventArgs e)
    {
        // Pushing the font to the editor first means PreferredHeight reflects the new font when
        // LayoutBox runs.
        Box.Font = Font;
        base.OnFontChanged(e);
        LayoutBox();
    }

    protected override void OnResize(EventArgs e)
    {
        base.OnResize(e);
        LayoutBox();
    }

    // The text box only gets its own height, centred between scaled paddings.
    private void LayoutBox()
    {
        // Example: scale 1.5, Height 40 and PreferredHeight 20 give padX 18, y 10, width Width -
        // 36. Math.Max keeps y at 0 or more and the width at least 1 when the control is too
        // small.
        int padX = (int)Math.Round(12 * scale);
        int height = Box.PreferredHeight;
        Box.SetBounds(padX, Math.Max(0, (Height - height) / 2), Math.Max(1, Width - padX * 2), height);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        // Clearing to the parent's backdrop makes the corners outside the rounded shape blend in.
        g.Clear(Theme.Backdrop(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool focused = Box.Focused;
        // The stroke is centred on the path, so the rectangle is inset by half its thickness. At
        // scale 1.25 a focused border is 2px wide.
        float thickness = (focused ? 1.6f : 1f) * scale;
        RectangleF box = new RectangleF(thickness / 2, thickness / 2, Width - thickness - 0.5f, Height - thickness - 0.5f);
        // Focus takes priority over hover, and hover over the rest colour. The radius grows with
        // scale (9 at 1x).
        Theme.Box(g, box, 9 * scale, Theme.Field, focused ? Theme.Accent : hovered ? Theme.FieldHover : Theme.FieldBorder, thickness);
    }
}

// A run of values, each with its remove control. When they no longer all
// fit in the control's height, a "more" chip takes the last place and opens
// a menu holding the rest.
internal sealed class ChipList : Control, IScaled
{
    /// <summary>
    /// A sentinel that cannot clash with chip indices (0 and up) or with -1, which means nothing is
    /// hit.
    /// </summary>
    private const int MoreChip = -2;

    private readonly List<string> items = new List<string>();
    // Everything that fits gets a cell, so the mouse can find it at once;
    // `visible` is how far the line is allowed to run.
    private readonly List<RectangleF> chips = new List<RectangleF>();
    /// <summary>
    /// Empty whenever every item fits, which also disables the "more" hit test and its painting.
    /// </summary>
    private RectangleF more = RectangleF.Empty;
    /// <summary>
    /// Items from this index on are drawn only as the "more" count and listed in the overflow menu.
    /// </summary>
    private int visible;
    /// <summary>
    /// Holds a chip index, MoreChip, or -1.
    /// </summary>
    private int hovered = -1;
    /// <summary>
    /// Painted in the first row and used as the accessible description when there are no items.
    /// </summary>
    internal string EmptyText = "";
    internal readonly ContextMenuStrip OverflowMenu = new ContextMenuStrip { Renderer = new MenuRenderer() };
    internal event Action<string> Removed;

    public float UiScale { get; set; }

    internal ChipList()
    {
        UiScale = 1f;
        TabStop = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
    }

    /// <summary>
    /// Read-only view; the contents change only through SetItems.
    /// </summary>
    internal IList<string> Items { get { return items.AsReadOnly(); } }

    internal void SetItems(IEnumerable<string> values)
    {
        items.Clear();
        items.AddRange(values);
        // Clears the cached layout so stale cells aren't hit-tested; the next paint or HiddenItems
        // call arranges again. The hover reset stops an old index from landing on a different
        // item.
        chips.Clear();
        more = RectangleF.Empty;
        visible = 0;
        hovered = -1;
        AccessibleDescription = items.Count == 0 ? EmptyText : string.Join("、", items);
        Invalidate();
    }

    internal void Remove(string item)
    {
        // Only raises the event; the item stays shown until SetItems is called again. With no
        // handler attached, a click does nothing.
        if (Removed != null) Removed(item);
    }

    // Arranges now, so the menu always holds the items that are under the
    // cap at that moment rather than at the last paint.
    internal IList<string> HiddenItems
    {
        get
        {
            using (Graphics graphics = CreateGraphics()) Arrange(graphics);
            return items.Skip(visible).ToList();
        }
    }

    // The overflow: what the line couldn't keep, one per row, in the same
    // menu the rest of the panel opens from.
    internal void OpenOverflow()
    {
        // The menu is rebuilt on each open, so its rows match the current hidden items.
        OverflowMenu.Items.Clear();
        OverflowMenu.Font = Font;
        foreach (string item in HiddenItems)
        {
            ToolStripMenuItem menu = new ToolStripMenuItem("移除 " + item) { Padding = new Padding(4, 5, 4, 5) };
            menu.Click += delegate { Remove(item); };
            OverflowMenu.Items.Add(menu);
        }
        // Opens just under the "more" chip, with a scaled 4px gap.
        OverflowMenu.Show(this, Point.Round(new PointF(more.Left, more.Bottom + 4 * UiScale)));
    }

    private static string MoreText(int hidden) { return "还有 " + hidden + " 个…"; }

    // Rows pack each chip at its own width, wrapping at the right edge.
    // Returns the unclipped cells.
    private List<RectangleF> Flow(List<float> widths)
    {
        // Example at scale 1 with Width 200 and widths 90, 90, 90: the chips go at x 0 and 98 (98
        // + 90 = 188 fits), then the third would end at 286 and wraps to y 40. The x > 0 test
        // keeps a chip wider than the control on its own row instead of wrapping it again.
        float height = 32 * UiScale;
        float gap = 8 * UiScale;
        float x = 0, y = 0;
        List<RectangleF> rects = new List<RectangleF>();
        foreach (float w in widths)
        {
            if (x > 0 && x + w > Width) { x = 0; y += height + gap; }
            rects.Add(new RectangleF(x, y, w, height));
            x += w + gap;
        }
        return rects;
    }

    // Chooses how many chips fit within the height, including the "more" chip
    // when some don't, so nothing is drawn over the edge.
    private void Arrange(Graphics g)
    {
        // Each chip is its text width plus 42 scaled pixels (12 of left padding and a 30-wide
        // close cell), capped at Width - 1. OnPaint subtracts the same 42 for the text area.
        List<float> widths = items.Select(delegate(string item) { return Math.Min(Width - 1, g.MeasureString(item, Font).Width + 42 * UiScale); }).ToList();

        // Tries the most chips first, so the first layout that fits keeps as many as possible.
        // Each attempt re-flows every cell from scratch.
        for (int take = items.Count; take >= 0; take--)
        {
            List<float> line = widths.Take(take).ToList();
            int hidden = items.Count - take;
            // The "more" label includes the hidden count, so its width is measured again for each
            // take.
            if (hidden > 0) line.Add(Math.Min(Width - 1, g.MeasureString(MoreText(hidden), Font).Width + 26 * UiScale));
            List<RectangleF> laid = Flow(line);
            // take 0 is always accepted, even if the lone "more" chip overflows, so the loop
            // always ends with a layout. With no items, line is empty and nothing indexes into
            // laid.
            if (take > 0 && laid[laid.Count - 1].Bottom > Height + 0.5f) continue;

            chips.Clear();
            chips.AddRange(laid.Take(take));
            // The "more" chip is always the last cell of the accepted flow.
            more = hidden > 0 ? laid[laid.Count - 1] : RectangleF.Empty;
            visible = take;
            return;
        }
    }

    /// <summary>
    /// The right 30 scaled pixels of a chip, at full height; the cross is drawn inside it, 16px
    /// from the right edge.
    /// </summary>
    private RectangleF CloseArea(RectangleF chip) { return new RectangleF(chip.Right - 30 * UiScale, chip.Top, 30 * UiScale, chip.Height); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Theme.Backdrop(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using (StringFormat center = new StringFormat { LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap })
        {
            // Arranging on every paint lets the layout follow resizes, which ResizeRedraw turns
            // into repaints.
            Arrange(g);

            if (items.Count == 0)
            {
                using (SolidBrush ink = new SolidBrush(Theme.Faint))
                    g.DrawString(EmptyText, Font, ink, new RectangleF(0, 0, Width, 32 * UiScale), center);
                return;
            }

            if (!more.IsEmpty)
            {
                Theme.Box(g, more, more.Height / 2, hovered == MoreChip ? Theme.SoftHover : Theme.Soft, hovered == MoreChip ? Theme.FieldHover : Color.Empty, 1);
                using (SolidBrush ink = new SolidBrush(Theme.Accent))
                using (StringFormat align = new StringFormat(center) { Alignment = StringAlignment.Center })
                    g.DrawString(MoreText(items.Count - visible), Font, ink, more, align);
            }

            for (int i = 0; i < visible; i++)
            {
                RectangleF chip = chips[i];
                bool hot = i == hovered;
                // A soft fill, outlined only while hovered, with a cross in the
                // close cell on the right.
                Theme.Box(g, chip, chip.Height / 2, Theme.Soft, hot ? Theme.FieldHover : Color.Empty, 1);
                using (SolidBrush ink = new SolidBrush(Theme.Ink))
                    g.DrawString(items[i], Font, ink, new RectangleF(chip.Left + 12 * UiScale, chip.Top, chip.Width - 42 * UiScale, chip.Height), center);

                // k is half the length of a cross arm, so each stroke spans 7 scaled pixels.
                float cx = chip.Right - 16 * UiScale, cy = chip.Top + chip.Height / 2, k = 3.5f * UiScale;
                using (Pen cross = new Pen(hot ? Theme.Danger : Theme.Muted, 1.5f * UiScale))
                {
                    g.DrawLine(cross, cx - k, cy - k, cx + k, cy + k);
                    g.DrawLine(cross, cx - k, cy + k, cx + k, cy - k);
                }
            }
        }
    }

    private int HitTest(Point point)
    {
        // Only the "more" chip and each close cell react to the mouse; clicks on a chip's text do
        // nothing. The extra bounds checks keep the index valid if the cells and items disagree.
        if (!more.IsEmpty && more.Contains(point)) return MoreChip;
        for (int i = 0; i < visible && i < chips.Count && i < items.Count; i++)
            if (CloseArea(chips[i]).Contains(point)) return i;
        return -1;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        int index = HitTest(e.Location);
        if (index != hovered)
        {
            hovered = index;
            // The hand cursor marks only these clickable targets.
            Cursor = index == -1 ? Cursors.Default : Cursors.Hand;
            Invalidate();
        }
        base.OnMouseMove(e);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        hovered = -1;
        Invalidate();
        base.OnMouseLeave(e);
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        int index = HitTest(e.Location);
        // The count check stops an empty menu from opening if the "more" cell is left from an
        // earlier layout.
        if (e.Button == MouseButtons.Left && index == MoreChip && items.Count > visible) OpenOverflow();
        else if (e.Button == MouseButtons.Left && index >= 0 && index < items.Count) Remove(items[index]);
        base.OnMouseClick(e);
    }

    protected override void Dispose(bool disposing)
    {
        // The overflow menu is not in Controls, so the base dispose won't release it; it is
        // disposed here.
        if (disposing) OverflowMenu.Dispose();
        base.Dispose(disposing);
    }
}

// A label drawn as a mint pill with its text in the accent colour.
internal sealed class Pill : Control
{
    internal Pill()
    {
        TabStop = false;
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw
            | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        SetStyle(ControlStyles.Selectable, false);
    }

    /// <summary>
    /// The text is drawn only in OnPaint, so a text change must trigger a repaint.
    /// </summary>
    protected override void OnTextChanged(EventArgs e) { Invalidate(); base.OnTextChanged(e); }

    protected override void OnPaint(PaintEventArgs e)
    {
        Graphics g = e.Graphics;
        g.Clear(Theme.Backdrop(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        // A radius of half the height gives fully round ends.
        Theme.Box(g, new RectangleF(0.5f, 0.5f, Width - 1, Height - 1), Height / 2f, Theme.Mint, Color.Empty, 1);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
        using (SolidBrush ink = new SolidBrush(Theme.Accent))
        using (StringFormat center = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            g.DrawString(Text, Font, ink, new RectangleF(0, 0, Width, Height), center);
    }
}

// Dropdown menus: a white panel whose selected item gets a soft rounded
// highlight. `Renderer = new MenuRenderer()`.
internal sealed class MenuRenderer : ToolStripProfessionalRenderer
{
    private sealed class MenuColors : ProfessionalColorTable
    {
        public override Color ToolStripDropDownBackground { get { return Color.White; } }
        public override Color ImageMarginGradientBegin { get { return Color.White; } }
        public override Color ImageMarginGradientMiddle { get { return Color.White; } }
        public override Color ImageMarginGradientEnd { get { return Color.White; } }
        public override Color MenuBorder { get { return Theme.Line; } }
        public override Color MenuItemBorder { get { return Theme.Soft; } }
        public override Color MenuItemSelected { get { return Theme.Soft; } }
        public override Color CheckBackground { get { return Theme.Mint; } }
        public override Color CheckSelectedBackground { get { return Theme.Mint; } }
        public override Color CheckPressedBackground { get { return Theme.Mint; } }
        public override Color SeparatorDark { get { return Theme.Line; } }
        public override Color SeparatorLight { get { return Color.White; } }
    }

    /// <summary>
    /// RoundedEdges off keeps the dropdown's outer corners square around the white panel.
    /// </summary>
    internal MenuRenderer() : base(new MenuColors()) { RoundedEdges = false; }

    protected override void OnRenderMenuItemBackground(ToolStripItemRenderEventArgs e)
    {
        // Items that are not selected, and disabled items, keep the plain white background.
        if (!e.Item.Selected || !e.Item.Enabled) return;
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        Theme.Box(e.Graphics, new RectangleF(4, 1, e.Item.Width - 8, e.Item.Height - 2), 6, Theme.Soft, Color.Empty, 1);
    }

    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e)
    {
        // Disabled items are shown in the muted colour instead of the default grey.
        e.TextColor = e.Item.Enabled ? Theme.Ink : Theme.Muted;
        base.OnRenderItemText(e);
    }

    protected override void OnRenderSeparator(ToolStripSeparatorRenderEventArgs e)
    {
        // Draws one centred line inset 12px on each side, in place of the two-tone professional
        // separator.
        int y = e.Item.Height / 2;
        using (Pen rule = new Pen(Theme.Line))
            e.Graphics.DrawLine(rule, 12, y, e.Item.Width - 12, y);
    }
}

// The programs with a titled main window, this process excluded, one per
// process name and sorted by title.
internal static class RunningPrograms
{
    internal static List<RunningProgram> Enumerate()
    {
        List<RunningProgram> programs = new List<RunningProgram>();
        int own;
        // Only the id is kept; the Process object is disposed at once.
        using (Process current = Process.GetCurrentProcess()) own = current.Id;

        foreach (Process process in Process.GetProcesses())
        {
            // The using also disposes processes that are skipped by continue.
            using (process)
            {
                try
                {
                    // Properties of a process that has exited, or that can't be queried, throw;
                    // the outer catches skip that process.
                    if (process.Id == own || process.MainWindowHandle == IntPtr.Zero || string.IsNullOrWhiteSpace(process.MainWindowTitle)) continue;
                    RunningProgram program = new RunningProgram { Name = process.ProcessName, Title = process.MainWindowTitle };
                    // A module path that can't be read leaves Path as an empty string, and the
                    // program is still listed.
                    try { program.Path = process.MainModule.FileName; }
                    catch (System.ComponentModel.Win32Exception) { }
                    catch (InvalidOperationException) { }
                    programs.Add(program);
                }
                catch (InvalidOperationException) { continue; }
                catch (System.ComponentModel.Win32Exception) { continue; }
            }
        }

        // Duplicate names, compared case-insensitively, keep the first entry in enumeration order.
        // The result is then sorted by title using the current culture.
        return programs
            .GroupBy(program => program.Name, StringComparer.OrdinalIgnoreCase)
            .Select(group => group.First())
            .OrderBy(program => program.Title, StringComparer.CurrentCulture)
            .ToList();
    }
}

internal sealed class RunningProgram
{
    /// <summary>
    /// Empty defaults mean the fields are never null, including Path when the module can't be read.
    /// </summary>
    internal string Name = "";
    internal string Title = "";
    internal string Path = "";
}
