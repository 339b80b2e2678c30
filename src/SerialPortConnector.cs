/*
 * Wraps a SerialPort whose settings are held in fields and applied only when Open is called. In
 * normal mode Open attaches a handler that reads everything available, decodes it as ASCII and
 * raises DataReceived with a SerialPortEventArgs. In reset mode that handler is left off, so
 * callers poll with Read or ReadByte. A port error closes the port. Open and both Send overloads
 * log failures and return false instead of throwing.
 */
using System;
using System.Text;
using System.IO.Ports;
using log4net;

namespace FirmUpdate
{
    public class SerialPortEventArgs : EventArgs
    {
        public string ReceivedData { get; private set; }
        public SerialPortEventArgs(string data)
        {
            this.ReceivedData = data;
        }
    }
    public class SerialPortInterface
    {
        private ILog log = LogManager.GetLogger("SerialPortInterface");

        private SerialPort serialPort = new SerialPort();
        private int baudRate = 115200;
        private int dataBits = 8;
        private Handshake handshake;
        private Parity parity;
        private string portName = "";
        private StopBits stopBits = StopBits.One;//停止位
        /// <summary>
        /// Holds only the most recent chunk decoded by the receive handler; each event overwrites
        /// it.
        /// </summary>
        private string receivedText = string.Empty;  //保存字符
        private byte terminator = 0x0D;          //结束符，默认为回车
        /// <summary>
        /// Remembered from Open so that Close detaches only the handlers Open attached.
        /// </summary>
        private bool isReset;

        #region 接口属性
        /// <summary>
        /// Raised from the receive handler, which SerialPort runs on a secondary thread, so
        /// subscribers are not on the UI thread.
        /// </summary>
        public event dataReceived DataReceived;

        public int BaudRate
        {
            get { return this.baudRate; }
            set { this.baudRate = value; }
        }

        public int DataBits
        {
            get { return this.dataBits; }
            set { this.dataBits = value; }
        }

        public Handshake Handshake
        {
            get { return this.handshake; }
            set { this.handshake = value; }
        }

        public Parity Parity
        {
            get { return this.parity; }
            set { this.parity = value; }
        }

        /// <summary>
        /// Unlike the other settings, this goes straight to the port and takes effect at once; Read
        /// and ReadByte then throw TimeoutException after that many milliseconds.
        /// </summary>
        public int ReadTimeout
        {
            set { serialPort.ReadTimeout = value; }
        }

        public string PortName
        {
            get { return this.portName; }
            set { this.portName = value; }
        }

        public StopBits StopBits
        {
            get { return this.stopBits; }
            set { this.stopBits = value; }
        }

        public bool IsOpen
        {
            get { return serialPort.IsOpen; }
        }

        #endregion

        public bool Open(bool isReset = false)
        {
            try
            {
                // Stored first so that Close can act on it even if a later setting throws.
                this.isReset = isReset;
                serialPort.BaudRate = this.baudRate;
                serialPort.DataBits = this.dataBits;
                serialPort.Handshake = this.handshake;
                serialPort.Parity = this.parity;
                serialPort.PortName = this.portName;
                serialPort.StopBits = this.stopBits;
                // A threshold of 1 raises DataReceived as soon as a single byte is buffered.
                serialPort.ReceivedBytesThreshold = 1;
                serialPort.NewLine = "\r\n";
                // A write that cannot finish within 1000 ms throws, which Send reports as false.
                serialPort.WriteTimeout = 1000;
                if (!isReset)
                {
                    // Removing before adding keeps repeated Opens from subscribing twice; removing
                    // an absent handler does nothing.
                    serialPort.DataReceived -= new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                    serialPort.DataReceived += new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                }
                serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);
                serialPort.ErrorReceived += new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);
                serialPort.Open();
                // Set after Open, because the line states apply to an open port: DTR is low in
                // reset mode and high otherwise, and RTS is always low.
                serialPort.DtrEnable = !isReset;
                serialPort.RtsEnable = false;
            }
            catch (Exception e)
            {
                log.Error(PortName + ": " + e.Message);
                log.Error(PortName + ": " + e.StackTrace);
                return false;
            }

