/*
 * A diagnostics window that awaits a caller-supplied reader and shows the returned text in a
 * read-only box. It condenses that text into a one-line summary taken from the first line that
 * starts with the result prefix. RefreshReport runs once when the window is first shown and again
 * on each refresh click. The refresh button's Enabled state doubles as the busy flag. A copy
 * button puts the report on the clipboard, and a timer restores its caption afterwards.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

/// <summary>诊断窗口：展示程序实际读到的视频信息。随时可打开、可滚动查看。</summary>
internal sealed class DiagnosticsWindow : ScaledForm
{
    /// <summary>
    /// Awaited once per refresh; the string it returns becomes the entire report text.
    /// </summary>
    private readonly Func<Task<string>> read;
    private readonly TextBox report = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly SmoothLabel summary = new SmoothLabel { TextAlign = ContentAlignment.MiddleLeft };
    private readonly SoftButton refresh = new SoftButton { Text = "重新检测" }, copy = new SoftButton { Text = "复制诊断信息" };
    /// <summary>
    /// After a successful copy, this timer resets the copy button's caption 1.5 s later.
    /// </summary>
    private readonly Timer copied = new Timer { Interval = 1500 };

    internal DiagnosticsWindow(Func<Task<string>> read, Icon icon) : base(new Size(820, 580), true)
    {
        this.read = read;
        Text = "猫娘视频遥控器 · 视频识别诊断";
        Icon = icon;
        MinimumDesign = new Size(600, 420);
        const AnchorStyles x = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        const AnchorStyles xy = x | AnchorStyles.Bottom;

        Add(this, new SmoothLabel { Text = "视频识别诊断", TextAlign = ContentAlignment.MiddleLeft },
            28, 20, 500, 36, 22, FontStyle.Bold, AnchorStyles.Left | AnchorStyles.Top);
        Add(this, new SmoothLabel { Text = "查看程序实际收到的视频信息。诊断不会操作视频，信息只在本机显示。", ForeColor = Theme.Muted },
            28, 58, 764, 20, 13, FontStyle.Regular, x);
        Add(this, summary, 28, 90, 764, 26, 14, FontStyle.Bold, x);

        var card = Add(this, new Card(), 20, 126, 780, 378, 13, FontStyle.Regular, xy);
        Add(card, report, 18, 14, 744, 350, 13, FontStyle.Regular, xy);

        var close = new SoftButton { Name = "CloseDiagnosis", Text = "关闭" };
        close.Click += (sender, e) => Close();
        Add(this, close, 688, 520, 112, 40, 13, FontStyle.Regular,
            AnchorStyles.Right | AnchorStyles.Bottom);
        Add(this, copy, 548, 520, 132, 40, 13, FontStyle.Regular, AnchorStyles.Right | AnchorStyles.Bottom);
        Add(this, refresh, 408, 520, 132, 40, 13, FontStyle.Regular, AnchorStyles.Right | AnchorStyles.Bottom);

        copy.Click += (sender, e) =>
        {
            try
            {
                Clipboard.SetText(report.Text);
                copy.Text = "已复制";
                // Stopping before starting restarts the countdown, so a second click within 1.5 s
                // still shows the confirmation for a full interval.
                copied.Stop();
                copied.Start();
            }
            catch (ExternalException)
            {
                MessageBox.Show(this, "剪贴板暂时被占用，请稍后重试。", "复制未完成");
            }
        };
        copied.Tick += (sender, e) => { copied.Stop(); copy.Text = "复制诊断信息"; };
        // Any exception from the reader is caught inside RefreshReport, so this async handler does
        // not let one escape.
        refresh.Click += async (sender, e) => await RefreshReport();

        // Esc triggers the close button.
        CancelButton = close;
        // The first detection waits until the form is on screen, so the placeholder text is
        // visible while the reader runs.
        Shown += async (sender, e) => await RefreshReport();
    }

    /// <summary>
    /// Reuses an existing window: it restores the window if minimized and brings it to the front
    /// rather than creating a second one.
    /// </summary>
    internal void Present()
    {
        Show();
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Activate();
    }

    private void ShowSummary(string text, Color dot)
    {
        summary.Text = text;
        summary.Dot = dot;
        // Only the danger colour also turns the text red; every other dot colour keeps normal ink.
        summary.ForeColor = dot == Theme.Danger ? Theme.Danger : Theme.Ink;
        // Dot is a plain field, so assigning it does not repaint the label by itself.
        summary.Invalidate();
    }

    private async Task RefreshReport()
    {
        // A refresh already in flight leaves the button disabled, so an overlapping click or Shown
        // event returns here without starting a second read.
        if (!refresh.Enabled)
        {
            return;
        }
        refresh.Enabled = false;
        // Copy stays disabled during the read so the placeholder text cannot be copied.
        copy.Enabled = false;
        report.Text = "正在读取 Windows 媒体信息…";
        ShowSummary("正在检测…", Theme.Faint);
        try
        {
            string text = await read();
            // The window may have been closed while the read was awaited; writing to disposed
            // controls would throw.
            if (IsDisposed)
            {
                return;
            }
            report.Text = text;
            report.SelectionStart = 0;
            // Scrolls the new report back to its first line.
            report.ScrollToCaret();
            // Example: a report line "  结果：已识别 播放中" trims to "结果：已识别 播放中". If no line matches,
            // verdict becomes "".
            string verdict = (text.Split('\n').Select(line => line.Trim())
                .FirstOrDefault(line => line.StartsWith("结果："))) ?? "";
            // Drops the three-character prefix, giving "已识别 播放中". A bare "结果：" or "" falls back to
            // the generic completion text.
            verdict = verdict.Length > 3 ? verdict.Substring(3) : "检测完成，请查看下方详情。";
            // Verdicts beginning with "已识别" get the accent dot; all others get the warning dot.
            ShowSummary(verdict, verdict.StartsWith("已识别") ? Theme.Accent : Theme.Warning);
            copy.Text = "复制诊断信息";
            copy.Enabled = true;
        }
        catch (Exception error)
        {
            if (IsDisposed)
            {
                return;
            }
            report.Text = "无法读取 Windows 媒体信息：" + error.Message;
            ShowSummary("无法读取 Windows 媒体信息", Theme.Danger);
            // Copy is re-enabled so the error message itself can be copied.
            copy.Enabled = true;
        }
        finally
        {
            // Runs after the early returns too. When the window is disposed, it leaves the button
            // alone.
            if (!IsDisposed)
            {
                refresh.Enabled = true;
            }
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The timer is not a child control, so the form's own disposal would not release it.
            copied.Dispose();
        }
        base.Dispose(disposing);
    }
}
