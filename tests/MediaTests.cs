using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Windows.Media.Control;
using Xunit;
using YuanShenCaps;

// Media.Find and the controls over session files in the stand-in's MediaSessions folder.
public sealed class MediaTests : IDisposable {
    public MediaTests() { Run.ClearSessions(); }

    public void Dispose() { Run.ClearSessions(); }

    // "app|title|uploader|state;…", one session file each; the client's player refuses seeks.
    static void Sessions(string list) {
        string[] items = list.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < items.Length; i++) {
            string[] f = items[i].Split('|');
            Run.Session(i.ToString(), string.Join(";",
                "App=" + f[0], "Title=" + f[1], "Artist=" + f[2], "State=" + f[3], "Position=100", "Duration=300", "Seekable=" + (f[0] != "bilibili")));
        }
    }

    // The browser check, through BrowserEvidence's own rules: a window title with the bilibili marker
    // confirms (B站…), a YouTube address rejects (油管…), a browser that never answers (慢…), and any
    // other title leaves the source open.
    static Task<BrowserEvidence> Check(string app, string title, bool playing) {
        if (title.StartsWith("慢")) return new TaskCompletionSource<BrowserEvidence>().Task;
        if (title.StartsWith("油管")) return Task.FromResult(BrowserEvidence.Evaluate(title, title, "https://www.youtube.com/watch?v=1"));
        return Task.FromResult(BrowserEvidence.Evaluate(title.StartsWith("B站") ? title + "_哔哩哔哩_bilibili" : title, title, ""));
    }

    static async Task<MediaSelectionResult> Find(string keywords, bool control = false, Func<string, string, bool, Task<BrowserEvidence>> check = null) {
        return await Media.Find(await Program.RequestManager(), keywords, control, check ?? Check);
    }

    static string Verdict(MediaSelectionResult result) {
        return result.Report.Split('\n').Select(line => line.Trim()).Single(line => line.StartsWith("结果："));
    }

    [Fact]
    public async Task FindsTheBilibiliVideoAndReportsIt() {
        Sessions("Spotify.exe|歌|歌手|Playing;chrome.exe|B站深渊攻略|影月月|Playing");
        MediaSelectionResult result = await Find("影月月");
        Assert.Equal(MediaSelectionReason.Matched, result.Reason);
        Assert.Equal("B站深渊攻略", result.Title);
        Assert.Equal("chrome.exe", result.Session.SourceAppUserModelId);
        Assert.StartsWith("结果：已识别", Verdict(result));
        Assert.Contains("v" + Program.VersionText, result.Report);
        Assert.Contains("窗口标题包含 B站标记", result.Report);
    }

    [Theory]
    [InlineData("", "", "NoSessions")]
    [InlineData("Spotify.exe|歌|歌手|Playing", "", "UnsupportedSource")]
    // Another app's session gives way to any other reason.
    [InlineData("Spotify.exe|歌|歌手|Playing;chrome.exe|B站视频|UP|Stopped", "", "Inactive")]
    [InlineData("chrome.exe|B站视频|某UP|Playing", "原神", "KeywordMismatch")]
    [InlineData("chrome.exe|油管视频|UP|Playing", "", "NoBilibili")]
    [InlineData("chrome.exe|坏|UP|Unknown", "", "ReadFailed")]
    // A browser that does not answer is skipped, and its failed read outranks the other site.
    [InlineData("chrome.exe|慢视频|UP|Playing;msedge.exe|油管视频|UP|Playing", "", "ReadFailed")]
    [InlineData("chrome.exe|视频一|UP|Playing;msedge.exe|视频二|UP|Paused", "", "Ambiguous")]
    public async Task NothingChosenGivesItsReason(string sessions, string keywords, string reason) {
        Sessions(sessions);
        MediaSelectionResult result = await Find(keywords);
        Assert.Equal(reason, result.Reason.ToString());
        Assert.Null(result.Session);
        Assert.Equal("结果：" + result.Message, Verdict(result));
    }

    [Theory]
    // The one browser video left is controlled when nothing shows another site; a rejected one never is.
    [InlineData("chrome.exe|普通视频|UP|Paused", "普通视频")]
    [InlineData("chrome.exe|油管视频|UP|Playing;msedge.exe|普通视频|UP|Paused", "普通视频")]
    // A confirmed video wins over unconfirmed ones, even paused; the client counts as confirmed.
    [InlineData("chrome.exe|普通视频|UP|Playing;msedge.exe|B站视频|UP|Paused", "B站视频")]
    [InlineData("bilibili|客户端视频|UP|Paused;chrome.exe|普通视频|UP|Playing", "客户端视频")]
    // Among confirmed ones playing comes first; two alike are ambiguous.
    [InlineData("chrome.exe|B站甲|UP|Paused;msedge.exe|B站乙|UP|Playing", "B站乙")]
    [InlineData("chrome.exe|B站甲|UP|Playing;msedge.exe|B站乙|UP|Playing", null)]
    public async Task SourceRulesChooseTheVideo(string sessions, string title) {
        Sessions(sessions);
        Assert.Equal(title, (await Find("")).Title);
    }

    const string TwoVideos = "chrome.exe|B站猫猫日常|影月月|Paused;msedge.exe|B站深渊攻略|路人|Paused";

    [Theory]
    // The default keyword puts its uploader first but takes others too; other keywords must appear
    // in the title or the uploader; no keywords take any video (here two alike).
    [InlineData(TwoVideos, "影月月", "B站猫猫日常")]
    [InlineData("msedge.exe|B站深渊攻略|路人|Paused", "影月月", "B站深渊攻略")]
    [InlineData(TwoVideos, "深渊，原神", "B站深渊攻略")]
    [InlineData(TwoVideos, "路人", "B站深渊攻略")]
    [InlineData(TwoVideos, "", null)]
    public async Task KeywordRulesChooseTheVideo(string sessions, string keywords, string title) {
        Sessions(sessions);
        Assert.Equal(title, (await Find(keywords)).Title);
    }

    [Fact]
    public void KeywordsAreSplitIntoWords() {
        Assert.Equal(new[] { "原神", "星铁", "攻略" }, VideoFilter.Words(" 原神，星铁 攻略、原神 "));
    }

    [Fact]
    public async Task ControlledVideoStaysRecognisedWhileItsPageIsOpen() {
        // After auto-next the media title still names episode 1 while the tab shows episode 2.
        Sessions("chrome.exe|连播第1集|UP|Playing;msedge.exe|普通视频|UP|Playing");
        string[] tabs = { "连播第2集_哔哩哔哩_bilibili - 正在播放音频" };
        Func<string, string, bool, Task<BrowserEvidence>> check = (app, title, playing) =>
            title == "连播第1集" ? Task.FromResult(BrowserEvidence.EvaluateTabs(tabs, title, playing)) : Check(app, title, playing);
        MediaSelectionResult playing = await Find("", false, check);
        Assert.Equal("连播第1集", playing.Title);
        // Paused, nothing is audible: only looking at it (diagnostics) did not remember it.
        Assert.True(await Media.TogglePlayback(playing.Session));
        tabs[0] = "连播第2集_哔哩哔哩_bilibili";
        Assert.Equal(MediaSelectionReason.Ambiguous, (await Find("", false, check)).Reason);
        Assert.True(await Media.TogglePlayback(playing.Session));
        tabs[0] = "连播第2集_哔哩哔哩_bilibili - 正在播放音频";
        Assert.Equal("连播第1集", (await Find("", true, check)).Title);
        Assert.True(await Media.TogglePlayback(playing.Session));
        tabs[0] = "连播第2集_哔哩哔哩_bilibili";
        Assert.Equal("连播第1集", (await Find("", false, check)).Title);
        // Keywords still apply to it, and a closed page ends it.
        Assert.Equal("普通视频", (await Find("普通", false, check)).Title);
        tabs[0] = "别的页面_哔哩哔哩_bilibili";
        Assert.Equal(MediaSelectionReason.Ambiguous, (await Find("", false, check)).Reason);
    }

    [Fact]
    public async Task SeekAndToggleChangeTheSession() {
        Sessions("chrome.exe|B站视频|UP|Paused");
        GlobalSystemMediaTransportControlsSession session = (await Find("")).Session;
        Assert.True(await Media.Seek(session, 5));
        Assert.Equal(105, Media.Position(session), 3);
        // Seeks stay within the video.
        Assert.True(await Media.Seek(session, -500));
        Assert.Equal(0, Media.Position(session), 3);
        Assert.True(await Media.Seek(session, 500));
        Assert.Equal(300, Media.Position(session), 3);
        Assert.True(await Media.Seek(session, -200));
        Assert.True(await Media.TogglePlayback(session));
        Assert.Equal(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Playing, session.GetPlaybackInfo().PlaybackStatus);
        await Task.Delay(300);
        // A playing video moves on from the timeline's last update.
        Assert.InRange(Media.Position(session), 100.2, 103);
        Assert.True(await Media.TogglePlayback(session));
        Assert.Equal(GlobalSystemMediaTransportControlsSessionPlaybackStatus.Paused, session.GetPlaybackInfo().PlaybackStatus);
    }

    [Fact]
    public async Task BilibiliClientPausesButRefusesSeeks() {
        Sessions("bilibili|客户端视频|UP|Playing");
        GlobalSystemMediaTransportControlsSession session = await Media.Select(await Program.RequestManager(), "");
        Assert.True(Media.IsBilibiliClient(session));
        // The video plays on while it is found, so the refused seek is measured from just before it.
        double before = Media.Position(session);
        Assert.False(await Media.Within(Media.Seek(session, 5), 5000, "慢"));
        Assert.True(await Media.TogglePlayback(session));
        Assert.Equal(before, Media.Position(session), 0.5);
    }

    [Fact]
    public async Task WithinGivesUpWithTheMessage() {
        Assert.Equal(3, await Media.Within(Task.FromResult(3), 1000, "慢"));
        TimeoutException late = await Assert.ThrowsAsync<TimeoutException>(() => Media.Within(new TaskCompletionSource<int>().Task, 50, "浏览器没有响应"));
        Assert.Equal("浏览器没有响应", late.Message);
    }

    [Theory]
    [InlineData("chrome.exe", "chrome", true)]
    [InlineData(@"C:\Program Files\Google\Chrome\Application\chrome.exe", "Chrome", true)]
    [InlineData("MSEdge", "msedge", true)]
    [InlineData("308046B0AF4A39CB", "firefox", true)]
    [InlineData("chrome.exe", "msedge", false)]
    [InlineData("bilibili", "chrome", false)]
    public void BrowserMatchesItsOwnProcess(string app, string process, bool matches) {
        Assert.Equal(matches, Media.BrowserMatches(app, process));
    }
}
