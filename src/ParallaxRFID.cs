/*
 * Wraps one serial port, set to 2400 baud, 8 data bits, no parity, one stop bit, no handshake and
 * DTR on, so callers can read from and write to an RFID reader and get its data through events.
 * The usual order is InitializeCommunicationPort (or a port-name constructor), then
 * OpenCommunicationPort, then reads, writes or the RFID_DataReceived event, then
 * CloseCommunicationPort and Dispose. Two flags, initialized and portOpen, gate most public
 * methods. Failures found by these checks are reported through RFID_ClassException or
 * RFID_ClassWarning and a false, 0 or empty return, not by throwing. Incoming data, pin changes
 * and port errors from the SerialPort are relayed as the RFID_ events.
 */
namespace RFID_Library
{
    using System;
    using System.Windows.Forms;
    using System.IO.Ports;

    class ParallaxRFID : IDisposable
    {
        /// <summary>
        /// Holds the trimmed name from the last InitializeCommunicationPort call, and keeps it even
        /// when that name then fails validation.
        /// </summary>
        string portName = "";
        /// <summary>
        /// Stored only. The port's actual timeout comes from the readTimeout argument of
        /// InitializeCommunicationPort, so changing ReadTimeout later does not affect a port that
        /// already exists.
        /// </summary>
        int readTimeout = 3000;
        /// <summary>
        /// Tracks opening and closing done through OpenCommunicationPort and
        /// CloseCommunicationPort. It is never read back from the SerialPort.
        /// </summary>
        bool portOpen = false;
        /// <summary>
        /// True from a successful InitializeCommunicationPort until ReleaseCommunicationPort; while
        /// true, communicationPort holds the configured port.
        /// </summary>
        bool initialized = false;
        
        /// <summary>
        /// Leaves the object uninitialized, so InitializeCommunicationPort must be called before
        /// the port can be opened.
        /// </summary>
        public ParallaxRFID()
        {
            ReadTimeout = 3000;
        }

        /// <summary>
        /// Records the timeout only. No port is created, and a later InitializeCommunicationPort
        /// call applies its own timeout argument instead.
        /// </summary>
        public ParallaxRFID(int readTimeout)
        {
            ReadTimeout = readTimeout;
        }

        public ParallaxRFID(string portName)
        {
            initialized = InitializeCommunicationPort(portName, 3000);

            // No handler can have subscribed to RFID_ClassException while the constructor is still
            // running, so callers learn of a failure only by checking Initialized afterwards.
            if (!Initialized)
            {
                OnException("The system was not initialized.");
            }
        }

        public ParallaxRFID(string portName, int readTimeout)
        {
            initialized = InitializeCommunicationPort(portName, readTimeout);

            // As with the single-argument constructor, check Initialized after construction.
            if (!Initialized)
            {
                OnException("The system was not initialized.");
            }
        }

        /// <summary>
        /// The finalizer leaves the port alone: by then the SerialPort may already have been
        /// finalized, and it releases its own handle.
        /// </summary>
        ~ParallaxRFID()
        {
            Dispose(false);
        }

        public bool Initialized
        {
            get
            {
                return initialized;
            }
        }

        public bool PortIsOpen
        {
            get
            {
                return portOpen;
            }
        }

        /// <summary>
        /// Exposes the wrapped SerialPort itself, which is null until initialization and again
        /// after release. Opening or closing it directly bypasses the portOpen flag.
        /// </summary>
        public SerialPort CommunicationPort
        {
            get
            {
                return communicationPort;
            }
        }

