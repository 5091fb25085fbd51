namespace RFID_Library
{
    using System;
    using System.Threading;

    /// <summary>
    /// Prints each tag the reader on the port named in the first argument sends, and ends once no
    /// data has come for 5 seconds.
    /// </summary>
    class Program
    {
        static object tagLock = new object();
        static string pending = "";
        static DateTime lastData = DateTime.Now;

        static void Main(string[] args)
        {
            ParallaxRFID reader = new ParallaxRFID();

            reader.RFID_ClassException += new ParallaxRFID.ClassExceptionDelegate(Console.WriteLine);
            reader.RFID_ClassWarning += new ParallaxRFID.ClassWarningDelegate(Console.WriteLine);
            reader.RFID_DataReceived += new ParallaxRFID.DataReceivedDelegate(reader_DataReceived);

            if (reader.InitializeCommunicationPort((args.Length > 0) ? args[0] : "", 3000) && reader.OpenCommunicationPort())
            {
                lastData = DateTime.Now;

                while (DateTime.Now - lastData < TimeSpan.FromSeconds(5))
                {
                    Thread.Sleep(100);
                }

                reader.CloseCommunicationPort();
            }

            reader.Dispose();
        }

        /// <summary>
        /// A tag is sent as 0x0A, its ID and 0x0D, and may arrive split over several calls.
        /// </summary>
        static void reader_DataReceived(string data)
        {
            lock (tagLock)
            {
                lastData = DateTime.Now;
                pending += data;

                int end;

                while ((end = pending.IndexOf('\r')) >= 0)
                {
                    int start = pending.LastIndexOf('\n', end);

                    if (start >= 0)
                    {
                        Console.WriteLine("Tag: " + pending.Substring(start + 1, end - start - 1));
                    }

                    pending = pending.Substring(end + 1);
                }
            }
        }
    }
}
