using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Windows.Media.Control;
using YuanShenCaps;
using Status = Windows.Media.Control.GlobalSystemMediaTransportControlsSessionPlaybackStatus;

// Finds the video that the hot keys control among the system's media sessions, and controls it.
internal static class Media {
    // A session whose details or browser check take longer than this is left out, so a browser that
    // hangs never holds up the keys. The browser check itself gives up after about 1.8 s.
    const int ReadTimeout = 2000, CheckTimeout = 2500;

    // Browser process names, with the app ids their media sessions carry (Firefox's is a hex id).
    static readonly Dictionary<string, string[]> BrowserApps = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase) {
        { "chrome", new[] { "chrome" } }, { "msedge", new[] { "msedge" } }, { "firefox", new[] { "firefox", "308046B0AF4A39CB" } }
    };

    // When nothing is left, the reason shown is that of the session that came closest to being chosen;
    // a failed read comes first, since the video it hid may be the one.
    static readonly MediaSelectionReason[] ExclusionOrder = {
        MediaSelectionReason.ReadFailed, MediaSelectionReason.NoBilibili, MediaSelectionReason.KeywordMismatch,
        MediaSelectionReason.Inactive, MediaSelectionReason.UnsupportedSource
    };

    // The video last controlled, with the pages it was playing in (tab-separated page titles).
    sealed class Controlled { internal string App, Title, Pages; }
    static Controlled last;

    sealed class Candidate {
        internal GlobalSystemMediaTransportControlsSession Session;
        internal string App = "", Title = "", Artist = "", Note = "";
        internal Status State;
        internal bool Read, Client, Browser, Preferred, Confirmed, Remembered;
        internal BrowserEvidence Evidence;
        internal MediaSelectionReason? Excluded;
    }

    internal static async Task<T> Within<T>(Task<T> task, int milliseconds, string message) {
        if (await Task.WhenAny(task, Task.Delay(milliseconds)) != task) {
            // The late task's error, if any, is observed here, since nobody waits for it any more.
            _ = task.ContinueWith(late => late.Exception, TaskContinuationOptions.OnlyOnFaulted);
            throw new TimeoutException(message);
        }
        return await task;
    }

    // control: the caller acts on the chosen video, so it is remembered (diagnostics only look).
    // check: the browser source check, BrowserEvidence.ReadAsync when null.
    internal static async Task<MediaSelectionResult> Find(GlobalSystemMediaTransportControlsSessionManager manager, string keywords, bool control,
        Func<string, string, bool, Task<BrowserEvidence>> check = null) {
        keywords = (keywords ?? "").Trim();
        string[] words = VideoFilter.Words(keywords);
        List<Candidate> candidates = new List<Candidate>();
        // One session at a time: the browser check runs a single UI Automation walk at once.
        foreach (GlobalSystemMediaTransportControlsSession session in manager.GetSessions())
            candidates.Add(await Inspect(session, keywords, words, check ?? BrowserEvidence.ReadAsync));

        List<Candidate> left = candidates.Where(c => c.Excluded == null).ToList();
        List<Candidate> confirmed = left.Where(c => c.Confirmed).ToList();
        Candidate chosen = null;
        MediaSelectionReason reason;
        if (candidates.Count == 0) reason = MediaSelectionReason.NoSessions;
        else if (left.Count == 0) reason = ExclusionOrder.First(r => candidates.Any(c => c.Excluded == r));
        else {
            // A confirmed bilibili video always wins; an unconfirmed browser video is controlled only
            // when it is the one video left.
            chosen = confirmed.Count > 0 ? Best(confirmed) : left.Count == 1 ? left[0] : null;
            reason = chosen != null ? MediaSelectionReason.Matched : MediaSelectionReason.Ambiguous;
        }
        if (chosen != null && control) Remember(chosen);
        string message = Message(reason, chosen, words);
        return new MediaSelectionResult {
            Session = chosen?.Session, Title = chosen?.Title, Reason = reason, Message = message,
            Report = Report(candidates, chosen, keywords, words, message)
        };
    }

    internal static async Task<GlobalSystemMediaTransportControlsSession> Select(GlobalSystemMediaTransportControlsSessionManager manager, string keywords) {
        return (await Find(manager, keywords, true)).Session;
    }

    static async Task<Candidate> Inspect(GlobalSystemMediaTransportControlsSession session, string keywords, string[] words,
        Func<string, string, bool, Task<BrowserEvidence>> check) {
        Candidate c = new Candidate { Session = session };
        try {
            c.App = session.SourceAppUserModelId ?? "";
        } catch (Exception ex) {
            return Exclude(c, MediaSelectionReason.ReadFailed, "无法读取媒体信息：" + ex.Message);
        }
        c.Client = IsClientApp(c.App);
        c.Browser = !c.Client && BrowserApps.Keys.Any(process => BrowserMatches(c.App, process));
        try {
            GlobalSystemMediaTransportControlsSessionMediaProperties properties =
                await Within(session.TryGetMediaPropertiesAsync().AsTask(), ReadTimeout, "读取媒体信息超时");
            c.Title = (properties.Title ?? "").Trim();
            c.Artist = (properties.Artist ?? "").Trim();
            c.State = session.GetPlaybackInfo().PlaybackStatus;
            c.Read = true;
        } catch (Exception ex) {
            // Another app's session stays unsupported; its details were read only for the report.
            if (c.Client || c.Browser) return Exclude(c, MediaSelectionReason.ReadFailed, "无法读取媒体信息：" + ex.Message);
        }
        if (!c.Client && !c.Browser) return Exclude(c, MediaSelectionReason.UnsupportedSource, "不是浏览器或 B站客户端播放的媒体");
        if (c.State != Status.Playing && c.State != Status.Paused) return Exclude(c, MediaSelectionReason.Inactive, "没有在播放或暂停中");
        bool matches = VideoFilter.Matches(words, c.Title, c.Artist);
        // No keywords take any video, and the default keyword only ranks its matches first.
        if (words.Length > 0 && !VideoFilter.IsDefault(keywords) && !matches)
            return Exclude(c, MediaSelectionReason.KeywordMismatch, "标题和 UP 主都不含关键词");
        c.Preferred = VideoFilter.IsDefault(keywords) && matches;
        if (c.Client) {
            c.Confirmed = true;
            return c;
        }
        try {
            c.Evidence = await Within(check(c.App, c.Title, c.State == Status.Playing), CheckTimeout, "浏览器没有及时响应");
        } catch (Exception ex) {
            return Exclude(c, MediaSelectionReason.ReadFailed, "来源核对失败：" + ex.Message);
        }
        if (c.Evidence.Rejected) return Exclude(c, MediaSelectionReason.NoBilibili, "来源核对显示是其他网站的视频，不会控制");
        c.Remembered = IsRemembered(c);
        c.Confirmed = c.Evidence.IsBilibili || c.Remembered;
        return c;
    }

    static Candidate Exclude(Candidate c, MediaSelectionReason reason, string note) {
        c.Excluded = reason;
        c.Note = note;
        return c;
    }

    // Playing before paused, then the default keyword's matches, then the video controlled last;
    // two that still tie are ambiguous.
    static Candidate Best(List<Candidate> candidates) {
        List<Candidate> ranked = candidates.OrderByDescending(Rank).ToList();
        return ranked.Count == 1 || Rank(ranked[0]) > Rank(ranked[1]) ? ranked[0] : null;
    }

    static int Rank(Candidate c) {
        return (c.State == Status.Playing ? 4 : 0) + (c.Preferred ? 2 : 0) + (c.Remembered ? 1 : 0);
    }

    // A video controlled before stays recognised while its page is open, even when the media title
    // no longer matches the page (auto-next) or nothing is audible (paused). Keywords still apply.
    static bool IsRemembered(Candidate c) {
        Controlled memory = last;
        if (memory == null || memory.App != c.App || memory.Title != c.Title) return false;
        string[] tabs = c.Evidence.Tabs;
        // With no tabs read, OpenPages keeps the pages as they stand.
        return BrowserEvidence.OpenPages(memory.Pages, tabs).Length > 0
            || (tabs != null && tabs.Any(tab => BrowserEvidence.TitleMatches(tab, c.Title)));
    }

    static void Remember(Candidate c) {
        string[] tabs = c.Evidence?.Tabs;
        // The pages are those the check found playing, else the tabs showing the media title, else the
        // remembered pages of the same video that are still open.
        string pages = c.Evidence?.PageTitle ?? "";
        if (pages.Length == 0 && tabs != null)
            pages = string.Join("\t", tabs.Where(tab => BrowserEvidence.TitleMatches(tab, c.Title)).Select(BrowserEvidence.PageCore));
        Controlled memory = last;
        if (pages.Length == 0 && memory != null && memory.App == c.App && memory.Title == c.Title) pages = BrowserEvidence.OpenPages(memory.Pages, tabs);
        last = new Controlled { App = c.App, Title = c.Title, Pages = pages };
    }

    static string Message(MediaSelectionReason reason, Candidate chosen, string[] words) {
        switch (reason) {
            case MediaSelectionReason.Matched: return "已找到要控制的视频：" + Named(chosen.Title) + "。";
            case MediaSelectionReason.NoSessions: return "没有检测到任何媒体播放，请先在浏览器中播放 B站视频。";
            case MediaSelectionReason.UnsupportedSource: return "正在播放的媒体不是来自浏览器或 B站客户端，请在 Chrome、Edge、Firefox 或 B站客户端中播放。";
            case MediaSelectionReason.ReadFailed: return "浏览器或播放器没有及时响应，已跳过，请稍后重试。";
            case MediaSelectionReason.NoBilibili: return "找到的视频来自其他网站，不是 B站视频，因此没有控制。";
            case MediaSelectionReason.KeywordMismatch: return "没有标题或 UP 主包含关键词“" + string.Join("、", words) + "”的视频，可在设置中修改关键词。";
            case MediaSelectionReason.Inactive: return "视频都已停止，请先在浏览器中播放一次 B站视频。";
            default: return "同时有多个视频，无法确定要控制哪一个，请关闭不需要的视频标签页后重试。";
        }
    }

    static string Report(List<Candidate> candidates, Candidate chosen, string keywords, string[] words, string message) {
        StringBuilder text = new StringBuilder();
        text.AppendLine("猫娘视频遥控器 v" + Program.VersionText + " · 视频识别诊断");
        text.AppendLine("系统：" + Program.SystemSummary);
        text.AppendLine("关键词：" + (words.Length == 0 ? "不限（所有 B站视频都可以控制）"
            : VideoFilter.IsDefault(keywords) ? keywords + "（默认：匹配的视频优先，其他 B站视频也可以）"
            : string.Join("、", words) + "（标题或 UP 主须包含其一）"));
        Controlled memory = last;
        if (memory != null) text.AppendLine("上次控制：" + Named(memory.Title) + "（" + memory.App + "）");
        text.AppendLine("媒体会话：" + candidates.Count + " 个");
        for (int i = 0; i < candidates.Count; i++) {
            Candidate c = candidates[i];
            text.AppendLine();
            text.AppendLine("[" + (i + 1) + "] 应用：" + Or(c.App) + "（" + (c.Client ? "B站客户端" : c.Browser ? "浏览器" : "其他应用") + "）");
            if (c.Read) {
                text.AppendLine("    标题：" + Or(c.Title));
                text.AppendLine("    UP 主：" + Or(c.Artist));
                text.AppendLine("    状态：" + StateText(c.State));
            }
            if (c.Evidence != null) {
                text.AppendLine("    来源核对：" + c.Evidence.Detail);
                string[] tabs = c.Evidence.Tabs;
                text.AppendLine("    标签页：" + (tabs == null ? "未读取到"
                    : "读取到 " + tabs.Length + " 个，其中 " + tabs.Count(tab => BrowserEvidence.TitleMatches(tab, c.Title)) + " 个与媒体标题一致"));
            }
            text.AppendLine("    判断：" + (c.Excluded != null ? "已排除：" + c.Note
                : c == chosen ? "选中，" + How(c) : "候选" + (c.Confirmed ? "（已确认是 B站视频）" : "（未确认来源）")));
        }
        text.AppendLine();
        text.AppendLine("结果：" + (chosen != null ? "已识别" + Named(chosen.Title) + "，" + How(chosen) : message));
        return text.ToString();
    }

    static string How(Candidate c) {
        if (c.Client) return "来自 B站客户端";
        if (c.Evidence.IsBilibili) return "已确认是 B站视频";
        if (c.Remembered) return "是上次控制的视频，页面仍然打开";
        return "没有迹象表明来自其他网站，且是唯一的浏览器视频";
    }

    static string StateText(Status state) {
        return state == Status.Playing ? "正在播放" : state == Status.Paused ? "已暂停" : state == Status.Stopped ? "已停止" : state.ToString();
    }

    static string Named(string title) { return "《" + Or(title) + "》"; }
    static string Or(string text) { return string.IsNullOrEmpty(text) ? "（无）" : text; }

    // Seconds into the video. The timeline holds the position at its last update, so a playing video
    // has moved on since; only a video of known length is moved on, never past its end.
    internal static double Position(GlobalSystemMediaTransportControlsSession session) {
        GlobalSystemMediaTransportControlsSessionTimelineProperties timeline = session.GetTimelineProperties();
        double position = timeline.Position.TotalSeconds, end = timeline.EndTime.TotalSeconds;
        if (end > position && session.GetPlaybackInfo().PlaybackStatus == Status.Playing)
            position = Math.Min(end, position + Math.Max(0, (DateTimeOffset.Now - timeline.LastUpdatedTime).TotalSeconds));
        return Math.Max(0, position);
    }

    // Moves by the given seconds, kept within the video; gives whether the player took it.
    internal static Task<bool> Seek(GlobalSystemMediaTransportControlsSession session, double seconds) {
        double end = session.GetTimelineProperties().EndTime.TotalSeconds;
        double target = Math.Max(0, Position(session) + seconds);
        if (end > 0) target = Math.Min(end, target);
        return session.TryChangePlaybackPositionAsync((long)(target * TimeSpan.TicksPerSecond)).AsTask();
    }

    internal static Task<bool> TogglePlayback(GlobalSystemMediaTransportControlsSession session) {
        return session.TryTogglePlayPauseAsync().AsTask();
    }

    // The bilibili desktop client pauses and plays, but refuses seeks.
    internal static bool IsBilibiliClient(GlobalSystemMediaTransportControlsSession session) {
        return IsClientApp(session.SourceAppUserModelId);
    }

    static bool IsClientApp(string app) {
        app = app ?? "";
        return !BrowserApps.Keys.Any(process => BrowserMatches(app, process))
            && BrowserEvidence.HasBilibiliMarker(app);
    }

    // The app id is a browser's ("chrome.exe", "Chrome", "MSEdge", a path, Firefox's hash), and that
    // browser runs as processName ("chrome", "msedge", "firefox").
    internal static bool BrowserMatches(string app, string processName) {
        string[] ids;
        if (processName == null || !BrowserApps.TryGetValue(processName, out ids)) return false;
        return ids.Contains(TargetPrograms.Normalize(app), StringComparer.OrdinalIgnoreCase);
    }
}
