/*
 * Shows an offline, read-only release history in a resizable dialog. The constructor lays out the
 * header labels, a card holding a rich text box and a close button. It then records each release
 * with AddVersion and renders them all once with Populate. OnRelayout re-renders the text so its
 * fonts follow the current UiScale. Present places the window centred over its owner, kept inside
 * the owner's screen working area, and then shows it or brings it back to the front.
 */
using System.Drawing;
using System.Windows.Forms;

// Terminal, offline answer to "what is new?", kept next to the version number.
// A user should not have to visit a repository page to know what changed.
internal sealed class ChangelogWindow : ScaledForm
{
    /// <summary>
    /// A rich text box is used because each appended run can carry its own font, colour and bullet
    /// setting. URL detection is off, so link-like text stays plain.
    /// </summary>
    private readonly RichTextBox history = new RichTextBox
    {
        Name = "ReleaseHistory",
        ReadOnly = true,
        BorderStyle = BorderStyle.None,
        BackColor = Color.White,
        ForeColor = Theme.Ink,
        ScrollBars = RichTextBoxScrollBars.Vertical,
        DetectUrls = false,
        AccessibleName = "各版本更新日志",
    };

    /// <summary>
    /// Each array holds the version at index 0, the title at index 1 and then one change line per
    /// remaining index. The order in which entries are added is the order in which they are shown.
    /// </summary>
    private readonly System.Collections.Generic.List<string[]> versions = new System.Collections.Generic.List<string[]>();