        /// <summary>
        /// Builds and configures a new SerialPort but does not open it. A port that is already
        /// initialized is released first, which flushes and closes it if it is open. The name is
        /// trimmed and then must be non-empty, must start with COM in any case, and must match one
        /// of SerialPort.GetPortNames ignoring case. For example, " com3 " becomes "com3" and is
        /// accepted when the system lists COM3. On any failure it reports, returns false and leaves
        /// initialized false.
        /// </summary>
        public bool InitializeCommunicationPort(string portName, int readTimeout)
        {
            if (Initialized == true)
            {
                ReleaseCommunicationPort();
            }

            //Verify the port parameters
            this.PortName = (portName == null) ? null : portName.Trim();

            if ((this.PortName == null) || (this.PortName == ""))
            {
                OnException("Please specify a communication port name before continuing.");
                return false;
            }

            if (this.PortName.StartsWith("COM", StringComparison.OrdinalIgnoreCase) == false)
            {
                OnException("Invalid communication port name specified.");
                return false;
            }

            if (ValidComPort(this.PortName) == false)
            {
                OnException("The communication port specified was not found.");
                return false;
            }

            // Baud rate is fixed at 2400. The settings below complete the 8N1 frame with no flow
            // control.
            communicationPort = new SerialPort(PortName, 2400);

            communicationPort.Parity = Parity.None;
            communicationPort.StopBits = StopBits.One;
            communicationPort.Handshake = Handshake.None;
            communicationPort.ReadTimeout = readTimeout;
            // A threshold of 1 lets DataReceived fire as soon as any byte is available.
            communicationPort.ReceivedBytesThreshold = 1;
            communicationPort.DataBits = 8;
            communicationPort.DtrEnable = true;

            // Attach the events and delegates
            communicationPort.PinChanged += new SerialPinChangedEventHandler(communicationPort_PinChanged);
            // Each call builds a fresh SerialPort, so these handlers are never attached twice to
            // the same port.
            communicationPort.DataReceived += new SerialDataReceivedEventHandler(communicationPort_DataReceived);
            communicationPort.ErrorReceived += new SerialErrorReceivedEventHandler(communicationPort_ErrorReceived);

            this.ReadTimeout = readTimeout;

            initialized = true;
            return true;
        }

        /// <summary>
        /// Returns the object to the uninitialized state. Flushing comes before closing because
        /// FlushDataBuffer acts only while the port is open. Called from
        /// InitializeCommunicationPort and from Dispose(true).
        /// </summary>
        private void ReleaseCommunicationPort()
        {
            if (Initialized != true)
            {
                return;
            }
            
            if (PortIsOpen)
            {
                FlushDataBuffer();
                CloseCommunicationPort();
            }

            if (communicationPort != null)
            {
                communicationPort.Dispose();
                communicationPort = null;
            }

            initialized = false;
        }

        /// <summary>
        /// Returns false when uninitialized, already open, or when SerialPort.Open throws. portOpen
        /// becomes true only after Open succeeds.
        /// </summary>
        public bool OpenCommunicationPort()
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return false;
            }
            
            if (PortIsOpen)
            {
                OnWarning("The communication port is already open.");
                return false;
            }

