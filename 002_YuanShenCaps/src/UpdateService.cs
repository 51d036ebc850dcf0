/*
 * Checks an HTTPS manifest for a newer release, downloads and hash-checks the installer, and
 * starts it when the host allows. A host calls TickAsync periodically. TickAsync waits out a
 * running installer, auto-installs a ready download, or calls CheckAsync once nextCheck has
 * passed, and CheckAsync and InstallAsync can also be called directly. Both reach Download, which
 * uses Fetch and VerifyInstaller, and Install verifies the file again before launching it. The
 * generation counter, bumped by SettingsChanged, lets each awaited step drop its result when
 * settings changed meanwhile, Busy keeps checks and installs from overlapping, and status changes
 * reach listeners through the Changed event.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal sealed class UpdateService : IDisposable
{
    /// <summary>
    /// Settings are read on each use, so edits take effect without rebuilding the service. Every
    /// launch of the installer first passes canInstall, and notify receives user-facing messages.
    /// </summary>
    private readonly Func<AppSettings> getSettings;
    private readonly Func<bool> canInstall;
    private readonly Action<string> notify;
    private readonly HttpClient client;
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
    /// <summary>
    /// SettingsChanged bumps this counter. Async work captures it at start and abandons its result
    /// if it no longer matches.
    /// </summary>
    private int generation;
    /// <summary>
    /// The first automatic check is held back 30 seconds after construction. It is later pushed 6
    /// hours out after each finished check or failed install.
    /// </summary>
    private DateTime nextCheck = DateTime.UtcNow.AddSeconds(30);
    /// <summary>
    /// launching is true from a successful Process.Start until TickAsync sees the installer exit,
    /// and it blocks checks and installs meanwhile.
    /// </summary>
    private bool disposed, launching;
    private Process installerProcess;
    /// <summary>
    /// Path of a downloaded installer that passed VerifyInstaller, or null when none is ready.
    /// </summary>
    private string installer;
    /// <summary>
    /// Manifest entry for a newer version found by the last check. It is null after a settings
    /// change or when this build is already current.
    /// </summary>
    private ReleaseInfo release;
    private Action changed;
    internal bool Busy { get; private set; }
    internal string Status { get; private set; }
    internal bool HasUpdate { get { return release != null; } }
    internal bool Ready { get { return installer != null; } }
    /// <summary>
    /// Lock-free subscription: the combined delegate is swapped in only if the field still holds
    /// the value it was built from, with a retry otherwise. Concurrent add or remove calls
    /// therefore don't lose each other's handlers.
    /// </summary>
    internal event Action Changed {
        add {
            Action previous;
            Action current = changed;
            do { previous = current; current = Interlocked.CompareExchange(ref changed, previous + value, previous); }
            while (current != previous);
        }
        remove {
            Action previous;
            Action current = changed;
            do { previous = current; current = Interlocked.CompareExchange(ref changed, previous - value, previous); }
            while (current != previous);
        }
    }

    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode in Fetch instead of
    /// being chased to another address.
    /// </summary>
    internal UpdateService(Func<AppSettings> getSettings, Func<bool> canInstall, Action<string> notify)
        : this(getSettings, canInstall, notify, new HttpClientHandler { AllowAutoRedirect = false })
    { }

    /// <summary>
    /// Any handler can supply the transport. Construction ends with SettingsChanged to set the
    /// initial status and schedule.
    /// </summary>
    internal UpdateService(
        Func<AppSettings> getSettings,
        Func<bool> canInstall,
        Action<string> notify,
        HttpMessageHandler handler)
    {
        this.getSettings = getSettings;
        this.canInstall = canInstall;
        this.notify = notify;
        client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(90) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("NekoVideoRemote/" + Program.VersionText);
        SettingsChanged();
    }

    private void SetStatus(string text)
    {
        // After Dispose, Status is left unchanged and Changed is not raised.
        if (disposed) return;
        Status = text;
        if (changed != null) changed();
    }

    internal void SettingsChanged()
    {
        // Invalidates any check or download in flight, drops the found release, deletes a
        // downloaded installer and schedules a check 30 seconds out.
        generation++;
        release = null;
        ClearDownload();
        nextCheck = DateTime.UtcNow.AddSeconds(30);
        SetStatus(string.IsNullOrWhiteSpace(getSettings().UpdateUrl) ? "尚未配置更新地址" : "等待检查更新");
    }

    internal async Task TickAsync()
    {
        if (disposed || Busy) return;
        // While an installer runs, ticks only poll for its exit. When it exits, the download is
        // deleted and the next check waits 6 hours.
        if (launching)
        {
            if (installerProcess != null && installerProcess.HasExited)
            {
                launching = false;
                installerProcess.Dispose();
                installerProcess = null;
                ClearDownload();
                nextCheck = DateTime.UtcNow.AddHours(6);
                SetStatus("更新程序已退出。若版本未变，可稍后重新安装。");
            }
            return;
        }
        AppSettings settings = getSettings();
        // With a verified download and auto-install on, ticks only try to install, when canInstall
        // allows, and never re-check.
        if (Ready && settings.AutoCheck && settings.AutoInstall)
        {
            if (canInstall()) Install();
            return;
        }
        if (settings.AutoCheck && !string.IsNullOrWhiteSpace(settings.UpdateUrl) &&
            DateTime.UtcNow >= nextCheck)
            await CheckAsync(false);
    }

    internal async Task CheckAsync(bool manual)
    {
        if (Busy || disposed || launching) return;
        AppSettings settings = getSettings();
        if (string.IsNullOrWhiteSpace(settings.UpdateUrl))
        {
            SetStatus("暂时无法检查更新，请重启后再试");
            return;
        }
        // Captured before the first await, so a SettingsChanged during the request can be detected
        // afterwards.
        int requestGeneration = generation;
        Busy = true;
        SetStatus("正在检查新版…");
        try
        {
            Uri manifestUrl = RequireHttps(settings.UpdateUrl);
            // The manifest is capped at 64 KiB and kept in memory, because the destination is
            // null.
            byte[] manifest = await Fetch(manifestUrl, 64 * 1024, null);
            if (generation != requestGeneration || disposed) return;
            // A leading byte order mark is stripped before parsing.
            ReleaseInfo candidate = Parse(Encoding.UTF8.GetString(manifest).TrimStart('\uFEFF'), manifestUrl);
            if (NormalizeVersion(candidate.version) <= NormalizeVersion(Program.VersionText))
            {
                release = null;
                ClearDownload();
                SetStatus("已是最新版本 · " + DateTime.Now.ToString("HH:mm"));
                return;
            }
            release = candidate;
            SetStatus("发现新版本 v" + release.version);
            // Auto-install downloads right away. The message below then depends on whether
            // Download left a verified installer.
            if (settings.AutoCheck && settings.AutoInstall) await Download(requestGeneration);
            if (!disposed && generation == requestGeneration)
                notify(Ready ? "新版已就绪，切出游戏并关闭设置窗口后自动更新。"
                    : "发现新版本 v" + release.version + "，可在设置中立即更新。");
        }
        catch (Exception ex)
        {
            // Failures from a superseded request are swallowed, and only manual checks pop a
            // notification.
            if (generation == requestGeneration && !disposed)
            {
                SetStatus("更新检查失败：" + FriendlyError(ex));
                if (manual) notify(Status);
            }
        }
        finally
        {
            Busy = false;
            // If settings changed, the 30-second schedule set by SettingsChanged is kept instead
            // of 6 hours.
            if (generation == requestGeneration) nextCheck = DateTime.UtcNow.AddHours(6);
            if (!disposed && changed != null) changed();
        }
    }

    internal async Task InstallAsync()
    {
        // Needs a release found by CheckAsync, and reuses an existing verified download.
        if (Busy || release == null || disposed || launching) return;
        int requestGeneration = generation;
        Busy = true;
        try
        {
            if (!Ready) await Download(requestGeneration);
            if (generation != requestGeneration || disposed) return;
            if (canInstall()) Install();
            else SetStatus("新版已就绪，请切出游戏后点击安装");
        }
        catch (Exception ex)
        {
            if (!disposed && generation == requestGeneration)
                SetStatus("更新失败：" + FriendlyError(ex));
        }
        finally
        {
            Busy = false;
            if (!disposed && changed != null) changed();
        }
    }

    private async Task Download(int requestGeneration)
    {
        // Any earlier download is deleted first. The new file gets a random name in the updates
        // folder under the data directory.
        ClearDownload();
        ReleaseInfo candidate = release;
        SetStatus("正在下载 v" + candidate.version + "…");
        string directory = Path.Combine(Program.DataDir, "updates");
        Directory.CreateDirectory(directory);
        string path = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".exe");
        bool verified = false;
        try
        {
            // The installer is capped at 64 MiB.
            await Fetch(RequireHttps(candidate.downloadUrl), 64 * 1024 * 1024, path);
            if (generation != requestGeneration || disposed) return;
            VerifyInstaller(path, candidate);
            installer = path;
            verified = true;
            SetStatus("v" + candidate.version + " 已下载并校验，等待安装");
        }
        finally
        {
            // Deletes a partial, failed or superseded file, so installer only ever holds a path
            // that passed verification.
            if (!verified && File.Exists(path)) File.Delete(path);
        }
    }

    private void Install()
    {
        try
        {
            // Hash, version and product name are checked again just before launch, because the
            // file has been on disk since the download.
            VerifyInstaller(installer, release);
            // Started hidden through the shell with update flags. On success the service stays in
            // launching mode until TickAsync sees the process exit.
            ProcessStartInfo info = new ProcessStartInfo(installer, "--update --show-status")
            {
                UseShellExecute = true,
                WindowStyle = ProcessWindowStyle.Hidden
            };
            Process process = Process.Start(info);
            if (process == null) throw new IOException("无法启动更新程序。");
            installerProcess = process;
            launching = true;
            SetStatus("正在安装新版，遥控器即将重新启动…");
        }
        catch (Exception ex)
        {
            // Any failure discards the download and pushes the next automatic check 6 hours out.
            ClearDownload();
            nextCheck = DateTime.UtcNow.AddHours(6);
            SetStatus("未能安装，可稍后手动重试：" + FriendlyError(ex));
        }
    }

    internal async Task<byte[]> Fetch(Uri uri, int limit, string destination)
    {
        // The HTTPS rule is enforced here too, for callers that pass a Uri directly.
        RequireHttps(uri.AbsoluteUri);
        // This 90-second token also covers reading the body, and Dispose cancels it through
        // lifetime.
        using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token))
        using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, uri))
        {
            timeout.CancelAfter(TimeSpan.FromSeconds(90));
            request.Headers.CacheControl = new System.Net.Http.Headers.CacheControlHeaderValue { NoCache = true };
            using (HttpResponseMessage response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, timeout.Token))
            {
                response.EnsureSuccessStatusCode();
                long? length = response.Content.Headers.ContentLength;
                // A declared Content-Length over the limit is rejected before reading. With no
                // declared length, the running total below enforces the limit: at 65536 and with
                // full 16 KiB reads, the fifth read brings the total to 81920 and throws.
                if (length > limit) throw new InvalidDataException("更新文件超出大小限制。");
                using (Stream source = await response.Content.ReadAsStreamAsync())
                using (Stream output = destination == null ? (Stream)new MemoryStream() :
                    new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                {
                    byte[] buffer = new byte[16 * 1024];
                    int total = 0, count;
                    while ((count = await source.ReadAsync(buffer, 0, buffer.Length, timeout.Token)) > 0)
                    {
                        total += count;
                        if (total > limit) throw new InvalidDataException("更新文件超出大小限制。");
                        await output.WriteAsync(buffer, 0, count, timeout.Token);
                    }
                    // Bytes are returned only for in-memory fetches, and file downloads return
                    // null.
                    return destination == null ? ((MemoryStream)output).ToArray() : null;
                }
            }
        }
    }

    internal static Uri RequireHttps(string value)
    {
        Uri uri;
        // Rejects addresses that are not absolute or not HTTPS, and any that carry user info or a
        // fragment.
        if (!Uri.TryCreate(value, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps ||
            !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
            throw new ArgumentException("更新地址必须是完整的 HTTPS 地址，且不能含密码或 # 锚点。");
        return uri;
    }

    internal static Version NormalizeVersion(string value)
    {
        Version version;
        if (!Version.TryParse(value, out version) || version.Major < 0 || version.Minor < 0)
            throw new InvalidDataException("版本号格式不正确。");
        // Parts that Version leaves at -1 become 0, so "2.3" turns into 2.3.0.0.
        return new Version(version.Major, version.Minor,
            Math.Max(0, version.Build), Math.Max(0, version.Revision));
    }

    internal static ReleaseInfo Parse(string json, Uri manifestUrl)
    {
        // The manifest's version must parse, and downloadUrl may be relative. A relative
        // downloadUrl is resolved against the manifest URL.
        ReleaseInfo info = new JavaScriptSerializer().Deserialize<ReleaseInfo>(json);
        if (info == null) throw new InvalidDataException("更新信息为空。");
        NormalizeVersion(info.version);
        Uri download = RequireHttps(new Uri(manifestUrl, info.downloadUrl ?? "").AbsoluteUri);
        // Authority compares host and port, so the installer must come from the same server as the
        // manifest.
        if (download.Authority != manifestUrl.Authority)
            throw new InvalidDataException("更新包必须与更新信息来自同一个站点。");
        if (!download.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("更新包必须是 EXE 文件。");
        if (!Regex.IsMatch(info.sha256 ?? "", @"\A[0-9a-fA-F]{64}\z"))
            throw new InvalidDataException("更新信息缺少有效的 SHA-256 校验值。");
        // Stores the resolved absolute URL, which Download then fetches.
        info.downloadUrl = download.AbsoluteUri;
        return info;
    }

    internal static void VerifyInstaller(string path, ReleaseInfo candidate)
    {
        string actual;
        using (FileStream stream = File.OpenRead(path))
        using (SHA256 sha = SHA256.Create())
            actual = BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "");
        if (!actual.Equals(candidate.sha256, StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("下载校验失败，请重新检查更新。");
        // GetAssemblyName throws for a file that is not a .NET assembly, which also fails
        // verification.
        if (NormalizeVersion(AssemblyName.GetAssemblyName(path).Version.ToString()) !=
            NormalizeVersion(candidate.version))
            throw new InvalidDataException("安装包版本与更新信息不一致。");
        // The product name in the file's version resource must match this text exactly.
        if (FileVersionInfo.GetVersionInfo(path).ProductName != "猫娘视频遥控器")
            throw new InvalidDataException("下载文件不是猫娘视频遥控器安装包。");
    }

    private static string FriendlyError(Exception ex)
    {
        // Cancellation here comes from the 90-second timeouts or from disposal.
        if (ex is OperationCanceledException) return "网络请求超时，请稍后重试。";
        if (ex is HttpRequestException) return "无法读取更新文件，请检查网络和发布地址。";
        return ex.Message;
    }

    private void ClearDownload()
    {
        if (installer == null) return;
        // Deletion errors are ignored, and the path is forgotten either way.
        try { File.Delete(installer); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        installer = null;
    }

    public void Dispose()
    {
        disposed = true;
        lifetime.Cancel();
        client.Dispose();
        lifetime.Dispose();
        // While an installer is launching, its file is left on disk.
        if (!launching) ClearDownload();
        if (installerProcess != null) installerProcess.Dispose();
    }
}
