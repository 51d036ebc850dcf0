/// <summary>
/// A game offered as one click in the settings: its display name and the process names it runs
/// under.
/// </summary>
internal sealed class GamePreset {
    internal readonly string Name;
    internal readonly string[] Processes;

    internal GamePreset(string name, string[] processes) {
        Name = name;
        Processes = processes;
    }
}