            try
            {
                communicationPort.Open();
                portOpen = true;
            }
            catch (Exception exc)
            {
                OnException("Unable to open the communication port " + PortName + "\r\nMessage: " + exc.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Mirrors OpenCommunicationPort: returns false when uninitialized or already closed, and
        /// clears portOpen only after Close succeeds.
        /// </summary>
        public bool CloseCommunicationPort()
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return false;
            }
            
            if (PortIsOpen == false)
            {
                OnWarning("The communication port is already closed.");
                return false;
            }

            try
            {
                communicationPort.Close();
                portOpen = false;
            }
            catch (Exception exc)
            {
                OnException("Unable to close the communication port " + PortName + "\r\nMessage: " + exc.Message);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Compares upper-cased names, so "com3" matches a listed "COM3". If GetPortNames returns
        /// no ports, every name is rejected.
        /// </summary>
        private bool ValidComPort(string portName)
        {
            // Checks the input port name to ensure a valid port exists.
            string[] validPorts = SerialPort.GetPortNames();

            for (int x = 0; x < validPorts.Length; x++)
            {
                if (validPorts[x].ToUpper() == portName.ToUpper())
                {
                    return true;
                }
            }

            return false;
        }

        public string PortName
        {
            get
            {
                return portName;
            }
            set
            {
                portName = value;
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

        /// <summary>
        /// DTREnabled, ReadBufferSize and WriteBufferSize pass straight through to the SerialPort
        /// when one exists. Before initialization or after release, the getters return false or 0
        /// and the setters do nothing.
        /// </summary>
        public bool DTREnabled
        {
            get
            {
                if (communicationPort != null)
                {
                    return communicationPort.DtrEnable;
                }

                return false;
            }
            set
            {
                if (communicationPort != null)
                {
                    communicationPort.DtrEnable = value;
                }
            }
        }

        public int ReadBufferSize
        {
            get
            {
                if (communicationPort != null)
                {
                    return communicationPort.ReadBufferSize;
                }

                return 0;
            }
            set
            {
                if (communicationPort != null)
                {
                    communicationPort.ReadBufferSize = value;
                }
            }
        }

        public int WriteBufferSize
        {
            get
            {
                if (communicationPort != null)
                {
                    return communicationPort.WriteBufferSize;
                }

                return 0;
            }
            set
            {
                if (communicationPort != null)
                {
                    communicationPort.WriteBufferSize = value;
                }
            }
        }

        /// <summary>
        /// First drains input already received, then discards whatever the driver still holds, so
        /// the next read starts with fresh data. When the port is closed it does nothing and gives
        /// no warning.
        /// </summary>
        public void FlushDataBuffer()
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return;
            }
            
            if ((communicationPort != null) && (PortIsOpen == true))
            {
                communicationPort.ReadExisting();
                communicationPort.DiscardInBuffer();
            }

            return;
        }

        /// <summary>
        /// The read methods share one pattern. They report and return 0 or an empty string when
        /// uninitialized, return the same value silently when the port is closed, and otherwise
        /// call the SerialPort directly, so its exceptions (such as a TimeoutException after
        /// ReadTimeout milliseconds) reach the caller. A returned 0 therefore cannot be told apart
        /// from a real zero byte.
        /// </summary>
        public int ReadByte()
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return 0;
            }

            if ((communicationPort != null) && (PortIsOpen == true))
            {
                return communicationPort.ReadByte();
            }

            return 0;
        }

