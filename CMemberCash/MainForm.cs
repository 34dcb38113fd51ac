/*
 * Hosts the cashier web page in a full-window Chromium browser and wires it to native helpers. The
 * constructor loads the configured home URL, removes the right-click menu and exposes three
 * objects to page script under fixed names. When the window is first shown, it checks for shell
 * updates, exiting when the pending-update prompt returns true, and prefetches voice audio off the
 * UI thread. On closing, it stops hardware and voice and closes the secondary-screen form. SafeUi
 * lets background code reach the form without touching it after disposal.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Forms;
using CefSharp.WinForms;
using CMemberCash.BLL;
using CMemberCash.Entity;

namespace CMemberCash
{
    public class MainForm : Form
    {
        private readonly ChromiumWebBrowser _browser;
        private readonly CMonitorScale _monitorScale;

        /// <summary>副屏窗体（EnsureSecondaryForm 创建）</summary>
        public SecondaryForm SecForm;

        public MainForm()
        {
            this.Text = CommFun.Instance().GetSoftDisplayName();
            this.WindowState = FormWindowState.Maximized;

            _browser = new ChromiumWebBrowser(CommFun.Instance().GetConfig("HomeUrl"));
            _browser.Dock = DockStyle.Fill;
            _browser.RequestHandler = new CefRenderCrashRequestHandler("主屏");
            _browser.MenuHandler = new CefContextMenuHandler();

            _monitorScale = new CMonitorScale(this, _browser);
            // Page script reaches these objects by the registered names, so renaming a key breaks
            // the matching JavaScript calls.
            _browser.JavascriptObjectRepository.Register("CMonitorScale", _monitorScale);
            _browser.JavascriptObjectRepository.Register("CSharpUpdateObj", new CSharpUpdateObj(this, _browser));
            _browser.JavascriptObjectRepository.Register("CustomerDisplay", new Hardware.CustomerDisplay());
            this.Controls.Add(_browser);

            this.Shown += MainForm_Shown;
            this.FormClosing += MainForm_FormClosing;
        }

        private void MainForm_Shown(object sender, EventArgs e)
        {
            // The prompt goes through SafeUi so the background update check can call it from
            // another thread; a disposed form counts as No.
            Func<VersionInfo, bool> confirm = v => SafeUi(() => MessageBox.Show(this,
                "发现收银程序新版本 " + v.VM_Version + "，是否立即安装？", "壳更新",
                MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes);
            var shell = ShellUpdateService.Instance();
            if (shell.TryPromptManualPending(confirm))
            {
                Application.Exit();
                return;
            }
            // The exit callback is posted without waiting, so the background thread does not block
            // on the UI thread.
            shell.KickBackgroundCheck(confirm, () => SafeUi(Application.Exit, false));
            Task.Run(() => VoiceAudioBll.Instance().PrefetchHotIfNeeded());
        }

        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            _monitorScale.ShutdownHardware();
            VoiceAudioBll.Instance().Shutdown();
            if (SecForm != null && !SecForm.IsDisposed)
            {
                SecForm.Close();
            }
        }

        /// <summary>
        /// 在界面线程执行；wait 为 true 时等待执行完成
        /// </summary>
        public void SafeUi(Action action, bool wait)
        {
            // Before the handle exists or after disposal, the action is dropped silently, since
            // Invoke would throw in both cases.
            if (this.IsDisposed || !this.IsHandleCreated)
            {
                return;
            }
            try
            {
                if (!this.InvokeRequired)
                {
                    action();
                }
                else if (wait)
                {
                    this.Invoke(action);
                }
                else
                {
                    this.BeginInvoke(action);
                }
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("SafeUi 执行失败", ex);
            }
        }

        /// <summary>
        /// 在界面线程执行并返回结果；窗体不可用或失败时返回 false
        /// </summary>
        public bool SafeUi(Func<bool> func)
        {
            if (this.IsDisposed || !this.IsHandleCreated)
            {
                return false;
            }
            try
            {
                // Invoke returns object, hence the cast; any exception, including one thrown by
                // func, is logged and read as false.
                return this.InvokeRequired ? (bool)this.Invoke(func) : func();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("SafeUi 执行失败", ex);
                return false;
            }
        }

        public void fromMaximized()
        {
            this.WindowState = FormWindowState.Maximized;
        }

        public void fromMinimized()
        {
            this.WindowState = FormWindowState.Minimized;
        }

        /// <summary>
        /// 副屏窗体不存在时创建；未检测到第二块显示器返回 false
        /// </summary>
        public bool EnsureSecondaryForm()
        {
            // Reuses a live form and replaces a disposed one; returns false without creating
            // anything when no second screen is found.
            if (SecForm != null && !SecForm.IsDisposed)
            {
                return true;
            }
            if (SecondaryForm.ResolveSecondaryScreen() == null)
            {
                return false;
            }
            SecForm = new SecondaryForm();
            return true;
        }
    }
}
