/*
 * Tests UpdateService against an in-memory HTTP handler, so no network is used. Each test compiles
 * a small real installer whose version and product attributes are chosen, hashes it with SHA-256,
 * and serves a release manifest pointing at it. One test follows a release all the way through the
 * check, the download and the start of the installer. The theory breaks one rule per row and
 * expects the matching status, no ready update, and no new file in the updates folder.
 */
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

public class UpdateTests
{
    private const string Manifest = "https://genshin.ixnevo.example/release.json";

    // Serves the manifest at its address and the installer's bytes at any other.
    private sealed class Site : HttpMessageHandler
    {
        private readonly string manifest;
        private readonly byte[] installer;

        internal Site(string manifest, byte[] installer)
        {
            this.manifest = manifest;
            this.installer = installer;
        }

        /// <summary>
        /// Every reply is 200 OK, so each refusal in the theory comes from checks on the content,
        /// not from HTTP errors.
        /// </summary>
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellation)
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            if (request.RequestUri.AbsoluteUri == Manifest) response.Content = new StringContent(manifest);
            else response.Content = new ByteArrayContent(installer);
            return Task.FromResult(response);
        }
    }

    // A newer installer of this product: it records the arguments it was started with.
    private static byte[] NewerInstaller(string version, string product)
    {
        // The "N" format gives 32 hex digits without dashes, so each build gets its own temp file
        // name.
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".exe");
        string source = "[assembly: System.Reflection.AssemblyVersion(\"" + version + "\")]"
            + "[assembly: System.Reflection.AssemblyProduct(\"" + product + "\")]"
            + "static class Setup { static void Main(string[] args) { System.IO.File.WriteAllText(System.IO.Path.Combine("
            + "System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), \"installer-args.txt\"), string.Join(\" \", args)); } }";
        // When started, the compiled installer writes its arguments, joined by spaces, to
        // installer-args.txt in the local application data folder.
        CompilerResults built = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(
            new CompilerParameters { GenerateExecutable = true, OutputAssembly = path }, source);
        Assert.False(built.Errors.HasErrors);
        return File.ReadAllBytes(path);
    }

    private static string[] Downloads()
    {
        string folder = Path.Combine(Program.DataDir, "updates");
        return Directory.Exists(folder) ? Directory.GetFiles(folder) : new string[0];
    }

    private static string Hash(byte[] bytes)
    {
        // BitConverter gives pairs such as "AB-CD-…", and removing the dashes leaves 64 uppercase
        // hex characters.
        using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(bytes)).Replace("-", "");
    }

    private static string Release(string version, string download, string sha256)
    {
        // The values are joined without JSON escaping, so they must not contain quotes or
        // backslashes.
        return "{\"version\":\"" + version + "\",\"downloadUrl\":\"" + download + "\",\"sha256\":\"" + sha256 + "\"}";
    }

    [Fact]
    public async Task NewerVersionIsDownloadedVerifiedAndInstalled()
    {
        byte[] installer = NewerInstaller("1.2.12", "猫娘视频遥控器");
        string started = Path.Combine(Run.LocalData, "installer-args.txt");
        // The old file is deleted so that a file left by an earlier run cannot satisfy the wait
        // below.
        File.Delete(started);
        string notice = null;
        var site = new Site(Release("1.2.12", "Setup-1.2.12.exe", Hash(installer)), installer);
        using (var updater = new UpdateService(() => new AppSettings(), () => true, text => notice = text, site))
        {
            // With the handler above, the check downloads and verifies the installer before the
            // notice is raised.
            await updater.CheckAsync(true);
            Assert.Equal("新版已就绪，切出游戏并关闭设置窗口后自动更新。", notice);

            await updater.TickAsync();

            Assert.Equal("正在安装新版，遥控器即将重新启动…", updater.Status);
            // The installer runs as its own process, so its recorded arguments are awaited rather
            // than read at once.
            Assert.True(Run.Until(() => Run.Read(started) == "--update --show-status"));
        }
    }

    [Theory]
    [InlineData("1.2.11", "Setup.exe", null, "猫娘视频遥控器", "已是最新版本")]
    [InlineData("1.2.12", "http://genshin.ixnevo.example/Setup.exe", null, "猫娘视频遥控器", "更新检查失败：更新地址必须是完整的 HTTPS 地址")]
    [InlineData("1.2.12", "https://elsewhere.example/Setup.exe", null, "猫娘视频遥控器", "更新检查失败：更新包必须与更新信息来自同一个站点。")]
    [InlineData("1.2.12", "Setup.zip", null, "猫娘视频遥控器", "更新检查失败：更新包必须是 EXE 文件。")]
    [InlineData("1.2.12", "Setup.exe", "00", "猫娘视频遥控器", "更新检查失败：更新信息缺少有效的 SHA-256 校验值。")]
    [InlineData("1.2.12", "Setup.exe", "0000000000000000000000000000000000000000000000000000000000000000", "猫娘视频遥控器", "更新检查失败：下载校验失败")]
    [InlineData("1.2.13", "Setup.exe", null, "猫娘视频遥控器", "更新检查失败：安装包版本与更新信息不一致。")]
    [InlineData("1.2.12", "Setup.exe", null, "别的程序", "更新检查失败：下载文件不是猫娘视频遥控器安装包。")]
    public async Task CheckRefusesWhatIsNotThisProductsNewerRelease(string version, string download, string sha256, string product, string status)
    {
        // The installer is always 1.2.12. When a row gives no hash, the real one is used, so only
        // the field that row changes is wrong. For example, "1.2.13" differs from the installer's
        // own version.
        byte[] installer = NewerInstaller("1.2.12", product);
        var site = new Site(Release(version, download, sha256 ?? Hash(installer)), installer);
        string[] before = Downloads();
        using (var updater = new UpdateService(() => new AppSettings(), () => true, text => { }, site))
        {
            await updater.CheckAsync(true);

            Assert.StartsWith(status, updater.Status);
            Assert.False(updater.Ready);
        }
        // The arrays are compared in order, so a refused download must not leave any file in the
        // updates folder.
        Assert.Equal(before, Downloads());
    }
}
