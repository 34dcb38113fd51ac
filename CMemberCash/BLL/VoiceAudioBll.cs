/*
 * Turns text into speech by fetching one cached mp3 per text segment from an HTTP audio service
 * and playing the segments in order on a single background STA thread. Callers enqueue normalized
 * text, and the worker dequeues it and makes sure every segment is on disk, using one download
 * lock per text hash. It then plays a merged file through MCI or WMP, falls back to a WMP
 * playlist, and finally plays one file at a time. A shared WMP COM instance is created lazily by
 * the playback code and released when the queue drains, when playback fails, or at shutdown.
 * Cached files are named by an MD5 of the segment text and trimmed by last-write time once more
 * than 800 exist, skipping files in use.
 */
using CMemberCash.Entity;
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CMemberCash.BLL
{
    /// <summary>
    /// Owns the playback queue, its worker thread, the shared WMP object and the on-disk mp3 cache;
    /// the locks, the download-lock map and the protected-path set are static and shared across all
    /// instances.
    /// </summary>
    public class VoiceAudioBll
    {
        /// <summary>
        /// Base address for the two POST calls: GetAudioByText for a single segment and
        /// GetHotAudioList for prefetch.
        /// </summary>
        private const string AudioResourceApiRoot = "https://audio.example/api/AudioResource";
        /// <summary>
        /// Sent as accountId in every request body built by RequestAudioByText and GetHotAudioList.
        /// </summary>
        private const string AudioResourceApiAccount = "YOUR_AUDIO_ACCOUNT_ID";
        private const string DefaultVoice = "zhixiaobai";
        private const string DefaultFormat = "mp3";
        /// <summary>
        /// Pause inserted between segments during one-by-one playback; with the value 0, the sleep
        /// in PlayPreparedSegments never runs.
        /// </summary>
        private const int SegmentGapMs = 0;
        /// <summary>
        /// Maximum number of pending texts; EnqueuePlay drops the oldest entries until the count is
        /// below this, so a ninth enqueue discards the first.
        /// </summary>
        private const int MaxPlayQueueLength = 8;
        /// <summary>
        /// 语音缓存 mp3 文件数量上限，超出后按最后写入时间 LRU 删除
        /// </summary>
        private const int MaxVoiceCacheFiles = 800;
        /// <summary>
        /// Files smaller than this many bytes are never treated as valid mp3 by IsValidMp3File,
        /// whatever their content.
        /// </summary>
        private const long MinMp3Bytes = 1024;
        /// <summary>
        /// 0 or 1 flag, changed only through Interlocked, so that at most one ProcessPlayQueue
        /// worker runs at a time.
        /// </summary>
        private int _playWorkerRunning;
        private readonly object _playQueueLock = new object();
        /// <summary>
        /// Normalized texts waiting to be spoken; every access happens inside _playQueueLock.
        /// </summary>
        private readonly Queue<string> _playQueue = new Queue<string>();
        /// <summary>
        /// Last text added to the queue, used to drop an immediate repeat while the queue is still
        /// non-empty; it is cleared when the queue empties or at shutdown.
        /// </summary>
        private string _lastQueuedText;
        /// <summary>
        /// Set to 1 by the first PrefetchHotIfNeeded call and never reset, so prefetch runs at most
        /// once per process, even when it fails.
        /// </summary>
        private int _prefetchStarted;
        /// <summary>
        /// Created eagerly by the static initializer, so Instance normally returns this object
        /// without building a new one.
        /// </summary>
        private static VoiceAudioBll _instance = new VoiceAudioBll();

        /// <summary>
        /// 并发下载须用进程内锁：仅靠 .tmp 会在排队时误判「未下载」并重复同一 URL。
        /// </summary>
        private static readonly Dictionary<string, object> DownloadLocks = new Dictionary<string, object>();
        /// <summary>
        /// Guards only the DownloadLocks dictionary itself; the per-hash objects it hands out are
        /// what serialize downloads.
        /// </summary>
        private static readonly object DownloadLocksMapLock = new object();

        /// <summary>LRU 清理与「正在播放的 mp3」保护集合的互斥</summary>
        private static readonly object LruTrimLock = new object();

        /// <summary>正在被 MCI/WMP/合并播放使用的绝对路径，LRU 删除时跳过</summary>
        private static readonly HashSet<string> ProtectedCachePaths =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Volatile so the worker thread sees a Shutdown call from another thread without taking a
        /// lock.
        /// </summary>
        private volatile bool _shutdown;
        /// <summary>
        /// COM type and instance of the shared player; both are set together in EnsureSharedWmp and
        /// cleared together in ResetSharedWmp, and code checks that both are non-null before use.
        /// </summary>
        private Type _sharedWmpType;
        private object _sharedWmp;
        /// <summary>
        /// Pause taken after all segments are on disk and before enqueueing in
        /// PrepareAndEnqueuePlay.
        /// </summary>
        private const int PlayStartDelayMs = 40;

        /// <summary>
        /// Returns the process-wide instance; the null check only matters if _instance were ever
        /// cleared, because the static initializer already assigns it.
        /// </summary>
        public static VoiceAudioBll Instance()
        {
            if (_instance == null)
            {
                _instance = new VoiceAudioBll();
            }
            return _instance;
        }

        /// <summary>
        /// 程序退出时停止；只停队列与 WMP，不 Kill WMP 进程（避免 COM Release 残留日志）
        /// </summary>
        public void Shutdown()
        {
            // Set first so EnqueuePlay and PrepareAndEnqueuePlay reject new work and the worker
            // exits at its next check.
            _shutdown = true;
            lock (_playQueueLock)
            {
                _playQueue.Clear();
                _lastQueuedText = null;
            }
            // Gives the worker a short window to observe _shutdown before the WMP object is closed
            // and released from this thread.
            Thread.Sleep(80);
            try
            {
                ResetSharedWmp();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("语音 Shutdown 释放 WMP 失败", ex);
            }
        }

        /// <summary>
        /// 加入串行播报队列并返回；实际播放在后台线程完成
        /// </summary>
        public void EnqueuePlay(string text)
        {
            if (_shutdown)
            {
                return;
            }

            // Normalization happens before the duplicate check, so two inputs that normalize to
            // the same text count as a repeat.
            string normalized = VoiceSpeechSegmentHelper.NormalizeSpeechText(text);
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            lock (_playQueueLock)
            {
                // The repeat filter applies only while something is still pending. For example,
                // "A","A" queued back to back keeps one "A", but "A" queued again after the worker
                // has drained the queue is spoken again.
                if (_playQueue.Count > 0 && string.Equals(_lastQueuedText, normalized, StringComparison.Ordinal))
                {
                    return;
                }

                // Drops from the head, so the newest announcements win; each dropped text is
                // logged.
                while (_playQueue.Count >= MaxPlayQueueLength)
                {
                    var dropped = _playQueue.Dequeue();
                    CommFun.Instance().Info("语音队列溢出丢弃:" + dropped);
                }

                _playQueue.Enqueue(normalized);
                _lastQueuedText = normalized;
                // Called inside the queue lock, and the worker clears its running flag inside the
                // same lock when it finds the queue empty. This way a newly queued item is never
                // left without a worker.
                EnsurePlayWorkerStarted();
            }
        }

        /// <summary>
        /// 本地文件已下载完成后再入队播报；任一段未下载完成则整句不播报。
        /// </summary>
        public bool PrepareAndEnqueuePlay(string text)
        {
            if (_shutdown)
            {
                return false;
            }

            var normalized = VoiceSpeechSegmentHelper.NormalizeSpeechText(text);
            if (string.IsNullOrEmpty(normalized))
            {
                return false;
            }

            var segments = VoiceSpeechSegmentHelper.BuildSegments(normalized);
            if (segments.Count == 0)
            {
                return false;
            }

            // Downloads or validates every segment on the caller's thread and blocks until done;
            // if any segment is missing, the whole sentence is rejected and nothing is queued.
            var paths = EnsureAllSegmentsLocal(segments, normalized);
            if (paths == null)
            {
                return false;
            }

            Thread.Sleep(PlayStartDelayMs);
            // The worker will call EnsureAllSegmentsLocal again, which then normally finds valid
            // cached files and returns at once.
            EnqueuePlay(normalized);
            return true;
        }

        private void EnsurePlayWorkerStarted()
        {
            // Only the caller that changes the flag from 0 to 1 starts a thread; the others return
            // because a worker is already running.
            if (Interlocked.CompareExchange(ref _playWorkerRunning, 1, 0) != 0)
            {
                return;
            }

            var worker = new Thread(ProcessPlayQueue)
            {
                IsBackground = true,
                Name = "VoiceAudioPlay"
            };
            // STA is set because the WMP player is a COM object that is created and used on this
            // thread.
            worker.SetApartmentState(ApartmentState.STA);
            worker.Start();
        }

        /// <summary>
        /// 仅当本地磁盘缓存为空时 preload VoiceReminderFile 下的热点 mp3。
        /// 对应用方说明：只要 VoiceReminderFile 已存在 .mp3  startup 即跳过。
        /// </summary>
        public void PrefetchHotIfNeeded()
        {
            if (Interlocked.CompareExchange(ref _prefetchStarted, 1, 0) != 0)
            {
                return;
            }

            try
            {
                // Prefetch runs only on an empty cache; one real mp3 in the folder skips it, while
                // leftover _merge_ files are not counted.
                int localMp3Count = CountLocalMp3Files();
                if (localMp3Count > 0)
                {
                    CommFun.Instance().Info("语音预热跳过：VoiceReminderFile 已有本地 mp3");
                    return;
                }

                CommFun.Instance().Info("语音预热开始：GetHotAudioList");
                List<VoiceHotAudioItem> list = GetHotAudioList();
                if (list == null || list.Count == 0)
                {
                    CommFun.Instance().Info("语音预热：热点列表为空");
                    return;
                }

                int ok = 0;
                // Items are downloaded one after another; a failure in one item is logged and does
                // not stop the rest.
                foreach (VoiceHotAudioItem item in list)
                {
                    if (item == null || string.IsNullOrWhiteSpace(item.AR_Text))
                    {
                        continue;
                    }

                    try
                    {
                        if (EnsureLocalMp3(item.AR_Text) != null)
                        {
                            ok++;
                        }
                    }
                    catch (Exception ex)
                    {
                        CommFun.Instance().Error("语音预热单条失败:" + item.AR_Text, ex);
                    }
                }
                CommFun.Instance().Info(string.Format("语音预热完成：成功 {0}/{1}", ok, list.Count));
                // Prefetch can add many files at once, so the size limit is applied right after
                // it.
                TrimVoiceCacheIfNeeded();
            }
            catch (Exception ex)
            {
                CommFun.Instance().Error("语音预热失败", ex);
            }
        }

        private void PlayVoiceInternal(string text)
        {
            // Segments are rebuilt from the already normalized text, and paths[i] returned below
            // corresponds to segments[i].
            List<string> segments = VoiceSpeechSegmentHelper.BuildSegments(text);
            if (segments.Count == 0)
            {
                return;
            }

            string[] paths = EnsureAllSegmentsLocal(segments, text);
            if (paths == null)
            {
                return;
            }

            string[] pathsToProtect = paths;
            // Marks the files as in use so that a TrimVoiceCacheIfNeeded run on another thread,
            // for example from prefetch, cannot delete them mid-playback; the finally block always
            // removes the mark.
            ProtectCachePaths(pathsToProtect);
            try
            {
                PlayPreparedSegments(segments, paths, text);
                // Runs while this sentence's files are still protected, so the trim can only evict
                // other entries.
                TrimVoiceCacheIfNeeded();
            }
            finally
            {
                UnprotectCachePaths(pathsToProtect);
            }
        }

        private void PlayPreparedSegments(List<string> segments, string[] paths, string text)
        {
            // For a single segment, merging and the playlist are skipped and the loop below plays
            // it directly.
            if (paths.Length > 1)
            {
                string merged = TryMergeMp3Files(paths);
                if (!string.IsNullOrEmpty(merged))
                {
                    try
                    {
                        // Playing one merged file avoids gaps between segments; the temporary file
                        // is deleted in finally whether playback worked, failed or threw.
                        if (PlayMp3Sync(merged))
                        {
                            return;
                        }
                    }
                    finally
                    {
                        TryDeleteFile(merged);
                    }
                    CommFun.Instance().Info("合并播放失败，回退逐段播放 原文:" + text);
                }

                // Reached when merging failed or the merged file would not play; on success the
                // playlist path plays each segment in sequence.
                if (TryPlayMp3PlaylistByWmp(paths))
                {
                    return;
                }
            }

            for (int i = 0; i < paths.Length; i++)
            {
                string segment = segments[i];
                string path = paths[i];
                // If a cached file will not play, it is deleted and downloaded once more; a second
                // failure stops the sentence so later segments are not spoken out of context.
                if (!PlayMp3Sync(path))
                {
                    CommFun.Instance().Info("语音播放异常，尝试重新下载:" + segment + " path=" + path);
                    TryDeleteFile(path);
                    path = EnsureLocalMp3(segment);
                    if (string.IsNullOrEmpty(path) || !PlayMp3Sync(path))
                    {
                        CommFun.Instance().Info("语音播报中断:" + segment + " 原文:" + text);
                        return;
                    }
                }

                bool isLast = (i == paths.Length - 1);
                // Gaps go only between segments, never after the last one.
                if (!isLast && SegmentGapMs > 0)
                {
                    Thread.Sleep(SegmentGapMs);
                }
            }
        }

        /// <summary>
        /// 多段并发下载 mp3。任一段无效/下载失败则整句返回 null（不播报），绝不使用静音占位。
        /// </summary>
        private string[] EnsureAllSegmentsLocal(List<string> segments, string originalText)
        {
            string[] paths = new string[segments.Count];
            string[] errors = new string[segments.Count];

            // Each iteration writes only its own index in paths and errors, so the arrays need no
            // lock. Two equal segments in one sentence share a download lock, and the second finds
            // the file the first wrote.
            Parallel.For(0, segments.Count, i =>
            {
                string seg = segments[i];
                try
                {
                    paths[i] = EnsureLocalMp3(seg);
                    if (string.IsNullOrEmpty(paths[i]))
                    {
                        errors[i] = seg;
                    }
                }
                catch (Exception ex)
                {
                    errors[i] = seg;
                    CommFun.Instance().Error("语音段准备失败:" + seg, ex);
                }
            });

            // Checked in index order after all downloads finish, so the log names the first
            // missing segment. It uses the recorded error segment when there is one and the raw
            // segment otherwise.
            for (int i = 0; i < segments.Count; i++)
            {
                if (string.IsNullOrEmpty(paths[i]))
                {
                    CommFun.Instance().Info("语音播报取消：段未就绪，整句不播。缺:" + (errors[i] ?? segments[i]) + " 原文:" + originalText);
                    return null;
                }
            }

            return paths;
        }

        /// <summary>
        /// 拼接多段 mp3 字节为单文件，供 MCI/WMP 一次播放，避免段间停顿。
        /// </summary>
        private string TryMergeMp3Files(string[] paths)
        {
            // Merging needs at least two inputs; the caller already plays a single path directly.
            if (paths == null || paths.Length < 2)
            {
                return null;
            }

            string dir = GetVoiceDirectory();
            if (!Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }

            // The _merge_ prefix keeps these temporary files out of CountLocalMp3Files and makes
            // TrimVoiceCacheIfNeeded delete any that are left behind.
            string mergedPath = Path.Combine(dir, "_merge_" + Guid.NewGuid().ToString("N") + ".mp3");
            try
            {
                using (var output = new FileStream(mergedPath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    for (int i = 0; i < paths.Length; i++)
                    {
                        string path = paths[i];
                        // Each input is checked again right before it is read, because the file
                        // may have been replaced or deleted since it was prepared.
                        if (!IsValidMp3File(path))
                        {
                            TryDeleteFile(mergedPath);
                            return null;
                        }
                        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                        {
                            // The first file is copied whole, including any ID3 tag; later files
                            // have their leading tag removed so the output holds one tag followed
                            // by back-to-back audio frames.
                            if (i == 0)
                            {
                                input.CopyTo(output);
                            }
                            else
                            {
                                CopyMp3FramesSkippingId3(input, output);
                            }
                        }
                    }
                    // Flushes to disk before the stream closes so the validity check and the
                    // player read the complete file.
                    output.Flush(true);
                }

                if (!IsValidMp3File(mergedPath))
                {
                    TryDeleteFile(mergedPath);
                    return null;
                }

                return mergedPath;
            }
            catch (Exception ex)
            {
                TryDeleteFile(mergedPath);
                CommFun.Instance().Info("语音合并失败:" + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies one mp3 into the merged stream without its leading ID3v2 tag; any data that is
        /// not a tag, or a file shorter than 10 bytes, is copied unchanged.
        /// </summary>
        private static void CopyMp3FramesSkippingId3(FileStream input, FileStream output)
        {
            byte[] header = new byte[10];
            int read = input.Read(header, 0, header.Length);
            if (read < 10)
            {
                if (read > 0)
                {
                    output.Write(header, 0, read);
                }
                return;
            }

            // The ID3v2 size is stored as four 7-bit bytes. For example, bytes 00 00 02 01 give
            // (2<<7)|1 = 257, so 257 bytes after the 10-byte header are skipped.
            if (header[0] == 'I' && header[1] == 'D' && header[2] == '3')
            {
                int tagSize = ((header[6] & 0x7F) << 21)
                              | ((header[7] & 0x7F) << 14)
                              | ((header[8] & 0x7F) << 7)
                              | (header[9] & 0x7F);
                long skip = tagSize;
                // The footer flag means another 10 bytes follow the tag body, so they are skipped
                // too.
                if ((header[5] & 0x10) != 0)
                {
                    skip += 10;
                }
                if (skip > 0)
                {
                    input.Seek(skip, SeekOrigin.Current);
                }
                input.CopyTo(output);
            }
            else
            {
                output.Write(header, 0, read);
                input.CopyTo(output);
            }
        }

        /// <summary>
        /// Worker loop: it takes texts one at a time and plays each to completion before taking the
        /// next, so announcements never overlap.
        /// </summary>
        private void ProcessPlayQueue()
        {
            try
            {
                while (true)
                {
                    // Shutdown is checked both before and after dequeuing, so a text taken out
                    // just as Shutdown runs is not played.
                    if (_shutdown)
                    {
                        Interlocked.Exchange(ref _playWorkerRunning, 0);
                        return;
                    }

                    string text;
                    lock (_playQueueLock)
                    {
                        if (_playQueue.Count == 0)
                        {
                            _lastQueuedText = null;
                            // The shared WMP instance belongs to this STA thread, which now ends;
                            // it is released here and the next worker creates its own.
                            ResetSharedWmp();
                            Interlocked.Exchange(ref _playWorkerRunning, 0);
                            return;
                        }

                        text = _playQueue.Dequeue();
                    }

                    if (_shutdown)
                    {
                        Interlocked.Exchange(ref _playWorkerRunning, 0);
                        return;
                    }

                    try
                    {
                        // A failure in one text is logged and the loop continues with the next;
                        // only an exception outside this block ends the worker through the outer
                        // catch.
                        PlayVoiceInternal(text);
                    }
                    catch (Exception ex)
                    {
                        CommFun.Instance().Error("语音播报失败:" + text, ex);
                    }
                }
            }
            catch (Exception ex)
            {
                // Clears the running flag so that the next EnqueuePlay can start a fresh worker
                // after an unexpected error.
                Interlocked.Exchange(ref _playWorkerRunning, 0);
                CommFun.Instance().Error("语音播报队列异常", ex);
            }
        }

        /// <summary>
        /// Returns the path of a valid cached mp3 for the segment, downloading it when needed, or
        /// null when the segment is not speakable or both download attempts fail.
        /// </summary>
        private string EnsureLocalMp3(string segment)
        {
            string normalizedSegment = VoiceSpeechSegmentHelper.NormalizeAmountSegment(segment);
            if (!VoiceSpeechSegmentHelper.IsSpeakableSegment(normalizedSegment))
            {
                CommFun.Instance().Info("语音跳过非播报段:" + segment);
                return null;
            }

            string path = GetLocalPath(normalizedSegment);
            // A file that exists but fails validation is deleted so a fresh download can replace
            // it.
            if (File.Exists(path) && !IsValidMp3File(path))
            {
                CommFun.Instance().Info("语音缓存无效已删除:" + path + " size=" + SafeFileLength(path));
                TryDeleteFile(path);
            }
            // Fast path without the lock; a cache hit refreshes the write time so the LRU trim
            // treats the file as recently used.
            if (IsValidMp3File(path))
            {
                TouchCacheFile(path);
                return path;
            }

            string hash = ComputeTextHash(normalizedSegment);
            // The same text hash always maps to the same lock, so concurrent requests for one
            // segment wait here instead of downloading the same URL twice.
            lock (GetDownloadLock(hash))
            {
                // Repeats the checks under the lock: another thread may have finished or spoiled
                // the file while this one waited.
                if (File.Exists(path) && !IsValidMp3File(path))
                {
                    TryDeleteFile(path);
                }

                if (IsValidMp3File(path))
                {
                    TouchCacheFile(path);
                    return path;
                }

                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // Two attempts in total; a missing URL, an invalid download or an exception on the
                // first try leads to one retry after 400 ms, and on the second try to null.
                for (int attempt = 0; attempt < 2; attempt++)
                {
                    // Downloads to a .tmp file so that a partial download never appears under the
                    // real cache name; any leftover .tmp is removed first.
                    string tmpPath = path + ".tmp";
                    TryDeleteFile(tmpPath);
                    try
                    {
                        if (attempt > 0)
                        {
                            CommFun.Instance().Info("语音下载重试:" + normalizedSegment);
                            Thread.Sleep(400);
                        }

                        VoiceAudioByTextData audio = RequestAudioByText(normalizedSegment);
                        if (audio == null || string.IsNullOrWhiteSpace(audio.AR_FileUrl))
                        {
                            if (attempt == 0)
                            {
                                continue;
                            }

                            return null;
                        }

                        CommFun.Instance().DownloadFile(audio.AR_FileUrl, tmpPath, 120000);
                        // The downloaded bytes are validated before being moved into place; an
                        // invalid body is deleted and logged with its size.
                        if (!IsValidMp3File(tmpPath))
                        {
                            long size = SafeFileLength(tmpPath);
                            TryDeleteFile(tmpPath);
                            CommFun.Instance().Info("语音下载无效已丢弃:" + normalizedSegment + " url=" + audio.AR_FileUrl + " size=" + size);
                            if (attempt == 0)
                            {
                                continue;
                            }

                            return null;
                        }

                        // Removes an existing file at the target path before the move.
                        if (File.Exists(path))
                        {
                            File.Delete(path);
                        }
                        File.Move(tmpPath, path);
                        TouchCacheFile(path);
                        return path;
                    }
                    catch (Exception ex)
                    {
                        TryDeleteFile(tmpPath);
                        if (attempt == 0)
                        {
                            CommFun.Instance().Info("语音下载失败将重试:" + normalizedSegment + " " + ex.Message);
                            continue;
                        }

                        CommFun.Instance().Error("语音下载失败:" + normalizedSegment, ex);
                        return null;
                    }
                }

                return null;
            }
        }

        /// <summary>
        /// Size used only in log messages; returns -1 when the file is missing or cannot be read.
        /// </summary>
        private static long SafeFileLength(string path)
        {
            try
            {
                return File.Exists(path) ? new FileInfo(path).Length : -1;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Returns the same lock object for a given hash for the whole life of the process, because
        /// entries are never removed from the map.
        /// </summary>
        private static object GetDownloadLock(string hash)
        {
            lock (DownloadLocksMapLock)
            {
                object lockObj;
                if (!DownloadLocks.TryGetValue(hash, out lockObj))
                {
                    lockObj = new object();
                    DownloadLocks[hash] = lockObj;
                }
                return lockObj;
            }
        }

        /// <summary>
        /// Asks the service for the audio record of one segment; a failed or missing response
        /// throws, and EnsureLocalMp3 treats that as a failed attempt.
        /// </summary>
        private VoiceAudioByTextData RequestAudioByText(string text)
        {
            string url = AudioResourceApiRoot + "/GetAudioByText";
            object postData = new
            {
                accountId = AudioResourceApiAccount,
                text = text.Trim()
            };

            WebResult msg = CommFun.Instance().PostRequest(url, postData);
            if (msg == null || !msg.success)
            {
                // Uses the service's msg text as the exception message when a response exists.
                throw new Exception(msg != null ? msg.msg : "GetAudioByText 无响应");
            }

            return ParseData<VoiceAudioByTextData>(msg);
        }

        private List<VoiceHotAudioItem> GetHotAudioList()
        {
            string url = AudioResourceApiRoot + "/GetHotAudioList";
            object postData = new
            {
                accountId = AudioResourceApiAccount
            };

            WebResult msg = CommFun.Instance().PostRequest(url, postData);
            if (msg == null || !msg.success)
            {
                throw new Exception(msg != null ? msg.msg : "GetHotAudioList 无响应");
            }

            // A missing data payload becomes an empty list, so the caller only sees null if it is
            // returned by ParseData with non-null data.
            return ParseData<List<VoiceHotAudioItem>>(msg) ?? new List<VoiceHotAudioItem>();
        }

        /// <summary>
        /// Converts the loosely typed data field: a value already of type T is returned as is, a
        /// string is parsed as JSON, and anything else is serialized to JSON and then deserialized
        /// into T.
        /// </summary>
        private static T ParseData<T>(WebResult webResult)
        {
            if (webResult == null || webResult.data == null)
            {
                return default(T);
            }

            if (webResult.data is T typed)
            {
                return typed;
            }

            var json = webResult.data as string ?? System.SystemExpand.ToJson(webResult.data);
            if (string.IsNullOrEmpty(json))
            {
                return default(T);
            }

            return System.SystemExpand.ToObject<T>(json);
        }

        public static string GetVoiceDirectory()
        {
            // All cached segments and temporary merge files live in this folder under the
            // application's startup directory.
            return Path.Combine(Application.StartupPath, "wwwroot", "VoiceReminderFile");
        }

        private static string GetLocalPath(string text)
        {
            string hash = ComputeTextHash(text);
            return Path.Combine(GetVoiceDirectory(), hash + ".mp3");
        }

        /// <summary>
        /// Cache key: the trimmed text plus a fixed suffix, hashed with MD5 and rendered as 32
        /// uppercase hex characters without dashes. Null and whitespace-only text both hash like
        /// the empty string.
        /// </summary>
        public static string ComputeTextHash(string text)
        {
            text = (text ?? string.Empty).Trim();
            string cacheKey = text + "|zhixiaobai|mp3";
            using (MD5 md5 = MD5.Create())
            {
                byte[] bytes = Encoding.UTF8.GetBytes(cacheKey);
                byte[] hash = md5.ComputeHash(bytes);
                return BitConverter.ToString(hash).Replace("-", string.Empty);
            }
        }

        /// <summary>
        /// Counts only top-level mp3 files and skips merge leftovers, so an interrupted merge does
        /// not stop a first-run prefetch.
        /// </summary>
        private static int CountLocalMp3Files()
        {
            string dir = GetVoiceDirectory();
            if (!Directory.Exists(dir))
            {
                return 0;
            }

            int count = 0;
            foreach (string file in Directory.GetFiles(dir, "*.mp3", SearchOption.TopDirectoryOnly))
            {
                string name = Path.GetFileName(file);
                if (name != null && name.StartsWith("_merge_", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                count++;
            }
            return count;
        }

        /// <summary>
        /// 播放命中后更新时间戳，使 LRU 按最近使用排序
        /// </summary>
        private static void TouchCacheFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    // Last write time is the only recency signal the LRU trim reads, so every
                    // cache hit and every download refreshes it; errors are ignored because a
                    // stale time only affects eviction order.
                    File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Adds full, case-insensitive paths to the protected set under the trim lock, so a trim
        /// cannot be halfway through its scan when the set changes.
        /// </summary>
        private static void ProtectCachePaths(string[] paths)
        {
            if (paths == null || paths.Length == 0)
            {
                return;
            }

            lock (LruTrimLock)
            {
                foreach (string path in paths)
                {
                    if (string.IsNullOrEmpty(path))
                    {
                        continue;
                    }
                    try
                    {
                        ProtectedCachePaths.Add(Path.GetFullPath(path));
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// Counterpart of ProtectCachePaths. Paths are normalized the same way so that removal
        /// matches what was added.
        /// </summary>
        private static void UnprotectCachePaths(string[] paths)
        {
            if (paths == null || paths.Length == 0)
            {
                return;
            }

            lock (LruTrimLock)
            {
                foreach (string path in paths)
                {
                    if (string.IsNullOrEmpty(path))
                    {
                        continue;
                    }
                    try
                    {
                        ProtectedCachePaths.Remove(Path.GetFullPath(path));
                    }
                    catch
                    {
                        // ignore
                    }
                }
            }
        }

        /// <summary>
        /// 播报后 LRU 清理最近最少使用的旧文件；正在播放的文件受 ProtectedCachePaths 保护
        /// </summary>
        private static void TrimVoiceCacheIfNeeded()
        {
            // Holding the same lock as Protect and Unprotect means the protected set cannot change
            // during the scan.
            lock (LruTrimLock)
            {
                try
                {
                    string dir = GetVoiceDirectory();
                    if (!Directory.Exists(dir))
                    {
                        return;
                    }

                    // Files written or touched in the last 15 seconds are never evicted, which
                    // also covers files just downloaded for a sentence that has not started
                    // playing.
                    DateTime coolingThreshold = DateTime.UtcNow.AddSeconds(-15.0);
                    var files = new List<FileInfo>();
                    foreach (string f in Directory.GetFiles(dir, "*.mp3", SearchOption.TopDirectoryOnly))
                    {
                        string name = Path.GetFileName(f);
                        if (name != null && name.StartsWith("_merge_", StringComparison.OrdinalIgnoreCase))
                        {
                            // Every _merge_ file found is deleted; these are not counted toward
                            // the limit.
                            TryDeleteFile(f);
                            continue;
                        }
                        files.Add(new FileInfo(f));
                    }

                    // Nothing is evicted until there are more than MaxVoiceCacheFiles files; at
                    // exactly 800, the method returns.
                    if (files.Count <= MaxVoiceCacheFiles)
                    {
                        return;
                    }

                    // Sorts oldest first. For example, with 805 files, toRemove is 5, and the loop
                    // deletes the five oldest files that are neither protected nor inside the
                    // cooling window. It may delete fewer if it runs out of eligible files.
                    files.Sort((a, b) => a.LastWriteTimeUtc.CompareTo(b.LastWriteTimeUtc));
                    int toRemove = files.Count - MaxVoiceCacheFiles;
                    int removed = 0;
                    for (int i = 0; i < files.Count && removed < toRemove; i++)
                    {
                        var fi = files[i];
                        string full;
                        try
                        {
                            full = fi.FullName;
                        }
                        catch
                        {
                            continue;
                        }
                        // Protected files are skipped without counting, so the loop moves on to
                        // the next oldest file.
                        if (ProtectedCachePaths.Contains(full))
                        {
                            continue;
                        }
                        if (fi.LastWriteTimeUtc >= coolingThreshold)
                        {
                            continue;
                        }
                        TryDeleteFile(full);
                        removed++;
                    }

                    if (removed > 0)
                    {
                        CommFun.Instance().Info("语音缓存 LRU 清理:" + removed + " 上限 " + MaxVoiceCacheFiles);
                    }
                }
                catch (Exception ex)
                {
                    CommFun.Instance().Info("语音缓存 LRU 清理失败:" + ex.Message);
                }
            }
        }

        /// <summary>
        /// Checks the header, not the full audio: the file must exist, be at least MinMp3Bytes
        /// long, and either start with an ID3 tag or contain an MPEG frame sync within its first
        /// 4096 bytes; any I/O error counts as invalid.
        /// </summary>
        private static bool IsValidMp3File(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }

            try
            {
                var fi = new FileInfo(path);
                if (fi.Length < MinMp3Bytes)
                {
                    return false;
                }

                byte[] buf = new byte[4096];
                int read;
                using (var fs = File.OpenRead(path))
                {
                    read = fs.Read(buf, 0, buf.Length);
                }

                if (read < 4)
                {
                    return false;
                }

                // Files whose first byte is one of these three values are rejected before the ID3
                // and frame-sync checks run.
                if (buf[0] == 0x3C || buf[0] == 0x7B || buf[0] == 0x5B)
                {
                    return false;
                }

                // Same ID3 marker that CopyMp3FramesSkippingId3 compares against as characters.
                if (buf[0] == 0x49 && buf[1] == 0x44 && buf[2] == 0x33)
                {
                    return true;
                }

                if (HasMpegFrameSync(buf, read))
                {
                    return true;
                }

                return false;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks for an MPEG frame sync, a 0xFF byte followed by a byte with its top three bits
        /// set. The loop stops one byte short of length so data[i + 1] stays within the read bytes;
        /// a length of 0 or 1 finds nothing.
        /// </summary>
        private static bool HasMpegFrameSync(byte[] data, int length)
        {
            int end = Math.Max(0, length - 1);
            for (int i = 0; i < end; i++)
            {
                if (data[i] == 0xFF && (data[i + 1] & 0xE0) == 0xE0)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Best-effort delete used for temporary, invalid and evicted files; any failure is ignored
        /// and the file stays.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Blocks until the file has played or failed, trying MCI first and WMP second, and always
        /// passing an absolute path.
        /// </summary>
        private bool PlayMp3Sync(string path)
        {
            if (string.IsNullOrEmpty(path) || !File.Exists(path))
            {
                return false;
            }

            string fullPath = Path.GetFullPath(path);
            if (TryPlayMp3ByMci(fullPath))
            {
                return true;
            }

            CommFun.Instance().Info("MCI 不可用，回退 WMP:" + fullPath);
            if (TryPlayMp3ByWmp(fullPath))
            {
                return true;
            }

            CommFun.Instance().Info("语音播放失败（MCI/WMP 均不可用）:" + fullPath);
            return false;
        }

        /// <summary>
        /// Plays several files back to back through the shared WMP playlist and waits for the last
        /// one. On any failure, the shared instance is discarded so the next attempt starts with a
        /// new player.
        /// </summary>
        private bool TryPlayMp3PlaylistByWmp(string[] paths)
        {
            if (paths == null || paths.Length == 0)
            {
                return false;
            }

            object controls = null;
            // COM 对象统一借用缓存实例，禁止逐条 ReleaseComObject（会导致 Object released log）
            object playlist = null;
            object wmp = null;
            try
            {
                if (!EnsureSharedWmp())
                {
                    return false;
                }
                Type wmpType = _sharedWmpType;
                wmp = _sharedWmp;

                playlist = wmpType.InvokeMember(
                    "currentPlaylist",
                    BindingFlags.GetProperty,
                    null,
                    wmp,
                    null);
                if (playlist == null)
                {
                    return false;
                }

                Type playlistType = playlist.GetType();
                try
                {
                    // Clears entries left over from an earlier call so the item count checked
                    // below reflects only this sentence.
                    playlistType.InvokeMember("clear", BindingFlags.InvokeMethod, null, playlist, null);
                }
                catch
                {
                    // ignore
                }

                foreach (string path in paths)
                {
                    if (!IsValidMp3File(path))
                    {
                        ResetSharedWmp();
                        return false;
                    }

                    string uri = Path.GetFullPath(path);
                    object media = wmpType.InvokeMember(
                        "newMedia",
                        BindingFlags.InvokeMethod,
                        null,
                        wmp,
                        new object[] { uri });
                    if (media == null)
                    {
                        ResetSharedWmp();
                        return false;
                    }

                    playlistType.InvokeMember("appendItem", BindingFlags.InvokeMethod, null, playlist, new object[] { media });
                }

                // If WMP did not accept every item, the playlist would end early, so the attempt
                // is abandoned.
                object count = playlistType.InvokeMember("count", BindingFlags.GetProperty, null, playlist, null);
                if (Convert.ToInt32(count) < paths.Length)
                {
                    ResetSharedWmp();
                    return false;
                }

                controls = wmpType.InvokeMember(
                    "controls",
                    BindingFlags.GetProperty,
                    null,
                    wmp,
                    null);
                if (controls == null || !StartWmpPlayback(wmpType, wmp, controls))
                {
                    ResetSharedWmp();
                    return false;
                }

                // The wait limit grows with the number of items and is capped at 90 seconds: 3
                // items give min(90, 70) = 70 seconds, and 5 items give 90.
                bool ok = WaitWmpPlaybackComplete(wmpType, wmp, playlist, paths.Length, Math.Min(90, paths.Length * 20 + 10));
                // After a successful run, the player is stopped and its playlist cleared but the
                // instance is kept for reuse.
                StopSharedWmp(controls);
                try
                {
                    playlistType.InvokeMember("clear", BindingFlags.InvokeMethod, null, playlist, null);
                }
                catch
                {
                    // ignore
                }

                if (!ok)
                {
                    ResetSharedWmp();
                }
                return ok;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Info("WMP 播放列表失败:" + ex.Message);
                ResetSharedWmp();
                return false;
            }
        }

        /// <summary>
        /// Plays one file synchronously through MCI and returns false when every open command
        /// fails, when the reported length is zero, or when play returns an error.
        /// </summary>
        private static bool TryPlayMp3ByMci(string fullPath)
        {
            // Tries the 8.3 short path first; quotes are stripped because the path is placed
            // inside quotes in the command string.
            string shortPath = TryGetShortPath(fullPath) ?? fullPath;
            string shortPathEscaped = shortPath.Replace("\"", string.Empty);
            // A fresh 12-character alias per call, so the close and status commands only touch
            // this call's device.
            string alias = "v" + Guid.NewGuid().ToString("N").Substring(0, 12);

            string[] openCommands =
            {
                $"open \"{shortPathEscaped}\" type mpegvideo alias {alias}",
                $"open \"{shortPathEscaped}\" alias {alias}",
                $"open \"{fullPath.Replace("\"", string.Empty)}\" type mpegvideo alias {alias}",
                $"open \"{fullPath.Replace("\"", string.Empty)}\" alias {alias}"
            };

            int rc = -1;
            bool opened = false;
            // Tries four open forms in order: short path and full path, each with and without the
            // mpegvideo type. The alias is closed before each attempt so a half-opened device from
            // the previous attempt does not block the next.
            foreach (string command in openCommands)
            {
                mciSendString("close " + alias, null, 0, IntPtr.Zero);
                rc = mciSendString(command, null, 0, IntPtr.Zero);
                if (rc == 0)
                {
                    opened = true;
                    break;
                }
            }

            if (!opened)
            {
                CommFun.Instance().Info("mci open 失败:" + fullPath + " err=" + rc + " " + GetMciErrorText(rc));
                return false;
            }

            try
            {
                var lengthBuffer = new StringBuilder(64);
                mciSendString("status " + alias + " length", lengthBuffer, lengthBuffer.Capacity, IntPtr.Zero);
                int lengthMs;
                // Aborts only when the status reply parses as an integer of 0 or less; an
                // unparseable or empty reply still goes on to play.
                if (int.TryParse(lengthBuffer.ToString().Trim(), out lengthMs) && lengthMs <= 0)
                {
                    CommFun.Instance().Info("mci length=0 无声文件:" + fullPath);
                    return false;
                }

                // The wait flag makes the call return only when playback ends, which keeps the
                // worker on this sentence until it finishes.
                int playRc = mciSendString("play " + alias + " wait", null, 0, IntPtr.Zero);
                if (playRc != 0)
                {
                    CommFun.Instance().Info("mci play 失败:" + fullPath + " err=" + playRc + " " + GetMciErrorText(playRc));
                    return false;
                }
                return true;
            }
            finally
            {
                // Always closes the alias, on success, failure or exception, so MCI devices are
                // not left open.
                mciSendString("close " + alias, null, 0, IntPtr.Zero);
            }
        }

        /// <summary>
        /// Single-file fallback when MCI fails: it points the shared player at the file, starts it
        /// and waits at most 45 seconds.
        /// </summary>
        private bool TryPlayMp3ByWmp(string fullPath)
        {
            object controls = null;
            // WMP 进程单例复用，禁止每次播报 NewObject/Release COM（易触发 Object released 日志与卡顿）
            try
            {
                if (!EnsureSharedWmp())
                {
                    return false;
                }
                Type wmpType = _sharedWmpType;
                object wmp = _sharedWmp;

                try
                {
                    // Clears any playlist left from TryPlayMp3PlaylistByWmp so that setting URL
                    // plays only this file.
                    object playlist = wmpType.InvokeMember(
                        "currentPlaylist",
                        BindingFlags.GetProperty,
                        null,
                        wmp,
                        null);
                    if (playlist != null)
                    {
                        playlist.GetType().InvokeMember("clear", BindingFlags.InvokeMethod, null, playlist, null);
                    }
                }
                catch
                {
                    // ignore
                }

                wmpType.InvokeMember("URL", BindingFlags.SetProperty, null, wmp, new object[] { fullPath });
                controls = wmpType.InvokeMember(
                    "controls",
                    BindingFlags.GetProperty,
                    null,
                    wmp,
                    null);
                if (controls == null || !StartWmpPlayback(wmpType, wmp, controls))
                {
                    ResetSharedWmp();
                    return false;
                }

                // A null playlist and an item count of 1 make the wait treat the current media as
                // the last item.
                bool ok = WaitWmpPlaybackComplete(wmpType, wmp, null, 1, 45);
                StopSharedWmp(controls);
                if (!ok)
                {
                    ResetSharedWmp();
                }
                return ok;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Info("WMP 播放失败:" + fullPath + " " + ex.Message);
                ResetSharedWmp();
                return false;
            }
        }

        /// <summary>
        /// Creates the shared player on first use, trying the versioned ProgID before the
        /// unversioned one, and returns true at once when both fields are already set.
        /// </summary>
        private bool EnsureSharedWmp()
        {
            if (_sharedWmp != null && _sharedWmpType != null)
            {
                return true;
            }

            try
            {
                _sharedWmpType = Type.GetTypeFromProgID("WMPlayer.OCX.7")
                                 ?? Type.GetTypeFromProgID("WMPlayer.OCX");
                if (_sharedWmpType == null)
                {
                    return false;
                }

                _sharedWmp = Activator.CreateInstance(_sharedWmpType);
                if (_sharedWmp == null)
                {
                    return false;
                }

                // Settings are applied best effort: failures here are ignored and the player is
                // still reported as ready.
                try
                {
                    object settings = _sharedWmpType.InvokeMember(
                        "settings",
                        BindingFlags.GetProperty,
                        null,
                        _sharedWmp,
                        null);
                    if (settings != null)
                    {
                        Type settingsType = settings.GetType();
                        settingsType.InvokeMember("autoStart", BindingFlags.SetProperty, null, settings, new object[] { true });
                        settingsType.InvokeMember("mute", BindingFlags.SetProperty, null, settings, new object[] { false });
                        try
                        {
                            settingsType.InvokeMember("volume", BindingFlags.SetProperty, null, settings, new object[] { 100 });
                        }
                        catch
                        {
                            // 忽略
                        }
                        try
                        {
                            settingsType.InvokeMember("enableErrorDialogs", BindingFlags.SetProperty, null, settings, new object[] { false });
                        }
                        catch
                        {
                            // ignore
                        }
                    }
                }
                catch
                {
                    // ignore
                }

                return true;
            }
            catch (Exception ex)
            {
                CommFun.Instance().Info("WMP 创建失败:" + ex.Message);
                // Both fields are cleared so the next call tries to create the player again.
                _sharedWmp = null;
                _sharedWmpType = null;
                return false;
            }
        }

        /// <summary>
        /// Calls play repeatedly and polls every 50 ms, for up to 400 ms, until the play state
        /// reads 3, the value the wait loop treats as playing; that gives roughly eight tries. An
        /// error from play is ignored, but an error while reading the state reaches the caller's
        /// catch.
        /// </summary>
        private static bool StartWmpPlayback(Type wmpType, object wmp, object controls)
        {
            Type controlsType = controls.GetType();
            DateTime retryUntil = DateTime.Now.AddMilliseconds(400);
            while (DateTime.Now < retryUntil)
            {
                try
                {
                    controlsType.InvokeMember("play", BindingFlags.InvokeMethod, null, controls, null);
                }
                catch
                {
                    // ignore
                }

                int state = GetWmpPlayState(wmpType, wmp);
                if (state == 3)
                {
                    return true;
                }

                Thread.Sleep(50);
            }

            CommFun.Instance().Info("WMP 启动播放失败 state=" + GetWmpPlayState(wmpType, wmp));
            return false;
        }

        /// <summary>
        /// Stops playback but keeps the COM object, so the next announcement can reuse it.
        /// </summary>
        private void StopSharedWmp(object controls)
        {
            try
            {
                if (controls != null)
                {
                    controls.GetType().InvokeMember("stop", BindingFlags.InvokeMethod, null, controls, null);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Closes and fully releases the shared player; the finally block clears both fields even
        /// if the release throws, so EnsureSharedWmp will create a new one.
        /// </summary>
        private void ResetSharedWmp()
        {
            try
            {
                if (_sharedWmp != null)
                {
                    try
                    {
                        _sharedWmp.GetType().InvokeMember("close", BindingFlags.InvokeMethod, null, _sharedWmp, null);
                    }
                    catch
                    {
                        // ignore
                    }
                    ReleaseComObject(_sharedWmp);
                }
            }
            finally
            {
                _sharedWmp = null;
                _sharedWmpType = null;
            }
        }

        /// <summary>
        /// Polls the player every 50 ms and returns true once playback has been seen and the last
        /// item has ended. It returns false if playing is not observed within 2 seconds, and
        /// returns true on timeout as long as playback was ever seen.
        /// </summary>
        private static bool WaitWmpPlaybackComplete(Type wmpType, object wmp, object playlist, int itemCount, int timeoutSeconds)
        {
            bool sawPlaying = false;
            int maxIndexSeen = -1;
            // The overall limit is clamped to 8–90 seconds; for example, a request for 45 gives
            // 45, and a request for 5 gives 8.
            DateTime overallDeadline = DateTime.Now.AddSeconds(Math.Max(8, Math.Min(timeoutSeconds, 90)));
            DateTime noPlayingDeadline = DateTime.Now.AddSeconds(2);
            Type playlistType = playlist != null ? playlist.GetType() : null;

            while (DateTime.Now < overallDeadline)
            {
                int state = GetWmpPlayState(wmpType, wmp);
                if (state == 3)
                {
                    sawPlaying = true;
                }

                // Only the highest index ever seen is kept, so a lookup that briefly returns -1
                // does not undo reaching the last item.
                int idx = ResolveWmpPlaylistIndex(wmpType, wmp, playlist, playlistType, itemCount);
                if (idx > maxIndexSeen)
                {
                    maxIndexSeen = idx;
                }

                double durationSec = GetWmpDurationSeconds(wmpType, wmp);
                double positionSec = GetWmpPositionSeconds(wmpType, wmp);
                // Treats media within 0.35 s of its end as finished, provided duration is above
                // 0.2 s. For example, with a duration of 2.0 and a position of 1.7, 1.7 ≥ 1.65
                // gives true; a failed duration read returns 0 and never counts.
                bool atMediaEnd = durationSec > 0.2 && positionSec >= Math.Max(0, durationSec - 0.35);
                bool isLastItemPlaying = itemCount <= 1 || maxIndexSeen >= itemCount - 1;

                // States 1 and 8 always count as finished; state 10 counts only after playback has
                // been seen.
                bool playbackFinished =
                    state == 1 ||
                    state == 8 ||
                    (sawPlaying && state == 10);

                if (sawPlaying && isLastItemPlaying
                    && (playbackFinished || atMediaEnd)
                    && state != 3)
                {
                    // 绝对路径 mp3：MCI/WMP 先报 Stopped 再短暂回到 Playing 的属 WMP 尾噪，实测约 <60ms
                    Thread.Sleep(100);
                    // Checks the state again after a short pause; if it is back at 3, waiting
                    // continues instead of ending early.
                    int reconfirm = GetWmpPlayState(wmpType, wmp);
                    if (reconfirm == 3)
                    {
                        continue;
                    }
                    return true;
                }

                // An earlier playlist item has ended but the last one has not been reached, so
                // this waits briefly for the player to move on.
                if (sawPlaying && !isLastItemPlaying && (atMediaEnd || state == 8 || state == 1))
                {
                    Thread.Sleep(80);
                    continue;
                }

                if (!sawPlaying && DateTime.Now > noPlayingDeadline)
                {
                    CommFun.Instance().Info("WMP 未进入 Playing state=" + state);
                    return false;
                }

                Thread.Sleep(50);
            }

            if (sawPlaying)
            {
                return true;
            }

            CommFun.Instance().Info("WMP 播放等待超时 itemCount=" + itemCount + " maxIndex=" + maxIndexSeen
                                    + " state=" + GetWmpPlayState(wmpType, wmp));
            return false;
        }

        /// <summary>
        /// Reads the current media's duration in seconds and releases the media wrapper once;
        /// returns 0 when there is no media or the read fails.
        /// </summary>
        private static double GetWmpDurationSeconds(Type wmpType, object wmp)
        {
            try
            {
                object media = wmpType.InvokeMember(
                    "currentMedia",
                    BindingFlags.GetProperty,
                    null,
                    wmp,
                    null);
                if (media == null)
                {
                    return 0;
                }

                object duration = media.GetType().InvokeMember("duration", BindingFlags.GetProperty, null, media, null);
                TryReleaseComOnce(media);
                return Convert.ToDouble(duration);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Returns 0 when the controls or the position cannot be read, which makes atMediaEnd false
        /// for that poll.
        /// </summary>
        private static double GetWmpPositionSeconds(Type wmpType, object wmp)
        {
            try
            {
                object controls = wmpType.InvokeMember(
                    "controls",
                    BindingFlags.GetProperty,
                    null,
                    wmp,
                    null);
                if (controls == null)
                {
                    return 0;
                }

                object pos = controls.GetType().InvokeMember("currentPosition", BindingFlags.GetProperty, null, controls, null);
                return Convert.ToDouble(pos);
            }
            catch
            {
                return 0;
            }
        }

        /// <summary>
        /// Has no catch: errors reading the state propagate to the calling method's exception
        /// handling.
        /// </summary>
        private static int GetWmpPlayState(Type wmpType, object wmp)
        {
            return Convert.ToInt32(
                wmpType.InvokeMember("playState", BindingFlags.GetProperty, null, wmp, null));
        }

        /// <summary>
        /// Finds which playlist item is current by comparing normalized source URLs. It returns 0
        /// when there is only one item or no playlist, and -1 when the current media cannot be
        /// matched.
        /// </summary>
        private static int ResolveWmpPlaylistIndex(Type wmpType, object wmp, object playlist, Type playlistType, int itemCount)
        {
            if (playlist == null || playlistType == null || itemCount <= 1)
            {
                return 0;
            }

            try
            {
                object media = wmpType.InvokeMember(
                    "currentMedia",
                    BindingFlags.GetProperty,
                    null,
                    wmp,
                    null);
                if (media == null)
                {
                    return -1;
                }

                string sourceUrl = Convert.ToString(
                    media.GetType().InvokeMember("sourceURL", BindingFlags.GetProperty, null, media, null));
                TryReleaseComOnce(media);
                if (string.IsNullOrEmpty(sourceUrl))
                {
                    return -1;
                }

                for (int i = 0; i < itemCount; i++)
                {
                    object item = null;
                    try
                    {
                        // Item is tried first as a property and then as a method; an index that
                        // fails both ways is skipped.
                        item = playlistType.InvokeMember(
                            "Item",
                            BindingFlags.GetProperty,
                            null,
                            playlist,
                            new object[] { i });
                    }
                    catch
                    {
                        try
                        {
                            item = playlistType.InvokeMember(
                                "Item",
                                BindingFlags.InvokeMethod,
                                null,
                                playlist,
                                new object[] { i });
                        }
                        catch
                        {
                            continue;
                        }
                    }

                    if (item == null)
                    {
                        continue;
                    }

                    string itemUrl = Convert.ToString(
                        item.GetType().InvokeMember("sourceURL", BindingFlags.GetProperty, null, item, null));
                    bool match = !string.IsNullOrEmpty(itemUrl) 
                                 && string.Equals(NormalizeMediaUrl(itemUrl), NormalizeMediaUrl(sourceUrl), StringComparison.OrdinalIgnoreCase);
                    // Each enumerated item is released once after its URL is read, whether or not
                    // it matched.
                    TryReleaseComOnce(item);
                    if (match)
                    {
                        return i;
                    }
                }
            }
            catch
            {
                return -1;
            }

            return -1;
        }

        /// <summary>
        /// Brings file: URIs and plain paths to the same absolute local form so a playlist entry
        /// and the current media compare equal; if conversion throws, the trimmed input is
        /// returned.
        /// </summary>
        private static string NormalizeMediaUrl(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return string.Empty;
            }

            try
            {
                if (url.StartsWith("file:", StringComparison.OrdinalIgnoreCase))
                {
                    return Path.GetFullPath(new Uri(url).LocalPath);
                }
                return Path.GetFullPath(url);
            }
            catch
            {
                return url.Trim();
            }
        }

        /// <summary>
        /// Final release, used only for the shared player, which this class created and owns
        /// outright.
        /// </summary>
        private static void ReleaseComObject(object com)
        {
            if (com == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(com))
                {
                    Marshal.FinalReleaseComObject(com);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// 枚举媒体等临时 COM 对象只 Release 一次。
        /// 禁止 while(Release>0)：COM 单例 RCW 的 RefCount 仍大于 0，会反复打 Object released 日志。
        /// </summary>
        private static void TryReleaseComOnce(object com)
        {
            if (com == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(com))
                {
                    Marshal.ReleaseComObject(com);
                }
            }
            catch
            {
                // ignore
            }
        }

        /// <summary>
        /// Returns the 8.3 form of the path, or null when the call fails. A result of rc ≥ capacity
        /// means the buffer was too small, so that case also returns null.
        /// </summary>
        private static string TryGetShortPath(string longPath)
        {
            try
            {
                var sb = new StringBuilder(512);
                int rc = GetShortPathName(longPath, sb, sb.Capacity);
                if (rc > 0 && rc < sb.Capacity)
                {
                    string shortPath = sb.ToString();
                    if (!string.IsNullOrEmpty(shortPath))
                    {
                        return shortPath;
                    }
                }
            }
            catch
            {
                // ignore
            }
            return null;
        }

        /// <summary>
        /// Returns MCI's text for an error code, used only in log messages; an empty string when no
        /// text is available.
        /// </summary>
        private static string GetMciErrorText(int errorCode)
        {
            try
            {
                var sb = new StringBuilder(256);
                // A nonzero return means success, and then the buffer holds the message.
                if (mciGetErrorString(errorCode, sb, sb.Capacity) != 0)
                {
                    return sb.ToString();
                }
            }
            catch
            {
                // ignore
            }
            return string.Empty;
        }

        /// <summary>
        /// CharSet.Unicode makes the runtime bind to the wide-character export of each function.
        /// </summary>
        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciSendString(string command, StringBuilder buffer, int bufferSize, IntPtr hwndCallback);

        [DllImport("winmm.dll", CharSet = CharSet.Unicode)]
        private static extern int mciGetErrorString(int errorCode, StringBuilder buffer, int bufferSize);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int GetShortPathName(string longPath, StringBuilder shortPath, int bufferSize);
    }
}
