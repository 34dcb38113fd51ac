/*
 * Hosts a borderless Chromium page on a second monitor and keeps its zoom fitted to a 1366×768
 * design layout. The constructor and ApplySecondaryScreenLayout place the window on the screen
 * that ResolveSecondaryScreen picks. Every show, resize, page load or browser-ready event funnels
 * into ScheduleApplyAuxZoomAfterLayout, which posts ApplyAuxViewportZoom to the UI thread so it
 * reads the browser size after layout has settled. That zoom step caches the last size and level,
 * so repeated events do no work. UpdateUrl downloads media named in a JSON list into a local
 * folder, deletes unlisted files, and passes the rewritten list to the page through SendDataToWeb.
 */
using CMemberCash.Entity;
using CefSharp;
using System;
using System.IO;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using CefSharp.WinForms;

namespace CMemberCash
{
    public class SecondaryForm : Form
    {
        // 副屏页面按 1366×768 设计尺寸排版，按视口大小换算 Chromium 缩放级别。
        private const int DesignWidth = 1366;
        private const int DesignHeight = 768;

        /// <summary>
        /// Last applied viewport size and zoom level; NaN means no zoom has been applied yet, so
        /// the first call never matches the cache.
        /// </summary>
        private double _lastAuxZoom = double.NaN;
        private int _lastAuxW;
        private int _lastAuxH;

        private System.ComponentModel.IContainer components = null;

        private ChromiumWebBrowser browser2;
        /// <summary>
        /// Local folder for downloaded media; files placed here are referenced by the page as
        /// SecScreen/ plus the file name.
        /// </summary>
        string SecPath = Application.StartupPath + "\\wwwroot\\WebUI\\Cashier\\SecScreen";

        /// <summary>
        /// Throws when fewer than two screens exist, so callers must check ResolveSecondaryScreen
        /// or catch before constructing.
        /// </summary>
        public SecondaryForm()
        {
            InitializeComponent();

            this.ShowInTaskbar = false;
            this.FormBorderStyle = FormBorderStyle.None;
            this.WindowState = FormWindowState.Normal;

            Screen sec = ResolveSecondaryScreen();
            if (sec == null)
            {
                throw new InvalidOperationException("未找到可用副屏");
            }

            this.StartPosition = FormStartPosition.Manual;
            this.Bounds = sec.WorkingArea;

            // Overrides the false set in InitializeComponent; it takes effect because the
            // underlying browser has not been created yet.
            browser2.ActivateBrowserOnCreation = true;
            browser2.MenuHandler = new CefContextMenuHandler();
            browser2.RequestHandler = new CefRenderCrashRequestHandler("副屏", true);

            browser2.FrameLoadStart += OnAuxFrameLoadStart;
            browser2.IsBrowserInitializedChanged += OnAuxBrowserInitializedChanged;
            // Resizing and the first show change the docked browser's size, so zoom is recomputed
            // after both.
            this.SizeChanged += (s, e) => ScheduleApplyAuxZoomAfterLayout();
            this.Shown += (s, e) => ScheduleApplyAuxZoomAfterLayout();

            browser2.LoadUrl("https://local.cashier.example/WebUI/Cashier/login.html#/auxiliaryScreen");

            // If the browser is already initialized, the initialized-changed event may not fire
            // again, so zoom is scheduled directly.
            if (browser2.IsBrowserInitialized)
            {
                ScheduleApplyAuxZoomAfterLayout();
            }
        }

        /// <summary>
        /// 在副屏上显示：定位到副屏工作区并最大化，并调度视窗缩放。
        /// </summary>
        public void ShowOnSecondaryScreen()
        {
            if (this.IsDisposed) { return; }

            ApplySecondaryScreenLayout();
            if (!this.Visible)
            {
                this.Show();
            }
            // Maximizing after setting Bounds makes the window fill the secondary screen it was
            // just moved to.
            this.WindowState = FormWindowState.Maximized;
            this.BringToFront();
            ScheduleApplyAuxZoomAfterLayout();
        }

        /// <summary>
        /// 对齐副屏工作区，并调度副屏视窗缩放。
        /// </summary>
        public void ApplySecondaryScreenLayout()
        {
            if (this.IsDisposed) { return; }

            Screen sec = ResolveSecondaryScreen();
            if (sec == null) { return; }

            this.StartPosition = FormStartPosition.Manual;
            this.Bounds = sec.WorkingArea;
            ScheduleApplyAuxZoomAfterLayout();
        }

