/*
 * Checks that the log settings in the app's config file are honoured. Before Start, the test edits
 * the copied CMemberCash.exe.config to set the level to ERROR and the size cap to 1 MB. It also
 * pre-fills A_Error.txt to exactly 1 MB, so the next error write has to rotate it.
 */
using System.IO;
using Xunit;

namespace CMemberCash.Tests
{
    /// <summary>The logs: level and rotation as the settings say.</summary>
    public class LogTests
    {
        [Fact]
        public void ErrorLevel_KeepsOnlyErrors_AndAFullLogIsRotated()
        {
            // The process is created without Start so the config and log can be changed before the
            // app reads them.
            using (var app = new AppProcess())
            {
                string config = Path.Combine(app.Dir, "CMemberCash.exe.config");
                File.WriteAllText(config, File.ReadAllText(config)
                    .Replace("key=\"MyLogLevel\" value=\"INFO\"", "key=\"MyLogLevel\" value=\"ERROR\"")
                    .Replace("key=\"LogMaxSizeMB\" value=\"5\"", "key=\"LogMaxSizeMB\" value=\"1\""));
                // 1024 × 1024 bytes equals the 1 MB cap; the later .bak length check proves the
                // whole old file was moved aside.
                File.WriteAllText(Path.Combine(app.Dir, "A_Error.txt"), new string('x', 1024 * 1024));
                app.Start();
                Assert.Contains("\"success\":false", app.Call("CMonitorScale.openCashBox(\"/tmp/no-such-printer\")"));
                Assert.Contains("打开钱箱失败", app.WaitForFile("A_Error.txt", "打开钱箱失败"));
                Assert.Equal(1024 * 1024, new FileInfo(Path.Combine(app.Dir, "A_Error.txt.bak")).Length);
                // At ERROR level A_Boot.txt is still written, while A_Info.txt must not appear at
                // all.
                Assert.Contains("当前已是最新版本", app.Read("A_Boot.txt"));
                Assert.False(File.Exists(Path.Combine(app.Dir, "A_Info.txt")));
            }
        }
    }
}
