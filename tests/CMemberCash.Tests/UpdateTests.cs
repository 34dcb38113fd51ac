using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CMemberCash.Tests
{
    /// <summary>The start, resource updates (silent and from the page), identity and shell self-update, against the server stand-in.</summary>
    public class UpdateTests
    {
        /// <summary>Puts a resource package (a zip holding WebUI/Cashier/index.html) on the server stand-in.</summary>
        private static string ServeResource(string version, string html)
        {
            // The zip's file name is the version offered. Its single entry path is relative to
            // wwwroot, as the later reads of wwwroot/WebUI/Cashier/index.html show.
            string dir = Path.Combine(AppProcess.ServerData, "resource");
            Directory.CreateDirectory(dir);
            string zip = Path.Combine(dir, version + ".zip");
            // The writer is disposed before the archive, so the entry is flushed before the zip is
            // closed.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("WebUI/Cashier/index.html").Open()))
            {
                writer.Write(html);
            }
            return zip;
        }

        [Fact]
        public void Start_ChecksResourcesSilently_ThenSkipsWithinTheTtl()
        {
            using (var app = new AppProcess().Start())
            {
                // The first start checks and records the result in last_ok_check.txt, ending in
                // "|0" for the installed version 0; a second start inside the TTL skips the check.
                app.WaitForFile("A_Boot.txt", "当前已是最新版本");
                Assert.Contains("\"success\":true", app.Call("CMonitorScale.getComNameList()"));
                Assert.Contains("|0", app.Read("Updatefile/last_ok_check.txt"));
                app.Stop();
                app.Start();
                app.WaitForFile("A_Boot.txt", "TTL 跳过启动资源检查");
            }
        }

        [Fact]
        public void Start_InstallsNewerResourcePackagesSilently()
        {
            // "20990101" is newer than the installed "0", so the start installs it without the
            // page asking.
            string zip = ServeResource("20990101", "<p>silent</p>");
            try
            {
                using (var app = new AppProcess().Start())
                {
                    app.WaitForFile("A_Boot.txt", "更新成功");
                    Assert.Equal("<p>silent</p>", app.Read("wwwroot/WebUI/Cashier/index.html"));
                    Assert.Equal("20990101", app.Read("Updatefile/version.txt"));
                }
            }
            finally
            {
                File.Delete(zip);
            }
        }

        [Fact]
        public void GetVersionInfo_AnswersResourceShellAndSoftName()
        {
            using (var app = new AppProcess().Start())
            {
                var data = JObject.Parse(app.Call("CSharpUpdateObj.getVersionInfo()"))["data"];
                Assert.Equal("0", (string)data["resourceVersion"]);
                Assert.Equal("1.0.0", (string)data["shellVersion"]);
                Assert.Equal("CMemberCash", (string)data["softName"]);
            }
        }

        [Fact]
        public void CheckAndApplyUpdate_ListsDownloadsExtractsReportsAndReloads()
        {
            using (var app = new AppProcess().Start())
            {
                app.WaitForFile("A_Boot.txt", "当前已是最新版本");
                // The package is served only after the start's check has finished, so it is left
                // for checkUpdate and applyUpdate to find.
                string zip = ServeResource("20990102", "<p>applied</p>");
                try
                {
                    var check = JObject.Parse(app.Call("CSharpUpdateObj.checkUpdate()"))["data"];
                    Assert.True((bool)check["updateAvailable"]);
                    Assert.Equal("20990102", (string)check["resourceVersion"]);

                    Assert.Contains("\"started\":true", app.Call("CSharpUpdateObj.applyUpdate()"));
                    // The progress calls are awaited in order, downloading, then applying, then
                    // percent 100 with the page refresh.
                    Assert.Contains("downloading", app.WaitFor("page: OnClientUpdateProgress"));
                    Assert.Contains("applying", app.WaitFor("page: OnClientUpdateProgress"));
                    Assert.Contains("\\\"percent\\\":100", app.WaitFor("正在刷新页面"));
                    Assert.Equal("<p>applied</p>", app.Read("wwwroot/WebUI/Cashier/index.html"));
                    Assert.Equal("20990102", app.Read("Updatefile/version.txt"));
                    string state = null;
                    // The state is polled up to 20 × 100 ms = 2 s until it leaves "applying", then
                    // must read idle.
                    for (int i = 0; i < 20 && (state == null || state.Contains("applying")); i++)
                    {
                        System.Threading.Thread.Sleep(100);
                        state = app.Call("CSharpUpdateObj.getUpdateState()");
                    }
                    Assert.Contains("\"state\":\"idle\"", state);
                }
                finally
                {
                    File.Delete(zip);
                }
            }
        }

        [Fact]
        public void ApplyUpdate_AfterACopyFailedAtStart_InstallsTheNextPackage()
        {
            // The first package fails to copy at start. After the blocker and that package are
            // removed, applyUpdate must still install the next one, so a failed copy must not
            // leave the updater stuck.
            string first = ServeResource("20990103", "<p>blocked</p>");
            string second = null;
            try
            {
                using (var app = new AppProcess())
                {
                    // A file where the page's folder goes makes the copy of the first package fail.
                    string blocker = Path.Combine(app.Dir, "wwwroot", "WebUI");
                    Directory.CreateDirectory(Path.GetDirectoryName(blocker));
                    File.WriteAllText(blocker, "");
                    app.Start();
                    app.WaitForFile("A_Error.txt", "移动文件失败");
                    File.Delete(blocker);
                    // Deleting the first package means the server offers only 20990104 to
                    // applyUpdate.
                    File.Delete(first);
                    second = ServeResource("20990104", "<p>next</p>");

                    Assert.Contains("\"started\":true", app.Call("CSharpUpdateObj.applyUpdate()"));
                    app.WaitFor("正在刷新页面");
                    Assert.Equal("<p>next</p>", app.Read("wwwroot/WebUI/Cashier/index.html"));
                    Assert.Equal("20990104", app.Read("Updatefile/version.txt"));
                }
            }
            finally
            {
                File.Delete(first);
                if (second != null)
                {
                    File.Delete(second);
                }
            }
        }

        [Fact]
        public void UpdateIdentity_IsStoredAndReadBack_EmptyIsRefused()
        {
            using (var app = new AppProcess().Start())
            {
                // The identity JSON is stored and read back, and CY_GID is also written alone to
                // cy_gid.txt; an empty string is refused.
                Assert.Contains("\"CY_GID\":\"G42\"", app.Call("CSharpUpdateObj.setUpdateIdentity('{\"CY_GID\":\"G42\"}')"));
                Assert.Contains("\"CY_GID\":\"G42\"", app.Call("CSharpUpdateObj.getUpdateIdentity()"));
                Assert.Equal("G42", app.Read("Updatefile/cy_gid.txt"));
                Assert.Contains("identity required", app.Call("CSharpUpdateObj.setUpdateIdentity(\"\")"));
            }
        }

        [Fact]
        public void ShellUpdate_DownloadsCheckedPackage_ThenNextStartTakesItUp()
        {
            string shellDir = Path.Combine(AppProcess.ServerData, "shell");
            Directory.CreateDirectory(shellDir);
            string exe = Path.Combine(shellDir, "1.1.exe");
            // 5000 bytes, each i cast to a byte, so the values wrap every 256; the pending record
            // must carry this size and MD5.
            byte[] package = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray();
            File.WriteAllBytes(exe, package);
            File.WriteAllText(Path.Combine(shellDir, "1.1.mechanism"), "0");
            try
            {
                using (var app = new AppProcess().Start())
                {
                    string md5 = BitConverter.ToString(MD5.Create().ComputeHash(package)).Replace("-", "").ToLowerInvariant();
                    // Pending record fields: version, file name, size, lowercase hex MD5 and the
                    // mechanism value "0" served beside the package.
                    app.WaitForFile("Updatefile/pending_shell_update.txt", "1.1|1.1.exe|5000|" + md5 + "|0");
                    Assert.Equal(package, File.ReadAllBytes(Path.Combine(app.Dir, "Updatefile", "shell", "1.1.exe")));
                    // The restart takes up the pending package; here launching the installer fails
                    // and is logged rather than ending the app.
                    app.Stop();
                    app.Start();
                    // Starting the Inno Setup batch with runas is Windows-only: here it fails and is logged.
                    app.WaitForFile("A_Boot.txt", "本地壳待升级(自动): ver=1.1");
                    app.WaitForFile("A_Error.txt", "壳安装未能启动");
                }
            }
            finally
            {
                Directory.Delete(shellDir, true);
            }
        }

        [Fact]
        public void ShellUpdate_PendingPackageWithWrongMd5_IsDropped()
        {
            using (var app = new AppProcess())
            {
                string shell = Path.Combine(app.Dir, "Updatefile", "shell");
                Directory.CreateDirectory(shell);
                File.WriteAllText(Path.Combine(shell, "1.1.exe"), "setup");
                // "setup" is 5 bytes, matching the recorded size, so only the MD5 mismatch can
                // make the start reject it.
                File.WriteAllText(Path.Combine(app.Dir, "Updatefile", "pending_shell_update.txt"), "1.1|1.1.exe|5|00000000000000000000000000000000|0");
                app.Start();
                app.WaitForFile("A_Boot.txt", "当前已是最新版本");
                // A rejected package loses both its pending record and the file, and no
                // pending-upgrade line is logged.
                Assert.False(File.Exists(Path.Combine(app.Dir, "Updatefile", "pending_shell_update.txt")));
                Assert.False(File.Exists(Path.Combine(shell, "1.1.exe")));
                Assert.DoesNotContain("本地壳待升级", app.Read("A_Boot.txt"));
            }
        }
    }
}