    internal ChangelogWindow(Icon icon) : base(new Size(600, 560), true)
    {
        Text = "猫娘视频遥控器 · 更新日志";
        Icon = icon;
        // Rich text wraps at any width, so it may shrink freely; the smaller
        // floor keeps it readable on a larger configured text size.
        MinimumDesign = new Size(440, 360);
        ShowInTaskbar = false;

        Add(this, new SmoothLabel { Text = "每次更新，都在这里", TextAlign = ContentAlignment.MiddleLeft },
            28, 20, 440, 36, 22f, FontStyle.Bold, AnchorStyles.Top | AnchorStyles.Left);
        Add(this, new SmoothLabel { Text = "当前版本 v" + Program.VersionText + " · 离线也能查看", ForeColor = Theme.Muted },
            28, 58, 440, 20, 13f, FontStyle.Regular, AnchorStyles.Top | AnchorStyles.Left);

        const AnchorStyles Edges = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
        // Both the card and the history box are anchored to all four edges, so they stretch with
        // the window. The history box's coordinates are relative to the card, not to the form.
        var box = Add(this, new Card(), 20, 92, 560, 394, 13f, FontStyle.Regular, Edges);
        Add(box, history, 20, 16, 524, 362, 14f, FontStyle.Regular, Edges);

        var close = new SoftButton { Name = "CloseChangelog", Text = "知道啦", Primary = true };
        close.Click += (s, e) => Close();
        Add(this, close, 468, 502, 112, 40, 13f, FontStyle.Regular, AnchorStyles.Bottom | AnchorStyles.Right);
        // Setting CancelButton lets Esc close the window through the same button.
        CancelButton = close;

        // Newest first: a user opens this knowing what they can already do, and
        // wants to know what changed since.
        AddVersion("1.2.11",
            "后台标签页、连播、画中画都能控制",
            "B站新版页面标题不再带“哔哩哔哩”字样，视频在后台标签页、连播下一集、分P或画中画时常提示“尚未确认 B站来源”。现在只要没有迹象表明视频来自其他网站，唯一的浏览器视频即可直接控制；同时有多个时仍会提示，已确认的 B站视频始终优先。",
            "默认关键词下，其他 UP 主、其他游戏的 B站攻略也能识别，不再要求标题含“原神”。",
            "设置中可调整每次前进 / 后退的秒数：3、5、10、15 或 30 秒。",
            "B站客户端只支持暂停 / 继续；在客户端按前进 / 后退时会说明原因，不再误提示浏览器问题。",
            "地址栏或标签页显示是 YouTube、网易云音乐等其他网站的视频，不会被误控制；诊断中会注明排除原因。");
        AddVersion("1.2.10",
            "Edge 连播、合集也能控制",
            "修复在 Edge 中观看合集或分P视频时，只有第一集能识别、之后各集提示“无法确认正在出声的是 B站页面”的问题。",
            "繁体中文、日文、韩文界面的 Chrome / Edge，以及画中画播放，也能核对正在出声的 B站标签页；已静音的标签页不计入。",
            "来源核对失败时，诊断会列出读取到的标签页数、B站页面数和正在出声的标签页数，便于反馈。");
        AddVersion("1.2.9",
            "细节修复",
            "修复连播后使用自定义关键词时，用快捷键暂停后无法再继续播放的问题；同一标签页换到不符合关键词的视频后，也不会被误控制。",
            "“其他程序”较多时显示“还有 N 个…”，点开即可查看和移除其余程序；新添加的程序排在最前。");
        AddVersion("1.2.8",
            "支持更多游戏与手柄，界面焕新",
            "新增“生效程序”：一键选择原神、崩坏：星穹铁道、绝区零、崩坏3，也可以从正在运行的程序中添加任意游戏或软件；选中的程序在前台时快捷键才生效。",
            "支持 Xbox 手柄及 XInput 模式手柄：在设置中为暂停 / 继续、后退 5 秒、前进 5 秒各录制 1–3 个键，可以是单键或组合。",
            "仅在原神前台且快捷键启用时生效；每按一次只触发一次。手柄按键原神也会收到，原有功能会同时触发，请自行取舍。",
            "状态面板同时显示键盘键和手柄组合；未设置手柄组合时不读取手柄。",
            "设置、更新日志、诊断窗口和托盘菜单统一改版：圆角卡片与输入框，关键词实时预览，有修改才能保存，关闭前提醒未保存的修改。",
            "高缩放比例的屏幕上，更新日志和诊断窗口按比例放大，不再拥挤；暂停快捷键或缺少管理员权限时，状态面板以醒目颜色提示。");
        AddVersion("1.2.7",
            "连播视频也能控制，适配更多电脑",
            "修复 B站连播、合集下一集或点击推荐视频后，无论播放还是暂停都无法控制的问题；后台标签页中的 B站视频也能识别。",
            "修复系统默认字体较大时，设置窗口可能破坏共享字体并出现“参数无效”异常的问题。",
            "资源管理器重启或开机较快时，托盘小精灵不再消失；游戏占满 CPU 时，快捷键不再悄悄失效。",
            "支持识别 Firefox 播放的 B站视频；某个浏览器没有响应时自动跳过，不再卡住之后的按键。",
            "安全软件短暂占用文件、桌面受保护或任务计划不可用时，安装、更新和卸载会等待重试或跳过非必要步骤。",
            "屏幕较小或缩放较高时，状态面板自动缩小并完整显示；诊断信息新增系统版本和运行权限。");
        AddVersion("1.2.6",
            "补上漏掉的 B站视频",
            "修复部分视频已在当前标签页播放，却仍提示无法确认 B站来源的问题。",
            "窗口标题缺少 B站字样时，通过对应浏览器的地址栏核对视频来源，无需切换窗口。",
            "视频识别诊断新增来源核对详情，便于区分标题不匹配、地址栏不可读取等情况。");
        AddVersion("1.2.5",
            "更新记录随时看",
            "设置页新增“更新日志”，可离线查看当前及历史版本的改动。",
            "本次发布包含下方的自定义按键、视频识别与安装入口改进；升级会保留已有偏好。");
        AddVersion("1.2.4",
            "换成你顺手的按键",
            "暂停 / 继续、后退 5 秒、前进 5 秒支持自定义键盘键、鼠标中键和侧键 4 / 5。",
            "支持重复按键提示、按 Esc 取消录入和恢复默认按键。",
            "状态面板显示已保存的按键；默认仍为 Caps Lock、←、→。");
        AddVersion("1.2.3",
            "更准确地找到视频",
            "优先匹配正在播放的视频，减少暂停或已停止的旧视频干扰。",
            "补充常见浏览器来源识别，并区分无媒体信息、关键词不匹配和多个候选等情况。",
            "托盘新增“视频识别诊断”，方便查看和复制本机识别结果。");
        AddVersion("1.2.2",
            "更容易找到遥控器",
            "安装后创建桌面和开始菜单快捷方式，并提供 Windows 应用列表中的卸载入口。",
            "再次打开程序会显示原有状态面板，避免重复启动。");
        AddVersion("1.2.1",
            "设置更简单",
            "自动更新服务内置，无需填写更新地址。",
            "支持自定义视频关键词，默认“青岚岚”；留空则不限制已识别 B站视频的内容。");

        // Rendering happens once here, after every version has been added.
        Populate();
    }

