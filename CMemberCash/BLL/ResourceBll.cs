/*
 * Brings the local web resources up to date from a list of versioned zip packages, in two phases.
 * Update first downloads every package into the Updatefile folder under the startup path, reusing
 * a file already there when its size matches. Then, for each package in turn, ExtractToDirectory
 * unpacks it into a sibling temp folder named wwwroot plus the package name, and MoveToDirectory
 * copies that tree over wwwroot and deletes the temp folder. Between those two calls the shared
 * _files list holds the temp folder's file paths. Any failing step logs the error and makes Update
 * return 0.
 */
using CMemberCash.Entity;
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Windows.Forms;

namespace CMemberCash.BLL
{
    public class ResourceBll
    {
        #region #单例
        private static ResourceBll _instance = new ResourceBll();
        public ResourceBll() { }
        /// <summary>
        /// Returns the object created when the type loads; because the constructor is public, new
        /// gives a separate object with its own _files list.
        /// </summary>
        public static ResourceBll Instance()
        {
            if (_instance == null)
            {
                _instance = new ResourceBll();
            }
            return _instance;
        }

        #endregion
        private string downloadPath = Application.StartupPath + "\\Updatefile";

        /// <summary>
        /// Filled by GetAllFiles and read by MoveToDirectory for one package at a time; it is
        /// cleared before and after each use.
        /// </summary>
        private List<string> _files = new List<string>();
        /// <summary>
        /// 更新应用资源
        /// </summary>
        public int Update(List<VersionInfo> dataList, Action<string> reportProgress)
        {
            try
            {
                // Returns count only when every package was downloaded, unpacked and copied;
                // otherwise it returns 0, which also covers an empty list.
                int count = dataList.Count;
                if (count == 0) return 0;//资源已是最新
                                         //1.下载zip文件      
                Dictionary<string, string> fileDic = new Dictionary<string, string>();
                for (int i = 0; i < count; i++)
                {
                    var l = dataList[i];
                    reportProgress?.Invoke(string.Format("下载资源{0}/{1}，正在下载{2}.zip", i + 1, count, l.VM_Version));
                    
                    // The zip name is the text after the last slash of the URL, so a URL ending in
                    // /res/v2.zip gives v2.zip.
                    string fileName = l.VM_VersionUrl.Substring(l.VM_VersionUrl.LastIndexOf("/") + 1);
                    
                    var result = DownloadFile(l.VM_Version, l.VM_VersionUrl, l.VM_Size, fileName);
                    // All packages are downloaded before any is unpacked, so one failed download
                    // leaves wwwroot untouched, while zips already fetched stay on disk for reuse.
                    if(!result)
                        return 0;//资源不是最新
                    // If two entries share a zip name, Add throws, and the catch below turns that
                    // into a return of 0.
                    fileDic.Add(fileName, l.VM_Version);
                }

                //2.解压文件至wwwroot
                int j = 1;
                foreach (var item in fileDic.Keys)
                {
                    // Strips the four-character .zip suffix that DownloadFile requires, so v2.zip
                    // becomes v2.
                    string fileName = item.Substring(0, item.Length - 4);
                    //重要：解压文件至wwwroot至临时目录
                    bool result = ExtractToDirectory(fileName);
                    if(!result)
                    {
                        CommFun.Instance().Error("解压文件失败", new Exception("ExtractToDirectory返回false"));
                        return 0;//解压失败
                    }

                    //3.扫描文件，然后创建目录，并复制过去
                    //重要：将临时目录中的文件复制到wwwroot，然后删除临时目录
                    result = MoveToDirectory(fileName, reportProgress, j, count);
                    
                    if (!result)
                    {
                        CommFun.Instance().Error("移动文件失败", new Exception("MoveToDirectory返回false"));
                        return 0;//复制失败
                    }

                    if (result)
                    {
                        //4.将更新完成的版本号写入版本文件
                        string vmVersion = fileDic[item];
                        // version.txt is rewritten after each package, so after a partial run it
                        // holds the version of the last package fully copied.
                        File.WriteAllText(Application.StartupPath + "\\Updatefile\\version.txt", vmVersion);
                        //删除zip文件
                        string resFile = downloadPath + "\\" + item;
                        // The zip is deleted only after its files were copied, so a package that
                        // failed later can be reused next run.
                        File.Delete(resFile);
                    }
                    j++;

                }
                reportProgress?.Invoke(string.Format("更新成功"));
                return count;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("子线程处理资源更新失败", ex);
            }
            return 0;
        }
        /// <summary>
        /// 下载文件
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private bool DownloadFile(string version, string url, long fileSize, string fileName)
        {
            try
            {
                if (!url.EndsWith(".zip")) throw new Exception("待下载文件的格式不正确，仅支持zip");

                string filePath = downloadPath + "\\" + fileName;

                if (File.Exists(filePath))
                {
                    // An earlier download is reused only when its byte length equals the expected
                    // size; any other file is deleted and fetched again.
                    if (new FileInfo(filePath).Length == fileSize)
                    {
                        return true;
                    }
                    else
                    {
                        File.Delete(filePath);
                    }
                }


                if (!Directory.Exists(downloadPath))
                {
                    Directory.CreateDirectory(downloadPath);
                }

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile(url, downloadPath + "\\" + fileName);
                    // UpdateCount runs only after a fresh download, not when an existing file was
                    // reused.
                    WebApi.UpdateCount(version);
                }
                return true;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("下载文件失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 解压文件
        /// </summary>
        /// <param name="fileName"></param>
        /// <returns></returns>
        private bool ExtractToDirectory(string fileName)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName)) throw new Exception("fileName不能为空");
                //重要：解压文件至临时目录，扫描文件后创建目录，并移动过去
                string tempPath = Application.StartupPath + "\\wwwroot" + fileName;
                if (Directory.Exists(tempPath))
                {
                    Directory.Delete(tempPath, true);
                }
                Directory.CreateDirectory(tempPath);

