// Stand-in for System.IO.Ports.SerialPort, compiled into the program in place of Mono's: Mono's
// class cannot open a pseudo-terminal (it sets the modem lines, which a pty lacks), does not
// implement ReceivedBytesThreshold and never raises DataReceived on Linux. This one opens the
// device path (a socat pty standing for the scale, printer or pole display), reads it on a
// worker thread and raises DataReceived there, as the Windows class does. Only the members the
// program calls.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    public delegate void SerialDataReceivedEventHandler(object sender, SerialDataReceivedEventArgs e);

    public class SerialDataReceivedEventArgs : EventArgs
    {
    }

    public class SerialPort : IDisposable
    {
        private readonly List<byte> _received = new List<byte>();
        private FileStream _reader;
        private FileStream _writer;

        public SerialPort()
        {
            BaudRate = 9600;
            DataBits = 8;
            Encoding = Encoding.ASCII;
            NewLine = "\n";
        }

        public event SerialDataReceivedEventHandler DataReceived;

        public string PortName { get; set; }
        /// <summary>
        /// BaudRate, Parity, StopBits, DataBits, Handshake, ReadTimeout and WriteTimeout are only
        /// stored in this stub and never applied to the device, unlike System.IO.Ports, which
        /// configures the port with them on Open.
        /// </summary>
        public int BaudRate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public int DataBits { get; set; }
        public Handshake Handshake { get; set; }
        public int ReadTimeout { get; set; }
        public int WriteTimeout { get; set; }
        public int ReceivedBytesThreshold { get; set; }
        public Encoding Encoding { get; set; }
        public string NewLine { get; set; }
        public bool IsOpen { get { return _writer != null; } }
        public Stream BaseStream { get { return _writer; } }

        public int BytesToRead
        {
            get { lock (_received) { return _received.Count; } }
        }

        public static string[] GetPortNames()
        {
            return new[] { "ttyS*", "ttyUSB*", "ttyACM*" }.SelectMany(p => Directory.GetFiles("/dev", p)).ToArray();
        }

        public void Open()
        {
            if (IsOpen)
            {
                throw new InvalidOperationException("The port is already open.");
            }
            _reader = new FileStream(PortName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite, 1);
            _writer = new FileStream(PortName, FileMode.Open, FileAccess.Write, FileShare.ReadWrite, 1);
            var reader = _reader;
            new Thread(() => ReadLoop(reader)) { IsBackground = true, Name = "SerialPort " + PortName }.Start();
        }

        private void ReadLoop(FileStream reader)
        {
            var buffer = new byte[4096];
            try
            {
                int n;
                while ((n = reader.Read(buffer, 0, buffer.Length)) > 0 && reader == _reader)
                {
                    lock (_received)
                    {
                        _received.AddRange(buffer.Take(n));
                    }
                    // DataReceived fires after every read here, whatever ReceivedBytesThreshold
                    // holds; System.IO.Ports waits until that many bytes are buffered.
                    DataReceived?.Invoke(this, new SerialDataReceivedEventArgs());
                }
            }
            catch (Exception)
            {
                // The port was closed or the device went away.
            }
        }

        public string ReadExisting()
        {
            lock (_received)
            {
                string text = Encoding.GetString(_received.ToArray());
                _received.Clear();
                return text;
            }
        }

        public void Write(string text)
        {
            byte[] data = Encoding.GetBytes(text);
            Write(data, 0, data.Length);
        }

        public void WriteLine(string text)
        {
            Write(text + NewLine);
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            if (!IsOpen)
            {
                throw new InvalidOperationException("The port is closed.");
            }
            _writer.Write(buffer, offset, count);
            _writer.Flush();
        }

        public void DiscardInBuffer()
        {
            lock (_received)
            {
                _received.Clear();
            }
        }

        /// <summary>
        /// Empty in this stub, where Write flushes at once; System.IO.Ports discards the driver's
        /// transmit buffer.
        /// </summary>
        public void DiscardOutBuffer()
        {
        }

        public void Close()
        {
            var reader = _reader;
            var writer = _writer;
            _reader = null;
            _writer = null;
            reader?.Dispose();
            writer?.Dispose();
        }

        public void Dispose()
        {
            Close();
        }
    }
}
