using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Utils;

namespace Ralnono.Desktop.Application
{
    /// <summary>
    /// The USB card readers on the serial ports of Settings, and the card codes their polls
    /// report.
    /// </summary>
    class UsbReader
    {
        public enum UsbReaderType
        {
            Mini,
        }

        public static class USBZ2CardParser
        {
            public enum USBZ2CardType
            {
                uctNone,
                uctEmMarine,
                uctHID,
                uctINNAR,
                uctSPP,
                uctMifare,
                uctMobileID,
            }

            /// <summary>
            /// Indexed by USBZ2CardType.
            /// </summary>
            public static readonly string[] CardTypeStrings = { "", "Em-Marine", "HID", "INNAR", "SPP", "Mifare", "MobileID" };
        }

        /// <summary>
        /// A reader on an open serial port. Mono's SerialPort never raises its DataReceived event,
        /// so a thread calls DataReceived whenever bytes are waiting, until the port is closed.
        /// </summary>
        public abstract class CardReading
        {
            protected SerialPort port;
            readonly Thread receiving;

            public event Action<string> OnCardCodeAcquired;

            protected CardReading(SerialPort port, UsbReaderType readerType)
            {
                this.port = port;
                receiving = new Thread(() =>
                {
                    while (port.IsOpen)
                    {
                        try
                        {
                            if (port.BytesToRead > 0)
                            {
                                DataReceived(port, null);
                            }
                            else
                            {
                                Thread.Sleep(10);
                            }
                        }
                        catch (Exception e)
                        {
                            Logger.Instance.TraceException(e, "Cannot receive from " + port.PortName);
                        }
                    }
                }) { IsBackground = true };
                receiving.Start();
            }

            protected abstract void DataReceived(object sender, SerialDataReceivedEventArgs e);

            /// <summary>
            /// Hands a card code that the reader reported on to the subscribers.
            /// </summary>
            protected void CardCodeAcquired(string code)
            {
                OnCardCodeAcquired?.Invoke(code);
            }

            public virtual void Close()
            {
                port.Close();
                receiving.Join();
            }
        }

        /// <summary>
        /// The readers that answered GetVersion in Open, in the order of their ports.
        /// </summary>
        public readonly List<UsbReaderMini.CardReading> Readers = new List<UsbReaderMini.CardReading>();

        /// <summary>
        /// Card codes from the readers' polls, oldest first.
        /// </summary>
        public readonly ConcurrentQueue<string> CardCodes = new ConcurrentQueue<string>();

        /// <summary>
        /// Asks every port at once, since a port with no reader takes the whole reply timeout.
        /// </summary>
        public void Open()
        {
            // Each reader's poll loop keeps a pool thread, and every command blocks one while its
            // send task needs another: too few pool threads and the readers wait on each other.
            // Mono's pool ignores this minimum; MONO_THREADS_PER_CPU sets it there.
            ThreadPool.SetMinThreads(64, 64);
            string[] ports = Settings.Instance.UsbReaderPorts.Length > 0 ? Settings.Instance.UsbReaderPorts : SerialPort.GetPortNames();
            var readers = new UsbReaderMini.CardReading[ports.Length];
            var threads = ports.Select((name, i) => new Thread(() => readers[i] = Connect(name))).ToList();
            threads.ForEach(thread => thread.Start());
            threads.ForEach(thread => thread.Join());
            Readers.AddRange(readers.Where(reader => reader != null));
        }

        UsbReaderMini.CardReading Connect(string portName)
        {
            var port = new SerialPort(portName);
            try
            {
                port.Open();
            }
            catch (Exception e)
            {
                Logger.Instance.TraceException(e, "Cannot open " + portName);
                return null;
            }
            var reader = new UsbReaderMini.CardReading(port, UsbReaderType.Mini);
            reader.OnCardCodeAcquired += CardCodes.Enqueue;
            string model = "", serial, version;
            try
            {
                reader.GetVersion(out model, out serial, out version);
            }
            catch (Exception e)
            {
                Logger.Instance.TraceException(e, "No reader on " + portName);
            }
            if (model == "")
            {
                reader.Close();
                return null;
            }
            return reader;
        }

        public void Close()
        {
            Readers.ForEach(reader => reader.Close());
            Readers.Clear();
        }
    }
} // namespace Ralnono.Desktop.Application