                //压缩解压
                ZipFile.ExtractToDirectory(downloadPath + "\\" + fileName + ".zip", tempPath);
                return true;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("解压文件失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 将临时目录中的文件复制到wwwroot，然后清空删除临时目录
        /// </summary>
        /// <param name="fileName"></param>
        /// <param name="reportProgress"></param>
        /// <param name="rsCount"></param>
        /// <param name="i"></param>
        /// <returns></returns>
        private bool MoveToDirectory(string fileName, Action<string> reportProgress, int i, int rsCount)
        {
            try
            {
                if (string.IsNullOrEmpty(fileName)) throw new Exception("fileName不能为空");

                string tempPath = Application.StartupPath + "\\wwwroot" + fileName;
                // Entries left by an earlier run that failed are dropped first.
                _files.Clear();
                GetAllFiles(tempPath);
                foreach (var item in _files)
                {

                    // Progress shows only the last 20 characters of the path; a 50-character path
                    // starts at index 30, and shorter paths are shown whole.
                    int startIndex = item.Length - 20;
                    if (startIndex <= 0) startIndex = 0;
                    string strFile = item.Substring(startIndex);
                    reportProgress?.Invoke(string.Format("更新资源{0}/{1}，文件C:\\...{2}", i, rsCount, strFile));

                    string startFile = item;
                    // Maps the temp path onto wwwroot by dropping the package name, so
                    // ...\wwwrootv2\css\a.css becomes ...\wwwroot\css\a.css; existing files are
                    // overwritten.
                    string destFile = startFile.Replace("wwwroot" + fileName, "wwwroot");
                    string destFileDir = Path.GetDirectoryName(destFile);
                    if (!Directory.Exists(destFileDir))
                    {
                        Directory.CreateDirectory(destFileDir);
                    }
                    File.Copy(startFile, destFile, true);
                }
                //指定目录（含文件+文件夹）清空
                Directory.Delete(tempPath, true);
                _files.Clear();
                return true;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("移动文件失败", ex);
                return false;
            }
        }

        /// <summary>
        /// 重要:获取临时目录所有文件（递归）
        /// </summary>
        /// <param name="tempPath"></param>
        private void GetAllFiles(string tempPath)
        {
            // Depth-first walk that appends a folder's files before descending into its
            // subfolders; it never clears _files itself.
            string[] files = Directory.GetFiles(tempPath);
            foreach (string s in files)
            {
                _files.Add(s);
            }

            string[] directories = Directory.GetDirectories(tempPath);
            foreach (string s in directories)
            {
                GetAllFiles(s);
            }
        }
    }
}
