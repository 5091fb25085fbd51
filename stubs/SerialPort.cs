// Stand-in for a Windows COM port with a Parallax RFID reader on it, for machines that have neither.
// It is compiled beside src/ParallaxRFID.cs into the example and the tests, where it takes the
// place of System.dll's SerialPort, and has only the members that ParallaxRFID calls.
// The ports that exist are the names in the SERIAL_PORTS setting (comma-separated). While a port is
// open, each non-empty line of the console's standard input is a card held to the reader, and what is
// written to the port goes to the console's standard output.
namespace System.IO.Ports
{
    using System;
    using System.IO;
    using System.Text;
    using System.Threading;

    class SerialPort : IDisposable
    {
        string portName;
        int baudRate;
        Parity parity = Parity.None;
        StopBits stopBits = StopBits.One;
        Handshake handshake = Handshake.None;
        int dataBits = 8;
        int readTimeout = -1;
        int receivedBytesThreshold = 1;
        bool dtrEnable = false;
        int readBufferSize = 4096;
        int writeBufferSize = 2048;
        bool isOpen = false;
        StringBuilder input = new StringBuilder();

        public SerialPort(string portName, int baudRate)
        {
            this.portName = portName;
            this.baudRate = baudRate;
        }

        public event SerialPinChangedEventHandler PinChanged;
        public event SerialDataReceivedEventHandler DataReceived;
        public event SerialErrorReceivedEventHandler ErrorReceived;

        public int BaudRate
        {
            get
            {
                return baudRate;
            }
        }

        public Parity Parity
        {
            get
            {
                return parity;
            }
            set
            {
                parity = value;
            }
        }

        public StopBits StopBits
        {
            get
            {
                return stopBits;
            }
            set
            {
                stopBits = value;
            }
        }

        public Handshake Handshake
        {
            get
            {
                return handshake;
            }
            set
            {
                handshake = value;
            }
        }

        public int DataBits
        {
            get
            {
                return dataBits;
            }
            set
            {
                dataBits = value;
            }
        }

        public int ReadTimeout
        {
            get
            {
                return readTimeout;
            }
            set
            {
                readTimeout = value;
            }
        }

        public int ReceivedBytesThreshold
        {
            get
            {
                return receivedBytesThreshold;
            }
            set
            {
                receivedBytesThreshold = value;
            }
        }

        public bool DtrEnable
        {
            get
            {
                return dtrEnable;
            }
            set
            {
                dtrEnable = value;
            }
        }

        public int ReadBufferSize
        {
            get
            {
                return readBufferSize;
            }
            set
            {
                readBufferSize = value;
            }
        }

        public int WriteBufferSize
        {
            get
            {
                return writeBufferSize;
            }
            set
            {
                writeBufferSize = value;
            }
        }

        public static string[] GetPortNames()
        {
            string ports = Environment.GetEnvironmentVariable("SERIAL_PORTS");

            if (ports == null)
            {
                return new string[0];
            }

            return ports.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
        }

        public void Open()
        {
            if (isOpen)
            {
                throw new InvalidOperationException("The port is already open.");
            }

            if (Array.Exists(GetPortNames(), name => String.Equals(name, portName, StringComparison.OrdinalIgnoreCase)) == false)
            {
                throw new IOException("The port '" + portName + "' does not exist.");
            }

            isOpen = true;

            // The reader listens on the console that is standard input when the port opens.
            TextReader cards = Console.In;
            Thread reader = new Thread(() => ReadCards(cards));
            reader.IsBackground = true;
            reader.Start();
        }

        public void Close()
        {
            isOpen = false;
        }

        public void Dispose()
        {
            Close();
        }

        private void ReadCards(TextReader cards)
        {
            string line;

            while (isOpen && ((line = cards.ReadLine()) != null))
            {
                // A card shown while the port is closed or DTR is low is never sent.
                if ((line != "") && isOpen && dtrEnable)
                {
                    Arrive("\n" + line + "\r");
                }
            }
        }

        /// <summary>
        /// The reader sends data. For a test playing the device, it also stands for an event that was
        /// already on its way when the port closed.
        /// </summary>
        public void Arrive(string data)
        {
            bool enough;

            lock (input)
            {
                input.Append(data);
                enough = input.Length >= receivedBytesThreshold;
                Monitor.PulseAll(input);
            }

            if (enough && (DataReceived != null))
            {
                DataReceived(this, null);
            }
        }

        /// <summary>
        /// For a test playing the device: a pin of the line changes.
        /// </summary>
        public void ChangePin()
        {
            if (PinChanged != null)
            {
                PinChanged(this, null);
            }
        }

        /// <summary>
        /// For a test playing the device: the line reports an error.
        /// </summary>
        public void ReportLineError()
        {
            if (ErrorReceived != null)
            {
                ErrorReceived(this, null);
            }
        }

        public string ReadExisting()
        {
            if (isOpen == false)
            {
                throw new InvalidOperationException("The port is closed.");
            }

            lock (input)
            {
                string data = input.ToString();
                input.Length = 0;
                return data;
            }
        }

        public void DiscardInBuffer()
        {
            ReadExisting();
        }

        public int ReadByte()
        {
            return Take(null)[0];
        }

        public int ReadChar()
        {
            return Take(null)[0];
        }

        public string ReadLine()
        {
            return Take("\n");
        }

        public string ReadTo(string value)
        {
            return Take(value);
        }

        /// <summary>
        /// Takes the input up to the end marker, which is consumed but not returned, or one character
        /// when there is no marker. It waits up to ReadTimeout milliseconds (-1: no limit) for it.
        /// </summary>
        private string Take(string marker)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(readTimeout);

            lock (input)
            {
                while (true)
                {
                    int end = (marker == null) ? ((input.Length > 0) ? 1 : -1) : input.ToString().IndexOf(marker, StringComparison.Ordinal);

                    if (end >= 0)
                    {
                        string data = input.ToString(0, end);
                        input.Remove(0, end + ((marker == null) ? 0 : marker.Length));
                        return data;
                    }

                    int wait = (readTimeout == -1) ? Timeout.Infinite : (int)(deadline - DateTime.Now).TotalMilliseconds;

                    if ((readTimeout != -1) && (wait <= 0))
                    {
                        throw new TimeoutException("The operation has timed out.");
                    }

                    Monitor.Wait(input, wait);
                }
            }
        }

        public void Write(string text)
        {
            Console.Out.Write(text);
            Console.Out.Flush();
        }

        public void Write(byte[] buffer, int offset, int count)
        {
            Write(Encoding.ASCII.GetString(buffer, offset, count));
        }

        public void Write(char[] buffer, int offset, int count)
        {
            Write(new string(buffer, offset, count));
        }
    }
}
