/*
 * Decides whether a media session playing in a browser comes from a bilibili video page, using
 * window captions, tab titles and the address bar. ReadAsync first checks the captions of the
 * browser's visible windows. If that does not confirm bilibili, it runs a background Probe, shared
 * through ProbeLock, pendingProbe and pendingKey, and waits for it up to 1800 ms. Probe walks up
 * to six windows with ReadBrowserUi inside a 1500 ms budget and judges matching captions with
 * Evaluate. It then falls back to EvaluateTabs over every tab it collected. Each result sets
 * IsBilibili, Rejected (another site is proven) or neither, and Detail explains the outcome.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Automation;

internal sealed class BrowserEvidence {
    /// <summary>
    /// Guards pendingProbe and pendingKey together, so at most one UI Automation probe runs at a
    /// time.
    /// </summary>
    static readonly object ProbeLock = new object();
    static Task<BrowserEvidence> pendingProbe;
    static string pendingKey;

    static readonly string[] MutedMarkers = { "静音", "靜音", "muted", "ミュート", "음소거" };
    static readonly string[] MemoryMarkers = { "内存用量", "内存使用率", "記憶體", "Memory usage", "メモリ使用量", "메모리 사용량" };
    static readonly string[] OtherSites = { "YouTube", "网易云音乐", "QQ音乐", "QQ 音乐", "酷狗", "酷我", "Spotify", "SoundCloud", "Apple Music", "Twitch", "Netflix",
        "抖音", "西瓜视频", "优酷", "爱奇艺", "腾讯视频", "芒果TV", "斗鱼", "虎牙", "AcFun", "喜马拉雅", "Niconico", "ニコニコ" };
    // Tab notes showing that a page plays sound or runs picture-in-picture
    static readonly string[] AudibleMarkers = { "正在播放音频", "音频正在播放", "音訊播放", "Audio playing", "Playing audio", "オーディオを再生中",
        "オーディオ再生中", "오디오 재생", "画中画", "子母畫面", "picture-in-picture", "ピクチャー イン ピクチャー", "ピクチャ イン ピクチャ", "PIP 모드" };
    /// <summary>
    /// Code in this class sets at most one of IsBilibili and Rejected; both false means the source
    /// is undecided.
    /// </summary>
    internal bool IsBilibili, Rejected;
    internal string PageTitle = "", Detail;
    /// <summary>
    /// Set by EvaluateTabs or copied in Probe; it stays null when no tab list was read, and
    /// OpenPages then keeps every page.
    /// </summary>
    internal string[] Tabs;

    /// <summary>
    /// Case-insensitive substring test; a null, empty or whitespace media title never matches.
    /// Example: "Foo - bilibili - Chrome" matches " foo ".
    /// </summary>
    internal static bool TitleMatches(string windowTitle, string mediaTitle) {
        return !string.IsNullOrWhiteSpace(mediaTitle) && windowTitle.IndexOf(mediaTitle.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;
    }

    internal static bool HasBilibiliMarker(string title) {
        return title.IndexOf("bilibili", StringComparison.OrdinalIgnoreCase) >= 0 || title.Contains("哔哩哔哩");
    }

    /// <summary>
    /// The checks run in this order: mismatch gives undecided, a caption marker confirms, then a
    /// video address confirms. A parsed non-bilibili host is rejected. A bilibili host on a
    /// non-video path, or unparseable text, stays undecided. ReadAsync passes an empty address, so
    /// there only the caption can confirm.
    /// </summary>
    internal static BrowserEvidence Evaluate(string windowTitle, string mediaTitle, string address) {
        if (!TitleMatches(windowTitle, mediaTitle)) return new BrowserEvidence { Detail = "浏览器窗口标题与媒体标题不一致" };
        if (HasBilibiliMarker(windowTitle)) return new BrowserEvidence { IsBilibili = true, Detail = "窗口标题包含 B站标记，且与媒体标题一致" };
        if (IsBilibiliVideoAddress(address)) return new BrowserEvidence { IsBilibili = true, Detail = "窗口标题与媒体标题一致；地址栏确认是 B站视频页" };
        if (string.IsNullOrEmpty(address)) return new BrowserEvidence { Detail = "窗口标题匹配，但没有站点标记，且暂时读不到地址栏" };
        Uri url = ParseAddress(address);
        if (url != null && !IsBilibiliHost(url)) return new BrowserEvidence { Rejected = true, Detail = "窗口标题匹配，但地址栏显示是其他网站（" + url.Host + "）" };
        return new BrowserEvidence { Detail = "窗口标题匹配，但地址栏不是 B站视频页" };
    }

    // Browsers append notes (muted, memory usage, audio) after the page title; only known note parts are removed.
    static string WithoutBrowserNotes(string tab) {
        // Example: "Song - YouTube - Audio playing - 120 MB" splits into four parts, drops the
        // last two and gives "Song - YouTube". The first part is always kept.
        List<string> parts = (tab ?? "").Trim().Split(new[] { " - " }, StringSplitOptions.None).ToList();
        while (parts.Count > 1 && IsBrowserNote(parts[parts.Count - 1])) parts.RemoveAt(parts.Count - 1);
        return string.Join(" - ", parts).Trim();
    }
    static bool IsBrowserNote(string part) {
        part = part.Trim();
        // A part counts as a note if it contains any marker anywhere or ends in a size unit.
        return AudibleMarkers.Concat(MutedMarkers).Concat(MemoryMarkers).Any(marker => part.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0)
            || part.EndsWith(" MB", StringComparison.OrdinalIgnoreCase) || part.EndsWith(" GB", StringComparison.OrdinalIgnoreCase)
            || part.EndsWith(" KB", StringComparison.OrdinalIgnoreCase);
    }
    internal static bool IsOtherSite(string tab) {
        // A bilibili marker wins over any listed site name in the same tab.
        if (HasBilibiliMarker(tab)) return false;
        string title = WithoutBrowserNotes(tab);
        // Max picks the rightmost separator of any kind, and it is -1 only when none occurs.
        // Example: "Lo-fi beats | Spotify" splits at " | " and the site part is "Spotify".
        int split = new[] { title.LastIndexOf(" - ", StringComparison.Ordinal), title.LastIndexOf(" | ", StringComparison.Ordinal), title.LastIndexOf('_'), title.LastIndexOf('–'), title.LastIndexOf('—') }.Max();
        if (split < 0) return false;
        string site = title.Substring(split).Trim(' ', '-', '|', '_', '–', '—');
        return OtherSites.Any(name => site.IndexOf(name, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    // The tab title up to its last site marker, without the notes after it
    internal static string PageCore(string tab) {
        // Example: "Clip_bilibili - Playing audio" gives "Clip_bilibili". A tab without a marker
        // comes back whole but trimmed. The case-insensitive search keeps the tab's own casing.
        tab = (tab ?? "").Trim();
        int index = tab.LastIndexOf("bilibili", StringComparison.OrdinalIgnoreCase);
        if (index >= 0) return tab.Substring(0, index + "bilibili".Length);
        index = tab.LastIndexOf("哔哩哔哩", StringComparison.Ordinal);
        return index >= 0 ? tab.Substring(0, index + "哔哩哔哩".Length) : tab;
    }

    // Keeps the pages whose core title is among the open tabs
    internal static string OpenPages(string pages, string[] tabs) {
        // pages uses the tab-separated form built into PageTitle by JudgeTabs. Null tabs return
        // pages unchanged. Otherwise empty cores are dropped, and duplicates keep their order.
        if (tabs == null) return pages;
        HashSet<string> open = new HashSet<string>(tabs.Select(PageCore));
        return string.Join("\t", pages.Split('\t').Select(PageCore).Where(page => page.Length > 0 && open.Contains(page)));
    }

    internal static BrowserEvidence EvaluateTabs(ICollection<string> tabs, string mediaTitle, bool playing) {
        BrowserEvidence judgement = JudgeTabs(tabs, mediaTitle, playing);
        // Tabs is attached after judging, so every branch reports all the tabs that were read.
        judgement.Tabs = tabs.ToArray();
        return judgement;
    }
    static BrowserEvidence JudgeTabs(ICollection<string> tabs, string mediaTitle, bool playing) {
        // Title comparison works for background tabs too. Every matching tab must carry a bilibili
        // marker to confirm, so one unmarked twin leaves the result rejected or undecided.
        List<string> sameTitle = tabs.Where(tab => TitleMatches(tab, mediaTitle)).ToList();
        if (sameTitle.Count > 0) {
            if (sameTitle.All(HasBilibiliMarker)) return new BrowserEvidence { IsBilibili = true, Detail = "标签页标题包含 B站标记，且与媒体标题一致（可以是后台标签页）" };
            if (sameTitle.Any(IsOtherSite)) return new BrowserEvidence { Rejected = true, Detail = "与媒体标题一致的标签页是其他网站：" + WithoutBrowserNotes(sameTitle.First(IsOtherSite)) };
            return new BrowserEvidence { Detail = "与媒体标题一致的标签页没有 B站标记（B站新版页面标题常见），无法单凭标签页确认来源" };
        }
        List<string> audible = tabs.Where(IsAudible).ToList();
        // While playing, tabs that only bilibili pages make audible confirm a media title which no longer matches the page
        // (auto-next, in-page navigation).
        if (playing && audible.Count > 0 && audible.All(HasBilibiliMarker)) return new BrowserEvidence {
            IsBilibili = true, PageTitle = string.Join("\t", audible.Select(PageCore)),
            Detail = "媒体标题未随页面更新（B站连播或站内跳转后常见）；正在出声的标签页均为 B站页面"
        };
        // Rejection needs playing; while paused, an audible other site never rejects.
        List<string> otherAudible = audible.Where(IsOtherSite).ToList();
        if (playing && otherAudible.Count > 0) return new BrowserEvidence { Rejected = true, Detail = "没有标签页与媒体标题一致，且其他网站正在出声：" + WithoutBrowserNotes(otherAudible[0]) + "（读取到 " + tabs.Count + " 个标签页，其中 " + tabs.Count(HasBilibiliMarker) + " 个 B站页面、" + audible.Count + " 个正在出声）" };
        // Both messages report the counts of tabs read, bilibili tabs and audible tabs, which
        // helps when reading the Detail later.
        return new BrowserEvidence {
            Detail = playing
                ? "没有标签页与媒体标题一致，也无法确认正在出声的是 B站页面（读取到 " + tabs.Count + " 个标签页，其中 " + tabs.Count(HasBilibiliMarker) + " 个 B站页面、" + audible.Count + " 个正在出声）"
                : "没有标签页与媒体标题一致（B站连播或站内跳转后常见），暂停时无法判断来源，播放后可核对"
        };
    }
    static bool IsAudible(string tab) {
        tab = tab.Trim();
        // For bilibili tabs, markers are searched only after PageCore. A video title that itself
        // contains a marker word therefore does not make the tab audible.
        string state = HasBilibiliMarker(tab) ? tab.Substring(PageCore(tab).Length) : tab; // skip the page's own title start
        return AudibleMarkers.Any(marker => state.IndexOf(marker, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    // Only video, episode and course pages count
    internal static bool IsBilibiliVideoAddress(string address) {
        Uri url = ParseAddress(address);
        if (url == null || !string.IsNullOrEmpty(url.UserInfo) || !IsBilibiliHost(url)) return false;
        return new[] { "/video/", "/bangumi/play/", "/cheese/play/" }.Any(path => url.AbsolutePath.StartsWith(path, StringComparison.OrdinalIgnoreCase));
    }

    static Uri ParseAddress(string address) {
        if (string.IsNullOrWhiteSpace(address)) return null;
        address = address.Trim();
        if (address.IndexOf(' ') >= 0) return null; // Search text is not an address
        // Prefixing a scheme lets bare typed hosts parse. Hosts without a dot, such as
        // "localhost", give null.
        if (address.IndexOf("://", StringComparison.Ordinal) < 0) address = "https://" + address;
        Uri url;
        return Uri.TryCreate(address, UriKind.Absolute, out url) && (url.Scheme == "https" || url.Scheme == "http") && url.Host.IndexOf('.') >= 0 ? url : null;
    }

    static bool IsBilibiliHost(Uri url) {
        // An exact host or a subdomain only; "notbilibili.com" fails both tests.
        return url.Host.Equals("bilibili.com", StringComparison.OrdinalIgnoreCase) ||
            url.Host.EndsWith(".bilibili.com", StringComparison.OrdinalIgnoreCase);
    }

    internal static async Task<BrowserEvidence> ReadAsync(string app, string mediaTitle, bool playing) {
        // Enumeration runs on the thread pool, and ConfigureAwait(true) resumes on the caller's
        // context afterwards.
        List<WindowCandidate> windows = await Task.Run(() => BrowserWindows(app)).ConfigureAwait(true);
        foreach (WindowCandidate window in windows.Where(x => TitleMatches(x.Caption, mediaTitle))) {
            BrowserEvidence evidence = Evaluate(window.Caption, mediaTitle, "");
            if (evidence.IsBilibili) return evidence;
        }
        if (windows.Count == 0) return new BrowserEvidence { Detail = "未找到这个浏览器的窗口" };
        // The key holds the app, title, playing state and window handles. A running probe is
        // shared only by calls that would start an identical one.
        string probeKey = app + "\n" + mediaTitle + "\n" + playing + "\n" + string.Join(",", windows.Select(x => x.Handle.ToString()));
        bool ownsProbe;
        Task<BrowserEvidence> probe;
        lock (ProbeLock) {
            // A new probe starts only when none is running. A caller whose key equals the running
            // probe's key waits on that probe.
            if (pendingProbe == null || pendingProbe.IsCompleted) {
                pendingKey = probeKey;
                pendingProbe = Task.Run(() => Probe(windows, mediaTitle, playing));
            }
            ownsProbe = pendingKey == probeKey;
            if (!ownsProbe) return new BrowserEvidence { Detail = "浏览器界面正在响应，请稍后重试" };
            probe = pendingProbe;
        }
        // On timeout the probe keeps running. A later call with the same key can still pick up its
        // result while it runs.
        Task first = await Task.WhenAny(probe, Task.Delay(1800)).ConfigureAwait(true);
        if (first != probe) return new BrowserEvidence { Detail = "浏览器界面读取超时，请稍后重试" };
        return await probe.ConfigureAwait(true);
    }

    sealed class WindowCandidate { internal IntPtr Handle; internal uint ProcessId; internal string Caption; }
    /// <summary>
    /// Process names are snapshotted first, and windows whose process id is missing from the
    /// snapshot are skipped.
    /// </summary>
    static List<WindowCandidate> BrowserWindows(string app) {
        Dictionary<uint, string> owners = new Dictionary<uint, string>();
        foreach (Process process in Process.GetProcesses()) using (process) owners[(uint)process.Id] =
            process.ProcessName;
        List<WindowCandidate> windows = new List<WindowCandidate>();
        Native.EnumWindows((window, ignored) => {
            // Only visible windows with a non-empty caption pass on to the Media.BrowserMatches
            // filter. Captions are read into a 2048-character buffer.
            if (!Native.IsWindowVisible(window)) return true;
            StringBuilder raw = new StringBuilder(2048);
            if (Native.GetWindowText(window, raw, raw.Capacity) == 0) return true;
            uint processId;
            Native.GetWindowThreadProcessId(window, out processId);
            string owner;
            if (owners.TryGetValue(processId, out owner) && Media.BrowserMatches(app, owner))
                windows.Add(new WindowCandidate { Handle = window, Caption = raw.ToString(), ProcessId = processId });
            return true;
        }, IntPtr.Zero);
        return windows;
    }

    /// <summary>
    /// A window whose handle now belongs to another process, or whose caption changed (for example
    /// after a tab switch), would give stale readings. Probe therefore checks before and after each
    /// read.
    /// </summary>
    static bool WindowUnchanged(WindowCandidate window) {
        uint currentProcess;
        Native.GetWindowThreadProcessId(window.Handle, out currentProcess);
        StringBuilder raw = new StringBuilder(2048);
        Native.GetWindowText(window.Handle, raw, raw.Capacity);
        return currentProcess == window.ProcessId && raw.ToString() == window.Caption;
    }

    static BrowserEvidence Probe(List<WindowCandidate> windows, string mediaTitle, bool playing) {
        // This default Detail remains only if no window gets far enough to be evaluated and no
        // exception replaces it.
        BrowserEvidence result = new BrowserEvidence { Detail = "浏览器未提供可读取的标签页或地址栏，请保持目标视频标签页为当前页" };
        List<string> allTabs = new List<string>();
        Stopwatch clock = Stopwatch.StartNew();
        // Tabs may live in other windows; windows whose title matches are probed first
        foreach (WindowCandidate window in windows.OrderByDescending(x => TitleMatches(x.Caption, mediaTitle)).Take(6)) {
            // The remaining time is handed to ReadBrowserUi, so the whole probe stays near 1500
            // ms, under ReadAsync's 1800 ms wait.
            long remaining = 1500 - clock.ElapsedMilliseconds;
            if (remaining <= 0) break;
            try {
                if (!WindowUnchanged(window)) continue;
                bool titleMatches = TitleMatches(window.Caption, mediaTitle);
                string address;
                List<string> tabs = ReadBrowserUi(window.Handle, remaining, titleMatches, out address);
                if (!WindowUnchanged(window)) continue;
                allTabs.AddRange(tabs);
                // Windows with a non-matching caption only contribute tabs; only matching ones get
                // caption and address evaluation.
                if (!titleMatches) continue;
                result = Evaluate(window.Caption, mediaTitle, address);
                if (result.IsBilibili) return result;
            } catch (ElementNotAvailableException) {
                result.Detail = "浏览器窗口已变化，请稍后重试";
            } catch (Exception ex) {
                result.Detail = "浏览器界面暂时无法读取（" + ex.GetType().Name + "）";
            }
        }
        if (allTabs.Count == 0) return result;
        BrowserEvidence judgement = EvaluateTabs(allTabs, mediaTitle, playing);
        // The tab verdict is used if it confirms bilibili or if no caption matched. Otherwise the
        // caption and address result, which may be Rejected, is kept and only gets the tabs
        // attached.
        if (judgement.IsBilibili || !windows.Any(x => TitleMatches(x.Caption, mediaTitle))) return judgement;
        result.Tabs = judgement.Tabs; // Keep the tabs that were read.
        return result;
    }

    static bool IsAddressBarName(string name) {
        return new[] { "地址", "网址", "網址", "address", "URL", "アドレス", "주소" }.Any(value => (name ?? "").IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0);
    }

    sealed class AutomationNode { internal AutomationElement Element; internal int Depth; internal bool InToolbar; }
    /// <summary>
    /// Reads tab titles and, when readAddress is set, the address bar text from the window's
    /// automation tree.
    /// </summary>
    static List<string> ReadBrowserUi(IntPtr handle, long budget, bool readAddress, out string address) {
        address = "";
        List<string> tabs = new List<string>();
        Queue<AutomationNode> pending = new Queue<AutomationNode>();
        pending.Enqueue(new AutomationNode { Element = AutomationElement.FromHandle(handle) });
        var walker = TreeWalker.ControlViewWalker;
        Stopwatch clock = Stopwatch.StartNew();
        // Breadth-first, within a node count and time budget
        for (int inspected = 0; pending.Count > 0 && inspected++ < 300 && clock.ElapsedMilliseconds < budget;) {
            AutomationNode node = pending.Dequeue();
            var element = node.Element.Current;
            // A page is a document surface, not browser chrome.
            if (element.ControlType == ControlType.Document) continue;
            // Tab items are recorded but not expanded.
            if (element.ControlType == ControlType.TabItem) tabs.Add(element.Name ?? "");
            else {
                // InToolbar passes down to descendants, so an edit nested anywhere under a toolbar
                // counts as browser UI.
                bool insideBrowserUi = node.InToolbar || element.ControlType == ControlType.ToolBar;
                // The first unfocused toolbar edit with an address-like name wins. A focused edit
                // is skipped because it may hold text being typed rather than the page address.
                if (readAddress && address.Length == 0 && insideBrowserUi && element.ControlType == ControlType.Edit && !element.HasKeyboardFocus && IsAddressBarName(element.Name)) {
                    object value;
                    if (node.Element.TryGetCurrentPattern(ValuePattern.Pattern, out value)) address = ((ValuePattern)value).Current.Value ?? "";
                }
                if (node.Depth >= 10) continue;
                var child = walker.GetFirstChild(node.Element);
                for (int children = 0; child != null && children++ < 150 && pending.Count < 300; child = walker.GetNextSibling(child))
                    pending.Enqueue(new AutomationNode { Element = child, Depth = node.Depth + 1, InToolbar = insideBrowserUi });
            }
        }
        return tabs;
    }
}