        public int ReadChar()
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return 0;
            }

            if ((communicationPort != null) && (PortIsOpen == true))
            {
                return communicationPort.ReadChar();
            }

            return 0;
        }

        public string ReadExisting()
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return "";
            }

            if ((communicationPort != null) && (PortIsOpen == true))
            {
                return communicationPort.ReadExisting();
            }

            return "";
        }

        /// <summary>
        /// Blocks until the port's NewLine sequence arrives or the port's timeout passes; ReadTo
        /// does the same for the given value.
        /// </summary>
        public string ReadLine()
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return "";
            }

            if ((communicationPort != null) && (PortIsOpen == true))
            {
                return communicationPort.ReadLine();
            }

            return "";
        }

        public string ReadTo(string value)
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return "";
            }

            if ((communicationPort != null) && (PortIsOpen == true))
            {
                return communicationPort.ReadTo(value);
            }

            return "";
        }

        /// <summary>
        /// When the port is closed, writes are dropped without any event. Only the uninitialized
        /// case is reported.
        /// </summary>
        public void WriteData(string data)
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return;
            }

            if ((communicationPort != null) && (PortIsOpen == true))
            {
                communicationPort.Write(data);
            }
        }

        /// <summary>
        /// offset and count are passed to SerialPort.Write exactly as given.
        /// </summary>
        public void WriteData(byte[] data, int offset, int count)
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return;
            }

            if ((communicationPort != null) && (PortIsOpen == true))
            {
                communicationPort.Write(data, offset, count);
            }
        }

        public void WriteData(char[] data, int offset, int count)
        {
            if (Initialized != true)
            {
                OnException("The system is not initialized; Please initialize the system before continuing.");
                return;
            }

            if ((communicationPort != null) && (PortIsOpen == true))
            {
                communicationPort.Write(data, offset, count);
            }
        }

        /// <summary>
        /// The pin and its state in e are not forwarded, so subscribers learn only that some pin
        /// changed.
        /// </summary>
        private void communicationPort_PinChanged(object sender, SerialPinChangedEventArgs e)
        {
            OnPinChanged();
        }

        /// <summary>
        /// Runs on the thread the SerialPort raises its events on, not the caller's thread, so
        /// RFID_DataReceived subscribers run there too. A null from ReadExistingFrom means the port
        /// was closed, and nothing is raised; an empty string is still passed on.
        /// </summary>
        private void communicationPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            string data = ReadExistingFrom(sender);

            if (data != null)
            {
                OnDataReceived(data);
            }
        }

        /// <summary>
        /// The string handed to RFID_PortError is whatever input was buffered, not the error type
        /// carried in e, and it may be empty.
        /// </summary>
        private void communicationPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            string data = ReadExistingFrom(sender);

            if (data != null)
            {
                OnPortError(data);
            }
        }

        /// <summary>
        /// Reads what is buffered on the port that raised an event. The port is taken from sender,
        /// because another thread may have released or replaced it since the event was raised. Once
        /// that port has been closed, and its pending input with it, this returns null.
        /// </summary>
        private string ReadExistingFrom(object sender)
        {
            // Only InvalidOperationException is caught here; any other exception from ReadExisting
            // propagates out of the event handler.
            try
            {
                return ((SerialPort)sender).ReadExisting();
            }
            catch (InvalidOperationException)
            {
                return null;
            }
        }

        /// <summary>
        /// Each On method raises its event only when at least one handler is attached, so with no
        /// subscribers the messages are dropped.
        /// </summary>
        protected void OnPinChanged()
        {
            if (RFID_PinChanged != null)
            {
                RFID_PinChanged();
            }
        }

        protected void OnPortError(string data)
        {
            if (RFID_PortError != null)
            {
                RFID_PortError(data);
            }
        }

        protected void OnDataReceived(string data)
        {
            if (RFID_DataReceived != null)
            {
                RFID_DataReceived(data);
            }
        }

        protected void OnWarning(string data)
        {
            if (RFID_ClassWarning != null)
            {
                RFID_ClassWarning(data);
            }
        }

        protected void OnException(string data)
        {
            if (RFID_ClassException != null)
            {
                RFID_ClassException(data);
            }
        }

        /// <summary>
        /// Every event except RFID_PinChanged carries one string: received text for data and port
        /// errors, and a message for warnings and exceptions.
        /// </summary>
        public event PortErrorDelegate RFID_PortError;
        public event PinChangedDelegate RFID_PinChanged;
        public event DataReceivedDelegate RFID_DataReceived;
        public event ClassWarningDelegate RFID_ClassWarning;
        public event ClassExceptionDelegate RFID_ClassException;

        public delegate void PortErrorDelegate(string data);
        public delegate void PinChangedDelegate();
        public delegate void DataReceivedDelegate(string data);
        public delegate void ClassWarningDelegate(string data);
        public delegate void ClassExceptionDelegate(string data);

        /// <summary>
        /// Releases the port and suppresses finalization, since nothing is left for the finalizer
        /// to do.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private bool disposed = false;
        private SerialPort communicationPort = null;

        /// <summary>
        /// Only a call coming from Dispose releases the port; the finalizer path just marks the
        /// object disposed. Because disposed is checked first, repeated Dispose calls do nothing
        /// further.
        /// </summary>
        private void Dispose(bool bDisposing)
        {
            if (!this.disposed && bDisposing)
            {
                ReleaseCommunicationPort();
            }

            disposed = true;
        }
    }
}
