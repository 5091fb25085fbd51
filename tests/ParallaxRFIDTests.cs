/*
 * Tests drive ParallaxRFID against the SerialPort class in stubs/SerialPort.cs. That class treats
 * the names in SERIAL_PORTS as existing ports. Once a port opens, it turns each non-empty line of
 * standard input into "\n" + line + "\r" arriving on the port, and it writes port output to the
 * console. The constructor resets the shared setting and input and collects reported messages in
 * two lists, and Dispose releases the reader and restores console output. Open feeds the cards
 * before opening, and WaitUntil polls for results that the background card thread produces.
 */
namespace RFID_Library.Tests
{
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.IO.Ports;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using Xunit;

    /// <summary>
    /// Each test drives ParallaxRFID on the stand-in port COM3 (stubs/SerialPort.cs). The tests share
    /// the console and the SERIAL_PORTS setting, so they stand in one class, which xunit runs one test
    /// at a time.
    /// </summary>
    public class ParallaxRFIDTests : IDisposable
    {
        /// <summary>
        /// Message the tests expect from each call made before the port is initialized.
        /// </summary>
        const string NotInitialized = "The system is not initialized; Please initialize the system before continuing.";

        ParallaxRFID reader = new ParallaxRFID();
        List<string> exceptions = new List<string>();
        List<string> warnings = new List<string>();
        /// <summary>
        /// Kept so that Dispose can undo the redirect made by the WriteData test.
        /// </summary>
        TextWriter console = Console.Out;

        public ParallaxRFIDTests()
        {
            // Reset for every test, because one test clears it. Empty input lets the card thread
            // end at once when no cards are given.
            Environment.SetEnvironmentVariable("SERIAL_PORTS", "COM3");
            Console.SetIn(new StringReader(""));
            reader.RFID_ClassException += new ParallaxRFID.ClassExceptionDelegate(exceptions.Add);
            reader.RFID_ClassWarning += new ParallaxRFID.ClassWarningDelegate(warnings.Add);
        }

        public void Dispose()
        {
            reader.Dispose();
            Console.SetOut(console);
        }

        /// <summary>
        /// Sets up and opens COM3 with the given cards held to the reader; a threshold above a tag's
        /// length keeps what arrives in the buffer for reads on demand.
        /// </summary>
        void Open(string cards, int receivedBytesThreshold)
        {
            // Must come before opening, because the port takes Console.In at the moment it opens.
            Console.SetIn(new StringReader(cards));
            Assert.True(reader.InitializeCommunicationPort("COM3", 1000));
            // The port raises DataReceived only once its buffer holds at least this many
            // characters. A tag is 12 characters, so 1 raises the event for each tag, while 100
            // keeps even two tags (24 characters) buffered.
            reader.CommunicationPort.ReceivedBytesThreshold = receivedBytesThreshold;
            Assert.True(reader.OpenCommunicationPort());
        }

        [Fact]
        public void InitializeCommunicationPortChecksTheNameAndSetsUpThePort()
        {
            // The lowercase name is accepted. The asserts below pin the settings the port gets:
            // 2400 baud, 8 data bits, no parity, one stop bit, no handshake and DTR on. Without
            // DTR the port sends no cards.
            Assert.True(reader.InitializeCommunicationPort("com3", 1500));
            SerialPort port = reader.CommunicationPort;
            Assert.Equal(2400, port.BaudRate);
            Assert.Equal(8, port.DataBits);
            Assert.Equal(Parity.None, port.Parity);
            Assert.Equal(StopBits.One, port.StopBits);
            Assert.Equal(Handshake.None, port.Handshake);
            Assert.True(port.DtrEnable);
            Assert.Equal(1500, port.ReadTimeout);

            // Blank and null names give the same message, LPT1 gives an invalid-name message, and
            // COM4 is not in SERIAL_PORTS. No failed call leaves the reader initialized.
            Assert.False(reader.InitializeCommunicationPort("  ", 1000));
            Assert.False(reader.Initialized);
            Assert.False(reader.InitializeCommunicationPort(null, 1000));
            Assert.False(reader.InitializeCommunicationPort("LPT1", 1000));
            Assert.False(reader.InitializeCommunicationPort("COM4", 1000));
            Assert.False(reader.Initialized);
            Assert.Equal(new string[] {
                "Please specify a communication port name before continuing.",
                "Please specify a communication port name before continuing.",
                "Invalid communication port name specified.",
                "The communication port specified was not found." }, exceptions);
        }

        [Fact]
        public void OpenAndCloseReportWhatCannotBeDone()
        {
            Assert.False(reader.OpenCommunicationPort());
            Assert.Equal(NotInitialized, exceptions[0]);

            Open("", 1);
            Assert.True(reader.PortIsOpen);
            Assert.False(reader.OpenCommunicationPort());
            Assert.True(reader.CloseCommunicationPort());
            Assert.False(reader.PortIsOpen);
            Assert.False(reader.CloseCommunicationPort());
            Assert.Equal(new string[] { "The communication port is already open.", "The communication port is already closed." }, warnings);

            // With no ports listed, the port's Open throws IOException, which the reader reports
            // as a failure to open COM3.
            Environment.SetEnvironmentVariable("SERIAL_PORTS", null);
            Assert.False(reader.OpenCommunicationPort());
            Assert.False(reader.PortIsOpen);
            Assert.StartsWith("Unable to open the communication port COM3", exceptions[1]);
        }

