/*
 * Coordinates resource updates against a web API. A single integer state moves between Idle,
 * Checking and Applying by compare-and-swap, so each check or apply started through these methods
 * fails fast while another holds the state. A check stores the fetched pending list in a
 * lock-guarded cache, and the next apply takes it instead of fetching again; when nothing is
 * cached, the apply fetches. Downloads go through ResourceBll's Update, and the local resource
 * version is read from a text file under the startup directory. Startup checks can be skipped
 * within a TTL window after a caller records a confirmed check, stored as timestamp and version in
 * a second file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using CMemberCash.Entity;
using System.Threading;
namespace CMemberCash.BLL
{
    /// <summary>
    /// 资源更新：API 为唯一版本与文件列表真理。
    /// </summary>
    public class UpdateService
    {
        /// <summary>
        /// Run phases; the current one is kept as an int in _state so Interlocked can switch it
        /// atomically.
        /// </summary>
        public enum UpdateRunState
        {
            Idle = 0,
            Checking = 1,
            Applying = 2
        }

        /// <summary>
        /// Created eagerly when the type initializes, so Instance normally just returns this
        /// object.
        /// </summary>
        private static UpdateService _instance = new UpdateService();
        /// <summary>
        /// Idle means no run holds the service; every run that acquires it resets this to Idle in a
        /// finally block.
        /// </summary>
        private int _state = (int)UpdateRunState.Idle;
        private readonly object _cacheLock = new object();
        /// <summary>
        /// Null means nothing is cached, so an apply must fetch; an empty list means the last check
        /// found nothing pending.
        /// </summary>
        private List<VersionInfo> _cachedPendingUpdates;

        /// <summary>
        /// Holds the resource version as trimmed text; a missing file reads as "0".
        /// </summary>
        private static readonly string VersionFilePath = System.IO.Path.Combine(
            Application.StartupPath, "Updatefile", "version.txt");

        /// <summary>
        /// Holds "round-trip UTC timestamp|resource version", written by MarkStartupCheckOk.
        /// </summary>
        private static readonly string LastOkCheckPath = System.IO.Path.Combine(
            Application.StartupPath, "Updatefile", "last_ok_check.txt");

        public static UpdateService Instance()
        {
            if (_instance == null)
            {
                _instance = new UpdateService();
            }
            return _instance;
        }

        /// <summary>启动静默检查：GET /api/app/version 的 TTL（分钟）；0 表示每次启动都执行。</summary>
        public int GetStartupCheckTtlMinutes()
        {
            try
            {
                // A missing key becomes an empty string, which fails parsing; unparsable or
                // negative values such as "abc" or "-5" fall through to 30, while "0" is returned
                // as 0.
                string raw = (CommFun.Instance().GetConfig("UpdateCheckTtlMinutes") ?? "").Trim();
                int minutes;
                if (int.TryParse(raw, out minutes) && minutes >= 0)
                    return minutes;
            }
            catch { }
            return 30;
        }

        /// <summary>
        /// 是否仍在 TTL 窗口内且曾确认「远程 &lt;= 本地」（last_ok_check.txt）。
        /// 仅用于跳过启动时的确认式检查，不改变 API 语义。
        /// </summary>
        public bool ShouldSkipStartupCheck()
        {
            var ttlMinutes = GetStartupCheckTtlMinutes();
            // A TTL of zero disables skipping, so every startup runs the check.
            if (ttlMinutes <= 0)
                return false;

            try
            {
                if (!System.IO.File.Exists(LastOkCheckPath))
                    return false;

                string line = System.IO.File.ReadAllText(LastOkCheckPath, System.Text.Encoding.UTF8).Trim();
                if (string.IsNullOrEmpty(line))
                    return false;

                var parts = line.Split('|');
                if (parts.Length < 2)
                    return false;

                DateTime stored;
                if (!DateTime.TryParse(parts[0], null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out stored))
                    return false;

                // The writer uses the "o" format on UtcNow, which parses as UTC; a timestamp with
                // no offset is taken as UTC, and one with a local offset is converted.
                if (stored.Kind == DateTimeKind.Unspecified)
                    stored = DateTime.SpecifyKind(stored, DateTimeKind.Utc);
                else
                    stored = stored.ToUniversalTime();

                string storedVersion = (parts[1] ?? "").Trim();
                string currentVersion = ReadResourceVersion();
                // If version.txt changed since the mark, for example after an update, the old
                // confirmation no longer applies.
                if (!string.Equals(storedVersion, currentVersion, StringComparison.Ordinal))
                    return false;

                // Example: with a TTL of 30, a mark made 20 minutes ago gives age 20 < 30, so the
                // check is skipped; at exactly 30 minutes it runs again.
                double age = (DateTime.UtcNow - stored).TotalMinutes;
                return age < ttlMinutes;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("读取启动检查 TTL 失败", ex);
                return false;
            }
        }

        public void MarkStartupCheckOk()
        {
            try
            {
                var dir = System.IO.Path.GetDirectoryName(LastOkCheckPath);
                if (!string.IsNullOrEmpty(dir) && !System.IO.Directory.Exists(dir))
                    System.IO.Directory.CreateDirectory(dir);

                string resourceVersion = ReadResourceVersion();
                // The '|' separator matches the Split in ShouldSkipStartupCheck, and the version
                // lets a later version change invalidate the mark.
                string payload = DateTime.UtcNow.ToString("o") + "|" + resourceVersion;
                System.IO.File.WriteAllText(LastOkCheckPath, payload, System.Text.Encoding.UTF8);
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("写入启动检查 TTL 失败", ex);
            }
        }

        public UpdateRunState GetState()
        {
            return (UpdateRunState)Volatile.Read(ref _state);
        }

        private bool TrySetState(UpdateRunState from, UpdateRunState to)
        {
            // Succeeds only if the state currently equals from; otherwise the state is left
            // unchanged and false is returned.
            return Interlocked.CompareExchange(ref _state, (int)to, (int)from) == (int)from;
        }

        private void SetState(UpdateRunState state)
        {
            // Unconditional write, used to release the state whatever phase it is in.
            Interlocked.Exchange(ref _state, (int)state);
        }

        private void CachePendingUpdates(List<VersionInfo> dataList)
        {
            lock (_cacheLock)
            {
                // Copies the list so later changes to the caller's list do not reach the cache; an
                // empty result is stored as an empty list, not null, so an apply can tell
                // "checked, nothing pending" from "not checked".
                if (dataList == null || dataList.Count == 0)
                    _cachedPendingUpdates = new List<VersionInfo>();
                else
                    _cachedPendingUpdates = new List<VersionInfo>(dataList);
            }
        }

        private List<VersionInfo> TakeCachedPendingUpdates()
        {
            lock (_cacheLock)
            {
                if (_cachedPendingUpdates == null)
                    return null;
                var copy = _cachedPendingUpdates;
                // Take-once: the cached list serves a single apply, and any later apply fetches
                // again.
                _cachedPendingUpdates = null;
                return copy;
            }
        }

        private void ClearPendingCache()
        {
            lock (_cacheLock)
            {
                _cachedPendingUpdates = null;
            }
        }

        public string ReadResourceVersion()
        {
            try
            {
                // Both a missing file and a read error report "0".
                if (!System.IO.File.Exists(VersionFilePath))
                    return "0";
                return System.IO.File.ReadAllText(VersionFilePath, System.Text.Encoding.UTF8).Trim();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("读取资源版本失败", ex);
                return "0";
            }
        }

        public string ReadShellVersion()
        {
            return Application.ProductVersion ?? "0.0.0";
        }

        public List<VersionInfo> FetchPendingUpdates()
        {
            return WebApi.GetResourceList();
        }

        /// <summary>
        /// 启动检查：API 有待更新则应用；无更新或失败时返回 0（静默，不弹对话框）。
        /// </summary>
        public int ApplySilent(Action<string> reportProgress, out bool confirmedOk)
        {
            confirmedOk = false;
            // Drops any list cached by an earlier CheckUpdate, because this path always fetches
            // fresh.
            ClearPendingCache();

            // If another run holds the state, this returns 0 without checking, and confirmedOk
            // stays false.
            if (!TrySetState(UpdateRunState.Idle, UpdateRunState.Checking))
            {
                Report(reportProgress, "更新正在进行中，请稍候…");
                return 0;
            }

            try
            {
                Report(reportProgress, "正在检查更新…");
                List<VersionInfo> dataList;
                try
                {
                    dataList = FetchPendingUpdates();
                }
                catch (Exception ex)
                {
                    CommFun.Instance().Error("启动检查更新失败", ex);
                    Report(reportProgress, "检查更新失败，继续使用当前版本");
                    return 0;
                }

                // A null or empty list counts as up to date, so the check is confirmed.
                if (dataList == null || dataList.Count == 0)
                {
                    Report(reportProgress, "当前已是最新版本");
                    confirmedOk = true;
                    return 0;
                }

                // This second transition fails only if something reset the state after the first
                // one, for example ReleaseApplying.
                if (!TrySetState(UpdateRunState.Checking, UpdateRunState.Applying))
                {
                    Report(reportProgress, "更新正在进行中，请稍候…");
                    return 0;
                }

                // A positive count is reported as success; zero or below as failure.
                int count = ResourceBll.Instance().Update(dataList, reportProgress);
                if (count > 0)
                {
                    Report(reportProgress, "更新成功");
                    confirmedOk = true;
                }
                else
                {
                    Report(reportProgress, "更新失败，继续使用当前版本");
                }
                return count;
            }
            finally
            {
                // Runs on every early return and on exceptions from Update, so the service is
                // never left stuck in Checking or Applying.
                SetState(UpdateRunState.Idle);
            }
        }

        /// <summary>
        /// For callers that do not need the confirmation flag.
        /// </summary>
        public int ApplySilent(Action<string> reportProgress)
        {
            bool ignored;
            return ApplySilent(reportProgress, out ignored);
        }

        /// <summary>JS：服务器是否有待更新（不操作文件、不改版本文件）。</summary>
        public WebResult CheckUpdate()
        {
            var result = new WebResult();
            // Reports the current phase in data. The TrySetState below still covers a run that
            // starts between this read and that call.
            if (GetState() != UpdateRunState.Idle)
            {
                result.success = false;
                result.msg = "更新正在进行中，请稍候";
                result.data = new
                {
                    state = GetState().ToString().ToLowerInvariant()
                };
                return result;
            }

            if (!TrySetState(UpdateRunState.Idle, UpdateRunState.Checking))
            {
                result.success = false;
                result.msg = "更新正在进行中，请稍候";
                return result;
            }

            try
            {
                List<VersionInfo> dataList;
                try
                {
                    dataList = FetchPendingUpdates();
                    // Caches the result, including an empty one, so the following ApplyUpdate can
                    // reuse it.
                    CachePendingUpdates(dataList);
                }
                catch (Exception ex)
                {
                    // On failure, the cache is cleared so an older list cannot be applied later.
                    ClearPendingCache();
                    result.success = false;
                    result.msg = "检查更新失败：" + ex.Message;
                    CommFun.Instance().Error("checkUpdate API 失败", ex);
                    return result;
                }

                result.success = true;
                result.data = BuildCheckData(dataList);
                result.msg = "ok";
                return result;
            }
            finally
            {
                // Only the state is released; the cached list stays for the next apply.
                SetState(UpdateRunState.Idle);
            }
        }

        /// <summary>JS：用户点击「更新」，执行完整更新。</summary>
        public WebResult ApplyUpdate(Action<string> reportProgress)
        {
            // Goes straight from Idle to Applying, so this fails while a check or another apply is
            // running.
            if (!TrySetState(UpdateRunState.Idle, UpdateRunState.Applying))
            {
                var busy = new WebResult
                {
                    success = false,
                    msg = "更新正在进行中，请稍候",
                    data = new { state = GetState().ToString().ToLowerInvariant() }
                };
                return busy;
            }

            try
            {
                return ApplyUpdateCore(reportProgress);
            }
            finally
            {
                // Makes sure no cached list outlives this apply, even if ApplyUpdateCore threw
                // before taking it.
                ClearPendingCache();
                SetState(UpdateRunState.Idle);
            }
        }

        /// <summary>
        /// JS：用户点击「更新」。已持有 Applying 状态时使用。
        /// reportProgress 可为 null。
        /// </summary>
        public WebResult ApplyUpdateCore(Action<string> reportProgress)
        {
            var result = new WebResult();
            // Uses the list from the last CheckUpdate if one is still cached. A cached empty list
            // returns "up to date" below without fetching again.
            var dataList = TakeCachedPendingUpdates();
            if (dataList == null)
            {
                try
                {
                    dataList = FetchPendingUpdates();
                }
                catch (Exception ex)
                {
                    result.success = false;
                    result.msg = "获取更新列表失败：" + ex.Message;
                    CommFun.Instance().Error("applyUpdate 获取列表失败", ex);
                    return result;
                }
            }

            if (dataList == null || dataList.Count == 0)
            {
                result.success = true;
                result.msg = "当前已是最新版本";
                result.data = new
                {
                    filesDownloaded = 0,
                    newVersion = ReadResourceVersion()
                };
                return result;
            }

            int count = ResourceBll.Instance().Update(dataList, reportProgress);
            // Read after Update so the response shows whatever version the update left on disk, on
            // both success and failure.
            string newVersion = ReadResourceVersion();
            if (count > 0)
            {
                result.success = true;
                result.msg = "更新成功";
                result.data = new
                {
                    filesDownloaded = count,
                    newVersion = newVersion
                };
            }
            else
            {
                result.success = false;
                result.msg = "更新失败，请稍后重试";
                result.data = new
                {
                    filesDownloaded = 0,
                    newVersion = newVersion
                };
            }
            return result;
        }

        /// <summary>HTTP API 锁：idle → applying。</summary>
        public bool TryReserveApplying()
        {
            // For callers that hold the state themselves around ApplyUpdateCore. They must call
            // ReleaseApplying afterwards, or the state stays Applying and every later check or
            // apply reports busy.
            return TrySetState(UpdateRunState.Idle, UpdateRunState.Applying);
        }

        public void ReleaseApplying()
        {
            ClearPendingCache();
            SetState(UpdateRunState.Idle);
        }

        private object BuildCheckData(List<VersionInfo> dataList)
        {
            // In both shapes, shellVersion is filled with the local resource version, not
            // ReadShellVersion.
            string current = ReadResourceVersion();
            if (dataList == null || dataList.Count == 0)
            {
                return new
                {
                    updateAvailable = false,
                    shellVersion = current,
                    resourceVersion = current,
                    filesCount = 0,
                    files = new object[0],
                    releaseTime = (string)null,
                    mandatory = false,
                    downloadUrl = (string)null
                };
            }

            // Each entry's VM_Version is sent as the file name, together with its VM_Size.
            var files = dataList.Select(v => new { name = v.VM_Version, size = v.VM_Size }).ToList();
            // The last entry's VM_Version is reported as the new resource version, so the result
            // depends on the order the API returns.
            string latest = dataList[dataList.Count - 1].VM_Version;
            return new
            {
                updateAvailable = true,
                shellVersion = current,
                resourceVersion = latest,
                filesCount = dataList.Count,
                files = files,
                releaseTime = (string)null,
                mandatory = false,
                downloadUrl = (string)null
            };
        }

        private static void Report(Action<string> reportProgress, string message)
        {
            // A null callback is allowed and simply receives no messages.
            if (reportProgress != null)
                reportProgress(message);
        }
    }
}
