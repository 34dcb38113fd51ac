/*
 * Starts the application as a single instance, sends unhandled UI-thread and domain exceptions to
 * crash logging, and applies pending updates before any window opens. A locally downloaded shell
 * package takes priority and ends the process. Otherwise web resources are refreshed silently
 * unless ShouldSkipStartupCheck says to skip, and then MainForm runs.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using CMemberCash.BLL;

namespace CMemberCash
{
    static class Program
    {
        private static Mutex _singleInstanceMutex;

        /// <summary>
        /// 应用程序的主入口点。
        /// </summary>
        [STAThread]
        static void Main()
        {
            bool createdNew;
            // The mutex is named and initially owned; a second launch sees createdNew false and
            // exits without a window.
            _singleInstanceMutex = new Mutex(true, "CMemberCash_SingleInstance", out createdNew);
            if (!createdNew)
            {
                return;
            }

            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) =>
            {
                CommFun.CrashStatic("Application.ThreadException", e.Exception, false);
                if (CommFun.Instance().IsShowUiExceptionDialog())
                {
                    MessageBox.Show(e.Exception.GetAllMessage(), "系统提示", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            };
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
                CommFun.CrashStatic("AppDomain.UnhandledException", e.ExceptionObject, e.IsTerminating);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            CommFun.ApplySslPolicy();

            // 本地已下载的强制壳包：已启动安装程序则退出
            if (ShellUpdateService.Instance().TryConsumeLocalOnStartup())
            {
                ReleaseSingleInstanceMutex();
                return;
            }

            var update = UpdateService.Instance();
            if (update.ShouldSkipStartupCheck())
            {
                CommFun.Instance().Boot("TTL 跳过启动资源检查");
            }
            else
            {
                bool confirmedOk;
                update.ApplySilent(msg => CommFun.Instance().Boot(msg), out confirmedOk);
                if (confirmedOk)
                {
                    update.MarkStartupCheckOk();
                }
            }

            Application.Run(new MainForm());
            ReleaseSingleInstanceMutex();
        }

        /// <summary>
        /// 释放单实例互斥量（重启壳前调用）
        /// </summary>
        public static void ReleaseSingleInstanceMutex()
        {
            // Exchange hands the mutex to exactly one caller, so a second call finds null and
            // returns; this lets both the early-exit path and the end of Main call it.
            var mutex = Interlocked.Exchange(ref _singleInstanceMutex, null);
            if (mutex == null)
            {
                return;
            }
            try
            {
                // ReleaseMutex throws when the calling thread does not own the mutex; that is
                // ignored so Dispose still runs.
                mutex.ReleaseMutex();
            }
            catch
            {
            }
            mutex.Dispose();
        }
    }
}
