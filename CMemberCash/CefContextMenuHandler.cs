/*
 * Empties the browser's right-click menu so that no menu appears on the cashier page.
 */
using CefSharp;

namespace CMemberCash
{
    /// <summary>
    /// 收银页面不显示浏览器右键菜单
    /// </summary>
    public class CefContextMenuHandler : IContextMenuHandler
    {
        public void OnBeforeContextMenu(IWebBrowser chromiumWebBrowser, IBrowser browser, IFrame frame, IContextMenuParams parameters, IMenuModel model)
        {
            model.Clear();
        }
    }
}
