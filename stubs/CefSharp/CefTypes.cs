// Stand-in for the CefSharp types this project uses (handlers, requests, resource handlers,
// menu model, script extension); the control itself is in ChromiumWebBrowser.cs.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace CefSharp
{
    public enum CefTerminationStatus
    {
        AbnormalTermination,
        ProcessWasKilled,
        ProcessCrashed,
        OutOfMemory
    }

    public enum CefReturnValue
    {
        Cancel,
        Continue,
        ContinueAsync
    }

    public enum ResourceType
    {
        MainFrame,
        Stylesheet,
        Image,
        FontResource,
        Media,
        Favicon,
        Xhr
    }

    public enum PostDataElementType
    {
        Empty,
        Bytes,
        File
    }

    public interface IWebBrowser
    {
        bool IsDisposed { get; }
        void Reload(bool ignoreCache = false);
    }

    public interface IBrowser
    {
        bool IsValid { get; }
        void SetZoomLevel(double zoomLevel);
    }

    public interface IFrame
    {
        bool IsMain { get; }
        string Url { get; }
    }

    public interface IPostDataElement
    {
        PostDataElementType Type { get; }
        string File { get; }
        byte[] Bytes { get; }
    }

    public interface IPostData
    {
        IList<IPostDataElement> Elements { get; }
    }

    public interface IRequest
    {
        string Url { get; }
        string Method { get; }
        NameValueCollection Headers { get; }
        IPostData PostData { get; }
        ResourceType ResourceType { get; }
    }

    public interface ICallback : IDisposable
    {
        bool IsDisposed { get; }
        void Continue();
        void Cancel();
    }

    public interface IResourceHandler : IDisposable
    {
    }

    public interface IResourceRequestHandler
    {
        IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request);
    }

    public interface IRequestHandler
    {
        bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect);

        IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling);

        void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status);
    }

    public interface IContextMenuParams
    {
    }

    public interface IMenuModel
    {
        int Count { get; }
        bool Clear();
        string GetLabelAt(int index);
    }

    public interface IContextMenuHandler
    {
        void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model);
    }

    public class FrameLoadEndEventArgs : EventArgs
    {
    }

    public class FrameLoadStartEventArgs : EventArgs
    {
        public FrameLoadStartEventArgs(IWebBrowser browser, IFrame frame)
        {
            Browser = browser;
            Frame = frame;
            Url = frame.Url;
        }

        public IWebBrowser Browser { get; private set; }
        public IFrame Frame { get; private set; }
        public string Url { get; private set; }
    }

    /// <summary>A response built in memory: status, headers and a body stream.</summary>
    public class ResourceHandler : IResourceHandler
    {
        public ResourceHandler(string mimeType = "text/html", Stream stream = null, bool autoDisposeStream = false, string charset = null)
        {
            MimeType = mimeType;
            Stream = stream;
            AutoDisposeStream = autoDisposeStream;
            Charset = charset;
            StatusCode = 200;
            StatusText = "OK";
            Headers = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        }

        public int StatusCode { get; set; }
        public string StatusText { get; set; }
        public string MimeType { get; set; }
        public string Charset { get; set; }
        public Stream Stream { get; set; }
        public long? ResponseLength { get; set; }
        public NameValueCollection Headers { get; set; }
        public bool AutoDisposeStream { get; set; }

        /// <summary>Continue: the response is ready now; ContinueAsync: wait for the callback.</summary>
        public virtual CefReturnValue ProcessRequestAsync(IRequest request, ICallback callback)
        {
            return CefReturnValue.Continue;
        }

        public static ResourceHandler ForErrorMessage(string error, HttpStatusCode statusCode)
        {
            var bytes = Encoding.UTF8.GetBytes(error ?? "");
            return new ResourceHandler("text/html", new MemoryStream(bytes), true, "utf-8")
            {
                StatusCode = (int)statusCode,
                StatusText = statusCode.ToString(),
                ResponseLength = bytes.Length
            };
        }

        public virtual void Dispose()
        {
            if (AutoDisposeStream && Stream != null)
            {
                Stream.Dispose();
                Stream = null;
            }
        }
    }

    public static class WebBrowserExtensions
    {
        /// <summary>Runs <c>methodName(args as JSON)</c> in the page (the stand-in writes it out).</summary>
        public static void ExecuteScriptAsync(this IWebBrowser browser, string methodName, params object[] args)
        {
            // No script engine runs this call: it goes to RunPageScript, which prints it and draws
            // it, and any IWebBrowser other than this ChromiumWebBrowser throws. CefSharp runs the
            // script in the browser's main frame.
            string script = methodName + "(" + string.Join(", ", (args ?? new object[] { null }).Select(a => JsonConvert.SerializeObject(a))) + ")";
            var control = browser as WinForms.ChromiumWebBrowser;
            if (control == null)
            {
                throw new InvalidOperationException("not a ChromiumWebBrowser");
            }
            control.RunPageScript(script);
        }
    }
}

namespace CefSharp.Handler
{
    /// <summary>Base request handler: every hook does the default (allow, no interception).</summary>
    public class RequestHandler : IRequestHandler
    {
        bool IRequestHandler.OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            return OnBeforeBrowse(chromiumWebBrowser, browser, frame, request, userGesture, isRedirect);
        }

        IResourceRequestHandler IRequestHandler.GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return GetResourceRequestHandler(chromiumWebBrowser, browser, frame, request, isNavigation, isDownload, requestInitiator, ref disableDefaultHandling);
        }

        void IRequestHandler.OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status)
        {
            OnRenderProcessTerminated(chromiumWebBrowser, browser, status);
        }

        /// <summary>Return true to cancel the navigation.</summary>
        protected virtual bool OnBeforeBrowse(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request, bool userGesture, bool isRedirect)
        {
            return false;
        }

        protected virtual IResourceRequestHandler GetResourceRequestHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request,
            bool isNavigation, bool isDownload, string requestInitiator, ref bool disableDefaultHandling)
        {
            return null;
        }

        protected virtual void OnRenderProcessTerminated(IWebBrowser chromiumWebBrowser, IBrowser browser, CefTerminationStatus status)
        {
        }
    }

    public class ResourceRequestHandler : IResourceRequestHandler
    {
        IResourceHandler IResourceRequestHandler.GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return GetResourceHandler(chromiumWebBrowser, browser, frame, request);
        }

        /// <summary>Return null to let the request load normally.</summary>
        protected virtual IResourceHandler GetResourceHandler(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IRequest request)
        {
            return null;
        }
    }
}
