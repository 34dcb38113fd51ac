/*
 * Bridges the embedded page to the update service: each public method returns WebResult JSON for
 * version data, update state, identity or an update check. applyUpdate reserves the service's
 * applying slot and runs the update on a pool thread. Progress messages from the service are
 * parsed into a phase and counts and pushed to the page script OnClientUpdateProgress on the UI
 * thread. The background run releases the slot in its finally, so a new update can start only
 * after the previous one has finished.
 */
using System;
using System.Configuration;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp;
using CefSharp.WinForms;
using CMemberCash.BLL;
using CMemberCash.Entity;

namespace CMemberCash
{
    public class CSharpUpdateObj
    {
        private readonly MainForm _mainForm;
        private readonly ChromiumWebBrowser _browser;
        /// <summary>
        /// Capture the current and total counts from service messages such as "下载资源3/10" and
        /// "更新资源3/10".
        /// </summary>
        private static readonly Regex DownloadProgressRegex = new Regex(@"下载资源(\d+)/(\d+)", RegexOptions.Compiled);
        private static readonly Regex ApplyProgressRegex = new Regex(@"更新资源(\d+)/(\d+)", RegexOptions.Compiled);

        public CSharpUpdateObj(MainForm mainForm, ChromiumWebBrowser browser)
        {
            _mainForm = mainForm;
            _browser = browser;
        }

        public string getVersionInfo()
        {
            var svc = UpdateService.Instance();
            // The name and icon are read again on every call and come back as empty strings when
            // missing or unreadable.
            WebResult ret = new WebResult
            {
                success = true,
                msg = "ok",
                data = new
                {
                    resourceVersion = svc.ReadResourceVersion(),
                    shellVersion = svc.ReadShellVersion(),
                    platform = "win",
                    softName = ReadSoftName(),
                    setupIconDataUrl = ReadSetupIconDataUrl()
                }
            };
            return ret.ToJson();
        }

        private static string ReadSoftName()
        {
            try
            {
                return (ConfigurationManager.AppSettings["SoftName"] ?? string.Empty).Trim();
            }
            catch
            {
                return string.Empty;
            }
        }

        private static string ReadSetupIconDataUrl()
        {
            try
            {
                var iconPath = Path.Combine(Application.StartupPath, "setup.ico");
                if (!File.Exists(iconPath)) { return string.Empty; }
                var bytes = File.ReadAllBytes(iconPath);
                if (bytes == null || bytes.Length == 0) { return string.Empty; }
                // Example: a 1024-byte icon becomes 1368 base64 characters after the prefix, a
                // data URL the page can use directly as an image source.
                return "data:image/x-icon;base64," + Convert.ToBase64String(bytes);
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("读取 setup.ico 失败", ex);
                return string.Empty;
            }
        }

        public string getUpdateState()
        {
            WebResult ret = new WebResult
            {
                success = true,
                msg = "ok",
                data = new
                {
                    state = UpdateService.Instance().GetState().ToString().ToLowerInvariant()
                }
            };
            return ret.ToJson();
        }

        public string checkUpdate()
        {
            try
            {
                return UpdateService.Instance().CheckUpdate().ToJson();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("checkUpdate 失败", ex);
                return FailJson("检查更新失败：" + ex.Message);
            }
        }

        public string setUpdateIdentity(string json)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(json))
                {
                    return FailJson("identity required");
                }

                // Only CY_GID from the payload is written; the reply carries the identity snapshot
                // read back after the write.
                var body = json.ToObject<UpdateIdentity.IdentityPayload>();
                if (body == null)
                {
                    return FailJson("invalid identity json");
                }

