using System;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

// The settings window's rules that run before it has a window handle: the draft and whether it
// differs from the saved settings, recording keys and gamepad chords, and the program list.
public class SettingsTests : IDisposable
{
    private readonly AppSettings saved = new AppSettings();
    private readonly UpdateService updater;
    private readonly SettingsWindow window;

    public SettingsTests()
    {
        updater = new UpdateService(() => saved, () => false, _ => { });
        window = Run.OnDesktop(() => new SettingsWindow(saved, _ => { }, updater, null, () => -1));
    }

    public void Dispose() { Run.OnDesktop(window.Dispose); updater.Dispose(); }

    // Clicks the way a user does: the window is never shown, so PerformClick would be ignored.
    private static void Click(Form form, string name)
    {
        typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(Run.Find(form, name), new object[] { EventArgs.Empty });
    }

    private bool CanSave { get { return Run.Find(window, "SaveSettings").Enabled; } }
    private string Hint { get { return Run.Find(window, "BindingHint").Text; } }
    private string[] Custom { get { return ((ChipList)Run.Find(window, "CustomPrograms")).Items.ToArray(); } }

    [Fact]
    public void SavingHandsOverTheEditedCopyAndLeavesTheSettingsGivenUntouched()
    {
        var settings = new AppSettings { Keywords = "影月月", ToggleKey = 4, GamepadToggle = 0x1000, SeekSeconds = 10, Programs = new[] { "StarRail", "notepad" } };
        AppSettings stored = null;
        using (var edit = Run.OnDesktop(() => new SettingsWindow(settings, value => stored = value, updater, null, () => -1)))
        {
            Assert.Equal(new[] { "StarRail", "notepad" }, edit.Draft().Programs);
            Assert.Equal(new[] { 4, 37, 39 }, Hotkeys.KeysFor(edit.Draft()));
            Assert.False(Run.Find(edit, "SaveSettings").Enabled);

            Run.Find(edit, "Keywords").Text = "  原神 攻略 ";
            Click(edit, "SeekSeconds");
            Assert.True(Run.Find(edit, "SaveSettings").Enabled);
            Click(edit, "SaveSettings");
        }
        Assert.Equal("原神 攻略", stored.Keywords);
        Assert.Equal(15, stored.SeekSeconds);
        Assert.Equal(0x1000, stored.GamepadToggle);
        Assert.Equal("影月月", settings.Keywords);
        Assert.Equal(10, settings.SeekSeconds);
    }

    [Fact]
    public void OnlyARealChangeCountsAsUnsaved()
    {
        // Keywords are compared trimmed and programs as a set.
        Run.Find(window, "Keywords").Text = " 影月月  ";
        window.RemoveProgram("YuanShen");
        window.AddProgram("YuanShen");
        Assert.Equal(new[] { "GenshinImpact", "YuanShen" }, window.Draft().Programs);
        Assert.False(CanSave);

        // Five steps wrap the seek length round to where it started.
        Click(window, "SeekSeconds");
        Assert.True(CanSave);
        for (int i = 0; i < 4; i++) Click(window, "SeekSeconds");
        Assert.Equal(5, window.Draft().SeekSeconds);
        Assert.False(CanSave);
    }

    [Fact]
    public void RecordingTakesOnlyWhatItWaitsFor()
    {
        Assert.False(window.RecordKey(65));

        Click(window, "Key1");
        Assert.True(window.IsRecording);
        Run.Find(window, "Keywords").Text = "别的";
        // Nothing half-recorded can be saved.
        Assert.False(CanSave);
        // Modifiers alone pass through and leave the recording open.
        Assert.False(window.RecordKey(Native.VK_SHIFT));
        Assert.False(window.RecordKey(0xA3));
        Assert.True(window.IsRecording);
        Assert.True(window.RecordKey(Native.VK_ESCAPE));
        Assert.False(window.IsRecording);
        Assert.Equal(37, window.Draft().BackwardKey);
        Assert.True(CanSave);

        // While a chord is recorded keyboard keys reach the game, but Esc still cancels.
        Click(window, "Pad0");
        Assert.False(window.RecordKey(65));
        Assert.True(window.IsRecording);
        Assert.True(window.RecordKey(Native.VK_ESCAPE));
        Assert.False(window.IsRecording);
    }

