// Stand-in for CefSharp.WinForms.ChromiumWebBrowser: a plain WinForms control that does the
// browser's part without a renderer. Navigation passes through RequestHandler, page calls
// (ExecuteScriptAsync) are written as "page: ..." lines on standard output and drawn, and a
// console (RunConsoleLine, fed from standard input) plays the page's script: it calls the bound
// objects, sends fetch() requests through the resource handlers and navigates (location.assign).
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CefSharp
{
    /// <summary>The objects the page's script can call, by name.</summary>
    public class JavascriptObjectRepository
    {
        private readonly Dictionary<string, object> _objects = new Dictionary<string, object>();

        public void Register(string name, object objectToBind, bool isAsync = false)
        {
            lock (_objects)
            {
                // isAsync is ignored in this stub, so every object is called the same way; in
                // CefSharp an object registered with isAsync true has methods that return
                // promises.
                _objects[name] = objectToBind;
            }
        }

        internal bool IsEmpty
        {
            get { lock (_objects) { return _objects.Count == 0; } }
        }

        internal object Find(string name)
        {
            lock (_objects)
            {
                object obj;
                return _objects.TryGetValue(name, out obj) ? obj : null;
            }
        }
    }
}

namespace CefSharp.WinForms
{
    public class ChromiumWebBrowser : Control, IWebBrowser
    {
        private const int MaxShownLines = 50;
        private static readonly object OutputLock = new object();
        private static int _readerStarted;

        private readonly List<string> _pageLines = new List<string>();
        private readonly Browser _browser;
        private string _initialUrl;

        public ChromiumWebBrowser() : this(null)
        {
        }

        /// <summary>The address is loaded once the control's handle exists (the browser is created).</summary>
        public ChromiumWebBrowser(string address)
        {
            _initialUrl = address;
            _browser = new Browser(this);
            JavascriptObjectRepository = new JavascriptObjectRepository();
            SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
            BackColor = Color.White;
        }

        public event EventHandler<FrameLoadStartEventArgs> FrameLoadStart;
        public event EventHandler<FrameLoadEndEventArgs> FrameLoadEnd;
        public event EventHandler IsBrowserInitializedChanged;

        public string Address { get; private set; }
        public bool IsBrowserInitialized { get; private set; }
        /// <summary>
        /// Nothing in this stub reads this; in CefSharp it makes the browser take focus once it is
        /// created.
        /// </summary>
        public bool ActivateBrowserOnCreation { get; set; }
        public IRequestHandler RequestHandler { get; set; }
        public IContextMenuHandler MenuHandler { get; set; }
        public JavascriptObjectRepository JavascriptObjectRepository { get; private set; }

        public IBrowser GetBrowser()
        {
            return _browser;
        }

        public void LoadUrl(string url)
        {
            _initialUrl = null;
            Navigate(url);
        }

        public void Reload(bool ignoreCache = false)
        {
            if (!string.IsNullOrEmpty(Address))
            {
                Navigate(Address);
            }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            if (IsBrowserInitialized)
            {
                return;
            }
            // In this stub the browser counts as initialized as soon as the handle exists, and the
            // event is raised on the UI thread. In CefSharp the browser is created asynchronously,
            // and IsBrowserInitializedChanged comes later on a CEF thread.
            IsBrowserInitialized = true;
            IsBrowserInitializedChanged?.Invoke(this, EventArgs.Empty);
            if (_initialUrl != null)
            {
                LoadUrl(_initialUrl);
            }
            // The page's script runs once the page is there.
            if (!JavascriptObjectRepository.IsEmpty)
            {
                StartConsoleReader();
            }
        }

        private void Navigate(string url)
        {
            var frame = new Frame(url);
            var handler = RequestHandler;
            var request = new Request(url, "GET", ResourceType.MainFrame, new NameValueCollection(), null);
            // In this stub OnBeforeBrowse and both load events run at once on the thread that
            // called LoadUrl, and no page is loaded. In CefSharp they come on CEF threads as the
            // real load proceeds.
            if (handler != null && handler.OnBeforeBrowse(this, _browser, frame, request, false, false))
            {
                return;
            }
            if (url != null && url.StartsWith("chrome://crash", StringComparison.OrdinalIgnoreCase))
            {
                // The stand-in renderer ends; the page stays where it was.
                handler?.OnRenderProcessTerminated(this, _browser, CefTerminationStatus.ProcessCrashed);
                return;
            }
            Address = url;
            Repaint();
            FrameLoadStart?.Invoke(this, new FrameLoadStartEventArgs(this, frame));
            FrameLoadEnd?.Invoke(this, new FrameLoadEndEventArgs());
        }

