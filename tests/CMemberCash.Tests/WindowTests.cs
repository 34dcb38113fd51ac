/*
 * Drives the main window and the second screen from page script. The window calls return nothing
 * to the page, so Call answers "undefined". The second-screen tests wait for GetData_CSharp2 page
 * calls and tell them apart by dataType: 1 after the screen opens, 0 for a cart push, 2 for the
 * carousel image list.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Xunit;

namespace CMemberCash.Tests
{
    /// <summary>The main window and the second screen, as the page drives them.</summary>
    public class WindowTests
    {
        [Fact]
        public void WindowCalls_MinimiseMaximise_ThenCloseEndsTheProgram()
        {
            using (var app = new AppProcess().Start())
            {
                Assert.Equal("undefined", app.Call("CMonitorScale.fromMinimized()"));
                Assert.Equal("undefined", app.Call("CMonitorScale.fromMaximized()"));
                Assert.Equal("undefined", app.Call("CMonitorScale.fromClose()"));
                // fromClose must end the whole process; WaitForExit gets 20 as its limit and
                // reports whether the exit came.
                Assert.True(app.WaitForExit(20));
            }
        }

        [Fact]
        public void SecondScreen_OpensWithItsData_ThenTakesCartPushes()
        {
            using (var app = new AppProcess().Start())
            {
                // SS_DataList is itself a JSON string inside the JSON, hence its escaped quotes.
                app.Call("CMonitorScale.initSecScreen('{\"SS_IsOpen\":1,\"SS_DataList\":\"[]\"}')");
                app.WaitFor("page: GetData_CSharp2(\"{\\\"dataType\\\":1");
                app.Call("CMonitorScale.sendCartData('{\"total\":12.5}')");
                Assert.Contains("12.5", app.WaitFor("page: GetData_CSharp2(\"{\\\"dataType\\\":0"));
            }
        }

        [Fact]
        public void SecondScreen_Carousel_DownloadsTheImages_AndDeletesStaleOnes()
        {
            // A unique folder name per run keeps the served images apart from other runs; they are
            // reached as api.example/<name>/.
            string name = "cmc-test-" + Guid.NewGuid().ToString("N").Substring(0, 8);
            string served = Path.Combine(AppProcess.ServerData, name);
            Directory.CreateDirectory(served);
            File.WriteAllText(Path.Combine(served, "a.png"), "image a");
            File.WriteAllText(Path.Combine(served, "b.png"), "image b");
            try
            {
                using (var app = new AppProcess())
                {
                    string secDir = Path.Combine(app.Dir, "wwwroot", "WebUI", "Cashier", "SecScreen");
                    Directory.CreateDirectory(secDir);
                    // A file left in the carousel folder before start must be gone once the new
                    // list is downloaded.
                    File.WriteAllText(Path.Combine(secDir, "old.png"), "stale");
                    app.Start();
                    string url = "https://api.example/" + name + "/";
                    string list = JsonConvert.SerializeObject(new[] { new { Url = url + "a.png" }, new { Url = url + "b.png" } });
                    string data = JsonConvert.SerializeObject(new { SS_IsOpen = 1, SS_DataList = list });
                    // The data is serialised twice: once as the settings object, and again into a
                    // quoted script string argument.
                    app.Call("CMonitorScale.initSecScreen(" + JsonConvert.SerializeObject(data) + ")");
                    string page = app.WaitFor("page: GetData_CSharp2(\"{\\\"dataType\\\":2");
                    // The page receives local SecScreen paths instead of the remote URLs, and each
                    // file holds the served content.
                    Assert.Contains("SecScreen/a.png", page);
                    Assert.Equal("image b", File.ReadAllText(Path.Combine(secDir, "b.png")));
                    Assert.False(File.Exists(Path.Combine(secDir, "old.png")));
                }
            }
            finally
            {
                Directory.Delete(served, true);
            }
        }
    }
}