        [Fact]
        public void DataReceivedHandsOverEachTag()
        {
            StringBuilder received = new StringBuilder();
            reader.RFID_DataReceived += delegate(string data)
            {
                lock (received)
                {
                    received.Append(data);
                }
            };

            // Two cards arrive as two 12-character tags, which is why the wait is for 24
            // characters.
            Open("0415AB3C7F\n0F0302A1B5\n", 1);
            WaitUntil(() => received.Length >= 24);
            Assert.Equal("\n0415AB3C7F\r\n0F0302A1B5\r", received.ToString());

            // Data whose event was on its way when the reader was released is dropped.
            SerialPort port = reader.CommunicationPort;
            reader.Dispose();
            // Arrive still raises the port's event after Dispose, so the unchanged text shows the
            // reader no longer hands data on.
            port.Arrive("\n0415AB3C7F\r");
            Assert.Equal("\n0415AB3C7F\r\n0F0302A1B5\r", received.ToString());
        }

        [Fact]
        public void ReadsTakeWhatTheReaderSent()
        {
            // Each of the five reads reports NotInitialized and returns 0 or an empty string.
            Assert.Equal(0, reader.ReadByte());
            Assert.Equal(0, reader.ReadChar());
            Assert.Equal("", reader.ReadExisting());
            Assert.Equal("", reader.ReadLine());
            Assert.Equal("", reader.ReadTo("\r"));
            Assert.Equal(new string[] { NotInitialized, NotInitialized, NotInitialized, NotInitialized, NotInitialized }, exceptions);

            // Trace of the buffer "\n0415AB3C7F\r\n0F0302A1B5\r": ReadByte takes '\n', ReadTo
            // takes the ID and drops '\r', ReadLine meets '\n' at once and returns "", ReadChar
            // takes '0', and ReadExisting takes the rest. Each read waits up to the 1000 ms
            // timeout for its data.
            Open("0415AB3C7F\n0F0302A1B5\n", 100);
            Assert.Equal('\n', reader.ReadByte());
            Assert.Equal("0415AB3C7F", reader.ReadTo("\r"));
            Assert.Equal("", reader.ReadLine());
            Assert.Equal('0', reader.ReadChar());
            Assert.Equal("F0302A1B5\r", reader.ReadExisting());

            // ReadLine runs apart, so that a read that never times out fails rather than hangs.
            Task readLine = Task.Run(() => Assert.Throws<TimeoutException>(() => reader.ReadLine()));
            // With the input used up, ReadLine waits out its 1000 ms timeout and throws, well
            // within the 5 second poll.
            WaitUntil(() => readLine.IsCompleted);
            Assert.Equal(TaskStatus.RanToCompletion, readLine.Status);
        }

        [Fact]
        public void WriteDataSendsOnlyOnAnOpenPort()
        {
            StringWriter line = new StringWriter();
            // Captures what the port writes.
            Console.SetOut(line);

            Assert.True(reader.InitializeCommunicationPort("COM3", 1000));
            // Written before opening, so it must not appear in the captured text.
            reader.WriteData("lost");
            Assert.True(reader.OpenCommunicationPort());
            reader.WriteData("A");
            // Bytes from offset 1, count 2, give "BC", and chars from offset 0, count 2, give
            // "xy".
            reader.WriteData(new byte[] { 0x41, 0x42, 0x43 }, 1, 2);
            reader.WriteData(new char[] { 'x', 'y', 'z' }, 0, 2);
            Assert.Equal("ABCxy", line.ToString());
        }

        [Fact]
        public void FlushDataBufferDropsWaitingInput()
        {
            Open("0415AB3C7F\n", 100);
            // Waiting for the first character ensures the whole tag has arrived, so the flush
            // drops the remaining 11 characters.
            Assert.Equal('\n', reader.ReadByte());
            reader.FlushDataBuffer();
            Assert.Equal("", reader.ReadExisting());
        }

        [Fact]
        public void PinChangesAndLineErrorsAreReported()
        {
            int pinChanges = 0;
            string error = null;
            reader.RFID_PinChanged += delegate { pinChanges++; };
            reader.RFID_PortError += delegate(string data) { error = data; };

            Open("0415AB3C7F\n", 100);
            // ChangePin raises the event synchronously, so the count is already 1.
            reader.CommunicationPort.ChangePin();
            Assert.Equal(1, pinChanges);
            Assert.Equal('\n', reader.ReadByte());
            reader.CommunicationPort.ReportLineError();
            // The error handler receives the text still buffered after ReadByte took '\n'.
            Assert.Equal("0415AB3C7F\r", error);

            SerialPort port = reader.CommunicationPort;
            reader.Dispose();
            port.ReportLineError();
            Assert.Equal("0415AB3C7F\r", error);
        }

        [Fact]
        public void ReinitializingAndDisposingReleaseThePort()
        {
            Open("", 1);
            SerialPort first = reader.CommunicationPort;
            // Initializing again while open gives a new port object that starts closed.
            Assert.True(reader.InitializeCommunicationPort("COM3", 1000));
            Assert.NotSame(first, reader.CommunicationPort);
            Assert.False(reader.PortIsOpen);
            Assert.True(reader.OpenCommunicationPort());

            reader.Dispose();
            Assert.False(reader.PortIsOpen);
            Assert.False(reader.Initialized);
            Assert.Null(reader.CommunicationPort);
            Assert.Empty(exceptions);
            Assert.Empty(warnings);
        }

        static void WaitUntil(Func<bool> condition)
        {
            // Polls every 10 ms for up to 5 seconds, then asserts once more so that a timeout
            // fails the test.
            DateTime deadline = DateTime.Now.AddSeconds(5);

            while ((condition() == false) && (DateTime.Now < deadline))
            {
                Thread.Sleep(10);
            }

            Assert.True(condition());
        }
    }
}
