using System;
using System.Runtime.InteropServices;

namespace PelteVio
{
    /// <summary>
    /// Static P/Invoke wrapper over the native face-device library; every entry point returns an
    /// int status code that matches one of the DEVERR_ constants below, with 0 meaning success.
    /// </summary>
    public  class FaceDevSDK
    {
        /// <summary>
        /// Resolved by the loader at first call, so the library must sit beside the executable or
        /// on the search path, and its bitness must match the process.
        /// </summary>
        private const string dllName = "FaceDevSDK.dll";

        /// <summary>
        /// 成功 SUCCESS
        /// </summary>
        public const int DEVERR_SUCCESS = 0;
        /// <summary>
        /// 失败 FAILED
        /// </summary>
        public const int DEVERR_FAILED = 1;
        /// <summary>
        /// 未知错误 UNKNOWN
        /// </summary>
        public const int DEVERR_UNKNOWN = 2;
        /// <summary>
        /// 内部错误 INTERNAL
        /// </summary>
        public const int DEVERR_INTERNAL = 3;
        /// <summary>
        /// 无效参数 INVALIDARG
        /// </summary>
        public const int DEVERR_INV_ARG = 4;
        /// <summary>
        /// 参数越界 OUTRANGE
        /// </summary>
        public const int DEVERR_OUTRANGE = 5;
        /// <summary>
        /// 资源不存在 NOTEXIST
        /// </summary>
        public const int DEVERR_NOT_EXIST = 6;
        /// <summary>
        /// 已存在 ALREADY_EXIST
        /// </summary>
        public const int DEVERR_ALREADY_EXIST = 7;
        /// <summary>
        /// 资源忙 BUSY
        /// </summary>
        public const int DEVERR_BUSY = 8;
        /// <summary>
        /// 认证失败 AUTHERR
        /// </summary>
        public const int DEVERR_AUTH = 9;
        /// <summary>
        /// 无效请求 INVREQ
        /// </summary>
        public const int DEVERR_INV_REQ = 10;

        /// <summary>
        /// 无效的打包包 INVALID_PACKAGE
        /// </summary>
        public const int DEVERR_INV_UPACK = 20;
        /// <summary>
        /// 无效的厂商 INVALID_PACKAGE
        /// </summary>
        public const int DEVERR_INV_UPACK_VEN = 21;
        /// <summary>
        /// 无效的包类型 INVALID_PACKAGE
        /// </summary>
        public const int DEVERR_INV_UPACK_TYPE = 22;
        /// <summary>
        /// 无效的包模式 INVALID_PACKAGE
        /// </summary>
        public const int DEVERR_INV_UPACK_MODE = 23;
        /// <summary>
        /// 无效的包版本 INVALID_PACKAGE
        /// </summary>
        public const int DEVERR_INV_UPACK_VER = 24;

        /// <summary>
        /// 网络初始化失败 NETINIT
        /// </summary>
        public const int DEVERR_NET_INIT = 50;
        /// <summary>
        /// 无效的地址格式 INVALID_ADDR
        /// </summary>
        public const int DEVERR_INV_ADDR = 51;
        /// <summary>
        /// 网络异常 NEWERR
        /// </summary>
        public const int DEVERR_NET_ERR = 52;

        /// <summary>
        /// Returns a pointer to native text rather than a string; read it with
        /// Marshal.PtrToStringAnsi and do not free it from managed code.
        /// </summary>
        [DllImport(dllName)]
        public static extern IntPtr DEV_GetErrorMessage(int errorCode);



        /// <summary>
        /// The callback delegate must be kept referenced by a field until DEV_EndSearch returns, or
        /// the garbage collector can collect it while native code still calls it.
        /// </summary>
        [DllImport(dllName)]
        public static extern int DEV_BeginSearch(DEV_SearchCallback callback, IntPtr userData, ref IntPtr phSearcher);

        /// <summary>
        /// Pass the handle filled in by DEV_BeginSearch; each started search should be ended once.
        /// </summary>
        [DllImport(dllName)]
        public static extern int DEV_EndSearch(IntPtr hSearcher);

        /// <summary>
        /// Runs on a native thread, so handlers must marshal to the UI thread before touching
        /// controls.
        /// </summary>
        public delegate void DEV_SearchCallback(IntPtr hSearcher, ref DEV_SearchResult pResult, IntPtr pUserData);