            return true;
        }

        private void serialPort_ErrorReceived(object sender, SerialErrorReceivedEventArgs e)
        {
            log.Error(this.PortName + ": " + "serialPort_ErrorReceived: " + e.EventType);
            // Runs on the port's event thread and closes the port under any caller still using it.
            this.Close();
        }

        public bool Send(byte[] data, int offset, int len)
        {
            try
            {
                StringBuilder sBuilder = new StringBuilder();
                log.Info(this.portName + " Send bytes " + len.ToString());
                for (int i = 0; i < len; i++)
                {
                    // Hex without padding: bytes 0x06 and 0x1A are logged as "6 1A ".
                    sBuilder.AppendFormat("{0:X} ", data[offset + i]);
                }
                log.Debug(sBuilder.ToString());
                serialPort.Write(data, offset, len);
                log.Info(this.portName + " Send done");
            }
            catch (Exception e)
            {
                log.Error(PortName + ": " + e.Message);
                log.Error(PortName + ": " + e.StackTrace);
                return false;
            }

            return true;
        }

        public bool Send(string data)
        {
            try
            {
                log.Info(this.portName + " Send : " + data);
                // The chars are encoded with the port's Encoding, ASCII by default, so characters
                // outside ASCII are sent as '?'.
                serialPort.Write(data.ToCharArray(), 0, data.Length);
                log.Info(this.portName + " Send done");
            }
            catch (Exception e)
            {
                log.Error(PortName + ": " + e.Message);
                log.Error(PortName + ": " + e.StackTrace);
                return false;
            }

            return true;
        }

        public void RXClear()
        {
            serialPort.ReadExisting();
        }

        public int ReadByte()
        {
            log.Info(this.portName + " ReadByte  start");
            return serialPort.ReadByte();
        }

        public int Read(byte[] buffer, int offset, int count)
        {
            // Can return fewer than count bytes; it blocks only until at least one byte is
            // available or the read timeout expires.
            return serialPort.Read(buffer, offset, count);
        }

        private void _serialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            // Sized to the driver buffer so that one Read can take everything currently queued;
            // only the first n bytes are used.
            byte[] ReDatas = new byte[serialPort.ReadBufferSize];

            try
            {
                int n = serialPort.Read(ReDatas, 0, ReDatas.Length);  //看看接收到的字节数
                receivedText = Encoding.ASCII.GetString(ReDatas, 0, n);      //将字节转换字符
                log.Info(this.portName + " Recv : " + receivedText);
                if (DataReceived != null) //事件是否为空
                {
                    SerialPortEventArgs a = new SerialPortEventArgs(receivedText); //传入事件参数
                    // An exception thrown by a subscriber is caught and logged below and does not
                    // reach the port.
                    DataReceived(this, a);  //调用事件 
                }
            }
            catch (Exception error)
            {
                log.Error(PortName + ": " + error.Message);
                log.Error(PortName + ": " + error.StackTrace);
            }
        }

        public void Close()
        {
            try
            {
                // Does nothing on a port that is not open, so repeated or early calls are
                // harmless.
                if (this.IsOpen)
                {
                    if (!isReset)
                    {
                        serialPort.DataReceived -= new SerialDataReceivedEventHandler(_serialPort_DataReceived);
                    }
                    serialPort.ErrorReceived -= new SerialErrorReceivedEventHandler(serialPort_ErrorReceived);
                    // Pending input and output are discarded before the port is released, so
                    // unsent bytes are lost.
                    serialPort.DiscardInBuffer();
                    serialPort.DiscardOutBuffer();
                    serialPort.Dispose();
                    serialPort.Close();
                    log.Debug(PortName + " Closed.");
                }
            }
            catch (Exception e)
            {
                log.Error(PortName + ": got Close Excpetion!");
                log.Error(e);
                log.Error(PortName + ": " + e.Message);
                log.Error(PortName + ": " + e.StackTrace);
            }
        }
    }
}
