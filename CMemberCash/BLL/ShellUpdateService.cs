/*
 * Keeps the main executable up to date: it fetches a package list from the web API, downloads the
 * newest installer into Updatefile\shell, and records it in a one-line pending file that survives
 * restarts. At startup, TryConsumeLocalOnStartup installs a valid forced package right away. After
 * login, TryPromptManualPending offers a manual one. KickBackgroundCheck starts a single
 * background task that calls the API only when the stamp in last_ok_shell_check.txt has expired or
 * the running version has changed. Every read of the pending file rechecks version, file name,
 * size and MD5, and any failure clears both the record and its package. Installation runs through
 * a generated batch file launched elevated, which waits briefly for this process to exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CMemberCash.Entity;

namespace CMemberCash.BLL
{
    /// <summary>
    /// 外壳(CMemberCash.exe) 自更新。
    /// 启动：本地已下来的壳包先处理 → 否则后台检查 API，有新版则下载；
    /// 强制 mechanism=0 静默安装；可选 mechanism=1 询问后安装。
    /// 安装包以 Inno Setup 命令行参数静默运行。
    /// </summary>
    public class ShellUpdateService
    {
        /// <summary>
        /// Created eagerly by the static initializer, so every caller of Instance shares one
        /// _bgCheckRunning flag.
        /// </summary>
        static readonly ShellUpdateService _instance = new ShellUpdateService();
        /// <summary>
        /// Holds "UTC timestamp|shell version" from the last check that reached a settled outcome;
        /// ShouldSkipStartupCheck reads it and MarkStartupCheckOk writes it.
        /// </summary>
        static readonly string LastOkPath = Path.Combine(Application.StartupPath, "Updatefile\\last_ok_shell_check.txt");
        /// <summary>
        /// One line, "version|fileName|size|md5|mechanism". WritePending writes it, and
        /// TryReadValidPending and ClearPending parse it, so the field order must match in all
        /// three.
        /// </summary>
        static readonly string PendingPath = Path.Combine(Application.StartupPath, "Updatefile\\pending_shell_update.txt");
        /// <summary>
        /// Holds downloaded installers, their .old leftovers and the generated batch file.
        /// </summary>
        static readonly string ShellDir = Path.Combine(Application.StartupPath, "Updatefile\\shell");
        /// <summary>
        /// Is 0 when idle and 1 while a background check runs; it is changed only through
        /// Interlocked, so two KickBackgroundCheck calls cannot run overlapping checks.
        /// </summary>
        int _bgCheckRunning;

        /// <summary>
        /// In-memory form of a validated pending record; TryReadValidPending always sets LocalPath
        /// to ShellDir combined with FileName.
        /// </summary>
        sealed class PendingShell
        {
            public string Version;
            public string FileName;
            public long Size;
            public string Md5;
            /// <summary>
            /// 0 means install at startup without asking; any other value means ask the user first.
            /// </summary>
            public int Mechanism;
            public string LocalPath;
        }

        public static ShellUpdateService Instance()
        {
            return _instance;
        }

        /// <summary>壳更新检查的 TTL（分钟），默认 1440；上次成功检查在 TTL 内则跳过壳 API。</summary>
        public int GetTtlMinutes()
        {
            try
            {
                // A missing, non-numeric or negative value falls back to 1440. A value of 0 is
                // accepted and makes ShouldSkipStartupCheck never skip.
                string s = (CommFun.Instance().GetConfig("ShellUpdateCheckTtlMinutes") ?? "").Trim();
                int t;
                if (int.TryParse(s, out t) && t >= 0) return t;
            }
            catch { }
            return 1440;
        }

        public bool ShouldSkipStartupCheck()
        {
            int ttl = GetTtlMinutes();
            if (ttl <= 0) return false;
            try
            {
                if (!File.Exists(LastOkPath)) return false;
                string raw = File.ReadAllText(LastOkPath, Encoding.UTF8).Trim();
                string[] parts = raw.Split('|');
                if (parts.Length < 2) return false; // 旧格式一律重查
                DateTime ts;
                if (!DateTime.TryParse(parts[0], null,
                        System.Globalization.DateTimeStyles.RoundtripKind, out ts))
                    return false;
                // A timestamp without zone information is treated as UTC, which matches the
                // round-trip "o" format written by MarkStartupCheckOk.
                if (ts.Kind == DateTimeKind.Unspecified)
                    ts = DateTime.SpecifyKind(ts, DateTimeKind.Utc);
                else
                    ts = ts.ToUniversalTime();
                // 用户升级壳后必须重查，即便 TTL 未到
                string savedShell = (parts[1] ?? "").Trim();
                if (!string.Equals(savedShell, UpdateIdentity.ReadShellVersion(), StringComparison.Ordinal))
                    return false;
                // Example: with a TTL of 1440 and a stamp written 600 minutes ago, 600 < 1440, so
                // the API call is skipped.
                return (DateTime.UtcNow - ts).TotalMinutes < ttl;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("读取壳更新 TTL 失败", ex);
                return false;
            }
        }

        /// <summary>
        /// Called after every settled outcome (nothing newer, forced package staged, or user
        /// declined). A failed list fetch or download never calls it, so the next startup checks
        /// again.
        /// </summary>
        public void MarkStartupCheckOk()
        {
            try
            {
                string dir = Path.GetDirectoryName(LastOkPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // 与壳版本绑定，升级壳后 TTL 失效可立刻查新包
                string payload = DateTime.UtcNow.ToString("o") + "|" + UpdateIdentity.ReadShellVersion();
                File.WriteAllText(LastOkPath, payload, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("写入壳更新 TTL 失败", ex);
            }
        }

        /// <summary>
        /// 启动头部：只读 pending 文件。
        /// 自动安装包立即启动安装；手动包先 return，进登录后再 TryPromptManualPending。
        /// </summary>
        public bool TryConsumeLocalOnStartup()
        {
            // Removes leftover .old packages before the pending record is examined.
            SweepStaleShellPackages();
            PendingShell p;
            if (!TryReadValidPending(out p)) return false;
            if (p.Mechanism != 0)
            {
                CommFun.Instance().Boot(string.Format(
                    "本地壳待升级(手动，进登录后再提示): ver={0}", p.Version));
                return false;
            }
            CommFun.Instance().Boot("本地壳待升级(自动): ver=" + p.Version);
            // Returns true only when the elevated batch was launched; this method does not end the
            // current process itself.
            return ApplyPending(p);
        }

        /// <summary>登录成功后：手动 mechanism=1 本地包弹框。true 表示已启动静默安装。</summary>
        public bool TryPromptManualPending(Func<VersionInfo, bool> confirmManual)
        {
            PendingShell p;
            // Forced packages are ignored here because TryConsumeLocalOnStartup already handles
            // them at startup.
            if (!TryReadValidPending(out p) || p.Mechanism == 0) return false;
            CommFun.Instance().Boot("提示手动壳升级: ver=" + p.Version);
            bool doInstall = false;
            try
            {
                // A null or throwing callback counts as a decline. The package and record stay on
                // disk, so the prompt appears again at the next call.
                doInstall = confirmManual != null && confirmManual(ToVersionInfo(p));
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("壳更新确认框失败", ex);
            }
            if (!doInstall)
            {
                CommFun.Instance().Info("用户跳过壳更新(本地包保留): " + p.Version);
                // A decline still stamps the check, so the background task does not query or
                // download again within the TTL.
                MarkStartupCheckOk();
                return false;
            }
            if (!ApplyPending(p))
            {
                // 安装未能启动：在界面线程提示，主程序继续运行
                try
                {
                    // The message includes the local package path so the user can run the
                    // installer by hand.
                    Action msg = delegate
                    {
                        MessageBox.Show(
                            "未能启动壳安装程序（可能取消了管理员授权，或安装包无法运行）。"
                            + "\n请稍后重试，或手动运行："
                            + "\n" + p.LocalPath,
                            "壳更新",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                    };
                    System.Windows.Forms.Form owner = null;
                    try
                    {
                        // Any lookup failure leaves owner null, and the box is then shown on the
                        // current thread.
                        owner = System.Windows.Forms.Form.ActiveForm
                            ?? (System.Windows.Forms.Application.OpenForms.Count > 0
                                ? System.Windows.Forms.Application.OpenForms[0]
                                : null);
                    }
                    catch { }
                    // Marshals onto the form's thread only when called from another thread;
                    // otherwise the box is shown directly.
                    if (owner != null && owner.IsHandleCreated && owner.InvokeRequired)
                        owner.Invoke(msg);
                    else
                        msg();
                }
                catch { }
                return false;
            }
            return true;
        }

        /// <summary>后台检查 API 并下载新包。</summary>
        /// <param name="confirmManual">mechanism=1 且启动时无 pending 包、刚下完时的确认（返回 true 才静默安装）</param>
        /// <param name="onApplying">确认升级并启动安装程序后回调（如 Application.Exit）</param>
        public void KickBackgroundCheck(Func<VersionInfo, bool> confirmManual, Action onApplying)
        {
            // The TTL test runs before the interlocked flag, so a skipped check never touches
            // _bgCheckRunning.
            if (ShouldSkipStartupCheck())
            {
                CommFun.Instance().Boot("TTL 跳过壳 API 检查(min=" + GetTtlMinutes() + ")");
                return;
            }
            // Only the caller that changes the flag from 0 to 1 starts a task, and the finally
            // block resets it even if the check throws.
            if (Interlocked.CompareExchange(ref _bgCheckRunning, 1, 0) != 0) return;
            Task.Run(delegate
            {
                try { RunBackgroundCheck(confirmManual, onApplying); }
                finally { Interlocked.Exchange(ref _bgCheckRunning, 0); }
            });
        }

        /// <summary>
        /// Runs on a thread-pool thread through Task.Run, so confirmManual and onApplying are
        /// invoked on that thread, not the caller's.
        /// </summary>
        void RunBackgroundCheck(Func<VersionInfo, bool> confirmManual, Action onApplying)
        {
            SweepStaleShellPackages();
            List<VersionInfo> list;
            try
            {
                CommFun.Instance().Info("后台检查壳更新…");
                // A failed fetch returns without stamping the TTL, so the next startup retries.
                list = WebApi.GetShellPackageList();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("壳更新检查失败", ex);
                return;
            }

            VersionInfo latest = PickLatest(list);
            // No usable entry, no download URL, or a version not newer than the running shell
            // means there is nothing to install. A leftover pending record is then removed so it
            // cannot be installed later.
            if (latest == null || string.IsNullOrWhiteSpace(latest.VM_VersionUrl) ||
                !IsNewerThanShell(latest.VM_Version))
            {
                if (File.Exists(PendingPath))
                {
                    CommFun.Instance().Info("壳 API 无待升级包，清除本地 pending");
                    ClearPending();
                }
                MarkStartupCheckOk();
                return;
            }

            string localPath;
            // report is null here, so download progress goes only to the log.
            if (!DownloadSetup(latest, null, out localPath))
            {
                CommFun.Instance().Info("壳更新下载失败，不写 TTL，下次可再试");
                return;
            }

            int mechanism = ResolveMechanism(latest);
            // The record is written before any install attempt, so the package survives a decline
            // or a restart.
            WritePending(latest, Path.GetFileName(localPath), mechanism);
            CommFun.Instance().Info(string.Format(
                "壳包已下载: ver={0}, mechanism={1}", latest.VM_Version, mechanism));

            // Forced packages are only staged here; the actual install waits for the next startup.
            if (mechanism == 0)
            {
                // 强制：此处不拉起安装程序；下次启动时由 TryConsumeLocalOnStartup 安装
                MarkStartupCheckOk();
                return;
            }

            bool doInstall = false;
            try
            {
                doInstall = confirmManual != null && confirmManual(latest);
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("壳更新确认框失败", ex);
            }
            if (!doInstall)
            {
                CommFun.Instance().Info("用户跳过壳更新(本地包保留): " + latest.VM_Version);
                MarkStartupCheckOk();
                return;
            }

            PendingShell p;
            // Rereads the record just written so the same size and MD5 checks guard the install.
            // If either step fails, onApplying is not called.
            if (!TryReadValidPending(out p) || !ApplyPending(p)) return;
            if (onApplying != null) onApplying();
        }

        /// <summary>启动 Inno 静默安装；不退出、不杀进程。</summary>
        bool ApplyPending(PendingShell pending)
        {
            // Reporting the count is best effort; its failure is logged and does not stop the
            // install.
            try { WebApi.UpdateShellCount(pending.Version); }
            catch (Exception ex) { CommFun.Instance().Error("壳 UpdateShellCount 失败", ex); }
            if (!StartSilentSetup(pending.LocalPath))
            {
                CommFun.Instance().Error("壳安装未能启动: " + pending.LocalPath);
                return false;
            }
            CommFun.Instance().Info("已启动壳静默安装(安装完成后将自动拉起): " + pending.Version);
            return true;
        }

        static int ResolveMechanism(VersionInfo latest)
        {
            // Only an explicit 0 selects forced mode; null or any other value becomes 1.
            if (latest.VM_UpdateMechanism.HasValue && latest.VM_UpdateMechanism.Value == 0)
                return 0;
            return 1;
        }

        static VersionInfo ToVersionInfo(PendingShell pending)
        {
            // VM_VersionUrl carries the local installer path here, not a download address, so the
            // confirm callback sees where the file is.
            return new VersionInfo
            {
                VM_Version = pending.Version,
                VM_Size = pending.Size,
                VM_MD5 = pending.Md5,
                VM_VersionUrl = pending.LocalPath,
                VM_UpdateMechanism = pending.Mechanism
            };
        }

        /// <summary>读并校验 pending 文件；无效或已过期则清除。</summary>
        bool TryReadValidPending(out PendingShell pending)
        {
            pending = null;
            try
            {
                if (!File.Exists(PendingPath)) return false;
                string raw = File.ReadAllText(PendingPath, Encoding.UTF8).Trim();
                string[] parts = raw.Split('|');
                // A record with fewer than five fields is treated as corrupt and cleared.
                if (parts.Length < 5) { ClearPending(); return false; }

                string ver = (parts[0] ?? "").Trim();
                string fileName = (parts[1] ?? "").Trim();
                long size;
                // An unparsable size stays 0, which later turns off the length check.
                long.TryParse((parts[2] ?? "").Trim(), out size);
                string md5 = (parts[3] ?? "").Trim();
                int mech;
                // A missing or unparsable mechanism defaults to 1, the ask-first mode.
                if (!int.TryParse((parts[4] ?? "").Trim(), out mech)) mech = 1;

                // The name must be a bare file name with no "..", so Path.Combine always stays
                // inside ShellDir.
                if (string.IsNullOrEmpty(ver) || string.IsNullOrEmpty(fileName) ||
                    fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    fileName.IndexOf("..", StringComparison.Ordinal) >= 0)
                {
                    ClearPending();
                    return false;
                }

                // Once the running shell has reached this version, for example after a finished
                // install, the record and its package are removed.
                if (!IsNewerThanShell(ver)) { ClearPending(); return false; }

                string local = Path.Combine(ShellDir, fileName);
                if (!File.Exists(local)) { ClearPending(); return false; }

                // A size of 0 skips the length comparison; a mismatch clears the record.
                if (size > 0 && new FileInfo(local).Length != size) { ClearPending(); return false; }
                if (!VerifyMd5IfPresent(local, md5)) { ClearPending(); return false; }

                pending = new PendingShell
                {
                    Version = ver,
                    FileName = fileName,
                    Size = size,
                    Md5 = md5,
                    Mechanism = mech,
                    LocalPath = local
                };
                return true;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("读取壳 pending 失败", ex);
                return false;
            }
        }

        void WritePending(VersionInfo data, string fileName, int mechanism)
        {
            try
            {
                string dir = Path.GetDirectoryName(PendingPath);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                // The size is written as a plain integer so long.TryParse in TryReadValidPending
                // can read it back.
                string line = string.Format("{0}|{1}|{2}|{3}|{4}",
                    (data.VM_Version ?? "").Trim(),
                    fileName ?? "",
                    data.VM_Size,
                    (data.VM_MD5 ?? "").Trim(),
                    mechanism);
                // A failed write is only logged; TryReadValidPending then finds no record, and
                // RunBackgroundCheck stops before installing.
                File.WriteAllText(PendingPath, line, Encoding.UTF8);
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("写入壳 pending 失败", ex);
            }
        }

        void ClearPending()
        {
            try
            {
                // The package name is read before the record is deleted, because the record is the
                // only link to the file.
                string fileName = null;
                if (File.Exists(PendingPath))
                {
                    try
                    {
                        string raw = File.ReadAllText(PendingPath, Encoding.UTF8).Trim();
                        string[] parts = raw.Split('|');
                        if (parts.Length >= 2)
                            fileName = (parts[1] ?? "").Trim();
                    }
                    catch { }
                    try { File.Delete(PendingPath); }
                    catch (Exception ex) { CommFun.Instance().Error("清除壳 pending 文件失败", ex); }
                }
                // Applies the same bare-name test as TryReadValidPending before deleting anything
                // inside ShellDir.
                if (!string.IsNullOrEmpty(fileName) &&
                    fileName.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                    fileName.IndexOf("..", StringComparison.Ordinal) < 0)
                {
                    TryDeleteShellPackage(Path.Combine(ShellDir, fileName), fileName);
                }
                // Also retries any older .old leftovers on each clear.
                SweepStaleShellPackages();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("清除壳 pending 失败", ex);
            }
        }

        /// <summary>尽力删除壳安装包；被占用则改名 .old 等下次 sweep。</summary>
        static bool TryDeleteShellPackage(string exePath, string logName)
        {
            // Returns true when the file is gone or was never there. False means it is still
            // present, possibly under a .old name.
            if (string.IsNullOrEmpty(exePath) || !File.Exists(exePath)) return true;
            try
            {
                // Clears the read-only flag because File.Delete refuses read-only files.
                FileAttributes attrs = File.GetAttributes(exePath);
                if ((attrs & FileAttributes.ReadOnly) != 0)
                    File.SetAttributes(exePath, attrs & ~FileAttributes.ReadOnly);
            }
            catch { }

            // Eight attempts 300 ms apart give a process holding the file up to about 2.4 seconds
            // to release it. Only IOException and UnauthorizedAccessException are retried; other
            // exceptions propagate to the caller.
            for (int i = 0; i < 8; i++)
            {
                try
                {
                    File.Delete(exePath);
                    CommFun.Instance().Info("已清理过期壳安装包: " + logName);
                    return true;
                }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
                Thread.Sleep(300);
            }

            try
            {
                // A file already ending in .old is not renamed again, so sweeps never produce
                // names like x.old.old.
                string oldPath = exePath.EndsWith(".old", StringComparison.OrdinalIgnoreCase)
                    ? exePath
                    : exePath + ".old";
                if (!string.Equals(exePath, oldPath, StringComparison.OrdinalIgnoreCase))
                {
                    // An earlier leftover with the same .old name is removed first because
                    // File.Move fails when the target exists.
                    if (File.Exists(oldPath))
                    {
                        try { File.Delete(oldPath); }
                        catch { }
                    }
                    File.Move(exePath, oldPath);
                    CommFun.Instance().Info("壳安装包仍被占用，已改名待下次清理: " + logName);
                }
                else
                    CommFun.Instance().Info("壳安装包暂无法清理(忽略): " + logName);
            }
            catch (Exception ex)
            {
                CommFun.Instance().Info("壳安装包暂无法清理(忽略): " + logName + " — " + ex.Message);
            }
            return false;
        }

        /// <summary>
        /// Each .old file gets the full retry-then-rename handling, and ones still locked stay for
        /// the next sweep; any error is ignored.
        /// </summary>
        void SweepStaleShellPackages()
        {
            try
            {
                if (!Directory.Exists(ShellDir)) return;
                string[] olds = Directory.GetFiles(ShellDir, "*.old");
                for (int i = 0; i < olds.Length; i++)
                    TryDeleteShellPackage(olds[i], Path.GetFileName(olds[i]));
            }
            catch { }
        }

        /// <summary>
        /// An unreadable package version is never treated as newer. An unreadable local version
        /// lets any readable package count as newer.
        /// </summary>
        static bool IsNewerThanShell(string packageVersion)
        {
            long remote;
            if (!TryToMillis(packageVersion, out remote)) return false;
            long local;
            if (!TryToMillis(UpdateIdentity.ReadShellVersion(), out local)) return true;
            return remote > local;
        }

        static VersionInfo PickLatest(List<VersionInfo> list)
        {
            if (list == null || list.Count == 0) return null;
            VersionInfo best = null;
            long bestMs = -1;
            for (int i = 0; i < list.Count; i++)
            {
                VersionInfo v = list[i];
                // Entries without a URL or with an unparsable version are skipped; on equal values
                // the earlier entry wins because only a strictly greater value replaces it.
                if (v == null || string.IsNullOrWhiteSpace(v.VM_VersionUrl)) continue;
                long ms;
                if (!TryToMillis(v.VM_Version, out ms)) continue;
                if (ms > bestMs) { bestMs = ms; best = v; }
            }
            return best;
        }

        /// <summary>
        /// Maps a dotted version to one comparable number using its first two parts, with the
        /// second padded or cut to three digits. Examples: "3.5" gives 3*1000+500 = 3500, "3.45.9"
        /// gives 3450, "3.1234" gives 3123 and "7" gives 7000. Later parts are ignored.
        /// </summary>
        static bool TryToMillis(string version, out long millis)
        {
            millis = 0;
            if (string.IsNullOrWhiteSpace(version)) return false;
            string clean = version.Trim();
            string[] parts = clean.Split('.');
            string pieceA = parts[0];
            string pieceB = parts.Length > 1 ? parts[1] : "0";
            if (pieceB.Length < 3) pieceB = pieceB.PadRight(3, '0');
            else if (pieceB.Length > 3) pieceB = pieceB.Substring(0, 3);
            long a, b;
            if (!long.TryParse(pieceA, out a)) return false;
            if (!long.TryParse(pieceB, out b)) return false;
            millis = a * 1000L + b;
            return true;
        }

        /// <summary>仅下载壳安装包；不改进度 UI。</summary>
        bool DownloadSetup(VersionInfo data, Action<string> report, out string localPath)
        {
            localPath = null;
            try
            {
                string url = (data.VM_VersionUrl ?? "").Trim();
                // Throws so the catch below turns a non-exe URL into a false return.
                if (!url.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("壳更新包必须是 exe");

                // The last URL path segment becomes the local file name; an invalid one is
                // replaced by a fixed name.
                string fileName = url.Substring(url.LastIndexOf('/') + 1);
                if (fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 ||
                    fileName.IndexOf("..", StringComparison.Ordinal) >= 0)
                {
                    fileName = "shell-setup.exe";
                }
                if (!Directory.Exists(ShellDir)) Directory.CreateDirectory(ShellDir);
                string path = Path.Combine(ShellDir, fileName);

                // A cached copy is reused only when the expected size is known and matches and the
                // MD5 check passes. With VM_Size 0 the file is always downloaded again.
                if (File.Exists(path) && data.VM_Size > 0 && new FileInfo(path).Length == data.VM_Size &&
                    VerifyMd5IfPresent(path, data.VM_MD5))
                {
                    Report(report, "壳安装包已缓存");
                    localPath = path;
                    return true;
                }

                // Removes a stale or mismatched copy before downloading to the same path.
                if (File.Exists(path)) File.Delete(path);

                int lastPercent = -1;
                DateTime lastReport = DateTime.MinValue;
                Action<long, long> onProgress = delegate(long received, long total)
                {
                    // Falls back to VM_Size when the server reports no total; if neither is known,
                    // no progress is reported.
                    long expected = total > 0 ? total : data.VM_Size;
                    if (expected <= 0) return;
                    // Example: 3,000,000 of 12,000,000 bytes gives 25.
                    int percent = (int)(received * 100 / expected);
                    // A repeated percentage is dropped unless at least 800 ms have passed since
                    // the last report.
                    if (percent == lastPercent &&
                        (DateTime.UtcNow - lastReport).TotalMilliseconds < 800) return;
                    lastPercent = percent;
                    lastReport = DateTime.UtcNow;
                    // report 可为 null（后台静默下载）
                    Report(report, string.Format("下载壳更新 {0}%（{1}）", percent, data.VM_Version));
                    // Log entries are limited to multiples of 20 and the final stretch at 99 or
                    // above.
                    if (percent % 20 == 0 || percent >= 99)
                        CommFun.Instance().Info(string.Format("壳更新下载 {0}% ({1})", percent, data.VM_Version));
                };

                Report(report, "正在下载壳更新…");
                CommFun.Instance().Info("开始下载壳更新: " + data.VM_Version);
                CommFun.Instance().DownloadFile(url, path, onProgress, data.VM_Size);

                if (!File.Exists(path)) throw new Exception("下载完成后文件不存在");
                long len = new FileInfo(path).Length;
                // Size and MD5 failures delete the file, so a later cache check cannot reuse a bad
                // copy.
                if (data.VM_Size > 0 && len != data.VM_Size)
                {
                    File.Delete(path);
                    throw new Exception(string.Format("大小校验失败，期望{0}，实际{1}", data.VM_Size, len));
                }
                if (!VerifyMd5IfPresent(path, data.VM_MD5))
                {
                    File.Delete(path);
                    throw new Exception("MD5 校验失败");
                }
                localPath = path;
                return true;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("下载壳安装包失败", ex);
                return false;
            }
        }

        static bool VerifyMd5IfPresent(string filePath, string expectedMd5)
        {
            // An absent MD5 skips verification and passes.
            if (string.IsNullOrWhiteSpace(expectedMd5)) return true;
            using (MD5 md5 = MD5.Create())
            using (FileStream stream = File.OpenRead(filePath))
            {
                byte[] hash = md5.ComputeHash(stream);
                StringBuilder sb = new StringBuilder(hash.Length * 2);
                // Builds lower-case hex for each byte and compares it to the expected value
                // without regard to case.
                for (int i = 0; i < hash.Length; i++) sb.Append(hash[i].ToString("x2"));
                return string.Equals(sb.ToString(), expectedMd5.Trim(), StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 用独立批处理静默跑安装：轮询本进程退出（最多约 2s）后再运行安装包；
        /// 批处理以 runas 提权启动。
        /// </summary>
        static bool StartSilentSetup(string setupPath)
        {
            try
            {
                // The installer is pointed at the running program's folder, so it installs over
                // the current files in place.
                string installDir = Application.StartupPath.TrimEnd('\\');
                string args = "/SILENT /SUPPRESSMSGBOXES /NORESTART /DIR=\"" + installDir + "\"";
                if (!Directory.Exists(ShellDir)) Directory.CreateDirectory(ShellDir);
                // The batch file is rewritten on every call with the current installer path.
                string bat = Path.Combine(ShellDir, "run_setup_and_relaunch.bat");
                string exeName = Path.GetFileName(Application.ExecutablePath);
                if (string.IsNullOrEmpty(exeName)) exeName = "CMemberCash.exe";
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("@echo off");
                sb.AppendLine("rem poll until shell unlocked; start ASAP (max ~2s)");
                sb.AppendLine("set /a _i=0");
                sb.AppendLine(":wait_exit");
                // find sets errorlevel 1 when tasklist lists no process with this image name,
                // which means the program has exited.
                sb.AppendLine("tasklist /FI \"IMAGENAME eq " + exeName + "\" 2>nul | find /I \"" + exeName + "\" >nul");
                sb.AppendLine("if errorlevel 1 goto start_setup");
                sb.AppendLine("set /a _i+=1");
                // With _i capped at 3, the loop pings at most twice. Each "ping -n 2" waits about
                // a second, so the installer starts after roughly 2 s even if the program is still
                // running.
                sb.AppendLine("if %_i% geq 3 goto start_setup");
                sb.AppendLine("ping 127.0.0.1 -n 2 >nul");
                sb.AppendLine("goto wait_exit");
                sb.AppendLine(":start_setup");
                // Percent signs are doubled because cmd would otherwise expand them as variables
                // inside a batch file.
                sb.AppendLine("\"" + setupPath.Replace("%", "%%") + "\" " + args.Replace("%", "%%"));
                sb.AppendLine("exit /b %ERRORLEVEL%");
                // Written in the system default code page rather than UTF-8.
                File.WriteAllText(bat, sb.ToString(), Encoding.Default);

                ProcessStartInfo psi = new ProcessStartInfo
                {
                    FileName = bat,
                    WorkingDirectory = installDir,
                    UseShellExecute = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                try
                {
                    // The runas verb requests elevation, and a refusal surfaces as Win32Exception.
                    // The started process is not waited on, so true only means the batch file was
                    // launched.
                    psi.Verb = "runas";
                    Process.Start(psi);
                    return true;
                }
                catch (Win32Exception ex)
                {
                    CommFun.Instance().Error("用户取消了管理员授权或无法提权启动安装", ex);
                    return false;
                }
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("启动壳安装程序失败", ex);
                return false;
            }
        }

        static void Report(Action<string> report, string message)
        {
            if (report != null) report(message);
        }
    }
}