        private void OnAuxFrameLoadStart(object sender, FrameLoadStartEventArgs e)
        {
            // Only main-frame loads reschedule zoom; a null argument or null frame still falls
            // through and schedules.
            if (e != null && e.Frame != null && !e.Frame.IsMain) { return; }
            ScheduleApplyAuxZoomAfterLayout();
        }

        private void OnAuxBrowserInitializedChanged(object sender, EventArgs e)
        {
            ScheduleApplyAuxZoomAfterLayout();
        }

        private void ScheduleApplyAuxZoomAfterLayout()
        {
            // BeginInvoke needs a window handle, so calls made before the handle exists are
            // dropped; the later Shown and SizeChanged events cover them.
            if (this.IsDisposed || !this.IsHandleCreated) { return; }
            try
            {
                this.BeginInvoke((Action)(() => { ApplyAuxViewportZoom(); }));
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("调度副屏视窗缩放失败", ex);
            }
        }

        /// <summary>
        /// 按浏览器视口相对设计尺寸 1366×768 设置 Chromium 缩放级别。
        /// 窗体 SizeChanged 后需再次调用（浏览器区域随窗体变）。
        /// 注意：ZoomLevel = 0 才是 Web 100%，每级约 1.2 倍。
        /// </summary>
        private void ApplyAuxViewportZoom()
        {
            if (this.IsDisposed || browser2 == null || browser2.IsDisposed) { return; }
            // A minimized window would report a tiny browser size, which would push the level down
            // to its floor.
            if (this.WindowState == FormWindowState.Minimized) { return; }
            if (!browser2.IsBrowserInitialized) { return; }
            try
            {
                IBrowser cef = browser2.GetBrowser();
                if (cef == null || !cef.IsValid) { return; }

                int w = browser2.Width;
                int h = browser2.Height;
                if (w <= 0 || h <= 0) { return; }

                double level = ComputeAuxFitZoomLevel(w, h);
                // Skips the call only when both size and level are unchanged; a new size can map
                // to the same level, and the size is still recorded.
                if (_lastAuxW == w && _lastAuxH == h && !double.IsNaN(_lastAuxZoom)
                    && Math.Abs(_lastAuxZoom - level) < 0.0001)
                {
                    return;
                }

                try
                {
                    cef.SetZoomLevel(level);
                }
                catch (Exception ex)
                {
                    // A failed SetZoomLevel leaves the cache untouched, so the next event retries.
                    CommFun.Instance().Info("应用副屏视窗缩放跳过: " + (ex.Message ?? string.Empty));
                    return;
                }

                _lastAuxW = w;
                _lastAuxH = h;
                _lastAuxZoom = level;

                CommFun.Instance().Info(string.Format(
                    "副屏视窗缩放 ZoomLevel={0:0.####} viewport={1}x{2} design={3}x{4}",
                    level, w, h, DesignWidth, DesignHeight));
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("应用副屏视窗缩放失败", ex);
            }
        }

        /// <summary>
        /// ZoomLevel：0=100%；＜0 缩小；>0 放大（相邻级约 1.2 倍）。
        /// fit = min(W/1366,H/768)（最小 0.25），再 ZoomLevel=log(fit)/log(1.2)。
        /// fit≈1 时返回 0。
        /// </summary>
        private static double ComputeAuxFitZoomLevel(int w, int h)
        {
            // Example: a 1920×1080 viewport gives min(1.4056, 1.4063) = 1.4056, and
            // log(1.4056)/log(1.2) ≈ 1.87; the 0.25 floor limits the level to about −7.60.
            double fit = Math.Min((double)w / DesignWidth, (double)h / DesignHeight);
            if (fit < 0.25) { fit = 0.25; }
            if (fit >= 0.99 && fit <= 1.01)
            {
                return 0d; // 0.99~1.01 区间内按 100%
            }
            return Math.Log(fit) / Math.Log(1.2);
        }

