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
            browser2.LoadUrl("https://local.cashier.example/WebUI/Cashier/login.html/#/auxiliaryScreen");
            browser2.FrameLoadEnd += BFrameLoadEnd;
        }

        private void BFrameLoadEnd(object sender, CefSharp.FrameLoadEndEventArgs e)
        {
            // Resends the initial data once each frame has loaded, when the page has defined
            // GetData_CSharp2, so reloads and subframes receive it again.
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
