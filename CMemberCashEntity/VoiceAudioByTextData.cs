/*
 * Plain property bag pairing a GID with a text and its audio file URL.
 */
using System.Data.SqlClient;

namespace CMemberCash.Entity
{
    public class VoiceAudioByTextData
    {
        public long GID { get; set; }
        public string AR_Text { get; set; }
        public string AR_FileUrl { get; set; }
    }
}