        /// <summary>
        /// 解析副屏对应的显示器：
        /// 1. 只有一块屏幕时返回 null（由调用方决定如何处理）；
        /// 2. 配置 SecondaryScreenIndex 指定有效索引时优先使用；
        /// 3. 否则取面积最大的非主屏。
        /// </summary>
        public static Screen ResolveSecondaryScreen()
        {
            Screen[] screens = Screen.AllScreens;
            if (screens == null || screens.Length < 2)
            {
                return null;
            }

            string configured = CommFun.Instance().GetConfig("SecondaryScreenIndex");
            int idx;
            if (!string.IsNullOrEmpty(configured) && int.TryParse(configured, out idx))
            {
                if (idx >= 0 && idx < screens.Length)
                {
                    return screens[idx];
                }
            }

            Screen primary = Screen.PrimaryScreen;
            Screen fallback = null;
            long fallbackArea = 0;
            foreach (Screen s in screens)
            {
                // Screens are compared with the primary by device name, not by reference.
                if (primary != null && s.DeviceName == primary.DeviceName) { continue; }
                Rectangle b = s.Bounds;
                // Area is computed as long to avoid int overflow; on equal areas the first screen
                // found is kept.
                long area = (long)b.Width * b.Height;
                if (fallback == null || area > fallbackArea)
                {
                    fallback = s;
                    fallbackArea = area;
                }
            }
            // screens[1] is used only when every screen shares the primary's device name.
            return fallback ?? screens[1];
        }

        public void UpdateUrl(string SS_DataList)
        {
            try
            {
                // Empty or "[]" input leaves both the folder and the page unchanged.
                if (string.IsNullOrEmpty(SS_DataList) || SS_DataList == "[]")
                    return;
                if (!Directory.Exists(SecPath))
                    Directory.CreateDirectory(SecPath);
                List<SecScreen_Data> list = SS_DataList.ToObject<List<SecScreen_Data>>();
                foreach (var item in list)
                {
                    string url = item.Url;
                    if (string.IsNullOrEmpty(url))
                        continue;
                    // Takes the text after the last slash, so a Url ending in /img/ad.png yields
                    // ad.png; a trailing slash yields an empty name, and that item is skipped with
                    // its Url unchanged.
                    string fileName = url.Substring(url.LastIndexOf("/") + 1);
                    if (string.IsNullOrEmpty(fileName) || fileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    {
                        CommFun.Instance().Info("副屏跳过非法文件名:" + fileName);
                        continue;
                    }
                    // The Url is rewritten before the download, so the page receives the local
                    // path even if the download fails.
                    item.Url = "SecScreen/" + fileName;

                    string savePath = Path.Combine(SecPath, fileName);
                    // An existing file of the same name is reused without checking its content.
                    if (File.Exists(savePath))
                        continue;
                    try
                    {
                        CommFun.Instance().DownloadFile(url, savePath, 120000);
                    }
                    catch (Exception ex)
                    {
                        CommFun.Instance().Error("副屏资源下载失败:" + url, ex);
                    }
                }

                // Matching below is by substring: a file is kept when its name appears anywhere in
                // any item's Url, whether rewritten or original.
                List<string> files = Directory.GetFiles(SecPath).ToList();

                for (int i = 0; i < files.Count; i++)
                {
                    string fileName = Path.GetFileName(files[i]);
                    if (list.Where(a => a.Url != null && a.Url.Contains(fileName)).Any())
                    { continue; }
                    // A file that cannot be deleted, e.g. one still held open, is left for a later
                    // run, so the new list still reaches the page.
                    try
                    {
                        File.Delete(files[i]);
                    }
                    catch (Exception ex)
                    {
                        CommFun.Instance().Error("副屏旧文件删除失败:" + files[i], ex);
                    }
                    // The index steps back after removal so the next file is not skipped.
                    files.RemoveAt(i);
                    i--;
                }
                // Data type 2 carries the rewritten media list to the page.
                SendDataToWeb(2, list.ToJson());
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("副屏UpdateUrl失败", ex);
            }
            
        }

        public void SendDataToWeb(int dataType, string data)
        {
            try
            {
                // Calls the page function GetData_CSharp2 with one JSON argument holding the type
                // and the raw data string; the script runs asynchronously and no result is
                // awaited.
                browser2.ExecuteScriptAsync("GetData_CSharp2", new { dataType = dataType, data = data }.ToJson());
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error(ex);
            }
            
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // Only designer components are released here; browser2 is a child control, which
            // base.Dispose disposes along with the form's other controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.browser2 = new CefSharp.WinForms.ChromiumWebBrowser();
            this.SuspendLayout();
            // 
            // browser2
            // 
            this.browser2.ActivateBrowserOnCreation = false;
            this.browser2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.browser2.Location = new System.Drawing.Point(0, 0);
            this.browser2.Name = "browser2";
            this.browser2.Size = new System.Drawing.Size(800, 450);
            this.browser2.TabIndex = 0;
            // 
            // SecondaryForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(800, 450);
            this.Controls.Add(this.browser2);
            this.Name = "SecondaryForm";
            this.Text = "SecondaryForm";
            this.ResumeLayout(false);

        }

        

        #endregion



    }



}
