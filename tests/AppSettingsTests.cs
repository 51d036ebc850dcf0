/*
 * Checks that AppSettings survives a Save and Load round trip, and that Load falls back to
 * defaults: silently when the file is missing, and with a warning when the file is unreadable or
 * invalid. It also checks that loaded program names are normalised and that Validate rejects each
 * kind of bad setting. Every test uses its own fresh path from NewPath.
 */
using System;
using System.IO;
using Xunit;

public class AppSettingsTests
{
    private static string NewPath()
    {
        // A new GUID folder per call keeps tests from sharing a file. The folder is not created
        // here, so the round-trip test relies on Save creating it.
        return Path.Combine(Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"), "settings.json");
    }

    [Fact]
    public void SavedSettingsLoadBack()
    {
        string path = NewPath();
        var saved = new AppSettings
        {
            Keywords = "攻略 深渊", ToggleKey = 5, BackwardKey = 33, ForwardKey = 34,
            GamepadToggle = GamepadChords.LeftShoulder | GamepadChords.RightShoulder,
            Programs = new[] { "StarRail", "notepad" }, SeekSeconds = 10
        };
        saved.Save(path);

        string warning;
        AppSettings loaded = AppSettings.Load(path, out warning);

        Assert.Equal("", warning);
        Assert.Equal("攻略 深渊", loaded.Keywords);
        // KeysFor lists the toggle, backward and forward keys in that order, and GamepadChords.For
        // does the same, reading both shoulders together back as 0x0300.
        Assert.Equal(new[] { 5, 33, 34 }, Hotkeys.KeysFor(loaded));
        Assert.Equal(new[] { 0x0300, 0, 0 }, GamepadChords.For(loaded));
        Assert.Equal(new[] { "StarRail", "notepad" }, loaded.Programs);
        Assert.Equal(10, loaded.SeekSeconds);
    }

    [Fact]
    public void MissingFileGivesDefaultsQuietly()
    {
        string warning;
        AppSettings loaded = AppSettings.Load(NewPath(), out warning);

        Assert.Equal("", warning);
        Assert.Equal("影月月", loaded.Keywords);
        // 20, 37 and 39 are the Windows virtual-key codes for Caps Lock, Left and Right.
        Assert.Equal(new[] { 20, 37, 39 }, Hotkeys.KeysFor(loaded));
        Assert.Equal(TargetPrograms.Default, loaded.Programs);
        Assert.Equal(5, loaded.SeekSeconds);
        Assert.StartsWith("https://", loaded.UpdateUrl);
    }

    /// <summary>
    /// Each case makes Load reject the whole file, so every field returns to its default, not only
    /// the bad one. The cases are bad syntax, an unaccepted seek length, a toggle key equal to the
    /// default backward key 37, and names that clean to nothing.
    /// </summary>
    [Theory]
    [InlineData("{ not json")]
    [InlineData("{\"SeekSeconds\": 7}")]
    [InlineData("{\"ToggleKey\": 37}")]
    [InlineData("{\"Programs\": [\"\", \".exe\"]}")]
    public void BrokenFileGivesDefaultsAndWarning(string text)
    {
        string path = NewPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);

        string warning;
        AppSettings loaded = AppSettings.Load(path, out warning);

        Assert.StartsWith("设置文件无法读取", warning);
        Assert.Equal(5, loaded.SeekSeconds);
        Assert.Equal(new[] { 20, 37, 39 }, Hotkeys.KeysFor(loaded));
        Assert.Equal(TargetPrograms.Default, loaded.Programs);
    }

    [Fact]
    public void LoadedProgramNamesAreCleaned()
    {
        string path = NewPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        // Quotes, spaces, the folder and the .exe suffix are stripped. bh3 is dropped as a
        // case-insensitive repeat of the first name, whose spelling is kept.
        File.WriteAllText(path, "{\"Programs\": [\" \\\"C:\\\\Games\\\\BH3.exe\\\" \", \"bh3\", \"StarRail.exe\"]}");

        string warning;
        AppSettings loaded = AppSettings.Load(path, out warning);

        Assert.Equal("", warning);
        Assert.Equal(new[] { "BH3", "StarRail" }, loaded.Programs);
    }

    /// <summary>
    /// Each entry breaks a valid default in one way, and its index is the first InlineData value of
    /// ValidateRefuses.
    /// </summary>
    private static readonly Action<AppSettings>[] Changes =
    {
        s => s.ForwardKey = s.ToggleKey,
        s => s.ToggleKey = 0x10,
        s => { s.GamepadToggle = GamepadChords.LeftShoulder; s.GamepadForward = GamepadChords.LeftShoulder | 0x1000; },
        s => s.GamepadBackward = 0x1000 | 0x2000 | 0x4000 | 0x8000,
        s => s.Programs = new string[0],
        s => s.Programs = new[] { "BH3.exe" },
        s => s.SeekSeconds = 4,
    };

    [Theory]
    [InlineData(0, "三个功能需要使用不同的按键")]
    [InlineData(1, "请选择单个键盘键")]
    [InlineData(2, "手柄组合不能与其他功能相同")]
    [InlineData(3, "手柄组合最多 3 个键")]
    [InlineData(4, "请至少选择一个生效程序")]
    [InlineData(5, "生效程序名称无效")]
    [InlineData(6, "秒数只能是")]
    public void ValidateRefuses(int change, string message)
    {
        var settings = new AppSettings();
        // Passing on the defaults first shows that the exception comes from the change alone.
        settings.Validate();
        Changes[change](settings);

        var error = Assert.Throws<ArgumentException>(() => settings.Validate());
        Assert.Contains(message, error.Message);
    }
}
