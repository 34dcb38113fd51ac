/*
 * Checks voice announcements through the running app and checks the segment helper directly.
 * playVoice splits its text at '|' into segments and caches each as an mp3 named by
 * VoiceAudioBll.ComputeTextHash of the segment's final text. It then plays the merged audio. The
 * hot-list prefetch at start runs only while the cache folder has no mp3 files.
 */
using System.IO;
using CMemberCash.BLL;
using Xunit;

namespace CMemberCash.Tests
{
    /// <summary>Voice announcements: audio API, mp3 cache, merge, playback; the hot-list prefetch.</summary>
    public class VoiceTests
    {
        [Fact]
        public void PlayVoice_CachesEachSegment_MergesAndPlays_EmptyTextFails()
        {
            using (var app = new AppProcess().Start())
            {
                Assert.Contains("\"success\":true", app.Call("CMonitorScale.playVoice(\"收款成功|12.50元\")"));
                app.WaitFor("winmm: played");
                string voiceDir = Path.Combine(app.Dir, "wwwroot", "VoiceReminderFile");
                Assert.True(File.Exists(Path.Combine(voiceDir, VoiceAudioBll.ComputeTextHash("收款成功") + ".mp3")));
                // "12.50元" is cached under "12.5元", so an amount-only segment is normalised before
                // hashing.
                Assert.True(File.Exists(Path.Combine(voiceDir, VoiceAudioBll.ComputeTextHash("12.5元") + ".mp3")));
                Assert.Contains("\"success\":false", app.Call("CMonitorScale.playVoice(\"\")"));
            }
        }

        [Fact]
        public void Prefetch_FillsAnEmptyCacheWithTheHotList_OnlyThen()
        {
            using (var app = new AppProcess().Start())
            {
                // The hot list holds three entries, all fetched on a fresh start; on the second
                // start the cached files make the prefetch skip.
                app.WaitForFile("A_Info.txt", "语音预热完成：成功 3/3");
                Assert.Equal(3, Directory.GetFiles(Path.Combine(app.Dir, "wwwroot", "VoiceReminderFile"), "*.mp3").Length);
                app.Stop();
                app.Start();
                app.WaitForFile("A_Info.txt", "语音预热跳过");
            }
        }

        [Fact]
        public void Segments_FollowTheMarkersPausesAndAmounts()
        {
            // Trailing pause marks go ("已收款；" → "已收款"), amount-only "5.00元" becomes "5元", the
            // empty segment between "||" is dropped, and " 找零，0.50元。" is trimmed with its comma
            // made ASCII while the amount inside text stays "0.50元". A lone "，" segment is dropped
            // too.
            Assert.Equal(new[] { "已收款", "5元", "找零,0.50元" }, VoiceSpeechSegmentHelper.BuildSegments("已收款；|5.00元|| 找零，0.50元。|，"));
            // Text made only of markers and pauses yields no segments at all.
            Assert.Empty(VoiceSpeechSegmentHelper.BuildSegments("|，。|"));
        }
    }
}