        /// <summary>
        /// ByValTStr fields are fixed-size inline character arrays; SizeConst counts the
        /// terminator, so at most 49 characters fit in a 50-slot field.
        /// </summary>
        public struct DEV_SearchResult
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string id;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string ip;
        }

        /// <param name="phDev">设备句柄</param>
        [DllImport(dllName)]
        public static extern int DEV_Open(string ip, string userName, string password, ref IntPtr phDev);

        /// <param name="hDev">设备句柄</param>
        [DllImport(dllName)]
        public static extern int DEV_Close(IntPtr hDev);


        /// <summary>
        /// As with the search callback, the capture delegate must stay referenced for as long as
        /// the device handle stays open.
        /// </summary>
        [DllImport(dllName)]
        public static extern int DEV_SetCaptureCallback(IntPtr hDev, DEV_CaptureCallback pCbFun, IntPtr pUserData);

        public delegate void DEV_CaptureCallback(IntPtr hDev, ref DEV_CaptureData pCap, IntPtr pUserData);

        /// <summary>
        /// Field order and sizes must match the native layout exactly, because the struct is read
        /// by value from native memory.
        /// </summary>
        public struct DEV_CaptureData
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string personId;	//人员id
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string cardId;	//卡号
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string groupId;	//群组id
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string name;		//姓名
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string time;		//抓拍时间：yyyymmddHHMMSS
            public int passType;	//通行结果：0 通行失败 1 通行成功
            public float temperature;	//人脸温度
            /// <summary>
            /// Points into native memory that is only valid during the callback; copy
            /// faceImageLength bytes with Marshal.Copy before returning.
            /// </summary>
            public IntPtr faceImageData;	//人脸图片数据
            public int faceImageLength;	//人脸图片长度
        }


        /// <summary>
        /// The struct is passed by ref, so the native side fills the fixed-size fields in place.
        /// </summary>
        [DllImport(dllName)]
        public static extern int DEV_GetDeviceInfo(IntPtr hDev, ref DEV_DeviceInfo pInfo);

        public struct DEV_DeviceInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string deviceId;	//设备ID
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string deviceType;	//设备类型
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string hardwareVer;	//硬件版本
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string firmwareVer;	//固件版本
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string firmwareDate;	//固件日期
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string algVer;		//算法版本
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string algDate;		//算法日期
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string appVer;		//应用版本
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string appDate;		//应用日期
        }


        //群组

        /// <summary>
        /// 添加群组
        /// </summary>
        /// <param name="pInfo">群组基本信息</param>
        [DllImport(dllName)]
        public static extern int DEV_AddGroup(IntPtr hDev, ref DEV_GroupInfo pInfo);
        /// <summary>
        /// 删除群组
        /// </summary>
        /// <param name="groupId">群组ID</param>
        [DllImport(dllName)]
        public static extern int DEV_DeleteGroup(IntPtr hDev, string groupId);

        /// <summary>
        /// 删除所有群组
        /// </summary>
        [DllImport(dllName)]
        public static extern int DEV_DeleteAllGroups(IntPtr hDev);
        /// <summary>
        /// 查询群组
        /// </summary>
        /// <param name="pInfo">群组基本信息</param>
        [DllImport(dllName)]
        public static extern int DEV_GetGroup(IntPtr hDev, string groupId, ref DEV_GroupInfo pInfo);
        /// <summary>
        /// 分页查询群组
        /// </summary>
        /// <param name="hDev">设备句柄</param>
        /// <param name="startIndex">第一个记录的位置</param>
        /// <param name="count">查询记录的个数</param>
        /// <param name="pInfo">群组信息列表(DEV_GroupInfo数组，预申请内存)</param>
        /// <param name="pInfoCount">群组信息个数(读取数量,可能小于预申请数量)</param>
        /// <param name="pTotalCount">数据库中记录个数</param>
        [DllImport(dllName)]
        public static extern int DEV_GetGroups(IntPtr hDev, int startIndex, int count, IntPtr pInfo,
            ref int pInfoCount, ref int pTotalCount);

        /// <summary>
        /// Exactly five time windows are laid out inline; adding or removing one would break the
        /// native layout.
        /// </summary>
        public struct DEV_GroupInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string groupId;	        //人员组ID
            public DEV_PassAuth validTime1;	//时段1生效
            public DEV_PassAuth validTime2;	//时段2生效
            public DEV_PassAuth validTime3;	//时段3生效
            public DEV_PassAuth validTime4;	//时段4生效
            public DEV_PassAuth validTime5;	//时段5生效
        }

        public struct DEV_PassAuth
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string startTime;		//时段生效开始时间:HH:MM:SS
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string endTime;			//时段生效结束时间:HH:MM:SS
            public DEV_PassAuthType authType;			//通行认证方式
        }

        /// <summary>
        /// Backed by int so it marshals as a 4-byte field inside DEV_PassAuth; DEVAUTH_FORBIDDEN is
        /// negative, so the value must not be treated as unsigned.
        /// </summary>
        public enum DEV_PassAuthType : int
        {
            DEVAUTH_SUPPER = 0,			//特权认证
            DEVAUTH_CARD = 1,			//卡认证
            DEVAUTH_FACE_PASS = 2,		//人脸认证
            DEVAUTH_CARD_AND_FACE = 3,  //卡和人脸同时认证
            DEVAUTH_CARD_OR_FACE = 4,	//卡或人脸任意认证
            DEVAUTH_FORBIDDEN = -8		//禁止认证
        }

        /**
		 * 人员
		 */
        /// <summary>
        /// 添加人员
        /// </summary>
        /// <param name="pInfo">人员基本信息</param>
        /// <param name="faceImageData">人脸图片数据</param>
        /// <param name="faceImageLength">人脸图片数据长度</param>
        [DllImport(dllName)]
        public static extern int DEV_AddPerson(IntPtr hDev, ref DEV_PersonInfo pInfo,
            IntPtr faceImageData, int faceImageLength);
        /// <summary>
        /// 删除人员
        /// </summary>
        [DllImport(dllName)]
        public static extern int DEV_DeletePerson(IntPtr hDev, string personId);

        /// <summary>
        /// 删除所有人员
        /// </summary>
        [DllImport(dllName)]
        public static extern int DEV_DeleteAllPersons(IntPtr hDev);
        /// <param name="pInfo">人员基本信息</param>
        /// <param name="faceImageBuffer">人脸图片缓冲区</param>
        /// <param name="bufferLength">缓冲区大小</param>
        /// <param name="faceImageLength">人脸图片数据大小</param>
        [DllImport(dllName)]
        public static extern int DEV_GetPerson(IntPtr hDev, string personId,
            ref DEV_PersonInfo pInfo, IntPtr faceImageBuffer, int bufferLength, ref int faceImageLength);
        /// <param name="hDev">设备句柄</param>
        /// <param name="startIndex">第一个记录的位置</param>
        /// <param name="count">查询记录的个数</param>
        /// <param name="pInfo">人员信息列表(DEV_PersonInfo数组，预申请内存)</param>
        /// <param name="pInfoCount">人员信息个数(读取数量,可能小于预申请数量)</param>
        /// <param name="pTotalCount">数据库中记录个数</param>
        [DllImport(dllName)]
        public static extern int DEV_GetPersons(IntPtr hDev, int startIndex, int count, IntPtr pInfo, ref int pInfoCount, ref int pTotalCount);

        /// <summary>
        /// The validity dates use the yyyymmdd format, which is 8 characters and fits well inside
        /// the 20-slot fields.
        /// </summary>
        public struct DEV_PersonInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string personId;	//人员ID
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string cardId;		//卡号
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string groupId;		//人员组ID
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string name;			//姓名
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string validityStart;	//有效期起始:yyyymmdd
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string validityEnd;		//有效期截至:yyyymmdd
        }

        /// <summary>
        /// 查询历史抓拍
        /// </summary>
        /// <param name="pInfo">抓拍信息</param>
        /// <param name="faceImageBuffer">人脸图片缓冲区</param>
        /// <param name="bufferLength">缓冲区大小</param>
        /// <param name="faceImageLength">人脸图片数据大小</param>
        [DllImport(dllName)]
        public static extern int DEV_GetHistoryCapture(IntPtr hDev, string captureId,
            ref DEV_CaptureInfo pInfo, IntPtr faceImageBuffer, int bufferLength, ref int faceImageLength);

        /// <summary>
        /// 分页查询历史抓拍
        /// </summary>
        /// <param name="startIndex">第一个记录的位置</param>
        /// <param name="count">查询记录的个数</param>
        /// <param name="order">排序方式(0 时间顺序 1 时间逆序)</param>
        /// <param name="pInfo">抓拍信息列表(DEV_CaptureInfo数组，预申请内存)</param>
        /// <param name="pInfoCount">抓拍信息个数(读取数量,可能小于预申请数量)</param>
        /// <param name="pTotalCount">数据库中记录个数</param>
        [DllImport(dllName)]
        public static extern int DEV_GetHistoryCaptures(IntPtr hDev, int startIndex, int count, int order,
            IntPtr pInfo, ref int pInfoCount, ref int pTotalCount);

        /// <summary>
        /// The same layout rules as DEV_CaptureData apply, but there is no image pointer here; the
        /// photo is fetched separately through DEV_GetHistoryCapture.
        /// </summary>
        public struct DEV_CaptureInfo
        {
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string captureId;	//抓拍ID(自动生成)
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string personId;		//人员ID
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string cardId;		    //卡号
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string groupId;		    //人员组
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 50)]
            public string name;			    //姓名
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 20)]
            public string time;			    //抓拍时间：yyyymmddHHMMSS
            public int passType;		    //通行结果：0 通行失败 1 通行成功
            public float temperature;		//温度
        }

        /// <summary>
        /// 外接开闸控制
        /// </summary>
        [DllImport(dllName)]
        public static extern int DEV_OpenGate(IntPtr hDev);


        /// <summary>
        /// Adds a person, scaling the face photo down to at most 500x500 before handing it to the
        /// device; null or empty image data passes a zero pointer and length.
        /// </summary>
        public static int AddPerson(IntPtr hDev, DEV_PersonInfo person, byte[] faceImageData)
        {
            // A byte array that is not a readable image makes Image.FromStream throw, so the
            // exception reaches the caller before the native call is made.
            if (faceImageData != null && faceImageData.Length > 0)
            {
                // 图片压缩
                // The stream stays open while the bitmap is used, since GDI+ may read the pixels
                // from it later; the bitmap and the scaled copy are disposed after use.
                using (System.IO.MemoryStream ms = new System.IO.MemoryStream(faceImageData))
                using (System.Drawing.Bitmap faceBitmap = (System.Drawing.Bitmap)System.Drawing.Image.FromStream(ms))
                {
                    int maxWidth = 500, maxHeight = 500;     // 最大尺寸
                    if (faceBitmap.Width > maxWidth || faceBitmap.Height > maxHeight)
                    {
                        // The smaller ratio keeps the aspect ratio. For example, 1000x800 gives
                        // min(0.5, 0.625) = 0.5, which yields 500x400.
                        double ratio = Math.Min((double)maxWidth / faceBitmap.Width, (double)maxHeight / faceBitmap.Height);
                        int width = (int)Math.Floor(faceBitmap.Width * ratio);
                        int height = (int)Math.Floor(faceBitmap.Height * ratio);
                        // Images already within 500x500 keep their original bytes and format; only
                        // larger ones are re-encoded as JPEG. The full image is scaled, not an
                        // embedded EXIF thumbnail as GetThumbnailImage may take.
                        using (var zoomImage = new System.Drawing.Bitmap(faceBitmap, width, height))
                        using (System.IO.MemoryStream zoomStream = new System.IO.MemoryStream())
                        {
                            zoomImage.Save(zoomStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                            faceImageData = zoomStream.ToArray();
                        }
                    }
                }
            }


            IntPtr faceImageDataPtr = IntPtr.Zero;
            int faceImageDataLength = 0;

            if (faceImageData != null && faceImageData.Length > 0)
            {
                faceImageDataLength = faceImageData.Length;
                // The bytes are copied to unmanaged memory so the native side gets a fixed address
                // that the garbage collector will not move during the call.
                faceImageDataPtr = System.Runtime.InteropServices.Marshal.AllocHGlobal(faceImageData.Length);
                System.Runtime.InteropServices.Marshal.Copy(faceImageData, 0, faceImageDataPtr, faceImageData.Length);
            }


            int ret = FaceDevSDK.DEV_AddPerson(hDev, ref person, faceImageDataPtr, faceImageDataLength);

            // The memory is freed right after the call, so the native code must not keep the
            // pointer; if DEV_AddPerson throws, this line is skipped.
            if (faceImageDataPtr != IntPtr.Zero)
                System.Runtime.InteropServices.Marshal.FreeHGlobal(faceImageDataPtr);

            return ret;
        }
    }
}
