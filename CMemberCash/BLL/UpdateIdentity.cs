/*
 * Gathers the machine identity sent with update API requests: the shell version, the configured
 * soft name, an OEM code read from the HomeUrl setting, a persistent client id and a cached
 * CY_GID. The client id and CY_GID are stored as single-line files under Updatefile. All reads and
 * writes of those files take one lock, so threads in this process never interleave their file
 * access. BuildRequestBody and SnapshotForBridge return anonymous objects with the same identity
 * fields; the first also adds the resource version and VmType.
 */
using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace CMemberCash.BLL
{
    /// <summary>
    /// 更新 API 用机器身份。
    /// clientId 落盘 Updatefile\client_id.txt，CY_GID 缓存于 Updatefile\cy_gid.txt。
    /// </summary>
    public static class UpdateIdentity
    {
        static readonly string UpdateDir = Path.Combine(Application.StartupPath, "Updatefile");
        static readonly string ClientIdPath = Path.Combine(UpdateDir, "client_id.txt");
        // cy_gid.txt：CY_GID 本地缓存。
        static readonly string CyGidPath = Path.Combine(UpdateDir, "cy_gid.txt");
        /// <summary>
        /// Shared by GetOrCreateClientId, ReadCyGid and WriteCyGid so a read never overlaps a write
        /// in this process.
        /// </summary>
        static readonly object FileLock = new object();

        /// <summary>平台标识 "win"。</summary>
        public const string PlatformWin = "win";

        /// <summary>更新 API 请求体；vmType 默认 3。</summary>
        public static object BuildRequestBody(string resourceVersion, int vmType = 3)
        {
            // Every call rereads configuration and files, and it may create the client id file on
            // first use.
            return new
            {
                data = string.IsNullOrWhiteSpace(resourceVersion) ? "0" : resourceVersion.Trim(),
                VmType = vmType,
                platform = PlatformWin,
                version = ReadShellVersion(),
                SoftName = ReadSoftName(),
                OEM = ReadOem(),
                clientId = GetOrCreateClientId(),
                CY_GID = ReadCyGid()
            };
        }

        /// <summary>供 Bridge 使用的身份快照。</summary>
        public static object SnapshotForBridge()
        {
            return new
            {
                platform = PlatformWin,
                version = ReadShellVersion(),
                SoftName = ReadSoftName(),
                OEM = ReadOem(),
                clientId = GetOrCreateClientId(),
                CY_GID = ReadCyGid()
            };
        }

        public static string ReadShellVersion()
        {
            // The "0.0.0" fallback reads as 0 in ShellUpdateService's version comparison, so any
            // package version above 0 counts as newer.
            try { return Application.ProductVersion ?? "0.0.0"; }
            catch { return "0.0.0"; }
        }

        public static string ReadSoftName()
        {
            try { return (CommFun.Instance().GetConfig("SoftName") ?? string.Empty).Trim(); }
            catch { return string.Empty; }
        }

        public static string ReadOem()
        {
            try
            {
                string homeUrl = CommFun.Instance().GetConfig("HomeUrl") ?? string.Empty;
                return ParseOemFromUrl(homeUrl);
            }
            catch { return string.Empty; }
        }

        internal static string ParseOemFromUrl(string url)
        {
            if (string.IsNullOrEmpty(url)) return string.Empty;
            // Matching is case-insensitive, and the value runs up to the next &, #, ? or /.
            int idx = url.IndexOf("OEM=", StringComparison.OrdinalIgnoreCase);
            if (idx < 0) return string.Empty;
            string tail = url.Substring(idx + 4);
            int end = tail.Length;
            for (int i = 0; i < tail.Length; i++)
            {
                char c = tail[i];
                if (c == '&' || c == '#' || c == '?' || c == '/')
                {
                    end = i;
                    break;
                }
            }
            // Example: "a=1&oem=ab%20c&x=2" gives "ab c" after percent-decoding.
            return Uri.UnescapeDataString(tail.Substring(0, end).Trim());
        }

        public static string GetOrCreateClientId()
        {
            lock (FileLock)
            {
                try
                {
                    EnsureUpdateDir();
                    if (File.Exists(ClientIdPath))
                    {
                        string existing = File.ReadAllText(ClientIdPath, Encoding.UTF8).Trim();
                        // An empty or whitespace-only file is treated as missing and overwritten
                        // with a new GUID.
                        if (!string.IsNullOrEmpty(existing)) return existing;
                    }
                    string id = Guid.NewGuid().ToString("D");
                    File.WriteAllText(ClientIdPath, id, Encoding.UTF8);
                    return id;
                }
                catch (Exception ex)
                {
                    CommFun.Instance().Error("读写 ClientId 失败", ex);
                    // If the file cannot be read or written, a fresh GUID is returned without
                    // being saved, so the id can differ between calls until the disk is usable.
                    return Guid.NewGuid().ToString("D");
                }
            }
        }

        public static string ReadCyGid()
        {
            lock (FileLock)
            {
                try
                {
                    // A missing file means no CY_GID; read errors are logged and also give an
                    // empty string.
                    if (!File.Exists(CyGidPath)) return string.Empty;
                    return File.ReadAllText(CyGidPath, Encoding.UTF8).Trim();
                }
                catch (Exception ex)
                {
                    CommFun.Instance().Error("读取 CY_GID 缓存失败", ex);
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// 持久化 CY_GID；传入空值时删除缓存文件。
        /// 写盘失败记录日志后向上抛出。
        /// </summary>
        public static void WriteCyGid(string cyGid)
        {
            lock (FileLock)
            {
                try
                {
                    EnsureUpdateDir();
                    string v = (cyGid ?? string.Empty).Trim();
                    if (string.IsNullOrEmpty(v))
                    {
                        // Empty or whitespace input removes the cache, after which ReadCyGid
                        // returns an empty string.
                        if (File.Exists(CyGidPath)) File.Delete(CyGidPath);
                        return;
                    }
                    File.WriteAllText(CyGidPath, v, Encoding.UTF8);
                }
                catch (Exception ex)
                {
                    CommFun.Instance().Error("写入 CY_GID 缓存失败", ex);
                    // Unlike the readers here, write failures are rethrown after logging, so
                    // callers see them.
                    throw;
                }
            }
        }

        static void EnsureUpdateDir()
        {
            if (!Directory.Exists(UpdateDir)) Directory.CreateDirectory(UpdateDir);
        }

        public class IdentityPayload
        {
            public string CY_GID { get; set; }
        }
    }
}