    /// <summary>
    /// The params array is flattened after the version and title. For example, AddVersion("1.2.9",
    /// t, a, b) stores {"1.2.9", t, a, b}.
    /// </summary>
    private void AddVersion(string version, string title, params string[] changes)
    {
        var entry = new System.Collections.Generic.List<string> { version, title };
        entry.AddRange(changes);
        versions.Add(entry.ToArray());
    }

    protected override void OnRelayout() { Populate(); }

    private void Populate()
    {
        // If a relayout runs before the constructor has added any versions, nothing is rendered
        // and the box is left as it is.
        if (versions.Count == 0) return;
        // The box is cleared first, so re-rendering after a relayout replaces the text instead of
        // appending a second copy.
        history.Clear();
        var head = UiFont(16f * UiScale, FontStyle.Bold);
        var body = UiFont(14f * UiScale, FontStyle.Regular);
        // This small font is only used for the blank separator line between versions, so the gap
        // stays shorter than a body line.
        var rule = UiFont(9f * UiScale, FontStyle.Regular);
        for (int i = 0; i < versions.Count; i++)
        {
            var entry = versions[i];
            // Selection formatting applies to the text appended next, so bullets are switched off
            // before the separator and the heading.
            history.SelectionBullet = false;
            if (i > 0) { history.SelectionFont = rule; history.AppendText("\n"); }
            history.SelectionFont = head;
            history.SelectionColor = Theme.Accent;
            history.AppendText("v" + entry[0]);
            history.SelectionColor = Theme.Ink;
            history.AppendText("   " + entry[1] + "\n");
            history.SelectionFont = body;
            history.SelectionColor = Theme.Ink;
            history.SelectionBullet = true;
            // The bullet indent scales with the UI. At a UiScale of 1.5 it is Math.Round(21.0),
            // which is 21 pixels.
            history.BulletIndent = (int)System.Math.Round(14f * UiScale);
            for (int j = 2; j < entry.Length; j++) history.AppendText(entry[j] + "\n");
        }
        // Bullets are turned off after the last item so that the trailing state does not carry
        // over. The caret then moves to the start, so the view opens on the newest version.
        history.SelectionBullet = false;
        history.Select(0, 0);
        history.ScrollToCaret();
    }

    internal void Present(Form owner)
    {
        if (!Visible)
        {
            StartPosition = FormStartPosition.Manual;
            if (!IsHandleCreated) CreateHandle();
            // The window is centred on the owner and then clamped to the working area. For
            // example, with an owner at Left 100 and Width 400 and this window 600 wide, the
            // centred x is 100 + (400 − 600) / 2 = 0. With a work area from 0 to 1000, Min(400, 0)
            // gives 0 and Max(0, 0) leaves it at 0.
            var work = System.Windows.Forms.Screen.FromControl(owner).WorkingArea;
            Location = new Point(
                System.Math.Max(work.Left, System.Math.Min(work.Right - Width, owner.Left + (owner.Width - Width) / 2)),
                System.Math.Max(work.Top, System.Math.Min(work.Bottom - Height, owner.Top + (owner.Height - Height) / 2)));
            // The window is shown modeless but owned, so it stays above its owner without blocking
            // it.
            Show(owner);
        }
        // A window that is already open but minimized is restored first, so Activate actually
        // brings it into view.
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Activate();
    }
}
