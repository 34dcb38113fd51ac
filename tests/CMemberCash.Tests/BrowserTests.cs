/*
 * Checks the embedded browser's request proxy, navigation filter, crash recovery and context menu.
 * The first three tests start the app through AppProcess and run script in its page with Call,
 * which answers a status, location or result string. They then wait on console output or log files
 * in the app folder. The context-menu test instead calls the handler directly with an in-memory
 * menu model.
 */
using CefSharp;
using CefSharp.WinForms;
using Xunit;

namespace CMemberCash.Tests
{
    /// <summary>The browser handlers: API CORS proxy, navigation whitelist, renderer crash recovery, context menu.</summary>
    public class BrowserTests
    {
        [Fact]
        public void ApiProxy_ForwardsWithCors_AnswersPreflight_FailsAs502_LeavesLocalAlone()
        {
            using (var app = new AppProcess().Start())
            {
                // The proxy must add an allow-origin header for the local cashier origin and pass
                // the JSON body through, which shows up as the echoed version "p1".
                app.Call("fetch(\"https://api.example/api/WinFormApi/UpdateCount\", {\"method\":\"POST\",\"headers\":{\"Content-Type\":\"application/json\"},\"body\":\"{\\\"strVersion\\\":\\\"p1\\\"}\"})");
                app.WaitFor("Access-Control-Allow-Origin: https://local.cashier.example");
                app.WaitFor("\"version\": \"p1\"");

                // The proxy answers a preflight OPTIONS itself with 204 and echoes the requested
                // header names back in Access-Control-Allow-Headers.
                Assert.Equal("status 204 No Content", app.Call("fetch(\"https://api.example/api/x\", {\"method\":\"OPTIONS\",\"headers\":{\"Access-Control-Request-Headers\":\"X-Token\"}})"));
                app.WaitFor("Access-Control-Allow-Headers: X-Token");

                // An unreachable API host comes back as 502 rather than a network error. The next
                // three URLs (the local page host, loopback and an outside site) must pass
                // untouched, so their answer only starts with "not intercepted".
                Assert.Equal("status 502 Bad Gateway", app.Call("fetch(\"https://nowhere.alsatec123.example/api\")"));
                Assert.StartsWith("not intercepted", app.Call("fetch(\"https://local.alsatec123.example/WebUI/a.js\")"));
                Assert.StartsWith("not intercepted", app.Call("fetch(\"http://127.0.0.1:8/api\")"));
                Assert.StartsWith("not intercepted", app.Call("fetch(\"https://www.yuque.com/doc\")"));
            }
        }

        [Fact]
        public void Navigation_ToAHostNotAllowed_IsCancelledAndLogged()
        {
            using (var app = new AppProcess().Start())
            {
                // Assigning a host outside the allowed list leaves the page on its login URL and
                // writes the block, tagged with the screen, to A_Info.txt. The API host in the
                // next call is allowed.
                Assert.Equal("location: https://local.cashier.example/WebUI/Cashier/login.html", app.Call("location.assign(\"https://evil.example/x\")"));
                app.WaitForFile("A_Info.txt", "拦截非白名单导航 [主屏]: https://evil.example/x");
                Assert.Equal("location: https://api.example/help", app.Call("location.assign(\"https://api.example/help\")"));
            }
        }

        [Fact]
        public void RendererCrash_ReloadsThreeTimesAMinute_ThenPromptsRestart()
        {
            using (var app = new AppProcess().Start())
            {
                // Four crashes in a row: the first three each get a reload, and the fourth goes
                // past three per minute and is logged to A_Error.txt instead.
                for (int i = 0; i < 4; i++)
                {
                    app.Call("location.assign(\"chrome://crash\")");
                }
                app.WaitForFile("A_Error.txt", "CEF渲染进程1分钟内崩溃超过3次");
                string boot = app.WaitForFile("A_Boot.txt", "CEF渲染崩溃后已 Reload");
                // The pause lets any late reload line reach A_Boot.txt before counting, so a count
                // of exactly 3 also proves the fourth crash was not reloaded.
                System.Threading.Thread.Sleep(500);
                Assert.Equal(3, System.Text.RegularExpressions.Regex.Matches(app.Read("A_Boot.txt"), "CEF渲染崩溃后已 Reload").Count);
                Assert.Contains("CEF渲染进程终止 [主屏] status=ProcessCrashed", app.Read("A_Crash.txt"));
            }
        }

        [Fact]
        public void ContextMenu_LeavesThePageNoMenu()
        {
            var browser = new ChromiumWebBrowser();
            var model = new MenuModelProbe();
            // The frame and parameters are passed as null, so the handler must empty the model
            // without touching them.
            new CefContextMenuHandler().OnBeforeContextMenu(browser, browser.GetBrowser(), null, null, model);
            Assert.Equal(0, model.Count);
        }

        private sealed class MenuModelProbe : IMenuModel
        {
            /// <summary>
            /// Count starts at 3, not 0, so the final assert only passes if the handler actually
            /// calls Clear.
            /// </summary>
            public int Count { get; private set; } = 3;

            public bool Clear()
            {
                Count = 0;
                return true;
            }

            public string GetLabelAt(int index)
            {
                return null;
            }
        }
    }
}
