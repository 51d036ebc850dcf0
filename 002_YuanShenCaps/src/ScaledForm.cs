using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

// A form whose layout is written once in pixels at 96 DPI and then scaled to
// the monitor automatically.  Two things make that work: every control is
// created through Add(), which scales its size, position and font and records
// how it should follow the window, and when the window lands on a monitor
// with a different DPI Windows sends WM_DPICHANGED to resize it — accept that
// proposal and re-layout against the new scale.
internal class ScaledForm : Form {
    // Physical pixels per design pixel.
    internal float UiScale { get; private set; }

    private readonly Size design;
    private readonly bool resizable;

    // Stop a resizable window being dragged smaller than its controls.
    protected Size MinimumDesign;

    private readonly Dictionary<Tuple<float, FontStyle>, Font> fonts = new Dictionary<Tuple<float, FontStyle>, Font>();

    protected ScaledForm(Size design, bool resizable) {
        this.design = design;
        this.resizable = resizable;
        UiScale = 1f;
        AutoScaleMode = AutoScaleMode.None;
        BackColor = Theme.Surface;
        ForeColor = Theme.Ink;
        FormBorderStyle = resizable ? FormBorderStyle.Sizable : FormBorderStyle.FixedSingle;
        MaximizeBox = resizable;
        StartPosition = FormStartPosition.CenterScreen;
        Font = UiFont(13f, FontStyle.Regular);
        ClientSize = design;
    }

    // One font per (size, style) at the current scale — shared by every
    // control, so I'm not forever creating and disposing fonts.
    internal Font UiFont(float pixels, FontStyle style) {
        var key = Tuple.Create(pixels, style);
        Font font;
        if (!fonts.TryGetValue(key, out font)) {
            font = new Font(Theme.FontName, pixels, style, GraphicsUnit.Pixel);
            fonts.Add(key, font);
        }
        return font;
    }

    // Create a control at design coordinates and let it be rescaled later.
    // Everything is added through here, so spacing, sizes and fonts all follow
    // the monitor.  Returns the control for chaining.
    protected T Add<T>(Control parent, T control, int x, int y, int width, int height,
                       float fontPixels = 13f, FontStyle style = FontStyle.Regular,
                       AnchorStyles anchor = AnchorStyles.Top | AnchorStyles.Left) where T : Control {
        control.Tag = new LayoutInfo {
            Bounds = new Rectangle(x, y, width, height),
            FontPixels = fontPixels,
            Style = style,
            Anchor = anchor,
        };
        parent.Controls.Add(control);
        Place(control, parent);
        return control;
    }

    // Rounded the same way for the scaled coordinate and the width derived from
    // its edges — otherwise the two can end up a pixel apart.
    private static int Round(float value) {
        return (int)Math.Round(value);
    }

    // Scale one control against the parent's *current* client size rather than
    // the original layout — otherwise right/bottom anchors snap back after a
    // DPI change.
    private void Place(Control control, Control parent) {
        var info = control.Tag as LayoutInfo;
        if (info == null) return;
        float scale = UiScale;
        var parentLayout = parent.Tag as LayoutInfo;
        Size parentDesign = parentLayout != null ? parentLayout.Bounds.Size : design;
        // The form itself is measured against its scroll minimum as well as its client area, so a
        // fixed window shorter than its design still lays out at full design height and scrolls.
        Size parentNow = ReferenceEquals(parent, this) ? new Size(Math.Max(ClientSize.Width, AutoScrollMinSize.Width), Math.Max(ClientSize.Height, AutoScrollMinSize.Height)) : parent.ClientSize;

        Rectangle b = info.Bounds;           // design coordinates, never drifts
        int x = Round(b.X * scale);
        int y = Round(b.Y * scale);
        int w = Round(b.Width * scale);
        int h = Round(b.Height * scale);
        // Gaps to the right and bottom edges are kept in design units and scaled, so an anchored
        // control keeps the same scaled margin whatever the parent's current size.
        int rightGap = Round((parentDesign.Width - b.Right) * scale);
        int bottomGap = Round((parentDesign.Height - b.Bottom) * scale);

        bool anchorLeft = (info.Anchor & AnchorStyles.Left) != 0;
        bool anchorRight = (info.Anchor & AnchorStyles.Right) != 0;
        bool anchorTop = (info.Anchor & AnchorStyles.Top) != 0;
        bool anchorBottom = (info.Anchor & AnchorStyles.Bottom) != 0;
        // Anchored on both sides the control stretches; anchored on one side it keeps its size and
        // moves. With a 400-wide design, a control at x 300 of width 80 has a 20 gap; at scale 1.5
        // in a 700-wide parent it sits at 700 - 30 - 120 = 550.
        if (anchorLeft && anchorRight) w = parentNow.Width - rightGap - x;
        else if (anchorRight) x = parentNow.Width - rightGap - w;
        if (anchorTop && anchorBottom) h = parentNow.Height - bottomGap - y;
        else if (anchorBottom) y = parentNow.Height - bottomGap - h;

        var scaled = control as IScaled;
        if (scaled != null) scaled.UiScale = scale;
        control.Font = UiFont(info.FontPixels * scale, info.Style);
        // Width and height are held at least 1, since a parent smaller than its anchored gaps
        // would otherwise give zero or negative sizes.
        control.SetBounds(x, y, Math.Max(1, w), Math.Max(1, h));
        // Children are placed after their parent's bounds are set, because they measure against
        // its new client size.
        foreach (Control child in control.Controls) Place(child, control);
    }

