using System.Windows.Forms;
using System;
using CefSharp;

namespace CMemberCash.Hardware
{
    public partial class SecondaryForm : Form
    {
        public string dataJson;

        public SecondaryForm()
        {
            InitializeComponent();
            // Loads the cashier site's auxiliary screen route.
            string path = "https://local.cashier.example/WebUI/Cashier/login.html/#/auxiliaryScreen";
            browser2.LoadUrl(path);
            browser2.FrameLoadStart += BFrameLoadStart;
        }

        private void BFrameLoadStart(object sender, CefSharp.FrameLoadStartEventArgs e)
        {
            // Resends the initial data on every frame load, so reloads and subframes receive it
            // again.
            if (!string.IsNullOrEmpty(dataJson))
            {
                SendDataToWeb(1, dataJson);
            }
        }

        #region 给JavaScript发消息

        /// <summary>
        /// Sends {dataType, data} to GetData_CSharp2; 1 marks the initial setup and 0 marks cart
        /// updates.
        /// </summary>
        public void SendDataToWeb(int dataType, object data)
        {
            try
            {
                browser2.ExecuteScriptAsync("GetData_CSharp2", new { dataType, data });
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error(ex);
            }
        }
        #endregion 给JavaScript发消息
    }
}
