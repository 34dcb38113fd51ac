using System;

namespace CMemberCash.Entity
{
    /// <summary>
    /// 版本信息
    /// </summary>
    [Serializable]
    public class VersionInfo
    {
        /// <summary>
        /// An explicit parameterless constructor, kept for serializers that create an instance
        /// before setting its properties.
        /// </summary>
        public VersionInfo()
        {
        }
        /// <summary>
        /// 版本是否有更新
        /// </summary>
        public string VM_Version { get; set; }

        /// <summary>
        /// 底层跟新包的大小
        /// </summary>
        public Int64 VM_Size { get; set; }

        /// <summary>
        /// 版本文件地址
        /// </summary>
        public string VM_VersionUrl { get; set; }

        /// <summary>
        /// 壳更新包的MD5
        /// </summary>
        public string VM_MD5 { get; set; }

        /// <summary>
        /// 壳更新方式：0 下次启动自动安装，1 询问后安装
        /// </summary>
        public int? VM_UpdateMechanism { get; set; }
    }
}
