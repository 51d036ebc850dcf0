/*
 * A settings dialog that edits working copies of the caller's settings and hands them back through
 * a save delegate. The constructor builds four cards at 96-DPI design coordinates through
 * ScaledForm.Add and copies the settings into seekSeconds, bindingKeys, padChords and programs,
 * which the controls then edit. Each edit ends in RefreshState, which builds a Draft and compares
 * it with the original to set the Save button and footer. Keystrokes reach RecordKey from its
 * caller, gamepad masks arrive through padTimer, PollGamepad and FeedGamepad, and CancelRecording
 * ends both kinds of recording. Saving validates the draft, calls save, then closes with saving
 * set so the discard prompt is skipped.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

// The settings dialog: the video filter, the three hot keys and the programs
// they apply to, and details about this release.
internal sealed class SettingsWindow : ScaledForm {
    /// <summary>
    /// RefreshBindings restores this text after every recording ends, replacing any waiting or
    /// error message in bindingHint.
    /// </summary>
    private const string BindingHelp =
        "点击按钮后按下想用的键；手柄可录 1–3 个键，组合需同时按住。\n仅在所选程序位于前台时生效，手柄键游戏也会收到。";
    /// <summary>
    /// Shown when a gamepad recording starts, and again once a pad reappears after the missing-pad
    /// warning.
    /// </summary>
    private const string PadRecordingHelp =
        "按下 1–3 个手柄键（组合需同时按住），松开后完成录入。\n按 Esc 取消。游戏也会收到这些键并执行原有功能。";
    /// <summary>
    /// RefreshPrograms puts this back after each successful change, so a warning from WarnProgram
    /// lasts only until the next edit.
    /// </summary>
    private const string ProgramHelp =
        "选中的程序在前台时，快捷键才会生效。";

    private readonly TextBox keywords;
    private readonly SmoothLabel keywordPreview;
    private readonly SmoothLabel updateStatus;
    private readonly SoftButton checkButton;
    private readonly Action<AppSettings> save;
    private readonly UpdateService updater;
    /// <summary>
    /// Only read by Dirty, which compares each fresh Draft against it; the dialog never writes to
    /// it.
    /// </summary>
    private readonly AppSettings original;
    /// <summary>
    /// Created on first use and recreated if the user has closed it; disposed along with this
    /// dialog.
    /// </summary>
    private ChangelogWindow changelogWindow;

    // The hot key being recorded, or none.
    private int recording = -1;

    private readonly SoftButton[] bindingButtons;
    private readonly SmoothLabel[] actionLabels;
    private readonly SoftButton seekButton;
    /// <summary>
    /// Starts from the saved value; CycleSeek then steps it through AppSettings.SeekChoices.
    /// </summary>
    private int seekSeconds;
    /// <summary>
    /// Index 0 is pause/continue, 1 is backward and 2 is forward, the same order Draft writes them
    /// back in.
    /// </summary>
    private readonly int[] bindingKeys;
    private readonly SmoothLabel bindingHint;
    private readonly SmoothLabel footerNote;
    private readonly SoftButton saveButton;
    private readonly SoftButton[] padButtons;
    /// <summary>
    /// One button mask per action in the same order as bindingKeys; 0 means no chord, which
    /// RefreshBindings draws as a placeholder.
    /// </summary>
    private readonly int[] padChords;
    /// <summary>
    /// Returns the current button mask, or -1 when no pad is present.
    /// </summary>
    private readonly Func<int> readGamepad;
    /// <summary>
    /// Builds a chord up across polls; its Feed returns 0 until the chord is complete, and it is
    /// fed 0 whenever recording is cancelled.
    /// </summary>
    private readonly GamepadRecorder padRecorder = new GamepadRecorder();
    private readonly Timer padTimer;
    /// <summary>
    /// Index of the action whose chord is being recorded, or -1. Both begin methods cancel first,
    /// so at most one of this and recording is set.
    /// </summary>
    private int recordingPad = -1;
    /// <summary>
    /// Counts consecutive polls that found no pad; at 30 polls (1.5 seconds at 50 ms) the hint
    /// changes.
    /// </summary>
    private int missingPad;

    /// <summary>
    /// Working list of process names, matched case-insensitively and run through
    /// TargetPrograms.Normalize when added or removed.
    /// </summary>
    private readonly List<string> programs;
    private readonly SoftButton[] presetButtons;
    private readonly ChipList customPrograms;
    private readonly SmoothLabel programHint;

    private static Func<int> ReadPad = () => -1;
    private static Func<string, string> Executable = TargetPrograms.Normalize;

    // True while a hot key or gamepad chord is being recorded.
    internal bool IsRecording { get { return recording >= 0 || recordingPad >= 0; } }

    /// <summary>
    /// Design size 640×960, not resizable: ScaledForm shrinks the client height to the screen and
    /// scrolls vertically when it will not fit.
    /// </summary>
    internal SettingsWindow(AppSettings settings, Action<AppSettings> save, UpdateService updater, Icon icon, Func<int> readGamepad)
        : base(new Size(640, 960), false) {
        this.save = save; this.updater = updater; this.readGamepad = readGamepad;
        // The window edits copies; the caller's settings change only through save.
        original = settings;
        seekSeconds = settings.SeekSeconds;
        bindingKeys = Hotkeys.KeysFor(settings);
        padChords = GamepadChords.For(settings);
        programs = new List<string>(settings.Programs);
        Text = "猫娘视频遥控器 · 设置与更新";
        Icon = icon;

        // Coordinates and sizes are design pixels, followed by font pixels and style; Add scales
        // them all.
        Add(this, new SmoothLabel { Text = "设置与更新", TextAlign = ContentAlignment.MiddleLeft }, 28, 20, 400, 36, 22, FontStyle.Bold);
        Add(this, new SmoothLabel { Text = "当前版本 v" + Program.VersionText, ForeColor = Theme.Muted }, 28, 58, 584, 20);

        // The video filter.
        var filter = Add(this, new Card(), 20, 92, 600, 120);
        Add(filter, new SmoothLabel { Text = "视频关键词", TextAlign = ContentAlignment.MiddleLeft }, 20, 14, 300, 24, 15, FontStyle.Bold);
        keywords = new TextBox { Name = "Keywords", Text = settings.Keywords ?? "" };
        // The box is wrapped for drawing, but keywords still refers to the inner TextBox, which is
        // what Draft reads.
        Add(filter, new RoundedInput(keywords, "留空则不限制视频内容"), 20, 44, 432, 38, 14);
        var restore = new SoftButton { Name = "RestoreKeywords", Text = "恢复默认", Quiet = true, TextPixels = 13 };
        restore.Click += RestoreDefaultKeywords;
        Add(filter, restore, 464, 43, 116, 40);
        keywordPreview = Add(filter, new SmoothLabel { Name = "KeywordPreview", ForeColor = Theme.Muted }, 20, 90, 560, 20);

        // The three hot keys, keyboard and gamepad side by side.
        var keys = Add(this, new Card(), 20, 228, 600, 300);
        Add(keys, new SmoothLabel { Text = "快捷键", TextAlign = ContentAlignment.MiddleLeft }, 20, 14, 300, 24, 15, FontStyle.Bold);
        Add(keys, new SmoothLabel { Text = "功能", ForeColor = Theme.Muted }, 20, 46, 150, 18, 12);
        Add(keys, new SmoothLabel { Text = "键盘 / 鼠标", ForeColor = Theme.Muted }, 180, 46, 190, 18, 12);
        Add(keys, new SmoothLabel { Text = "手柄", ForeColor = Theme.Muted }, 384, 46, 196, 18, 12);
        actionLabels = new SmoothLabel[3]; bindingButtons = new SoftButton[3]; padButtons = new SoftButton[3];
        for (int i = 0; i < 3; i++) {
            // index is copied per iteration so each click delegate captures its own row; rows sit
            // 46 pixels apart at y 68, 114 and 160.
            int index = i, y = 68 + i * 46;
            // Only the first action's name is fixed; RefreshSeek fills rows 1 and 2 because their
            // text includes the seek length.
            actionLabels[i] = Add(keys, new SmoothLabel { Text = i == 0 ? "暂停 / 继续" : "", TextAlign = ContentAlignment.MiddleLeft }, 20, y, 150, 40, 14, FontStyle.Bold);
            bindingButtons[i] = Add(keys, new SoftButton { Name = "Key" + i }, 180, y, 190, 40);
            bindingButtons[i].Click += delegate { BeginRecording(index); };
            padButtons[i] = Add(keys, new SoftButton { Name = "Pad" + i, TextPixels = 13 }, 384, y, 196, 40);
            padButtons[i].Click += delegate { BeginGamepadRecording(index); };
        }
        // Two lines tall because every hint text contains a line break.
        bindingHint = Add(keys, new SmoothLabel { Name = "BindingHint", ForeColor = Theme.Muted }, 20, 206, 560, 38);
        seekButton = Add(keys, new SoftButton { Name = "SeekSeconds" }, 20, 248, 132, 36);
        seekButton.Click += CycleSeek;
        var reset = Add(keys, new SoftButton { Name = "ResetKeys", Text = "恢复默认按键", TextPixels = 13 }, 164, 248, 132, 36);
        reset.Click += ResetKeys;
        var clear = Add(keys, new SoftButton { Name = "ClearPads", Text = "清除手柄组合", TextPixels = 13 }, 308, 248, 132, 36);
        clear.Click += ClearGamepadChords;
        // Fast enough to catch a short press; 30 polls without a pad take 1.5 seconds.
        padTimer = new Timer { Interval = 50 };
        // A Windows Forms timer ticks on the UI thread, so PollGamepad can update controls
        // directly.
        padTimer.Tick += PollGamepad;

        // The programs the hot keys work in.
        var scope = Add(this, new Card(), 20, 544, 600, 232);
        Add(scope, new SmoothLabel { Text = "生效程序", TextAlign = ContentAlignment.MiddleLeft }, 20, 14, 300, 24, 15, FontStyle.Bold);
        // One toggle per preset, 142 pixels apart: 130 wide plus a 12-pixel gap.
        presetButtons = new SoftButton[TargetPrograms.Mihoyo.Length];
        for (int i = 0; i < presetButtons.Length; i++) {
            GamePreset preset = TargetPrograms.Mihoyo[i];
            presetButtons[i] = Add(scope, new SoftButton { Name = "Preset" + i, TextPixels = 13 }, 20 + i * 142, 46, 130, 36);
            presetButtons[i].Click += delegate { TogglePreset(preset); };
        }
        Add(scope, new SmoothLabel { Text = "其他程序", ForeColor = Theme.Muted }, 20, 94, 200, 18, 12);
        // Removing a chip raises Removed with the displayed name, which RemoveProgram normalizes
        // before matching.
        customPrograms = Add(scope, new ChipList { Name = "CustomPrograms", EmptyText = "还没有添加其他程序" }, 20, 118, 420, 72);
        customPrograms.Removed += ProgramRemoved;
        var pick = Add(scope, new SoftButton { Name = "PickProgram", Text = "添加程序…", TextPixels = 13 }, 452, 118, 128, 36);
        pick.Click += PickProgramClicked;
        programHint = Add(scope, new SmoothLabel { Name = "ProgramHint", ForeColor = Theme.Muted }, 20, 198, 560, 20);

        // Updates and the release notes.
        var update = Add(this, new Card(), 20, 792, 600, 84);
        Add(update, new SmoothLabel { Text = "更新", TextAlign = ContentAlignment.MiddleLeft }, 20, 14, 200, 24, 15, FontStyle.Bold);
        updateStatus = Add(update, new SmoothLabel { Name = "UpdateStatus" }, 20, 46, 300, 22);
        var changelog = Add(update, new SoftButton { Name = "ShowChangelog", Text = "更新日志", Quiet = true, TextPixels = 13 }, 336, 30, 112, 36);
        changelog.Click += ShowChangelog;
        checkButton = Add(update, new SoftButton { Name = "CheckUpdate" }, 460, 30, 120, 36);
        checkButton.Click += CheckOrInstall;

        footerNote = Add(this, new SmoothLabel { Name = "FooterNote", TextAlign = ContentAlignment.MiddleLeft }, 28, 900, 320, 40);
        var cancel = Add(this, new SoftButton { Name = "CancelSettings", Text = "取消" }, 372, 900, 112, 40);
        cancel.Click += CancelClicked;
        saveButton = Add(this, new SoftButton { Name = "SaveSettings", Text = "保存设置", Primary = true }, 496, 900, 124, 40);
        saveButton.Click += SaveClicked;
        // Esc presses Cancel, which closes through OnFormClosing and its unsaved-changes prompt.
        CancelButton = cancel;

        // Hooked only after the initial Text is set, so building the box does not trigger a
        // refresh; the calls below do that once.
        keywords.TextChanged += KeywordsChanged;
        // Unhooked in Dispose; RefreshUpdate also checks IsDisposed.
        updater.Changed += RefreshUpdate;
        // Each refresh ends in RefreshState, so the footer and Save button reflect the comparison
        // with the original from the start.
        RefreshKeywordPreview(); RefreshSeek(); RefreshPrograms(); RefreshBindings();
    }

    /// <summary>
    /// Removing a preset drops every one of its processes and is refused if nothing would remain;
    /// e.g. programs {a, b} with a preset owning {a} leaves {b}, but {a} alone is refused. Adding
    /// appends only processes not already listed, so no duplicates appear.
    /// </summary>
    private void TogglePreset(GamePreset preset) {
        if (TargetPrograms.Has(programs.ToArray(), preset)) {
            var remaining = programs.Where(process => !TargetPrograms.Contains(preset.Processes, process)).ToList();
            if (remaining.Count == 0) { WarnProgram("至少保留一个生效程序。"); return; }
            programs.Clear(); programs.AddRange(remaining);
        } else programs.AddRange(preset.Processes.Where(process => !TargetPrograms.Contains(programs.ToArray(), process)));
        RefreshPrograms();
    }
    /// <summary>
    /// Empty or already listed names are ignored silently; a new name beyond TargetPrograms.Limit
    /// is refused with a warning.
    /// </summary>
    internal void AddProgram(string name) {
        name = TargetPrograms.Normalize(name);
        if (name.Length == 0 || TargetPrograms.Contains(programs.ToArray(), name)) return;
        if (programs.Count >= TargetPrograms.Limit) { WarnProgram("生效程序最多 32 个。"); return; }
        programs.Add(name); RefreshPrograms();
    }
    /// <summary>
    /// Refused whenever a single program remains, even if the name is not in the list; otherwise
    /// every case-insensitive match is removed.
    /// </summary>
    internal void RemoveProgram(string name) {
        name = TargetPrograms.Normalize(name);
        if (programs.Count <= 1) { WarnProgram("至少保留一个生效程序。"); return; }
        programs.RemoveAll(program => program.Equals(name, StringComparison.OrdinalIgnoreCase)); RefreshPrograms();
    }
    /// <summary>
    /// Any pending recording is dropped before the modal picker opens; the chosen name still goes
    /// through AddProgram's checks.
    /// </summary>
    private void PickProgram() {
        if (IsRecording) CancelRecording();
        using (var picker = new ProgramPicker(programs.ToArray(), null) { Icon = Icon }) if (picker.ShowDialog(this) == DialogResult.OK) AddProgram(picker.Chosen);
    }
    private void WarnProgram(string text) {
        programHint.Text = text; programHint.ForeColor = Theme.Warning; programHint.Dot = Theme.Warning; programHint.Invalidate();
    }
    /// <summary>
    /// Preset buttons show a tick when selected; the chip list shows the remaining custom names,
    /// newest first, with ".exe" appended for display only.
    /// </summary>
    private void RefreshPrograms() {
        var selected = programs.ToArray();
        for (int i = 0; i < presetButtons.Length; i++) {
            bool isEnabled = TargetPrograms.Has(selected, TargetPrograms.Mihoyo[i]);
            presetButtons[i].Checked = isEnabled; presetButtons[i].Text = (isEnabled ? "✓ " : "") + TargetPrograms.Mihoyo[i].Name; presetButtons[i].Invalidate();
        }
        customPrograms.SetItems(TargetPrograms.Custom(selected).Reverse().Select(program => program + ".exe"));
        programHint.Text = ProgramHelp; programHint.ForeColor = Theme.Muted; programHint.Dot = Color.Empty; programHint.Invalidate(); RefreshState();
    }

    /// <summary>
    /// Puts the caret at the end instead of leaving the keyword text selected.
    /// </summary>
    protected override void OnShown(EventArgs e) {
        base.OnShown(e);
        keywords.SelectionStart = keywords.TextLength;
        keywords.SelectionLength = 0;
    }

    private void RefreshSeek() {
        seekButton.Text = "每次 " + seekSeconds + " 秒";
        seekButton.Invalidate();
        actionLabels[1].Text = "后退 " + seekSeconds + " 秒";
        actionLabels[2].Text = "前进 " + seekSeconds + " 秒";
        actionLabels[1].Invalidate();
        actionLabels[2].Invalidate();
        RefreshState();
    }

    /// <summary>
    /// Checks the trimmed text against the default keyword first, then treats no words as no
    /// restriction, otherwise lists the parsed words.
    /// </summary>
    private void RefreshKeywordPreview() {
        string text = keywords.Text.Trim();
        var words = VideoFilter.Words(text);
        if (text == VideoFilter.DefaultKeyword)
            keywordPreview.Text = "默认：优先 UP 主“影月月”，其他已识别的 B站视频也可以。";
        else if (words.Length == 0)
            keywordPreview.Text = "不限内容：所有已识别的 B站视频都可以控制。";
        else
            keywordPreview.Text = "将控制标题或 UP 主包含任一关键词的视频：" + string.Join(" · ", words);
    }

    // Listen for the next key while the button shows "waiting".
    private void BeginRecording(int index) {
        // Cancelling first also stops any gamepad recording and its timer.
        CancelRecording();
        recording = index;
        RefreshBindings();
        bindingHint.Text = "正在等待按键……按 Esc 取消。\n侧键 4 / 5 通常是鼠标的后退键 / 前进键。";
    }
    private void BeginGamepadRecording(int index) {
        CancelRecording(); recordingPad = index; missingPad = 0; RefreshBindings();
        bindingHint.Text = PadRecordingHelp; padTimer.Start();
    }

    // Called with the current gamepad mask (-1 when absent).
    internal void FeedGamepad(int buttons) {
        // Masks that arrive while no chord is being recorded are ignored.
        if (recordingPad < 0) return;
        // The warning is set only on exactly the 30th consecutive miss, so it is written once
        // rather than on every poll.
        if (buttons < 0) { if (++missingPad == 30) bindingHint.Text = "未检测到 Xbox / XInput 手柄，请连接后再按。\n按 Esc 取消。"; return; }
        if (missingPad >= 30) bindingHint.Text = PadRecordingHelp;
        missingPad = 0;
        int finished = padRecorder.Feed(buttons);
        // Until the chord is finished, the button shows the buttons held so far with an ellipsis.
        if (finished == 0) { padButtons[recordingPad].Text = padRecorder.Held == 0 ? "等待手柄…" : GamepadChords.Label(padRecorder.Held) + "…"; return; }
        // The chord is checked against the other two actions' chords; a problem rejects it and
        // recording continues.
        string problem = GamepadChords.Problem(finished, padChords.Where((_, i) => i != recordingPad).ToArray());
        if (problem != null) { padButtons[recordingPad].Text = "等待手柄…"; bindingHint.Text = problem + "\n请重新按下，或按 Esc 取消。"; return; }
        padChords[recordingPad] = finished; CancelRecording();
    }

    // Decides what a keystroke means while recording, or passes it through.
    internal bool RecordKey(int key) {
        // Returns true when the key was consumed by recording, false when it should pass through.
        if (!IsRecording) return false;
        // Escape abandons a pending gamepad recording too, so the button can never wedge.
        if (key == Native.VK_ESCAPE) { CancelRecording(); return true; }
        if (recording < 0) return false;   // a gamepad recording: keyboard keys pass through
        // Modifiers pressed alone (0xA0–0xA5 are the left and right Shift, Ctrl and Alt codes)
        // pass through and leave recording active.
        if (key == Native.VK_SHIFT || key == Native.VK_CONTROL || key == Native.VK_MENU ||
            (key >= 0xA0 && key <= 0xA5) || key == Native.VK_LWIN || key == Native.VK_RWIN) return false;
        // A combination takes more than one keypress: recorded on its own it
        // would be saved half-finished and never fire.
        bool othersHeld = false;
        // Bit 0x8000 of GetAsyncKeyState means the key is down now; the pressed key itself is
        // excluded.
        foreach (int held in new[] { Native.VK_SHIFT, Native.VK_CONTROL, Native.VK_MENU, Native.VK_LWIN, Native.VK_RWIN })
            if (held != key) othersHeld |= (Native.GetAsyncKeyState(held) & 0x8000) != 0;
        // A combination or unsupported key is swallowed but not stored, and recording stays
        // active.
        if (othersHeld || !Hotkeys.IsSupported(key)) {
            bindingHint.Text = "请松开组合键，选择一个键盘键、鼠标中键或侧键。\n按 Esc 可取消本次录入。";
            return true;
        }
        // A key already used by another action is rejected; re-recording the same action with its
        // own key is allowed.
        for (int i = 0; i < bindingKeys.Length; i++) {
            if (i != recording && bindingKeys[i] == key) {
                bindingHint.Text = "这个按键已分配给其他功能，请换一个按键。\n按 Esc 可取消本次录入。";
                return true;    // swallowed
            }
        }
        bindingKeys[recording] = key;
        CancelRecording();
        return true;
    }

    /// <summary>
    /// Also runs after every successful recording, so it is the single place both recording states,
    /// the timer and the recorder are reset.
    /// </summary>
    private void CancelRecording() {
        recording = -1;
        recordingPad = -1; padTimer.Stop(); padRecorder.Feed(0);
        RefreshBindings();
    }

    /// <summary>
    /// Resets bindingHint to the help text, so callers wanting another hint set it afterwards, as
    /// the begin methods do.
    /// </summary>
    private void RefreshBindings() {
        for (int i = 0; i < bindingButtons.Length; i++) {
            bindingButtons[i].Text = i == recording ? "等待按键…" : Hotkeys.Label(bindingKeys[i]);
            bindingButtons[i].Primary = i == recording;
            bindingButtons[i].Invalidate();
            padButtons[i].Text = i == recordingPad ? "等待手柄…" : GamepadChords.Label(padChords[i]);
            padButtons[i].Primary = i == recordingPad;
            padButtons[i].Placeholder = i != recordingPad && padChords[i] == 0;
            padButtons[i].Invalidate();
        }
        bindingHint.Text = BindingHelp;
        RefreshState();
    }

    /// <summary>
    /// Builds a fresh Draft on each read. Key and chord arrays compare in order, programs only as a
    /// set, so reordering the same programs does not count as a change.
    /// </summary>
    private bool Dirty {
        get {
            AppSettings draft = Draft();
            return draft.Keywords != (original.Keywords ?? "").Trim()
                || !Hotkeys.KeysFor(draft).SequenceEqual(Hotkeys.KeysFor(original))
                || !GamepadChords.For(draft).SequenceEqual(GamepadChords.For(original)) || !TargetPrograms.SameSet(draft.Programs, original.Programs)
                || draft.SeekSeconds != original.SeekSeconds;
        }
    }

    /// <summary>
    /// Save stays disabled while recording, even when there are changes.
    /// </summary>
    private void RefreshState() {
        bool changed = Dirty;
        saveButton.Enabled = changed && !IsRecording;
        footerNote.Text = IsRecording ? "正在录入按键…" : changed ? "有尚未保存的修改" : "修改后点“保存设置”生效";
        footerNote.ForeColor = changed && !IsRecording ? Theme.Warning : Theme.Muted;
        footerNote.Dot = changed && !IsRecording ? Theme.Warning : Color.Empty;
        footerNote.Invalidate();
        // The update button also depends on IsRecording, so it is refreshed here.
        RefreshUpdate();
    }

    // Cancel a pending recording when focus leaves, so the settings dialog is
    // never left half-recording behind an unrelated window.
    protected override void OnDeactivate(EventArgs e) {
        if (IsRecording) CancelRecording();
        base.OnDeactivate(e);
    }

    /// <summary>
    /// Set only after a successful save, so the close that follows skips the discard prompt.
    /// </summary>
    private bool saving;

    protected override void OnFormClosing(FormClosingEventArgs e) {
        // Prompts only for a user close with changes; No is the default, and any other answer
        // keeps the window open.
        if (!saving && e.CloseReason == CloseReason.UserClosing && Dirty
            && MessageBox.Show(this, "有尚未保存的修改，确定放弃吗？", "放弃修改",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes)
            e.Cancel = true;
        base.OnFormClosing(e);
    }

    /// <summary>
    /// Returns a new object each call; keywords are trimmed the same way Dirty trims the original.
    /// </summary>
    internal AppSettings Draft() {
        return new AppSettings {
            Keywords = keywords.Text.Trim(),
            ToggleKey = bindingKeys[0],
            BackwardKey = bindingKeys[1],
            ForwardKey = bindingKeys[2],
            GamepadToggle = padChords[0], GamepadBackward = padChords[1], GamepadForward = padChords[2],
            Programs = programs.ToArray(), SeekSeconds = seekSeconds,
        };
    }

    /// <summary>
    /// Any exception from Validate or from save is shown and keeps the dialog open with its edits.
    /// </summary>
    private bool SaveDraft() {
        try {
            AppSettings draft = Draft();
            draft.Validate();
            save(draft);
            return true;
        } catch (Exception exception) {
            MessageBox.Show(this, exception.Message, "未能保存设置", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }
    }

    /// <summary>
    /// The dot colour is picked in priority order: busy, update waiting, a failure word in the
    /// status, an up-to-date word, otherwise faint.
    /// </summary>
    private void RefreshUpdate() {
        if (IsDisposed) return;
        string text = updater.Status ?? "";
        bool error = text.Contains("失败") || text.Contains("未能");
        updateStatus.Text = text;
        updateStatus.Dot = updater.Busy ? Theme.Accent : updater.HasUpdate ? Theme.Warning : error ? Theme.Danger : text.Contains("最新") ? Theme.Accent : Theme.Faint;
        updateStatus.ForeColor = error ? Theme.Danger : Theme.Ink;
        updateStatus.Invalidate();
        checkButton.Enabled = !updater.Busy && !IsRecording;
        checkButton.Text = updater.HasUpdate ? "立即更新" : "检查更新";
        checkButton.Primary = updater.HasUpdate;
        checkButton.Invalidate();
    }

    /// <summary>
    /// Works whether the dialog is hidden, minimized or already open, restoring it and bringing it
    /// to the front.
    /// </summary>
    internal void Present() {
        Show();
        if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
        Native.ShowWindow(Handle, Native.SW_SHOW);
        Activate();
    }

    private void PollGamepad(object sender, EventArgs e) {
        FeedGamepad(readGamepad());
    }

    /// <summary>
    /// Setting Text raises TextChanged, so the preview and state refresh through KeywordsChanged.
    /// </summary>
    private void RestoreDefaultKeywords(object sender, EventArgs e) {
        keywords.Text = VideoFilter.DefaultKeyword;
        keywords.Focus();
        keywords.SelectionStart = keywords.TextLength;
    }

    private void KeywordsChanged(object sender, EventArgs e) {
        RefreshKeywordPreview();
        RefreshState();
    }

    // Step to the next seek length, wrapping round at the end.
    private void CycleSeek(object sender, EventArgs e) {
        // IndexOf gives -1 for a value not among the choices, so the next index is 0; with n
        // choices the last index n-1 wraps to 0 as well.
        CancelRecording();
        int next = (Array.IndexOf(AppSettings.SeekChoices, seekSeconds) + 1) % AppSettings.SeekChoices.Length;
        seekSeconds = AppSettings.SeekChoices[next];
        RefreshSeek();
    }

    private void ClearGamepadChords(object sender, EventArgs e) {
        CancelRecording();
        Array.Clear(padChords, 0, padChords.Length);
        RefreshBindings();
    }

    private void ResetKeys(object sender, EventArgs e) {
        CancelRecording();
        // Defaults come from a new AppSettings; only keyboard keys are reset, gamepad chords stay.
        Array.Copy(Hotkeys.KeysFor(new AppSettings()), bindingKeys, 3);
        RefreshBindings();
    }

    private void PickProgramClicked(object sender, EventArgs e) {
        PickProgram();
    }

    private void ProgramRemoved(string name) {
        RemoveProgram(name);
    }

    private void ShowChangelog(object sender, EventArgs e) {
        if (IsRecording) CancelRecording();
        // A closed changelog window is disposed, so a new one is built rather than reusing it.
        if (changelogWindow == null || changelogWindow.IsDisposed) changelogWindow = new ChangelogWindow(Icon);
        changelogWindow.Present(this);
    }

    private void CancelClicked(object sender, EventArgs e) {
        // Closing goes through OnFormClosing, which asks before discarding changes.
        Close();
    }

    private void SaveClicked(object sender, EventArgs e) {
        if (SaveDraft()) {
            saving = true;
            Close();
        }
    }

    // Installs a waiting update, or otherwise looks for one.
    private async void CheckOrInstall(object sender, EventArgs e) {
        // While busy, the updater's Changed events let RefreshUpdate disable this button.
        if (updater.HasUpdate) await updater.InstallAsync();
        else await updater.CheckAsync(true);
    }

    /// <summary>
    /// Unhooks from the updater, which outlives the dialog, and disposes the timer and any
    /// changelog window.
    /// </summary>
    protected override void Dispose(bool disposing) {
        if (disposing) {
            updater.Changed -= RefreshUpdate;
            padTimer.Dispose();
            if (changelogWindow != null) changelogWindow.Dispose();
        }
        base.Dispose(disposing);
    }
}