        /// <summary>Called by ExecuteScriptAsync, from any thread.</summary>
        internal void RunPageScript(string script)
        {
            WriteOut("page: " + script);
            lock (_pageLines)
            {
                _pageLines.Add(script);
                if (_pageLines.Count > MaxShownLines)
                {
                    _pageLines.RemoveAt(0);
                }
            }
            Repaint();
        }

        private void Repaint()
        {
            try
            {
                if (IsHandleCreated && !IsDisposed)
                {
                    BeginInvoke((Action)Invalidate);
                }
            }
            catch (InvalidOperationException)
            {
            }
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);
            string[] lines;
            lock (_pageLines)
            {
                lines = _pageLines.ToArray();
            }
            int y = 4;
            e.Graphics.DrawString(Address ?? "about:blank", Font, Brushes.Blue, 4, y);
            y += Font.Height + 6;
            int fit = Math.Max(0, (Height - y) / Font.Height);
            foreach (string line in lines.Skip(Math.Max(0, lines.Length - fit)))
            {
                e.Graphics.DrawString(line, Font, Brushes.Black, 4, y);
                y += Font.Height;
            }
        }

        protected override void OnMouseUp(MouseEventArgs e)
        {
            base.OnMouseUp(e);
            if (e.Button != MouseButtons.Right)
            {
                return;
            }
            var model = new MenuModel();
            MenuHandler?.OnBeforeContextMenu(this, _browser, new Frame(Address), new ContextMenuParams(), model);
            if (model.Count == 0)
            {
                return;
            }
            var menu = new ContextMenuStrip();
            for (int i = 0; i < model.Count; i++)
            {
                string label = model.GetLabelAt(i);
                // Only Reload acts: the stand-in keeps no history.
                menu.Items.Add(label, null, (s, a) =>
                {
                    if (label == "Reload")
                    {
                        Reload(false);
                    }
                });
            }
            menu.Show(this, e.Location);
        }

        /// <summary>
        /// The page's console: runs one line (<c>Name.method(json args)</c> or
        /// <c>fetch("url", {options})</c>) on the calling thread and returns what it prints.
        /// </summary>
        public string RunConsoleLine(string line)
        {
            string text = (line ?? "").Trim().TrimEnd(';').Trim();
            if (text.Length == 0)
            {
                return "";
            }
            var m = Regex.Match(text, @"^(?:([A-Za-z_$][\w$]*)\.)?([A-Za-z_$][\w$]*)\s*\((.*)\)$", RegexOptions.Singleline);
            if (!m.Success)
            {
                return "error: not a call: " + text;
            }
            try
            {
                var reader = new JsonTextReader(new StringReader("[" + m.Groups[3].Value + "]")) { DateParseHandling = DateParseHandling.None };
                var args = (JArray)JToken.ReadFrom(reader);
                if (m.Groups[1].Value == "location" && m.Groups[2].Value == "assign")
                {
                    // The page navigates its main frame.
                    LoadUrl((string)args[0]);
                    return "location: " + Address;
                }
                if (m.Groups[1].Success)
                {
                    return CallBound(m.Groups[1].Value, m.Groups[2].Value, args);
                }
                if (m.Groups[2].Value == "fetch")
                {
                    return Fetch(args);
                }
                return "error: " + m.Groups[2].Value + " is not defined";
            }
            catch (Exception ex)
            {
                return "error: " + ex.Message;
            }
        }

