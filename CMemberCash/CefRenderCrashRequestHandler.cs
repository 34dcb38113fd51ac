/*
 * A CefSharp request handler for one browser that does three things: it routes requests chosen by
 * ApiCorsProxy to a proxy handler, it cancels main-frame navigations that ApiCorsProxy does not
 * allow, and it recovers from render-process crashes. Every crash is logged. When auto-reload is
 * on, crashes are counted under _gate in a fixed one-minute window: the first three in a window
 * reload the page and the next one offers a restart, once per window. UI work goes through
 * InvokeOnUi to the browser control or to the first open form.
 */
using System;
using System.Windows.Forms;
using CefSharp;
using CefSharp.Handler;
using CMemberCash.BLL;

namespace CMemberCash
{
    /// <summary>
    /// CEF 资源拦截 + 渲染进程终止恢复。
    /// 1) API CORS 代理  2) 崩溃后自动 Reload（限流防死循环）
    /// </summary>
    public class CefRenderCrashRequestHandler : RequestHandler
    {
        private readonly string _browserTag;
        private readonly bool _autoReload;
        private static readonly TimeSpan ReloadWindow = TimeSpan.FromMinutes(1);
        private readonly object _gate = new object();
        /// <summary>
        /// Start of the current crash window; MinValue means no crash has been counted yet.
        /// </summary>
        private DateTime _windowStartUtc = DateTime.MinValue;
        private int _reloadsInWindow;
        /// <summary>
        /// Keeps the restart prompt to one showing per window and is reset whenever a new window
        /// starts.
        /// </summary>
        private bool _restartPromptShown;
        private const int MaxReloadsPerWindow = 3;

        public CefRenderCrashRequestHandler(string browserTag, bool autoReload = true)
        {
            _browserTag = string.IsNullOrEmpty(browserTag) ? "browser" : browserTag;
            _autoReload = autoReload;
        }

        protected override IResourceRequestHandler GetResourceRequestHandler(
            IWebBrowser chromiumWebBrowser,
            IBrowser browser,
            IFrame frame,
            IRequest request,
            bool isNavigation,
            bool isDownload,
            string requestInitiator,
            ref bool disableDefaultHandling)
        {
            // Returning null leaves every other request to CEF's default handling.
            if (request != null && ApiCorsProxy.ShouldProxy(request))
            {
                disableDefaultHandling = true;
                return new ApiCorsProxyResourceRequestHandler();
            }

            return null;
        }

        protected override bool OnBeforeBrowse(
            IWebBrowser chromiumWebBrowser,
            IBrowser browser,
            IFrame frame,
            IRequest request,
            bool userGesture,
            bool isRedirect)
        {
            // Subframes and null requests are never blocked; returning true cancels the
            // navigation.
            if (frame == null || !frame.IsMain || request == null)
            {
                return false;
            }

            if (ApiCorsProxy.IsNavigationAllowed(request.Url))
            {
                return false;
            }

            CommFun.Instance().Info("拦截非白名单导航 [" + _browserTag + "]: " + request.Url);
            return true;
        }

        protected override void OnRenderProcessTerminated(
            IWebBrowser chromiumWebBrowser,
            IBrowser browser,
            CefTerminationStatus status)
        {
            var msg = "CEF渲染进程终止 [" + _browserTag + "] status=" + status;
            // 固定写日志，与 AutoReload 开关无关
            CommFun.CrashStatic(msg, new Exception(msg), false);

            if (!_autoReload || chromiumWebBrowser == null)
            {
                return;
            }

            bool shouldReload;
            bool shouldPromptRestart = false;
            lock (_gate)
            {
                var now = DateTime.UtcNow;
                // The window is fixed from its first crash rather than sliding. Example: crashes
                // at 0 s, 10 s and 20 s each reload. At 30 s the count is already 3, so there is
                // no reload and the prompt is shown. At 40 s only an error is logged. A crash at
                // 70 s opens a new window and reloads again.
                if (_windowStartUtc == DateTime.MinValue ||
                    (now - _windowStartUtc) > ReloadWindow)
                {
                    _windowStartUtc = now;
                    _reloadsInWindow = 0;
                    _restartPromptShown = false;
                }

                if (_reloadsInWindow >= MaxReloadsPerWindow)
                {
                    shouldReload = false;
                    if (!_restartPromptShown)
                    {
                        _restartPromptShown = true;
                        shouldPromptRestart = true;
                    }

                    CommFun.Instance().Error(
                        "CEF渲染进程1分钟内崩溃超过" + MaxReloadsPerWindow + "次，停止自动Reload [" + _browserTag + "]");
                }
                else
                {
                    _reloadsInWindow++;
                    shouldReload = true;
                }
            }

            // The browser is used as the UI target when it is a WinForms control; otherwise
            // InvokeOnUi falls back to an open form.
            var hostWinforms = chromiumWebBrowser as Control;
            if (shouldReload)
            {
                Action reload = () =>
                {
                    try
                    {
                        if (chromiumWebBrowser.IsDisposed)
                        {
                            return;
                        }

                        chromiumWebBrowser.Reload(true);
                        CommFun.Instance().Boot(
                            "CEF渲染崩溃后已 Reload [" + _browserTag + "] status=" + status);
                    }
                    catch (Exception ex2)
                    {
                        CommFun.Instance().Error("CEF渲染崩溃后 Reload 失败 [" + _browserTag + "]", ex2);
                    }
                };

                InvokeOnUi(hostWinforms, reload);
                return;
            }

            if (shouldPromptRestart)
            {
                InvokeOnUi(hostWinforms, () => PromptRestartShell(_browserTag));
            }
        }

        private static void InvokeOnUi(Control control, Action action)
        {
            // Posts action with BeginInvoke to the first usable target, the control or else
            // Application.OpenForms[0]. With neither available, the action runs at once on the
            // calling thread. Scheduling errors are logged rather than thrown.
            if (action == null)
            {
                return;
            }

            try
            {
                if (control != null && control.IsHandleCreated && !control.IsDisposed)
                {
                    control.BeginInvoke(action);
                    return;
                }

                if (Application.OpenForms.Count > 0)
                {
                    var form = Application.OpenForms[0];
                    if (form != null && form.IsHandleCreated && !form.IsDisposed)
                    {
                        form.BeginInvoke(action);
                        return;
                    }
                }

                action.Invoke();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("CEF崩溃调度 UI 失败", ex);
            }
        }

        private static void PromptRestartShell(string browserTag)
        {
            try
            {
                var dr = MessageBox.Show(
                    "页面引擎多次异常（" + browserTag + "），建议重启收银程序以恢复。\r\n\r\n是否立即重启？",
                    "系统提示",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button1);
                if (dr != DialogResult.Yes)
                {
                    return;
                }

                // On Yes, Program.ReleaseSingleInstanceMutex runs before the new process starts,
                // and this process exits only after the launch succeeds. If the launch fails,
                // Application.Restart is tried instead, any error from it is ignored, and the
                // method returns without exiting.
                var exe = Application.ExecutablePath;
                try
                {
                    Program.ReleaseSingleInstanceMutex();
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = exe,
                        WorkingDirectory = Application.StartupPath,
                        UseShellExecute = true
                    });
                }
                catch (Exception exLaunch)
                {
                    CommFun.Instance().Error("启动新进程失败，尝试 Application.Restart", exLaunch);
                    try
                    {
                        Application.Restart();
                    }
                    catch
                    {
                    }

                    return;
                }

                Application.Exit();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("提示重启壳失败", ex);
            }
        }
    }
}