    protected override void OnHandleCreated(EventArgs e) {
        base.OnHandleCreated(e);
        ApplyDpi(Native.GetDpiForWindow(Handle));
    }

    // Rescale for the given DPI on the monitor the window is on now.
    internal void ApplyDpi(uint dpi) {
        ApplyDpi(dpi, Screen.FromControl(this).WorkingArea);
    }

    private void ApplyDpi(uint dpi, Rectangle area) {
        // Scale never drops below 1, so a monitor under 96 DPI still shows the design size.
        float neutral = Math.Max(1f, dpi / 96f);
        // A fixed window also shrinks to fit the working area less 32 pixels, but never below
        // 0.75. At 192 DPI on a 1280-wide area with an 800-wide design, scale is min(2, 1248/800)
        // = 1.56.
        UiScale = resizable ? neutral : Math.Max(0.75f, Math.Min(neutral, (area.Width - 32f) / design.Width));
        Font = UiFont(13f * UiScale, FontStyle.Regular);
        var target = new Size(Round(design.Width * UiScale), Round(design.Height * UiScale));
        // Room is kept for the caption and some margin so the window's bottom stays on screen.
        int safeHeight = SystemInformation.CaptionHeight + 48;
        if (resizable) {
            if (!MinimumDesign.IsEmpty) MinimumSize = SizeFromClientSize(new Size(Round(MinimumDesign.Width * UiScale), Round(MinimumDesign.Height * UiScale)));
            ClientSize = new Size(Math.Min(target.Width, area.Width - 48), Math.Min(target.Height, area.Height - safeHeight));
        } else {
            // A fixed window scrolls vertically instead of being cut off when the working area is
            // shorter than its scaled height.
            AutoScroll = true;
            // Scrolling is reset first; controls placed while scrolled would be offset by the
            // scroll position.
            AutoScrollPosition = Point.Empty;
            AutoScrollMinSize = new Size(0, target.Height);
            ClientSize = new Size(target.Width, Math.Min(target.Height, area.Height - safeHeight));
        }
        Relayout();
    }

    // Re-scale every control against the current window size.
    protected void Relayout() {
        // Same reason as in ApplyDpi: placement assumes an unscrolled client area.
        if (!resizable) AutoScrollPosition = Point.Empty;
        SuspendLayout();
        foreach (Control control in Controls) Place(control, this);
        ResumeLayout();
        OnRelayout();
        Invalidate(true);
    }

    protected virtual void OnRelayout() {
    }

    protected override void OnResize(EventArgs e) {
        base.OnResize(e);
        if (resizable && IsHandleCreated) Relayout();
    }

    private const int WM_DPICHANGED = 0x02E0;

    protected override void WndProc(ref Message message) {
        if (message.Msg == WM_DPICHANGED) {
            // Accept the size and position Windows itself has worked out for
            // the window on the new monitor.
            var proposed = (NativeRect)Marshal.PtrToStructure(message.LParam, typeof(NativeRect));
            var target = Rectangle.FromLTRB(proposed.Left, proposed.Top, proposed.Right, proposed.Bottom);
            // The low word of wParam holds the X DPI.
            uint dpi = (uint)(message.WParam.ToInt64() & 0xFFFF);   // Y is the same for square pixels
            if (resizable) {
                UiScale = Math.Max(1f, dpi / 96f);
                if (!MinimumDesign.IsEmpty) MinimumSize = SizeFromClientSize(new Size(Round(MinimumDesign.Width * UiScale), Round(MinimumDesign.Height * UiScale)));
                // Bounds are set after MinimumSize so the proposed rectangle is not clamped by the
                // old minimum.
                Bounds = target;
                Relayout();
            } else {
                // A fixed window recomputes its own size for the new monitor, keeping only the
                // proposed position.
                ApplyDpi(dpi, Screen.FromRectangle(target).WorkingArea);
                Location = target.Location;
            }
            // Returning zero tells Windows the message was handled.
            message.Result = IntPtr.Zero;
        }
        else base.WndProc(ref message);
    }

    // RECT as WM_DPICHANGED passes it in lParam.
    [StructLayout(LayoutKind.Sequential)]
    private struct NativeRect {
        public int Left, Top, Right, Bottom;
    }

    protected override void Dispose(bool disposing) {
        base.Dispose(disposing);
        if (!disposing) return;
        // Fonts are owned here and shared by all controls, so they are released only once the form
        // and its controls are gone.
        foreach (Font font in fonts.Values) font.Dispose();
        fonts.Clear();
    }
}