        private string CallBound(string name, string methodName, JArray args)
        {
            object target = JavascriptObjectRepository.Find(name);
            if (target == null)
            {
                return "error: " + name + " is not defined";
            }
            var methods = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance);
            var named = methods.Where(mi => mi.Name == methodName).ToList();
            if (named.Count == 0)
            {
                named = methods.Where(mi => string.Equals(mi.Name, methodName, StringComparison.OrdinalIgnoreCase)).ToList();
            }
            var method = named.FirstOrDefault(mi => mi.GetParameters().Length >= args.Count
                && mi.GetParameters().Skip(args.Count).All(p => p.IsOptional));
            if (method == null)
            {
                return "error: " + name + "." + methodName + (named.Count == 0 ? " is not a function" : " does not take " + args.Count + " arguments");
            }
            var ps = method.GetParameters();
            var values = new object[ps.Length];
            for (int i = 0; i < ps.Length; i++)
            {
                values[i] = i < args.Count ? ToParameter(args[i], ps[i].ParameterType) : ps[i].DefaultValue;
            }
            object result;
            try
            {
                result = method.Invoke(target, values);
            }
            catch (TargetInvocationException ex)
            {
                return "error: " + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message;
            }
            if (method.ReturnType == typeof(void))
            {
                return "undefined";
            }
            return result as string ?? JsonConvert.SerializeObject(result);
        }

        private static object ToParameter(JToken token, Type type)
        {
            if (token.Type == JTokenType.Null || token.Type == JTokenType.Undefined)
            {
                return type.IsValueType ? Activator.CreateInstance(type) : null;
            }
            if (type == typeof(object) || (token is JArray && type.IsAssignableFrom(typeof(List<object>))))
            {
                return ToPlain(token);
            }
            return token.ToObject(type);
        }

        /// <summary>JSON to plain values: long, double, string, bool, List&lt;object&gt;, Dictionary.</summary>
        private static object ToPlain(JToken token)
        {
            var array = token as JArray;
            if (array != null)
            {
                return array.Select(ToPlain).ToList();
            }
            var obj = token as JObject;
            if (obj != null)
            {
                return obj.Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value));
            }
            return ((JValue)token).Value;
        }

        /// <summary>
        /// Sends the request through RequestHandler -> resource request handler -> resource
        /// handler, as the browser does for a page's fetch; the stand-in has no network of its own.
        /// </summary>
        private string Fetch(JArray args)
        {
            string url = (string)args[0];
            var options = args.Count > 1 ? args[1] as JObject : null;
            string method = ((string)options?["method"] ?? "GET").ToUpperInvariant();
            var headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
            var given = options?["headers"] as JObject;
            if (given != null)
            {
                foreach (var p in given.Properties())
                {
                    headers[p.Name] = (string)p.Value;
                }
            }
            string origin = OriginOf(Address);
            if (headers["Origin"] == null && origin != null)
            {
                headers["Origin"] = origin;
            }
            JToken body = options?["body"];
            byte[] post = null;
            if (body != null && body.Type != JTokenType.Null)
            {
                post = Encoding.UTF8.GetBytes(body.Type == JTokenType.String ? (string)body : body.ToString(Formatting.None));
            }
            var request = new Request(url, method, ResourceType.Xhr, headers, post);
            var frame = new Frame(Address);
            bool disableDefault = false;
            var requestHandler = RequestHandler?.GetResourceRequestHandler(this, _browser, frame, request, false, false, origin, ref disableDefault);
            var resourceHandler = requestHandler?.GetResourceHandler(this, _browser, frame, request);
            if (resourceHandler == null)
            {
                return "not intercepted: " + method + " " + url + " (the stand-in browser has no network of its own)";
            }
            using (resourceHandler)
            {
                var handler = resourceHandler as ResourceHandler;
                if (handler == null)
                {
                    return "error: unsupported resource handler " + resourceHandler.GetType().Name;
                }
                var callback = new Callback();
                var ret = handler.ProcessRequestAsync(request, callback);
                request.Release();
                if (ret == CefReturnValue.ContinueAsync && !callback.Wait(TimeSpan.FromSeconds(130)))
                {
                    callback.Dispose();
                    return "error: no answer for " + url;
                }
                if (ret == CefReturnValue.Cancel || callback.Cancelled)
                {
                    return "cancelled: " + method + " " + url;
                }
                return Describe(handler);
            }
        }

        private static string Describe(ResourceHandler handler)
        {
            var sb = new StringBuilder();
            sb.Append("status ").Append(handler.StatusCode).Append(' ').Append(handler.StatusText).Append('\n');
            if (handler.Headers["Content-Type"] == null && !string.IsNullOrEmpty(handler.MimeType))
            {
                sb.Append("Content-Type: ").Append(handler.MimeType);
                sb.Append(string.IsNullOrEmpty(handler.Charset) ? "" : "; charset=" + handler.Charset).Append('\n');
            }
            foreach (string key in handler.Headers.AllKeys)
            {
                sb.Append(key).Append(": ").Append(handler.Headers[key]).Append('\n');
            }
            sb.Append('\n');
            if (handler.Stream != null)
            {
                if (handler.Stream.CanSeek)
                {
                    handler.Stream.Position = 0;
                }
                var body = new MemoryStream();
                handler.Stream.CopyTo(body);
                sb.Append(Encoding.UTF8.GetString(body.ToArray()));
            }
            return sb.ToString();
        }

        private static string OriginOf(string address)
        {
            Uri uri;
            if (address == null || !Uri.TryCreate(address, UriKind.Absolute, out uri) || (uri.Scheme != "http" && uri.Scheme != "https"))
            {
                return null;
            }
            return uri.GetLeftPart(UriPartial.Authority);
        }

        /// <summary>Once per process: each standard input line runs on the console; its result is printed.</summary>
        internal void StartConsoleReader()
        {
            if (Interlocked.Exchange(ref _readerStarted, 1) != 0)
            {
                return;
            }
            var thread = new Thread(() =>
            {
                try
                {
                    string line;
                    while ((line = Console.In.ReadLine()) != null)
                    {
                        WriteOut(RunConsoleLine(line));
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
            });
            thread.IsBackground = true;
            thread.Name = "page console";
            thread.Start();
        }

        private static void WriteOut(string text)
        {
            lock (OutputLock)
            {
                Console.Out.WriteLine(text);
                Console.Out.Flush();
            }
        }

        private sealed class Browser : IBrowser
        {
            private readonly ChromiumWebBrowser _owner;
            private double _zoomLevel;

            public Browser(ChromiumWebBrowser owner)
            {
                _owner = owner;
            }

            public bool IsValid { get { return !_owner.IsDisposed; } }

            public void SetZoomLevel(double zoomLevel)
            {
                // The zoom level is only stored and OnPaint never uses it, while CefSharp changes
                // the page's zoom.
                _zoomLevel = zoomLevel;
            }
        }

        private sealed class Frame : IFrame
        {
            public Frame(string url)
            {
                Url = url;
                IsMain = true;
            }

            public bool IsMain { get; private set; }
            public string Url { get; private set; }
        }

        /// <summary>
        /// A request; a body is one Bytes post-data element. As in CEF, its headers and body can
        /// be read only until the handler call that received it returns (Release).
        /// </summary>
        private sealed class Request : IRequest, IPostData, IPostDataElement
        {
            private readonly NameValueCollection _headers;
            private bool _released;

            public Request(string url, string method, ResourceType type, NameValueCollection headers, byte[] body)
            {
                Url = url;
                Method = method;
                ResourceType = type;
                _headers = headers;
                Bytes = body;
                Type = PostDataElementType.Bytes;
                Elements = new List<IPostDataElement> { this };
            }

            public string Url { get; private set; }
            public string Method { get; private set; }
            public NameValueCollection Headers { get { CheckValid(); return _headers; } }
            public ResourceType ResourceType { get; private set; }
            public IPostData PostData { get { CheckValid(); return Bytes == null ? null : this; } }
            public IList<IPostDataElement> Elements { get; private set; }
            public PostDataElementType Type { get; private set; }
            public string File { get; private set; }
            public byte[] Bytes { get; private set; }

            public void Release()
            {
                _released = true;
            }

            private void CheckValid()
            {
                if (_released)
                {
                    throw new ObjectDisposedException("IRequest", "The request was released when the call that received it returned.");
                }
            }
        }

        /// <summary>Signalled by Continue or Cancel; still works after the handler disposes it.</summary>
        private sealed class Callback : ICallback
        {
            private readonly ManualResetEvent _done = new ManualResetEvent(false);

            public bool IsDisposed { get; private set; }
            public bool Cancelled { get; private set; }

            public void Continue()
            {
                _done.Set();
            }

            public void Cancel()
            {
                Cancelled = true;
                _done.Set();
            }

            public bool Wait(TimeSpan timeout)
            {
                return _done.WaitOne(timeout);
            }

            public void Dispose()
            {
                IsDisposed = true;
            }
        }

        private sealed class ContextMenuParams : IContextMenuParams
        {
        }

        private sealed class MenuModel : IMenuModel
        {
            private readonly List<string> _labels = new List<string> { "Back", "Forward", "Reload" };

            public int Count { get { return _labels.Count; } }

            public bool Clear()
            {
                _labels.Clear();
                return true;
            }

            public string GetLabelAt(int index)
            {
                return _labels[index];
            }
        }
    }
}
