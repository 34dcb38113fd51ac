/*
 * Fetches resource and shell package lists from a remote update server and reports downloads back
 * to it. Each call posts a body through CommFun's PostRequest to an endpoint under one base
 * address. The list methods turn an unsuccessful reply into an exception, log it and rethrow it.
 * The count methods run in the background and ignore the reply.
 */
using CMemberCash.Entity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CMemberCash.BLL
{
    public static class WebApi
    {
        /// <summary>
        /// Every endpoint path below is appended to this base address.
        /// </summary>
        private static string domainCTMoney = "https://api.example";
        /// <summary>
        /// 提交数据到系统CTMoney
        /// </summary>
        /// <returns></returns>
        public static List<VersionInfo> GetResourceList()
        {
            try
            {
                // The current version is read from Updatefile\version.txt under the startup
                // folder, and a missing file throws into the catch below.
                string strVersion = File.ReadAllText(Application.StartupPath + "\\Updatefile\\version.txt", Encoding.UTF8);

                var data = new { strVersion = strVersion, moneyType = 2 };

                string url = domainCTMoney + "/api/WinFormApi/GetResourceList";
                var result = CommFun.Instance().PostRequest(url, data);
                // The exception message carries both the URL and the server's message.
                if (!result.success)
                {
                    throw new Exception(url + "请求失败," + result.msg);
                }
                if (result.data != null)
                {
                    var list = result.data.ToString().ToObject<List<VersionInfo>>();
                    // The list is ordered by ascending VM_Version before it is returned.
                    return list.OrderBy(a => a.VM_Version).ToList();//结果集返回前进行升序
                }
                // When data is null, callers get an empty list rather than null.
                return new List<VersionInfo>();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("WebApi失败", ex);
                throw ex;
            }
        }
        /// <summary>
        /// The call returns at once; the reply is discarded and any exception stays inside the
        /// task.
        /// </summary>
        public static void UpdateCount(string strVersion)
        {
            //更新下载数量
            Task.Run(() =>
            {
                var data = new { strVersion = strVersion, moneyType = 2 };
                string url = domainCTMoney + "/api/WinFormApi/UpdateCount";
                var result = CommFun.Instance().PostRequest(url, data);
            });
        }
        /// <summary>
        /// 获取壳更新包列表
        /// </summary>
        /// <returns></returns>
        public static List<VersionInfo> GetShellPackageList()
        {
            try
            {
                // This body is built by UpdateIdentity from UpdateService's resource version
                // instead of reading version.txt directly.
                var data = UpdateIdentity.BuildRequestBody(UpdateService.Instance().ReadResourceVersion());

                string url = domainCTMoney + "/api/WinFormApi/GetShellPackageList";
                var result = CommFun.Instance().PostRequest(url, data);
                if (!result.success)
                {
                    throw new Exception(url + "请求失败," + result.msg);
                }
                if (result.data != null)
                {
                    // The list is returned in server order, with no sort applied.
                    return result.data.ToString().ToObject<List<VersionInfo>>();
                }
                return new List<VersionInfo>();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("WebApi失败", ex);
                throw ex;
            }
        }
        /// <summary>
        /// This uses the same background pattern as UpdateCount, but posts to the shell counter
        /// endpoint.
        /// </summary>
        public static void UpdateShellCount(string strVersion)
        {
            //更新壳下载数量
            Task.Run(() =>
            {
                var data = new { strVersion = strVersion, moneyType = 2 };
                string url = domainCTMoney + "/api/WinFormApi/UpdateShellCount";
                var result = CommFun.Instance().PostRequest(url, data);
            });
        }
    }
}
