/*
 * Plain property bag holding a text, a hash string and an audio file URL; nothing here computes or
 * checks the hash.
 */
using System.Data.SqlClient;

namespace CMemberCash.Entity
{
    /// <summary>
    /// DTO: 热点及音频匹配好的单条数据
    /// </summary>
    public class VoiceHotAudioItem
    {
        public string AR_Text { get; set; }

        public string AR_TextHash { get; set; }

        public string AR_FileUrl { get; set; }
    }
}
