/*
 * Wraps a System.IO.Ports.SerialPort. The settings held here are copied into the port only when
 * Open runs. It offers byte and string writes that log each call, blocking single-byte and block
 * reads, and an event that forwards incoming data as ASCII text. Open wires the port's
 * DataReceived and ErrorReceived handlers, and any error report from the driver closes the port
 * through Close. Passing isReset true to Open leaves DataReceived unhooked, so callers then pull
 * replies themselves with ReadByte or Read. Under Mono a polling thread stands in for DataReceived
 * and stops once openCount moves past the value it captured.
 */
using System;
using System.IO.Ports;
using System.Threading;

namespace FirmUpdate.Common {
    /// <summary>
    /// Carries the ASCII text decoded from one read in the DataReceived handler; the setter is
    /// private, so the text is fixed at construction.
    /// </summary>
    public class SerialPortEventArgs : EventArgs {
        public string ReceivedData { get; private set; }
        public SerialPortEventArgs(string data) {
            ReceivedData = data;
        }
    }

    public class SerialPortInterface {
        /// <summary>
        /// Created once per wrapper and never replaced, so every Open and Close works on this same
        /// object.
        /// </summary>
        private SerialPort serialPort = new SerialPort();
        private log4net.ILog log = log4net.LogManager.GetLogger("SerialPortInterface");
        /// <summary>
        /// These port settings and the ones below take effect only on the next Open; changing them
        /// while the port is open does not touch the live port.
        /// </summary>
        private int baudRate = 115200;
        private int dataBits = 8;
        private Handshake handshake;
        private Parity parity;
        private string portName = "";
        private StopBits stopBits = StopBits.One;
        /// <summary>
        /// Holds the text of the most recent read in the DataReceived handler and is overwritten by
        /// each read.
        /// </summary>
        private string receivedText = string.Empty;
        private byte terminator = 0x0d;
        /// <summary>
        /// Remembered from Open so Close knows whether the DataReceived handler was attached and
        /// must be removed.
        /// </summary>
        private bool isReset;
        /// <summary>
        /// When true, every send and read is logged, with a hex dump for byte transfers.
        /// </summary>
        private bool isLogEnable = true;
        /// <summary>
        /// Generation counter for the Mono polling thread: each Close and each Mono Open without
        /// reset bumps it, and a running thread exits once the counter no longer matches the value
        /// it captured.
        /// </summary>
        private int openCount;
        /// <summary>
        /// Raised synchronously from the DataReceived handler, or from the Mono polling thread,
        /// with the decoded text; it is never raised for a port opened with isReset true.
        /// </summary>
        public event dataReceived DataReceived;

        public bool IsLogEnable {
            get {
                return isLogEnable;
            }
            set {
                isLogEnable = value;
            }
        }

        public int BaudRate {
            get {
                return baudRate;
            }
            set {
                baudRate = value;
            }
        }

        public int DataBits {
            get {
                return dataBits;
            }
            set {
                dataBits = value;
            }
        }

        public Handshake Handshake {
            get {
                return handshake;
            }
            set {
                handshake = value;
            }
        }

        public Parity Parity {
            get {
                return parity;
            }
            set {
                parity = value;
            }
        }

        public string PortName {
            get {
                return portName;
            }
            set {
                portName = value;
            }
        }

        public StopBits StopBits {
            get {
                return stopBits;
            }
            set {
                stopBits = value;
            }
        }

        /// <summary>
        /// Write-only and applied straight to the live port, unlike the other settings; it limits
        /// how long ReadByte and Read block before SerialPort throws TimeoutException.
        /// </summary>
        public int ReadTimeout {
            set {
                this.serialPort.ReadTimeout = value;
            }
        }

        public bool IsOpen {
            get {
                return serialPort.IsOpen;
            }
        }

