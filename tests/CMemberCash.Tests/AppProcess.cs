/*
 * Runs the program as a child mono process in a fresh temporary folder and drives it through its
 * standard input and output, with SerialDevice providing a socat pseudo-terminal for it to open as
 * a device. An output handler appends each stdout line to a shared list under its lock and pulses
 * waiters, and WaitFor hands out each line at most once by recording its index, so Call pairs a
 * typed command with the next unanswered result line. Start must run before Call, WaitFor or
 * WaitForExit, which use the process it creates. Dispose kills the process and deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;

namespace CMemberCash.Tests
{
    /// <summary>
    /// The program run as the user runs it: mono CMemberCash.exe in a folder of its own (its
    /// logs, Updatefile and wwwroot), the page console on standard input. Needs the stand-ins of
    /// stubs/services.sh and a display.
    /// </summary>
    sealed class AppProcess : IDisposable
    {
        /// <summary>
        /// A console answer is a line that starts with "{", "error", "status ", "location: " or
        /// "not intercepted", or that is exactly "undefined" or an integer; "-12" matches, while
        /// "12a" does not, because of the $ anchor.
        /// </summary>
        private static readonly Regex ResultLine = new Regex(@"^(\{|undefined$|-?\d+$|error|status |location: |not intercepted)");
        private readonly List<string> _lines = new List<string>();
        /// <summary>
        /// Indexes into _lines already returned by WaitFor; lines are never removed, so these
        /// indexes stay valid.
        /// </summary>
        private readonly HashSet<int> _taken = new HashSet<int>();
        private readonly System.Text.StringBuilder _errors = new System.Text.StringBuilder();
        private Process _process;

        public readonly string Dir = Path.Combine(Path.GetTempPath(), "cmc-" + Guid.NewGuid().ToString("N"));

        public AppProcess()
        {
            string bin = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Dir, "Updatefile"));
            // File.Copy throws if any listed file is missing from the test's output folder.
            var files = new[] { "CMemberCash.exe", "CMemberCash.exe.config", "CMemberCashEntity.dll", "CefSharp.dll", "MQTTnet.dll", "Newtonsoft.Json.dll" }
                .Concat(Directory.GetFiles(bin, "lib*.so").Select(Path.GetFileName));
            foreach (string file in files)
            {
                File.Copy(Path.Combine(bin, file), Path.Combine(Dir, file));
            }
            File.WriteAllText(Path.Combine(Dir, "Updatefile", "version.txt"), "0");
        }

        /// <summary>The server stand-in's data folder (stubs/server/data).</summary>
        public static string ServerData
        {
            get
            {
                // Walks up from the test binaries' folder to the first ancestor holding
                // CMemberCash.slnx, which must exist above them.
                var dir = new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory);
                while (!File.Exists(Path.Combine(dir.FullName, "CMemberCash.slnx")))
                {
                    dir = dir.Parent;
                }
                return Path.Combine(dir.FullName, "stubs", "server", "data");
            }
        }

        public AppProcess Start()
        {
            var psi = new ProcessStartInfo("mono", "CMemberCash.exe")
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            // Asks Mono to map Windows-style paths (backslashes, letter case) onto the files on
            // disk.
            psi.EnvironmentVariables["MONO_IOMAP"] = "all";
            _process = Process.Start(psi);
            _process.OutputDataReceived += (s, e) =>
            {
                // A null Data marks the end of the stream and is not stored.
                if (e.Data == null)
                {
                    return;
                }
                lock (_lines)
                {
                    _lines.Add(e.Data);
                    // Wakes every WaitFor blocked in Monitor.Wait so that it rescans the list.
                    Monitor.PulseAll(_lines);
                }
            };
            // Standard error is only accumulated; no waiter is pulsed for it.
            _process.ErrorDataReceived += (s, e) => { lock (_errors) { _errors.AppendLine(e.Data); } };
            // Both handlers are attached before reading begins, so no early line is missed.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            return this;
        }

        /// <summary>Types a line at the page console and returns what it answers.</summary>
        public string Call(string line)
        {
            _process.StandardInput.WriteLine(line);
            _process.StandardInput.Flush();
            // Any earlier untaken line that also matches ResultLine is returned before this
            // command's own answer.
            return WaitFor(l => ResultLine.IsMatch(l));
        }

        /// <summary>The first output line not taken yet that matches.</summary>
        public string WaitFor(Func<string, bool> match, int seconds = 60)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            lock (_lines)
            {
                while (true)
                {
                    // Each wake rescans from the start, so the earliest untaken matching line
                    // wins.
                    for (int i = 0; i < _lines.Count; i++)
                    {
                        if (!_taken.Contains(i) && match(_lines[i]))
                        {
                            _taken.Add(i);
                            return _lines[i];
                        }
                    }
                    TimeSpan left = end - DateTime.UtcNow;
                    // Monitor.Wait releases the lock while waiting and returns false on timeout;
                    // left is recomputed each pass, so with seconds = 60 and a pulse after 10 s
                    // the next wait lasts at most about 50 s.
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_lines, left))
                    {
                        throw new TimeoutException("no matching line; output:\n" + string.Join("\n", _lines));
                    }
                }
            }
        }

        public string WaitFor(string text, int seconds = 60)
        {
            // Case-sensitive substring match.
            return WaitFor(l => l.Contains(text), seconds);
        }

        /// <summary>All output lines up to now.</summary>
        public string Output
        {
            get { lock (_lines) { return string.Join("\n", _lines); } }
        }

        /// <summary>All standard error lines up to now.</summary>
        public string ErrorOutput
        {
            get { lock (_errors) { return _errors.ToString(); } }
        }

        public bool WaitForExit(int seconds)
        {
            // Returns false if the process is still running after that many seconds.
            return _process.WaitForExit(seconds * 1000);
        }

        /// <summary>A file of the program's folder, or "" while it is missing.</summary>
        public string Read(string relativePath)
        {
            string path = Path.Combine(Dir, relativePath);
            if (!File.Exists(path))
            {
                // A missing file reads as "", so WaitForFile keeps polling until the file appears.
                return "";
            }
            // FileShare.ReadWrite allows opening a file that the program still holds open for
            // writing.
            using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var sr = new StreamReader(fs))
            {
                return sr.ReadToEnd();
            }
        }

        /// <summary>Waits until a file of the program's folder holds the text.</summary>
        public string WaitForFile(string relativePath, string text, int seconds = 60)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            string content;
            // Polls every 100 ms; the deadline is checked only after a failed read, so even
            // seconds = 0 reads the file once.
            while (!(content = Read(relativePath)).Contains(text))
            {
                if (DateTime.UtcNow > end)
                {
                    throw new TimeoutException(relativePath + " lacks " + text + ":\n" + content);
                }
                Thread.Sleep(100);
            }
            return content;
        }

        public void Stop()
        {
            // Does nothing before Start or after the process has exited; otherwise it kills the
            // process and waits up to 5 s.
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
                _process.WaitForExit(5000);
            }
        }

        public void Dispose()
        {
            Stop();
            try
            {
                // An IOException, such as a file still in use, leaves the folder behind instead of
                // failing the test.
                Directory.Delete(Dir, true);
            }
            catch (IOException)
            {
            }
        }
    }

    /// <summary>A serial device: one end of a socat pty whose other end is this object.</summary>
    sealed class SerialDevice : IDisposable
    {
        private readonly Process _socat;
        private readonly List<byte> _received = new List<byte>();

        /// <summary>
        /// socat creates a symbolic link to its pseudo-terminal at this path.
        /// </summary>
        public readonly string Path = "/tmp/cmc-tty-" + Guid.NewGuid().ToString("N").Substring(0, 8);

        public SerialDevice()
        {
            // The pty end is raw and does not echo, so what the program writes is not sent back to
            // it; STDIO ties the other end to socat's standard input and output.
            _socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + Path + " STDIO")
            {
                UseShellExecute = false,
                RedirectStandardInput = true,
                RedirectStandardOutput = true
            });
            var output = _socat.StandardOutput.BaseStream;
            // Collects everything the program writes to the device until socat's output closes.
            new Thread(() =>
            {
                var buffer = new byte[256];
                int n;
                while ((n = output.Read(buffer, 0, buffer.Length)) > 0)
                {
                    lock (_received)
                    {
                        _received.AddRange(buffer.Take(n));
                        Monitor.PulseAll(_received);
                    }
                }
            }) { IsBackground = true }.Start();
            // Waits up to 50 × 100 ms = 5 s for the link to appear, and carries on without error
            // if it never does.
            for (int i = 0; i < 50 && !File.Exists(Path); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>Sends bytes as the device does.</summary>
        public void Write(string text)
        {
            _socat.StandardInput.Write(text);
            // Flushing sends the text to socat at once instead of leaving it in the writer's
            // buffer.
            _socat.StandardInput.Flush();
        }

        /// <summary>Waits for what the program sent to the device, at least count bytes.</summary>
        public byte[] Read(int count, int seconds = 10)
        {
            DateTime end = DateTime.UtcNow.AddSeconds(seconds);
            lock (_received)
            {
                // Bytes are never removed, so count is cumulative: after 5 bytes and then 3 more,
                // Read(8) returns all 8 of them; on timeout, whatever has arrived is returned
                // without an exception.
                while (_received.Count < count)
                {
                    TimeSpan left = end - DateTime.UtcNow;
                    if (left <= TimeSpan.Zero || !Monitor.Wait(_received, left))
                    {
                        break;
                    }
                }
                return _received.ToArray();
            }
        }

        public void Dispose()
        {
            try
            {
                // Kill throws InvalidOperationException once socat has already exited, and that
                // case is ignored.
                _socat.Kill();
            }
            catch (InvalidOperationException)
            {
            }
        }
    }
}
