using System;
using System.IO;
using System.Web.Script.Serialization;

/// <summary>
/// The user's settings, kept as settings.json in the data folder. Public properties are what the
/// serializer reads and writes; a new object holds the defaults.
/// </summary>
internal sealed class AppSettings {
    internal static readonly int[] SeekChoices = { 3, 5, 10, 15, 30 };

    public string Keywords { get; set; } = VideoFilter.DefaultKeyword;
    // Caps Lock, ← and →.
    public int ToggleKey { get; set; } = 20;
    public int BackwardKey { get; set; } = 37;
    public int ForwardKey { get; set; } = 39;
    public int GamepadToggle { get; set; }
    public int GamepadBackward { get; set; }
    public int GamepadForward { get; set; }
    public string[] Programs { get; set; } = (string[])TargetPrograms.Default.Clone();
    public int SeekSeconds { get; set; } = 5;
    public string UpdateUrl { get; set; } = "https://genshin.ixnevo.example/release.json";
    public bool AutoCheck { get; set; } = true;
    public bool AutoInstall { get; set; } = true;

    internal static AppSettings Load(string path, out string warning) {
        warning = "";
        if (!File.Exists(path)) return new AppSettings();
        try {
            AppSettings settings = new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(path));
            if (settings == null) throw new InvalidDataException("文件为空。");
            settings.Keywords = (settings.Keywords ?? "").Trim();
            settings.Programs = TargetPrograms.Clean(settings.Programs ?? new string[0]);
            settings.Validate();
            return settings;
        } catch (Exception exception) {
            // A broken file never stops the app: it starts with the defaults and says why.
            warning = "设置文件无法读取，已恢复默认设置：" + exception.Message;
            return new AppSettings();
        }
    }

    internal void Save(string path) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, new JavaScriptSerializer().Serialize(this));
    }

    internal void Validate() {
        Hotkeys.Validate(this);
        GamepadChords.Validate(this);
        TargetPrograms.Validate(Programs);
        if (Array.IndexOf(SeekChoices, SeekSeconds) < 0) throw new ArgumentException("每次前进 / 后退的秒数只能是 3、5、10、15 或 30 秒。");
    }
}
