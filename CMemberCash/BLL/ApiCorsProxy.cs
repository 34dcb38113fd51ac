/*
 * Decides which requests from the embedded Chromium browser are answered by an in-process relay
 * instead of Chromium's own network stack, so that cross-origin API calls from the local page
 * receive permissive CORS headers. ApiCorsProxyResourceRequestHandler asks ShouldProxy for each
 * request. On a hit, CreateAsyncHandler copies the request into a RequestSnapshot on the CEF IO
 * thread and returns an ApiCorsAsyncResourceHandler. That handler rereads the body, then runs
 * PopulateHandler on a pool thread, which makes the HTTP call with HttpWebRequest and fills in the
 * status, headers and a fully buffered body. The host lists are built lazily, once, from built-in
 * defaults and configuration under one shared lock.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using CefSharp;
using CefSharp.Handler;

namespace CMemberCash.BLL
{
    /// <summary>
    /// All members are static, so the host sets and their lock are shared by every browser and
    /// request in the process.
    /// </summary>
    public static class ApiCorsProxy
    {
        /// <summary>
        /// This is the fallback value of Access-Control-Allow-Origin whenever the request origin is
        /// missing or is not accepted by ResolveAllowOrigin.
        /// </summary>
        public const string LocalOrigin = "https://local.alsatec123.example";
        /// <summary>
        /// Host of the local page itself: requests to it are never proxied, and navigation to it is
        /// always allowed.
        /// </summary>
        private const string LocalHost = "local.alsatec123.example";
        /// <summary>
        /// The suffixes start with a dot so that only real subdomains match; a host that merely
        /// ends in the root text without the dot does not match, and the bare root is covered by
        /// the separate equality check.
        /// </summary>
        private const string AlsatecSuffix = ".alsatec123.example";
        private const string AlsatecRoot = "alsatec123.example";
        private const string AlsatecCnSuffix = ".alsatec123cn.example";
        private const string AlsatecCnRoot = "alsatec123cn.example";

        /// <summary>
        /// Built lazily by EnsureHosts and never rebuilt, so configuration changes after the first
        /// lookup are not seen. Entries are lower-case and the set uses the default case-sensitive
        /// comparer, so callers must lower-case a host before calling Contains.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _allowedHosts;
        /// <summary>
        /// Exact media hosts. EnsureMediaHosts also checks this field to see whether the media
        /// lists are ready, so it is assigned after _mediaSuffixes.
        /// </summary>
        private static System.Collections.Generic.HashSet<string> _mediaHosts;
        private static string[] _mediaSuffixes;

        /// <summary>
        /// One lock is shared by both lazy initialisers.
        /// </summary>
        private static readonly object _gate = new object();
        /// <summary>
        /// This list is empty, so the proxied set comes only from configuration plus the fixed root
        /// domains that IsAllowedHost accepts directly.
        /// </summary>
        private static readonly string[] DefaultHosts = new string[]
        {
        };
        /// <summary>视频/文档等必须走原生 Url 的主机（不可 fetch 代理）。</summary>
        private static readonly string[] DefaultMediaHosts = new string[]
        {
            "cloud.video.taobao.com",
            "tbm-auth.alicdn.com",
            "www.yuque.com",
            "yuque.com",
            "wcash.alsatec123.example"
        };
        /// <summary>
        /// These are matched with EndsWith, so each entry covers subdomains only; the bare domains
        /// that need direct loading are listed in DefaultMediaHosts.
        /// </summary>
        private static readonly string[] DefaultMediaSuffixes = new string[]
        {
            ".video.taobao.com",
            ".alicdn.com",
            ".yuque.com"
        };

        /// <summary>
        /// 跨域 API 一律转发；图片、样式、字体、媒体等静态资源放行。
        /// </summary>
        public static bool ShouldProxy(IRequest request)
        {
            // A null request, or one without a URL, is left to CEF's normal loading.
            if (request == null || string.IsNullOrEmpty(request.Url))
            {
                return false;
            }
            // Resource type is checked before the host, so an image on an allowed API host still
            // loads natively; only non-static types reach the host rules.
            if (IsStaticBrowserResource(request.ResourceType))
            {
                return false;
            }
            return ShouldProxy(request.Url);
        }

        /// <summary>
        /// Returns true only for a parseable URL whose host is allowed and is neither the local
        /// page host, a loopback name nor a direct media host. Because the media check comes first,
        /// a host listed both in ApiProxyHosts and as a media host is not proxied.
        /// </summary>
        public static bool ShouldProxy(string url)
        {
            string host;
            if (!TryGetHost(url, out host))
            {
                return false;
            }
            if (string.Equals(host, LocalHost, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "127.0.0.1", StringComparison.OrdinalIgnoreCase)
                || string.Equals(host, "::1", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (IsDirectMediaHost(host))
            {
                return false;
            }
            return IsAllowedHost(host);
        }

        /// <summary>
        /// Stylesheet falls to the default branch but also returns true, so five resource types
        /// count as static.
        /// </summary>
        public static bool IsStaticBrowserResource(ResourceType resourceType)
        {
            switch (resourceType)
            {
                case ResourceType.Image:
                case ResourceType.Media:
                case ResourceType.Favicon:
                case ResourceType.FontResource:
                    return true;
                default:
                    return resourceType == ResourceType.Stylesheet;
            }
        }

        /// <summary>
        /// Unlike ShouldProxy, this governs top-level navigation, so it also admits
        /// browser-internal schemes, media hosts and the configured home page host.
        /// </summary>
        public static bool IsNavigationAllowed(string url)
        {
            // An empty URL is allowed rather than blocked.
            if (string.IsNullOrEmpty(url))
            {
                return true;
            }
            if (url.StartsWith("about:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("chrome-error:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("data:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("blob:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("devtools:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("chrome-devtools:", StringComparison.OrdinalIgnoreCase)
                || url.StartsWith("chrome:", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            string host;
            // Any other URL that System.Uri cannot parse, or that has no host, is refused.
            if (!TryGetHost(url, out host))
            {
                return false;
            }

            if (string.Equals(host, LocalHost, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (IsDirectMediaHost(host))
            {
                return true;
            }

            // Any exception while reading or parsing HomeUrl is swallowed, and the check falls
            // through to the allowed hosts.
            try
            {
                string home = CommFun.Instance().GetConfig("HomeUrl");
                string homeHost;
                if (TryGetHost(home, out homeHost) && string.Equals(host, homeHost, StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }
            catch
            {
            }

            return IsAllowedHost(host);
        }

        /// <summary>
        /// Root domains are accepted before the lazy set is built, so they never depend on
        /// configuration. The input is trimmed and lower-cased to match the lower-case entries of
        /// _allowedHosts.
        /// </summary>
        public static bool IsAllowedHost(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            string hostLower = host.Trim().ToLowerInvariant();
            if (IsAlsatecHost(hostLower))
            {
                return true;
            }
            EnsureHosts();
            return _allowedHosts.Contains(hostLower);
        }

        /// <summary>
        /// 须按原生 Url 直加载的外链（浏览器容器播放/阅读），不走 fetch 代理。
        /// 可通过配置项 MediaAllowHosts 追加主机或主机后缀（以点开头）。
        /// </summary>
        public static bool IsDirectMediaHost(string host)
        {
            if (string.IsNullOrEmpty(host))
            {
                return false;
            }
            // Suffix matching is ordinal on the lower-cased host. For example, with the suffix
            // '.example.net', 'cdn.example.net' matches, but 'example.net' needs an exact entry.
            string hostLower = host.Trim().ToLowerInvariant();
            EnsureMediaHosts();
            if (_mediaHosts.Contains(hostLower))
            {
                return true;
            }
            if (_mediaSuffixes != null)
            {
                for (int i = 0; i < _mediaSuffixes.Length; i++)
                {
                    string suffix = _mediaSuffixes[i];
                    if (string.IsNullOrEmpty(suffix))
                    {
                        continue;
                    }
                    if (hostLower.EndsWith(suffix, StringComparison.Ordinal))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Expects a host that is already lower-cased, because all comparisons are ordinal.
        /// </summary>
        private static bool IsAlsatecHost(string hostLower)
        {
            return hostLower == AlsatecRoot
                || hostLower.EndsWith(AlsatecSuffix, StringComparison.Ordinal)
                || hostLower == AlsatecCnRoot
                || hostLower.EndsWith(AlsatecCnSuffix, StringComparison.Ordinal);
        }

        #region Handler / Snapshot

        /// <summary>
        /// 捕获快照的瞬间调用（必须在 IO 线程，因 IRequest 仅在该调用期间有效）。
        /// 同时创建异步 handler：网络 I/O 在后台线程完成，完成后调用
        /// callback.Continue() 推送响应头与数据。
        /// </summary>
        public static IResourceHandler CreateAsyncHandler(IRequest request)
        {
            // Every failure becomes a 400 answer from a ready-made error handler rather than an
            // exception passed back into CEF.
            try
            {
                if (request == null || string.IsNullOrEmpty(request.Url))
                {
                    return ResourceHandler.ForErrorMessage("empty request", HttpStatusCode.BadRequest);
                }
                // Capture runs synchronously here because the IRequest is only valid during this
                // call; reading a file-backed POST element can throw, which lands in the catch
                // below.
                RequestSnapshot snap = Capture(request);
                return new ApiCorsAsyncResourceHandler(snap);
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("ApiCorsProxy Capture 失败", ex);
                // IsFileInUse walks the inner-exception chain, so an OS sharing error wrapped by
                // ReadUploadFileBytes still produces the specific 'file in use' message.
                string err = IsFileInUse(ex) ? "上传文件读取失败：文件正被其它程序占用（请先关闭 Excel 等），再重试。" : "上传/代理请求准备失败: " + ex.Message;
                return ResourceHandler.ForErrorMessage(err, HttpStatusCode.BadRequest);
            }
        }

        /// <summary>在 CEF IO 线程中抓取请求全部字段（含 POST body）。必须在 request.Dispose() 前调用。</summary>
        public static RequestSnapshot Capture(IRequest request)
        {
            // Method is upper-cased, defaulting to GET, so later comparisons such as == "OPTIONS"
            // and == "POST" are exact. Origin is kept in its own field because CopyRequestHeaders
            // drops it, and both special fields feed the CORS answer.
            var snap = new RequestSnapshot
            {
                Url = request.Url,
                Method = (request.Method ?? "GET").ToUpperInvariant(),
                Origin = GetHeader(request, "Origin"),
                AccessControlRequestHeaders = GetHeader(request, "Access-Control-Request-Headers"),
                Body = ReadPostBytes(request)
            };
            // Headers go into the snapshot's case-insensitive collection, where a key seen twice
            // keeps its last value.
            if (request.Headers != null)
            {
                foreach (string key in request.Headers.AllKeys)
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    snap.Headers[key] = request.Headers[key];
                }
            }
            return snap;
        }

        /// <summary>
        /// 纯数据阻塞 I/O，仅用于 ApiCorsAsyncResourceHandler 的后台线程；不依赖 CefSharp 对象。
        /// </summary>
        public static void PopulateHandler(ResourceHandler handler, RequestSnapshot snap)
        {
            // Both arguments and a URL are required; the exceptions thrown here are turned into a
            // 502 response by the async handler's catch.
            if (handler == null || snap == null)
            {
                throw new ArgumentNullException("handler/snap");
            }
            if (string.IsNullOrEmpty(snap.Url))
            {
                throw new InvalidOperationException("empty url");
            }
            // Preflight requests are answered locally and never sent upstream, so the upstream
            // server's own CORS policy is not consulted.
            if (snap.Method == "OPTIONS")
            {
                handler.StatusCode = 204;
                handler.StatusText = "No Content";
                handler.MimeType = "text/plain";
                handler.Stream = new MemoryStream(new byte[0]);
                handler.ResponseLength = 0;
                ApplyCorsHeaders(handler.Headers, snap.Origin);
                handler.Headers["Access-Control-Allow-Methods"] = "GET, POST, PUT, PATCH, DELETE, OPTIONS, HEAD";
                // Echoes whatever headers the page asked for, or a default list when none were
                // requested, so any custom header passes the preflight.
                handler.Headers["Access-Control-Allow-Headers"] = string.IsNullOrEmpty(snap.AccessControlRequestHeaders)
                    ? "Content-Type, Authorization, X-Requested-With, Accept, Origin"
                    : snap.AccessControlRequestHeaders;
                // Lets the browser cache this preflight answer for 86400 seconds.
                handler.Headers["Access-Control-Max-Age"] = "86400";
                return;
            }

            CommFun.EnsureTls();
            var httpReq = (HttpWebRequest)WebRequest.Create(snap.Url);
            httpReq.Method = snap.Method;
            // The same limit applies to getting the response and to each stream read or write.
            int timeoutMs = ResolveProxyTimeoutMs(snap);
            httpReq.Timeout = timeoutMs;
            httpReq.ReadWriteTimeout = timeoutMs;
            // Redirects are followed here, so the page only sees the final response; gzip and
            // deflate bodies arrive already decoded.
            httpReq.AllowAutoRedirect = true;
            httpReq.KeepAlive = true;
            httpReq.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            CopyRequestHeaders(snap.Headers, httpReq);

            // Only these methods send a body; GET, HEAD and other methods go out without one, even
            // if a body was captured.
            if (snap.Method == "POST" || snap.Method == "PUT" || snap.Method == "PATCH" || snap.Method == "DELETE")
            {
                byte[] body = snap.Body ?? new byte[0];
                // An empty multipart body is only logged; the request is still sent, with
                // Content-Length 0.
                if (body.Length == 0 && IsMultipartContentType(GetSnapHeader(snap, "Content-Type")))
                {
                    CommFun.Instance().Info("ApiCorsProxy multipart POST body 为空: " + snap.Url);
                }

                // HttpWebRequest requires ContentLength to be set before GetRequestStream, and it
                // is sent even when it is zero.
                httpReq.ContentLength = body.Length;
                using (Stream reqStream = httpReq.GetRequestStream())
                {
                    if (body.Length > 0)
                    {
                        reqStream.Write(body, 0, body.Length);
                    }
                }
            }

            try
            {
                // The whole response body is read into memory before the handler is filled, so
                // large downloads are buffered in full.
                using (var httpResp = (HttpWebResponse)httpReq.GetResponse())
                using (Stream respStream = httpResp.GetResponseStream())
                {
                    ApplyHttpResponse(handler, snap.Origin, httpResp, ReadAllBytes(respStream));
                }
            }
            catch (WebException wex)
            {
                // HTTP error statuses arrive as a WebException that carries a response; these are
                // passed through with their real status and body so the page can read them.
                // Failures without a response, such as timeouts, are rethrown and become a 502.
                var errResp = wex.Response as HttpWebResponse;
                if (errResp != null)
                {
                    using (errResp)
                    using (Stream respStream = errResp.GetResponseStream())
                    {
                        ApplyHttpResponse(handler, snap.Origin, errResp, ReadAllBytes(respStream));
                        return;
                    }
                }
                throw;
            }
        }

        /// <summary>
        /// Turns any proxy failure into a 502 plain-text body that still carries CORS headers, so
        /// the page's script can read the message instead of hitting a CORS error. A null snapshot
        /// or message is tolerated.
        /// </summary>
        public static void PopulateErrorHandler(ResourceHandler handler, RequestSnapshot snap, string message)
        {
            byte[] msgBytes = System.Text.Encoding.UTF8.GetBytes(message ?? "");
            handler.StatusCode = 502;
            handler.StatusText = "Bad Gateway";
            handler.MimeType = "text/plain; charset=utf-8";
            handler.Stream = new MemoryStream(msgBytes);
            handler.ResponseLength = msgBytes.Length;
            ApplyCorsHeaders(handler.Headers, snap != null ? snap.Origin : null);
        }

        #endregion

        #region 响应写入 / CORS

        private static void ApplyHttpResponse(ResourceHandler handler, string origin, HttpWebResponse httpResp, byte[] data)
        {
            // Parameters are stripped from the content type, so 'application/json; charset=utf-8'
            // becomes 'application/json'; a missing type becomes application/octet-stream.
            string mime = httpResp.ContentType;
            if (string.IsNullOrEmpty(mime))
            {
                mime = "application/octet-stream";
            }
            else
            {
                int semi = mime.IndexOf(';');
                if (semi > 0)
                {
                    mime = mime.Substring(0, semi).Trim();
                }
            }
            data = data ?? new byte[0];

            // A status that casts to zero or less falls back to 200.
            handler.StatusCode = (int)httpResp.StatusCode > 0 ? (int)httpResp.StatusCode : 200;
            handler.StatusText = httpResp.StatusDescription ?? "";
            handler.MimeType = mime;
            handler.Stream = new MemoryStream(data);
            handler.ResponseLength = data.Length;

            // Upstream headers are copied except those filtered by IsHopByHop; a header whose copy
            // throws is skipped.
            if (httpResp.Headers != null)
            {
                foreach (string key in httpResp.Headers.AllKeys)
                {
                    if (string.IsNullOrEmpty(key) || IsHopByHop(key))
                    {
                        continue;
                    }
                    try
                    {
                        handler.Headers[key] = httpResp.Headers[key];
                    }
                    catch
                    {
                    }
                }
            }
            // Runs last, so its Vary and CORS values replace any copied upstream ones.
            ApplyCorsHeaders(handler.Headers, origin);
        }

        /// <summary>
        /// Credentials are allowed, and the CORS standard permits that only with a concrete origin
        /// rather than '*', which is why the origin is resolved instead of using a wildcard.
        /// </summary>
        private static void ApplyCorsHeaders(NameValueCollection headers, string origin)
        {
            if (headers == null)
            {
                return;
            }
            headers["Access-Control-Allow-Origin"] = ResolveAllowOrigin(origin);
            headers["Access-Control-Allow-Credentials"] = "true";
            headers["Vary"] = "Origin";
            // An upstream Access-Control-Expose-Headers survives the header copy and is kept; the
            // default list is added only when there is none.
            if (string.IsNullOrEmpty(headers["Access-Control-Expose-Headers"]))
            {
                headers["Access-Control-Expose-Headers"] = "Content-Type, Content-Length, Date";
            }
        }

        private static string ResolveAllowOrigin(string origin)
        {
            if (string.IsNullOrEmpty(origin))
            {
                return LocalOrigin;
            }
            string host;
            if (TryGetHost(origin, out host))
            {
                if (string.Equals(host, LocalHost, StringComparison.OrdinalIgnoreCase) || IsAllowedHost(host))
                {
                    return origin.TrimEnd('/');
                }
            }
            try
            {
                string home = CommFun.Instance().GetConfig("HomeUrl");
                string homeHost;
                if (TryGetHost(home, out homeHost) && string.Equals(host, homeHost, StringComparison.OrdinalIgnoreCase))
                {
                    return origin.TrimEnd('/');
                }
            }
            catch
            {
            }
            return LocalOrigin;
        }

        #endregion

        #region 请求复制 / POST body

        /// <summary>
        /// Content-Type, Accept, User-Agent and Referer go through their typed properties because
        /// HttpWebRequest rejects them in its Headers collection. Any header that still throws is
        /// dropped silently.
        /// </summary>
        private static void CopyRequestHeaders(NameValueCollection headers, HttpWebRequest httpReq)
        {
            if (headers == null)
            {
                return;
            }
            foreach (string key in headers.AllKeys)
            {
                if (string.IsNullOrEmpty(key) || IsForbiddenRequestHeader(key))
                {
                    continue;
                }
                string val = headers[key];
                try
                {
                    if (string.Equals(key, "Content-Type", StringComparison.OrdinalIgnoreCase))
                    {
                        httpReq.ContentType = val;
                    }
                    else if (string.Equals(key, "Accept", StringComparison.OrdinalIgnoreCase))
                    {
                        httpReq.Accept = val;
                    }
                    else if (string.Equals(key, "User-Agent", StringComparison.OrdinalIgnoreCase))
                    {
                        httpReq.UserAgent = val;
                    }
                    else if (string.Equals(key, "Referer", StringComparison.OrdinalIgnoreCase))
                    {
                        httpReq.Referer = val;
                    }
                    else
                    {
                        httpReq.Headers[key] = val;
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// 提交异步请求前调用：IO 线程捕获后 Elements.Bytes 偶发为空时，
        /// 再读一遍 PostData。Called on the IO thread in ProcessRequestAsync, while the request is
        /// still valid.
        /// </summary>
        public static void RefreshPostBody(RequestSnapshot snap, IRequest request)
        {
            // This is a no-op when either argument is null.
            if (snap == null || request == null)
            {
                return;
            }
            byte[] body = ReadPostBytes(request);
            if (body != null && body.Length > 0)
            {
                snap.Body = body;
            }
            // Headers are overwritten key by key, so a header present only in the earlier capture
            // stays in the snapshot.
            if (request.Headers != null)
            {
                foreach (string key in request.Headers.AllKeys)
                {
                    if (string.IsNullOrEmpty(key))
                    {
                        continue;
                    }
                    snap.Headers[key] = request.Headers[key];
                }
            }
        }

        /// <summary>
        /// Concatenates all post elements, in order, into one byte array: byte elements are taken
        /// as given, and file elements are read from disk. It returns null rather than an empty
        /// array when nothing was collected, and callers treat null as no body.
        /// </summary>
        private static byte[] ReadPostBytes(IRequest request)
        {
            if (request.PostData == null || request.PostData.Elements == null)
            {
                return null;
            }
            using (var ms = new MemoryStream())
            {
                foreach (IPostDataElement el in request.PostData.Elements)
                {
                    if (el == null)
                    {
                        continue;
                    }
                    if (el.Type == PostDataElementType.File)
                    {
                        string filePath = el.File;
                        // A missing file is logged and skipped, so the upload continues without
                        // that part instead of failing.
                        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                        {
                            CommFun.Instance().Info("ApiCorsProxy PostData File 段无效: " + filePath);
                            continue;
                        }
                        // Read failures are not caught here; they propagate to the callers of
                        // Capture or RefreshPostBody.
                        byte[] fileBytes = ReadUploadFileBytes(filePath);
                        if (fileBytes != null && fileBytes.Length > 0)
                        {
                            ms.Write(fileBytes, 0, fileBytes.Length);
                        }
                        continue;
                    }

                    if (el.Bytes == null || el.Bytes.Length == 0)
                    {
                        continue;
                    }
                    ms.Write(el.Bytes, 0, el.Bytes.Length);
                }
                return ms.Length > 0 ? ms.ToArray() : null;
            }
        }

        /// <summary>
        /// Makes up to three tries. After an IOException it waits 80 ms before the second try and
        /// 160 ms before the third, while an UnauthorizedAccessException stops at once. Both paths
        /// end in an IOException that wraps the last error. The share flags let the file be read
        /// while another process still has it open for writing or deletion.
        /// </summary>
        private static byte[] ReadUploadFileBytes(string path)
        {
            Exception last = null;
            for (int attempt = 0; attempt < 3; attempt++)
            {
                try
                {
                    using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
                    using (var buf = new MemoryStream())
                    {
                        fs.CopyTo(buf);
                        return buf.ToArray();
                    }
                }
                catch (IOException ex)
                {
                    last = ex;
                    if (attempt < 2)
                    {
                        System.Threading.Thread.Sleep(80 * (attempt + 1));
                    }
                }
                catch (UnauthorizedAccessException ex)
                {
                    last = ex;
                    break;
                }
            }
            throw new IOException("无法读取上传文件（可能被其它程序占用）: " + path, last);
        }

        /// <summary>
        /// Walks the whole inner-exception chain, because ReadUploadFileBytes wraps the OS error.
        /// It matches the localised or the English 'in use' message, or an HResult whose low 16
        /// bits equal 32.
        /// </summary>
        private static bool IsFileInUse(Exception ex)
        {
            for (Exception cur = ex; cur != null; cur = cur.InnerException)
            {
                var io = cur as IOException;
                if (io == null)
                {
                    continue;
                }
                string msg = io.Message ?? "";
                if (msg.IndexOf("正由另一进程使用", StringComparison.Ordinal) >= 0
                    || msg.IndexOf("being used by another process", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
                if ((io.HResult & 0xFFFF) == 32)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 大文件上传（multipart）需要比短下载更长的 ReadWrite/Timeout，否则 ERR_ABORTED(-2)。
        /// </summary>
        private static int ResolveProxyTimeoutMs(RequestSnapshot snap)
        {
            // For example, a 600 KB body is 614400 bytes, which is above 524288, so the limit is
            // 300000 ms. A multipart request gets the same limit even when it is small, and
            // everything else gets 60000 ms.
            const int normalMs = 60000;
            const int largeMs = 300000;
            if (snap == null)
            {
                return normalMs;
            }
            if (snap.Body != null && snap.Body.Length > 512 * 1024)
            {
                return largeMs;
            }
            if (IsMultipartContentType(GetSnapHeader(snap, "Content-Type")))
            {
                return largeMs;
            }
            return normalMs;
        }

        private static bool IsMultipartContentType(string contentType)
        {
            if (string.IsNullOrEmpty(contentType))
            {
                return false;
            }
            // This is a substring match, so 'multipart/form-data; boundary=...' is recognised in
            // any letter case.
            return contentType.IndexOf("multipart/", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static string GetSnapHeader(RequestSnapshot snap, string name)
        {
            if (snap == null || snap.Headers == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            // The lookup is case-insensitive because RequestSnapshot.Headers uses an
            // OrdinalIgnoreCase comparer.
            return snap.Headers[name];
        }

        private static byte[] ReadAllBytes(Stream stream)
        {
            // A null stream yields an empty array; otherwise the stream is read to its end into
            // memory.
            if (stream == null)
            {
                return new byte[0];
            }
            using (var ms = new MemoryStream())
            {
                stream.CopyTo(ms);
                return ms.ToArray();
            }
        }

        #endregion

        #region 辅助

        private static string GetHeader(IRequest request, string name)
        {
            if (request == null || request.Headers == null || string.IsNullOrEmpty(name))
            {
                return null;
            }
            return request.Headers[name];
        }

        private static bool TryGetHost(string url, out string host)
        {
            host = null;
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }
            try
            {
                // Relative or malformed strings make the Uri constructor throw, and a URI without
                // a host part also fails, so only absolute URLs with a host succeed.
                var uri = new Uri(url);
                host = uri.Host;
                return !string.IsNullOrEmpty(host);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Uses double-checked initialisation: the unlocked check is the fast path, and the second
        /// check inside _gate stops a second build. The field is assigned only once the set is
        /// complete.
        /// </summary>
        private static void EnsureHosts()
        {
            if (_allowedHosts != null)
            {
                return;
            }
            lock (_gate)
            {
                if (_allowedHosts != null)
                {
                    return;
                }
                var set = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string h in DefaultHosts)
                {
                    set.Add(h.ToLowerInvariant());
                }
                // DomainCTMoney and HomeUrl may be full URLs or bare host names; ApiProxyHosts is
                // a list separated by commas, semicolons or spaces.
                AppendHostFromUrl(set, CommFun.Instance().GetConfig("DomainCTMoney"));
                AppendHostFromUrl(set, CommFun.Instance().GetConfig("HomeUrl"));
                string extra = CommFun.Instance().GetConfig("ApiProxyHosts");
                if (!string.IsNullOrEmpty(extra))
                {
                    string[] parts = extra.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string part in parts)
                    {
                        string h = part.Trim().ToLowerInvariant();
                        if (!string.IsNullOrEmpty(h))
                        {
                            set.Add(h);
                        }
                    }
                }
                // The assigned copy uses the default comparer, so lookups rely on IsAllowedHost
                // lower-casing its input.
                _allowedHosts = new System.Collections.Generic.HashSet<string>(set.Select(a=>a.ToLowerInvariant()));
            }
        }

        /// <summary>
        /// Follows the same double-checked pattern as EnsureHosts and shares _gate with it.
        /// </summary>
        private static void EnsureMediaHosts()
        {
            if (_mediaHosts != null)
            {
                return;
            }
            lock (_gate)
            {
                if (_mediaHosts != null)
                {
                    return;
                }
                var exact = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var suffixes = new System.Collections.Generic.List<string>();
                foreach (string h in DefaultMediaHosts)
                {
                    exact.Add(h.ToLowerInvariant());
                }
                foreach (string s in DefaultMediaSuffixes)
                {
                    if (!string.IsNullOrEmpty(s))
                    {
                        suffixes.Add(s.ToLowerInvariant());
                    }
                }
                string extra = CommFun.Instance().GetConfig("MediaAllowHosts");
                if (!string.IsNullOrEmpty(extra))
                {
                    string[] parts = extra.Split(new[] { ',', ';', ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    foreach (string part in parts)
                    {
                        string h = part.Trim().ToLowerInvariant();
                        if (string.IsNullOrEmpty(h))
                        {
                            continue;
                        }
                        // A leading dot marks a suffix entry. In
                        // 'cdn.example.org;.media.example.net', the first entry is exact and the
                        // second matches any subdomain of media.example.net.
                        if (h.StartsWith(".", StringComparison.Ordinal))
                        {
                            suffixes.Add(h);
                        }
                        else
                        {
                            exact.Add(h);
                        }
                    }
                }
                // The suffixes are set first, because a set _mediaHosts tells other threads that
                // both are ready.
                _mediaSuffixes = suffixes.ToArray();
                _mediaHosts = exact;
            }
        }

        private static void AppendHostFromUrl(System.Collections.Generic.HashSet<string> set, string urlOrHost)
        {
            if (string.IsNullOrEmpty(urlOrHost))
            {
                return;
            }
            string host;
            if (TryGetHost(urlOrHost.Trim(), out host) && !string.IsNullOrEmpty(host))
            {
                set.Add(host.ToLowerInvariant());
            }
            else if (urlOrHost.IndexOf('/') < 0 && urlOrHost.IndexOf(':') < 0)
            {
                set.Add(urlOrHost.Trim().ToLowerInvariant());
            }
        }

        /// <summary>
        /// HttpWebRequest sets Host itself from the URL, and Content-Length from ContentLength;
        /// Origin and Connection are withheld from upstream.
        /// </summary>
        private static bool IsForbiddenRequestHeader(string key)
        {
            return string.Equals(key, "Host", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Content-Length", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Connection", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Origin", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Content-Encoding and Content-Length are dropped because the body is already decompressed
        /// and re-measured. The upstream Allow-Origin and Allow-Credentials are dropped because
        /// ApplyCorsHeaders writes its own.
        /// </summary>
        private static bool IsHopByHop(string key)
        {
            return string.Equals(key, "Transfer-Encoding", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Content-Encoding", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Content-Length", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Connection", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Keep-Alive", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Access-Control-Allow-Origin", StringComparison.OrdinalIgnoreCase)
                || string.Equals(key, "Access-Control-Allow-Credentials", StringComparison.OrdinalIgnoreCase);
        }

        #endregion

        /// <summary>
        /// Holds a plain data copy of an IRequest that stays usable after CEF has released the
        /// request; Headers is case-insensitive.
        /// </summary>
        public sealed class RequestSnapshot
        {
            public string Url;
            public string Method;
            public string Origin;
            public string AccessControlRequestHeaders;
            public byte[] Body;
            public NameValueCollection Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        }
    }

    /// <summary>
    /// 在 CEF IO 线程只「开工」异步请求；HTTP 在后台线程完成。
    /// 返回 CefReturnValue.ContinueAsync，CEF 会挂起请求直到 callback.Continue()。
    /// </summary>
    public sealed class ApiCorsAsyncResourceHandler : ResourceHandler
    {
        private readonly ApiCorsProxy.RequestSnapshot _snap;

        /// <summary>
        /// AutoDisposeStream makes the handler dispose the MemoryStream that PopulateHandler
        /// assigns. A null snapshot becomes an empty one, which PopulateHandler rejects with an
        /// empty-url error answered as 502.
        /// </summary>
        public ApiCorsAsyncResourceHandler(ApiCorsProxy.RequestSnapshot snap) : base("text/html", null, false, null)
        {
            _snap = snap ?? new ApiCorsProxy.RequestSnapshot();
            AutoDisposeStream = true;
        }

        /// <summary>
        /// Runs on the CEF IO thread and returns ContinueAsync at once. The HTTP round trip runs on
        /// a pool thread, and CEF holds the request until callback.Continue or Cancel is called.
        /// The request object is valid only during this call, so the POST body and headers are
        /// reread here and the task does not touch it.
        /// </summary>
        public override CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            // The captured body is replaced only when the reread is non-empty, and the refreshed
            // headers are the ones PopulateHandler sends upstream. A failure answers as 502 below.
            Exception refreshError = null;
            try
            {
                ApiCorsProxy.RefreshPostBody(_snap, request);
            }
            catch (Exception ex)
            {
                refreshError = ex;
            }
            // The task owns the callback and disposes it when done; the IsDisposed checks skip the
            // remaining work once CEF has dropped the request.
            System.Threading.Tasks.Task.Run(() =>
            {
                using (callback)
                {
                    try
                    {
                        if (callback.IsDisposed)
                        {
                            return;
                        }
                        // A refresh failure is rethrown inside the task so that it takes the same
                        // 502 path as a network failure.
                        if (refreshError != null)
                        {
                            throw refreshError;
                        }
                        ApiCorsProxy.PopulateHandler(this, _snap);
                        if (callback.IsDisposed)
                        {
                            return;
                        }
                        // Continue tells CEF that the status, headers and stream set on this
                        // handler are ready to be read.
                        callback.Continue();
                    }
                    catch (Exception ex)
                    {
                        CommFun.Instance().Error("ApiCorsAsyncResourceHandler 失败: " + _snap.Url, ex);
                        try
                        {
                            if (callback.IsDisposed)
                            {
                                return;
                            }
                            ApiCorsProxy.PopulateErrorHandler(this, _snap, ex.Message ?? "proxy error");
                            if (!callback.IsDisposed)
                            {
                                callback.Continue();
                            }
                        }
                        catch
                        {
                            try
                            {
                                if (!callback.IsDisposed)
                                {
                                    // If building the error response or continuing also throws,
                                    // the request is cancelled as a last resort.
                                    callback.Cancel();
                                }
                            }
                            catch
                            {
                            }
                        }
                    }
                }
            });
            // Returned immediately; CEF keeps the request pending until the task calls Continue or
            // Cancel.
            return CefReturnValue.ContinueAsync;
        }
    }

    /// <summary>
    /// Returning null from GetResourceHandler leaves the request to CEF's normal network loading;
    /// only requests that ShouldProxy accepts get the relay.
    /// </summary>
    public class ApiCorsProxyResourceRequestHandler : ResourceRequestHandler
    {
        protected override IResourceHandler GetResourceHandler(CefSharp.IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            if (request != null && ApiCorsProxy.ShouldProxy(request))
            {
                try
                {
                    return ApiCorsProxy.CreateAsyncHandler(request);
                }
                catch (Exception ex)
                {
                    // CreateAsyncHandler already catches its own failures, so this catch is a
                    // second guard.
                    CommFun.Instance().Error("ApiCorsProxy GetResourceHandler 异常", ex);
                    return ResourceHandler.ForErrorMessage("代理请求失败: " + ex.Message, HttpStatusCode.BadRequest);
                }
            }
            return null;
        }
    }
}