    [Fact]
    public void AKeyIsTakenOnlyWhenSupportedFreeAndPressedAlone()
    {
        Click(window, "Key0");
        // The menu key is not offered, → already seeks forward, and Ctrl+A is a combination.
        Assert.True(window.RecordKey(0x5D));
        Assert.StartsWith("请松开组合键", Hint);
        Assert.True(window.RecordKey(39));
        Assert.StartsWith("这个按键已分配给其他功能", Hint);
        Run.Tool("xdotool", "keydown ctrl");
        try { Assert.True(window.RecordKey(65)); }
        finally { Run.Tool("xdotool", "keyup ctrl"); }
        Assert.StartsWith("请松开组合键", Hint);
        Assert.True(window.IsRecording);

        // Its own key is no clash.
        Assert.True(window.RecordKey(20));
        Assert.False(window.IsRecording);
        Click(window, "Key0");
        Assert.True(window.RecordKey(65));
        Assert.False(window.IsRecording);
        Assert.Equal(65, window.Draft().ToggleKey);
        Assert.Equal("A", Run.Find(window, "Key0").Text);
    }

    [Fact]
    public void AChordIsTakenOnReleaseUnlessItOverlapsAnotherAction()
    {
        const int lb = GamepadChords.LeftShoulder, a = 0x1000;
        Click(window, "Pad0");
        window.FeedGamepad(lb);
        window.FeedGamepad(lb | a);
        Assert.Equal("LB+A…", Run.Find(window, "Pad0").Text);
        window.FeedGamepad(0);
        Assert.False(window.IsRecording);
        Assert.Equal(lb | a, window.Draft().GamepadToggle);

        // LB alone is inside the toggle's chord, so the recording stays open.
        Click(window, "Pad2");
        window.FeedGamepad(lb);
        window.FeedGamepad(0);
        Assert.True(window.IsRecording);
        Assert.StartsWith("手柄组合不能与其他功能相同", Hint);
        Assert.Equal(0, window.Draft().GamepadForward);

        // The same action may take its own chord again.
        Click(window, "Pad0");
        window.FeedGamepad(lb | a);
        window.FeedGamepad(0);
        Assert.False(window.IsRecording);
        Assert.Equal(lb | a, window.Draft().GamepadToggle);
    }

    [Fact]
    public void AMissingGamepadIsReportedAfterThirtyPollsAndTakenBack()
    {
        Click(window, "Pad1");
        string waiting = Hint;
        for (int i = 0; i < 29; i++) window.FeedGamepad(-1);
        Assert.Equal(waiting, Hint);
        window.FeedGamepad(-1);
        Assert.StartsWith("未检测到 Xbox / XInput 手柄", Hint);
        window.FeedGamepad(0);
        Assert.Equal(waiting, Hint);
        Assert.True(window.IsRecording);
    }

    [Fact]
    public void AddedProgramsAreNormalizedUniqueAndCapped()
    {
        window.AddProgram("\"C:\\Games\\Foo.exe\"");
        window.AddProgram("foo");
        window.AddProgram("bar.EXE");
        Assert.Equal(new[] { "YuanShen", "GenshinImpact", "Foo", "bar" }, window.Draft().Programs);
        // Newest first, shown with the extension.
        Assert.Equal(new[] { "bar.exe", "Foo.exe" }, Custom);

        for (int i = 0; i < 40; i++) window.AddProgram("Game" + i);
        Assert.Equal(32, window.Draft().Programs.Length);
        Assert.Equal("生效程序最多 32 个。", Run.Find(window, "ProgramHint").Text);
    }

    [Fact]
    public void RemovingNeverLeavesTheListEmpty()
    {
        window.AddProgram("Foo");
        ((ChipList)Run.Find(window, "CustomPrograms")).Remove("FOO.exe");
        Assert.Empty(Custom);

        // A preset goes with all of its processes, and comes back with all of them.
        Click(window, "Preset1");
        Click(window, "Preset0");
        Assert.Equal(new[] { "StarRail" }, window.Draft().Programs);
        Click(window, "Preset0");
        Assert.Equal(new[] { "StarRail", "YuanShen", "GenshinImpact" }, window.Draft().Programs);

        Click(window, "Preset0");
        Click(window, "Preset1");
        Assert.Equal("至少保留一个生效程序。", Run.Find(window, "ProgramHint").Text);
        window.RemoveProgram("starrail");
        Assert.Equal(new[] { "StarRail" }, window.Draft().Programs);
    }
}