                UpdateIdentity.WriteCyGid(body.CY_GID);
                return new WebResult
                {
                    success = true,
                    msg = "ok",
                    data = UpdateIdentity.SnapshotForBridge()
                }.ToJson();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("setUpdateIdentity 失败", ex);
                return FailJson("写入身份失败：" + ex.Message);
            }
        }

        public string getUpdateIdentity()
        {
            try
            {
                return new WebResult
                {
                    success = true,
                    msg = "ok",
                    data = UpdateIdentity.SnapshotForBridge()
                }.ToJson();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("getUpdateIdentity 失败", ex);
                return FailJson("读取身份失败：" + ex.Message);
            }
        }

        public string applyUpdate()
        {
            try
            {
                var svc = UpdateService.Instance();
                // One update runs at a time; a call made while another is running gets a failure
                // reply instead of starting a second run.
                if (!svc.TryReserveApplying())
                {
                    return FailJson("更新正在进行中，请稍候");
                }

                // The update runs on a pool thread so this call returns at once; from here on, the
                // background run releases the reservation in its finally.
                Task.Run(() => RunApplyUpdateAsync());
                return new WebResult
                {
                    success = true,
                    msg = "已开始更新",
                    data = new { started = true }
                }.ToJson();
            }
            catch (Exception ex)
            {
                // If starting fails, the reservation is released here and the error is pushed to
                // the page as well as returned.
                UpdateService.Instance().ReleaseApplying();
                CommFun.Instance().Error("applyUpdate 启动失败", ex);
                PushProgress("error", ex.Message, 0, 0);
                return FailJson("更新失败：" + ex.Message);
            }
        }

        private void RunApplyUpdateAsync()
        {
            var svc = UpdateService.Instance();
            try
            {
                var ret = svc.ApplyUpdateCore(PushProgressFromMessage);
                // Only the exact message "更新成功" triggers a page reload; other successful results
                // just report completion. The 300 ms pause falls between pushing the complete
                // message and Reload(true), which reloads while ignoring the cache.
                if (ret.success && ret.msg == "更新成功")
                {
                    PushProgress("complete", "更新成功，正在刷新页面…", 1, 1);
                    Thread.Sleep(300);
                    _mainForm.SafeUi(() =>
                    {
                        if (_browser != null && !_browser.IsDisposed)
                        {
                            _browser.Reload(true);
                        }
                    }, false);
                }
                else if (ret.success)
                {
                    PushProgress("complete", ret.msg ?? "完成", 1, 1);
                }
                else
                {
                    PushProgress("error", ret.msg ?? "更新失败", 0, 0);
                }
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("applyUpdate 后台执行失败", ex);
                PushProgress("error", ex.Message, 0, 0);
            }
            finally
            {
                svc.ReleaseApplying();
            }
        }

        private void PushProgressFromMessage(string message)
        {
            // Turns a service message into a phase and counts. "下载资源3/10" gives downloading 3/10.
            // If both patterns match, the apply counts win because that match is checked last. A
            // message containing "更新成功" becomes complete 1/1, and one containing "失败" or "中止"
            // becomes error with any parsed counts kept. Any other message is sent as applying
            // 0/0.
            if (string.IsNullOrEmpty(message)) { return; }

            var phase = "applying";
            var current = 0;
            var total = 0;

            var dlMatch = DownloadProgressRegex.Match(message);
            if (dlMatch.Success)
            {
                phase = "downloading";
                int.TryParse(dlMatch.Groups[1].Value, out current);
                int.TryParse(dlMatch.Groups[2].Value, out total);
            }

            var applyMatch = ApplyProgressRegex.Match(message);
            if (applyMatch.Success)
            {
                phase = "applying";
                int.TryParse(applyMatch.Groups[1].Value, out current);
                int.TryParse(applyMatch.Groups[2].Value, out total);
            }

            if (message.IndexOf("更新成功", StringComparison.Ordinal) >= 0)
            {
                phase = "complete";
                current = 1;
                total = 1;
            }
            else if (message.IndexOf("失败", StringComparison.Ordinal) >= 0 ||
                     message.IndexOf("中止", StringComparison.Ordinal) >= 0)
            {
                phase = "error";
            }

            PushProgress(phase, message, current, total);
        }

        private void PushProgress(string phase, string message, int current, int total)
        {
            if (_mainForm == null || _browser == null) { return; }

            // percent is floored and capped at 100: 3 of 10 gives 30, and 7 of 3 gives 100. With
            // no counts, complete gives 100 and any other phase gives 0.
            var percent = 0;
            if (total > 0 && current > 0)
            {
                percent = Math.Min(100, (int)(100.0 * current / total));
            }
            else if (phase == "complete")
            {
                percent = 100;
            }

            var payload = new
            {
                phase = phase,
                message = message,
                current = current,
                total = total,
                percent = percent
            };

            // The script call goes through SafeUi and is skipped once the browser has been
            // disposed.
            _mainForm.SafeUi(() =>
            {
                if (_browser.IsDisposed) { return; }
                _browser.ExecuteScriptAsync("OnClientUpdateProgress", payload.ToJson());
            }, false);
        }

        private static string FailJson(string msg)
        {
            return new WebResult
            {
                success = false,
                msg = msg,
                data = null
            }.ToJson();
        }
    }
}