        /// <summary>
        /// Returns false instead of throwing when configuring or opening fails, after logging the
        /// message and stack trace. With isReset true, DTR stays disabled and no DataReceived
        /// handler is attached, so all incoming bytes are left for ReadByte and Read.
        /// </summary>
        public bool Open(bool isReset = false) {
            try {
                this.isReset = isReset;

                serialPort.BaudRate = baudRate;
                serialPort.DataBits = dataBits;
                serialPort.Handshake = handshake;
                serialPort.Parity = parity;
                serialPort.PortName = portName;
                serialPort.StopBits = stopBits;
                // ReceivedBytesThreshold is left at its default of 1: under Mono its setter throws.
                this.serialPort.NewLine = "\r\n";
                this.serialPort.WriteTimeout = 1000;
                if (!isReset) {
                    // Removing before adding keeps a repeated Open from attaching the handler
                    // twice; removing a handler that is not attached does nothing.
                    this.serialPort.DataReceived -= new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                    this.serialPort.DataReceived += new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                }
                this.serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);
                this.serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);
                serialPort.Open();
                // DTR follows !isReset, while RTS is cleared on every open.
                serialPort.DtrEnable = !isReset;
                serialPort.RtsEnable = false;
                // Mono never raises DataReceived, so a background thread hands waiting bytes to the
                // handler until this open ends.
                if (!isReset && Type.GetType("Mono.Runtime") != null) {
                    // The thread captures this generation. For example, if Open sets openCount to
                    // 3 and Close raises it to 4, the loop sees 3 != 4 and ends, even if the port
                    // is opened again later.
                    int open = ++openCount;
                    Thread poll = new Thread(() => {
                        while (open == openCount && serialPort.IsOpen) {
                            try {
                                // Exceptions raised while the port closes underneath the loop are
                                // swallowed; the loop condition then ends the thread.
                                if (serialPort.BytesToRead > 0)
                                    _serialPort_DataReceived(serialPort, null);
                                else
                                    Thread.Sleep(10);
                            } catch (Exception) {
                                Thread.Sleep(10);
                            }
                        }
                    });
                    // Marked as background so a still-running poll does not keep the process
                    // alive.
                    poll.IsBackground = true;
                    poll.Start();
                }
            } catch (Exception ex) {
                this.log.Error(this.PortName + ": " + ex.Message);
                this.log.Error(this.PortName + ": " + ex.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Any driver error report closes the port, so later sends fail and return false until Open
        /// is called again.
        /// </summary>
        void serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e) {
            log.Error(PortName + ": serialPort_ErrorReceived: " + e.EventType);
            Close();
        }

        /// <summary>
        /// Logs len and a hex dump of data[offset] through data[offset+len-1] before writing. Write
        /// errors, including the 1000 ms WriteTimeout set in Open, are logged and turned into
        /// false.
        /// </summary>
        public bool Send(byte[] data, int offset, int len) {
            try {
                if (this.IsLogEnable) {
                    System.Text.StringBuilder sb = new System.Text.StringBuilder();
                    log.Info(portName + " Send bytes " + len);
                    for (int i = 0; i < len; i++) {
                        // {0:X} does not pad, so 0x0A logs as "A" and 0x1F as "1F".
                        sb.AppendFormat("{0:X} ", data[i + offset]);
                    }
                    log.Info(sb.ToString());
                }
                serialPort.Write(data, offset, len);
                if (this.IsLogEnable)
                    log.Info(portName + " Send done");
            } catch (Exception e) {
                log.Error(this.PortName + ": " + e.Message);
                log.Error(this.PortName + ": " + e.StackTrace);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Writes the string's characters, which SerialPort encodes with its Encoding (ASCII by
        /// default). A null string throws inside the try and returns false.
        /// </summary>
        public bool Send(string data) {
            try {
                if (this.IsLogEnable) {
                    log.Info(portName + " Send : " + data);
                }
                serialPort.Write(data.ToCharArray(), 0, data.Length);
                if (this.IsLogEnable)
                    log.Info(portName + " Send done");
            } catch (Exception e) {
                log.Error(this.PortName + ": " + e.Message);
                log.Error(this.PortName + ": " + e.StackTrace);
                return false;
            }
            return true;
        }

        public void RXClear() {
            // Discards everything already received, both in the port's buffer and in the driver.
            // Under Mono, ReadExisting on an empty buffer waits for ReadTimeout and throws.
            if (serialPort.BytesToRead > 0)
                serialPort.ReadExisting();
        }

        /// <summary>
        /// Blocks until one byte arrives. If ReadTimeout expires first, TimeoutException reaches
        /// the caller uncaught; otherwise the result is 0 to 255.
        /// </summary>
        public int ReadByte() {
            int value = serialPort.ReadByte();
            if (this.IsLogEnable) {
                log.Info(portName + string.Format(" ReadByte {0:X}", value));
            }
            return value;
        }

        /// <summary>
        ///     Read characters from serial port buffer
        /// </summary>
        /// <param name="buffer">buffer to save the data</param>
        /// <param name="offset">offset of buffer to start save</param>
        /// <param name="count">characters to read</param>
        /// <returns>The number of characters</returns>
        public int Read(byte[] buffer, int offset, int count) {
            // Returns as soon as at least one byte is available, so len can be smaller than count;
            // only the bytes actually read are logged.
            int len = serialPort.Read(buffer, offset, count);
            if (this.IsLogEnable) {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                log.Info(portName + " Read bytes " + len);
                for (int i = 0; i < len; i++) {
                    sb.AppendFormat("{0:X} ", buffer[i + offset]);
                }
                log.Info(sb.ToString());
            }
            return len;
        }

        /// <summary>
        /// Reads up to ReadBufferSize bytes at once, so one event may carry part of a message or
        /// several messages. Decoding is ASCII, so bytes above 0x7F become '?'.
        /// </summary>
        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e) {
            Byte[] ReceivedData = new Byte[serialPort.ReadBufferSize];
            try {
                int rxCharCount = serialPort.Read(ReceivedData, 0, ReceivedData.Length);
                receivedText = System.Text.Encoding.ASCII.GetString(ReceivedData, 0, rxCharCount);
                if (this.IsLogEnable)
                    log.Info(portName + " Recv : " + receivedText);
                // Subscribers run inside this call on the port's event thread; any exception they
                // throw is caught and logged just below.
                if (this.DataReceived != null) {
                    SerialPortEventArgs e2 = new SerialPortEventArgs(receivedText);
                    this.DataReceived(this, e2);
                }
            } catch (Exception ex) {
                log.Error(this.PortName + ": " + ex.Message);
                log.Error(this.PortName + ": " + ex.StackTrace);
            }
        }

        /// <summary>
        /// Does nothing if the port is not open. openCount is bumped first so a Mono polling thread
        /// stops before the buffers are discarded and the port disposed. Exceptions are logged, not
        /// thrown.
        /// </summary>
        public void Close() {
            try {
                if (this.IsOpen) {
                    openCount++;
                    // Uses the isReset stored by the last Open, so exactly the handlers attached
                    // then are removed.
                    if (!this.isReset)
                        serialPort.DataReceived -= new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                    serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);
                    this.serialPort.DiscardInBuffer();
                    this.serialPort.DiscardOutBuffer();
                    this.serialPort.Dispose();
                    this.serialPort.Close();
                    if (this.IsLogEnable)
                        log.Debug(this.PortName + " Closed.");
                }
            } catch (Exception ex) {
                this.log.Error(this.PortName + ": got Close Excpetion!");
                this.log.Error(ex);
                this.log.Error(this.PortName + ": " + ex.Message);
                this.log.Error(this.PortName + ": " + ex.StackTrace);
            }
        }
    }

    /// <summary>
    /// Signature for DataReceived; sender is the SerialPortInterface, not the underlying
    /// SerialPort.
    /// </summary>
    public delegate void dataReceived(object sender, SerialPortEventArgs e);
}
