/*
 * Normalizes and validates the list of process names the app reacts to, and describes that list
 * for display. Clean runs each entry through Normalize and drops duplicates. Validate then demands
 * entries already in that normalized form, and Describe and Scope list bundled preset names before
 * custom entries.
 */
using System;
using System.Collections.Generic;
using System.Linq;

internal static class TargetPrograms {
    internal const int Limit = 32;
    internal static readonly string[] Default = { "YuanShen", "GenshinImpact" };
    internal static readonly GamePreset[] Mihoyo = new[] {
        new GamePreset("原神", new[] { "YuanShen", "GenshinImpact" }),
        new GamePreset("星穹铁道", new[] { "StarRail" }),
        new GamePreset("绝区零", new[] { "ZenlessZoneZero" }),
        new GamePreset("崩坏3", new[] { "BH3" })
    };

    internal static string Normalize(string name) {
        // Trims spaces and quotes, keeps the last path segment and strips .exe, so a quoted path
        // ending in \YuanShen.exe becomes YuanShen.
        name = (name ?? "").Trim().Trim('"');
        int slash = name.LastIndexOfAny(new[] { '\\', '/' });
        if (slash >= 0) name = name.Substring(slash + 1);
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name.Substring(0, name.Length - 4);
        name = name.Trim();
        // A name that ends up empty, longer than 100 characters or holding invalid file-name
        // characters becomes the empty string.
        return name.Length > 0 && name.Length <= 100 && name.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0 ? name : "";
    }

    internal static string[] Clean(IEnumerable<string> names) {
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Empty results are skipped before the set is touched, and later case-insensitive repeats
        // are dropped, so the first spelling is kept.
        return names.Select(Normalize).Where(name => name.Length > 0 && seen.Add(name)).ToArray();
    }

    internal static bool Contains(string[] programs, string processName) {
        return programs != null && programs.Any(program => program.Equals(processName, StringComparison.OrdinalIgnoreCase));
    }

    internal static bool Has(string[] programs, GamePreset preset) {
        // A preset counts only when every one of its processes is listed.
        return preset.Processes.All(process => Contains(programs, process));
    }

    internal static bool SameSet(string[] first, string[] second) {
        return new HashSet<string>(first ?? new string[0], StringComparer.OrdinalIgnoreCase).SetEquals(second ?? new string[0]);
    }

    internal static string[] Custom(string[] programs) {
        return (programs ?? new string[0]).Where(program => !Mihoyo.Any(preset => Contains(preset.Processes, program))).ToArray();
    }

    private static List<string> Names(string[] programs) {
        return Mihoyo.Where(preset => Has(programs, preset)).Select(preset => preset.Name).Concat(Custom(programs)).ToList();
    }

    internal static string Describe(string[] programs) {
        var names = Names(programs);
        if (names.Count == 0) return "未选择程序";
        if (names.Count <= 2) return string.Join("、", names);
        // Three or more names show the first name and a count, e.g. 原神 等 3 个程序.
        return names[0] + " 等 " + names.Count + " 个程序";
    }

    internal static string Scope(string[] programs) {
        // The window suffix is added only when the list resolves to exactly one name.
        return Names(programs).Count == 1 ? Describe(programs) + "窗口内" : Describe(programs);
    }

    internal static void Validate(string[] programs) {
        if (programs == null || programs.Length == 0) throw new ArgumentException("请至少选择一个生效程序。");
        if (programs.Length > Limit) throw new ArgumentException("生效程序最多 " + Limit + " 个。");
        if (programs.Any(program => Normalize(program) != program)) throw new ArgumentException("生效程序名称无效。");
    }
}
