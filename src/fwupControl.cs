/*
 * Runs a firmware update over a serial port object on a background thread, shows its progress on a
 * bar and reports the outcome through the FinishUpdate event. Start records the file names and
 * mode, sizes the bar and then starts a worker thread. The worker takes either the reset path or
 * the normal path. The reset path is an XMODEM-style transfer of 1024-byte packets, optionally
 * followed by a burn file. The normal path sends the burn file in 512-byte blocks with AT
 * commands, optionally followed by a network test at 9600 baud. Steps that send AT commands wait
 * on a shared AutoResetEvent that the DataReceived handler sets when a reply is complete, then
 * read the shared err flag it sets on a failed reply; progress and completion reach the UI thread
 * through Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.IO;
using System.Threading;
namespace FirmUpdate
{
    public partial class fwupControl : UserControl
    {
        const byte STX = 0x02; //开始 

        const byte EOT = 0x04; //结束
        const byte ACK = 0x06; //认可，响应
        const byte CAN = 0x18; //取消
        const byte NAK = 0x15; //非认可，响应
        const byte CTRLZ = 0x1a; //填充
        const byte ESC = 0x1b; //按下ESC键将退出升级
        /// <summary>
        /// Used as the number of ESC bytes sent per handshake pass, as the number of handshake
        /// passes in resetWork, and as the timeout limit in burnFlash.
        /// </summary>
        const int MAX_ERR_CNT = 5;
        log4net.ILog log = log4net.LogManager.GetLogger("fwupControl");
        /// <summary>
        /// current thread
        /// </summary>
        private Thread currentTimeThread;
        /// <summary>
        /// Subscribers receive the mode the run was started in and its final result.
        /// </summary>
        public delegate void FinishUpdateHandler(bool isReset, ErrType err);
        public delegate void FinishWorkDelegate(object sender, RunWorkerCompletedEventArgs e);
        public delegate void UpdateProgressDelegate(object sender, ProgressChangedEventArgs e);
        public event FinishUpdateHandler FinishUpdate;
        /// <summary>
        /// Shared error flag: the DataReceived handler sets it when a reply reports failure, and
        /// the worker sets it on its own failures. Only Start clears it, so once set it fails every
        /// later check in the same run.
        /// </summary>
        bool err = false;
        /// <summary>
        /// With no subscriber, the completion is only written to the console.
        /// </summary>
        protected virtual void OnFinishUpdate(bool isReset, ErrType err)
        {
            if (FinishUpdate != null)
                FinishUpdate(isReset, err);
            else
            {
                Console.WriteLine("Event fired!");
            }
        }
        /// <summary>
        /// Created unsignalled. Each Set from the DataReceived handler releases one WaitOne on the
        /// worker thread and then resets itself; a Set that comes before any wait stays pending for
        /// the next wait.
        /// </summary>
        AutoResetEvent autoEvent;

        public fwupControl()
        {
            InitializeComponent();
            autoEvent = new AutoResetEvent(false);
        }
        /// <summary>
        /// Byte count for the progress bar in burnFlash; it starts at the offset passed in, so it
        /// continues on from an earlier stage.
        /// </summary>
        int pos;
        string fileName;
        /// <summary>
        /// Only sizes the progress bar in Start; resetWork measures the file itself.
        /// </summary>
        long fileSize = 1;
        string fileBurnName;
        bool isBusy = false;
        bool isReset = false;
        bool isStartNetTest = false;
        /// <summary>
        /// Defaults to true, so the normal path runs the network test unless the setter turns it
        /// off.
        /// </summary>
        bool joinNetTest = true;
        public bool JoinNetTest
        {
            set
            {
                joinNetTest = value;
            }
        }
        SerialPortInterface _workingObject = new SerialPortInterface();
        /// <summary>
        /// Version
        /// </summary>
        string version = "";
        public string Version
        {
            get { return version; }
            set { version = value; }
        }
        /// <summary>
        /// The finalizer only detaches the DataReceived handler; it does not close the port.
        /// </summary>
        ~fwupControl()
        {
            FreePort();
        }

        /// <summary>
        /// Runs on the UI thread, through Invoke, at the end of resetWork or normalWork; e.Result
        /// carries the ErrType the worker computed.
        /// </summary>
        void backgroundWorker_RunWorkerCompleted(object sender, System.ComponentModel.RunWorkerCompletedEventArgs e)
        {
            
            if (_workingObject == null)
                return;
            if (isReset == false || !String.IsNullOrEmpty(fileBurnName))
            {
                // On the normal path, and on a reset with a burn file, "at+&updm=0" is sent before
                // the port is closed to leave the download mode that burnFlash entered.
                _workingObject.Send("at+&updm=0\r");
                
                currentTimeThread = new Thread(new ThreadStart(backgroundWorker_DoWork));
                currentTimeThread.IsBackground = true;
            }
            // The port is closed in both modes, after the optional command above.
            _workingObject.Close();
            
            // Clearing the flag here, after the worker has ended, is what lets Start begin another
            // run.
            isBusy = false;
            OnFinishUpdate(isReset, (ErrType)e.Result);
        }

        /// <summary>
        /// rcvData collects received text across DataReceived calls; testReply holds the complete
        /// reply during the network test.
        /// </summary>
        string rcvData = "";
        string testReply = "";
        void backgroundWorker_ProgressChanged(object sender, System.ComponentModel.ProgressChangedEventArgs e)
        {
            // The value is a byte count, so it must stay within the Maximum set in Start, or
            // ProgressBar throws.
            progressBar1.Value = e.ProgressPercentage;
        }

        /// <summary>
        /// Entry point of the worker thread; the mode chosen in Start picks the path, and each path
        /// reports its own completion.
        /// </summary>
        void backgroundWorker_DoWork()
        {
            if (isReset)
            {
                resetWork();
            }
            else
            {
                normalWork();
            }
            return;
        }
        /// <summary>
        /// Waits for the receiver's start request, sends the file in 1024-byte packets with retries
        /// and ends with EOT. When a burn file was given, it then writes that file with burnFlash.
        /// Every exit, the early returns included, passes through finally, which reports the result
        /// held at that moment.
        /// </summary>
        private void resetWork()
        {
            FileStream aFile = null;
            int i = 0;
            int flag = -1;
            bool Finished = false;
            byte[] FrameBuffer = new byte[1030];
            int pktSize;
            byte pktNum = 1;
            ErrType result = 0;
            int waitCnt = 0;
            try
            {
                while (true)
                {
                    // This loop repeats, closing and reopening the port each time, until the
                    // receiver answers NAK or 'C'. A double CAN, or MAX_ERR_CNT passes without
                    // either answer, ends the update with a transfer error.
                    if (_workingObject == null || _workingObject.Open(true) == false)
                    {
                        log.Error(_workingObject.PortName + " could not be opened");
                        err = true;
                        result = ErrType.ErrOpenUart;
                        return;
                    }


                    //接收应答 
                    for (i = 0; i < MAX_ERR_CNT; i++)
                        _workingObject.Send(new byte[] { ESC }, 0, 1);
                    // Five ESC bytes have gone out on this pass; a single reply byte is read.
                    if (_workingObject.Read(FrameBuffer, 0, 1) > 0)
                    {
                        log.Error("byte = " + FrameBuffer[0]);
                        // Following XMODEM convention, NAK asks for packets with an 8-bit checksum
                        // (flag 0) and 'C' asks for a 16-bit CRC (flag 1). A lone CAN, any other
                        // byte or no byte lets the loop close the port and try again.
                        switch (FrameBuffer[0])
                        {
                            case NAK:
                                Finished = true;
                                flag = 0;
                                break;
                            case CAN:
                                if (_workingObject.Read(FrameBuffer, 0, 1) > 0 && FrameBuffer[0] == CAN)
                                {
                                    _workingObject.Send(new byte[] { ACK }, 0, 1);
                                    err = true;
                                    result = ErrType.ErrTransferData;
                                    return;
                                }
                                break;
                            case (byte)'C':
                                Finished = true;
                                flag = 1;
                                break;
                        }
                    }
                    if (Finished)
                        break;
                    _workingObject.Close();
                    // The counter rises once per failed pass, so five passes without NAK or 'C'
                    // end the run.
                    if (++waitCnt >= MAX_ERR_CNT)
                    {
                        err = true;
                        result = ErrType.ErrTransferData;
                        return;
                    }
                }

                // The port opened by the last handshake pass stays open for the transfer.
                aFile = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                // This local hides the field; the length is cut to int.
                int fileSize = (int)aFile.Length;
                int position = 0;
                // Each packet may be sent at most twice.
                int errCnt = 2;
                int len;

                while (true)
                {
                    FrameBuffer[0] = (byte)STX;
                    pktSize = 1024;
                    // Block numbers start at 1 and the byte wraps from 255 to 0; the next byte is
                    // its ones' complement, e.g. 1 gives 0xFE.
                    FrameBuffer[1] = pktNum;
                    FrameBuffer[2] = (byte)~pktNum;
                    // Trace for a 1500-byte file: the first packet carries 1024 bytes, and the
                    // second carries 476 bytes, then CTRLZ and zeros. Position is then 2048, so
                    // len is -548 and the loop ends. When the length is a multiple of 1024, len
                    // reaches 0 once, and a packet of only CTRLZ and zeros goes out before len
                    // turns negative.
                    len = fileSize - position;
                    if (len > pktSize)
                        len = pktSize;
                    if (len < 0)
                        break;

                    //清空，防止从文件读取出则下次循环残留问题 
                    Array.Clear(FrameBuffer, 3, pktSize);
                    if (len == 0)
                    {
                        FrameBuffer[3] = CTRLZ;
                    }
                    else
                    {
                        aFile.Read(FrameBuffer, 3, len);
                        if (len < pktSize)
                            FrameBuffer[3 + len] = CTRLZ;
                    }

                    // Both checks cover the full 1024 data bytes, padding included.
                    if (flag > 0)
                    { //CRC校验H/L

                        byte[] tmpBuf = new byte[pktSize];
                        Array.Copy(FrameBuffer, 3, tmpBuf, 0, pktSize);
                        ushort crc = CRCCompute.GetCRC_XModem(tmpBuf, 0, pktSize);
                        // The CRC follows the data, high byte first, making a 1029-byte frame; a
                        // checksum frame is 1028 bytes.
                        FrameBuffer[pktSize + 3] = (byte)((crc >> 8) & 0xFF);
                        FrameBuffer[pktSize + 4] = (byte)(crc & 0xff);
                    }
                    else //常规校验 
                    {
                        // The checksum is the sum of the 1024 data bytes, kept to its low 8 bits.
                        int checksum = 0;
                        for (i = 3; i < pktSize + 3; ++i)
                        {
                            checksum += FrameBuffer[i];
                        }
                        FrameBuffer[pktSize + 3] = (byte)checksum;
                    }
                    bool acked = false;
                    // Each attempt drops stale input, sends the whole frame and reads one reply
                    // byte; a NAK, a lone CAN or any other byte uses up the attempt.
                    for (int j = 0; j < errCnt && !acked; ++j)
                    {
                        _workingObject.RXClear();
                        _workingObject.Send(FrameBuffer, 0, pktSize + 4 + (flag > 0 ? 1 : 0));
                        len = _workingObject.ReadByte();
                        switch (len)
                        {
                            case NAK:
                                break;
                            case ACK:
                                //sent succeed
                                pktNum++;
                                // position grows by a whole packet, so after the last packet it
                                // can pass the file size; the reported value is capped at fileSize
                                // for that reason.
                                position += pktSize;
                                ProgressChangedEventArgs pce = new ProgressChangedEventArgs((position > fileSize ? fileSize : position), null);

                                this.Invoke(new UpdateProgressDelegate(backgroundWorker_ProgressChanged), new object[] { this, pce });
                                acked = true;
                                break;
                            case CAN:
                                len = _workingObject.ReadByte();
                                if (len == CAN)
                                {
                                    _workingObject.Send(new byte[] { ACK }, 0, 1);
                                    err = true;
                                    result = ErrType.ErrTransferData;
                                    return;
                                }
                                break;
                        }
                    }
                    if (acked)
                        continue;

                    // Both attempts failed, so three CAN bytes tell the receiver to cancel.
                    _workingObject.Send(new byte[] { CAN }, 0, 1);
                    _workingObject.Send(new byte[] { CAN }, 0, 1);
                    _workingObject.Send(new byte[] { CAN }, 0, 1);
                    err = true;
                    result = ErrType.ErrTransferData;
                    return;
                }

                // EOT is offered up to ten times until the receiver answers ACK.
                for (i = 0; i < 10; i++)
                {
                    _workingObject.RXClear();
                    _workingObject.Send(new byte[] { EOT }, 0, 1);
                    len = _workingObject.ReadByte();
                    if (len == ACK)
                        break;
                }
                if (len != ACK)
                {
                    err = true;
                    result = ErrType.ErrTransferData;
                }
                else
                {
                    result = ErrType.ErrNo;
                }
                if (result != 0)
                    return;
                if (aFile != null)
                {
                    aFile.Close();
                    aFile = null;
                }
                // The port is closed and, after a two-second pause, reopened by burnFlash. Passing
                // fileSize as the offset makes the burn file's progress continue after the packet
                // stage on the same bar.
                if (!String.IsNullOrEmpty(fileBurnName))
                {
                    _workingObject.Close();
                    Thread.Sleep(2000);
                    aFile = new FileStream(fileBurnName, FileMode.Open, FileAccess.Read);
                    result = burnFlash(aFile, fileSize);
                }
            }
            catch (Exception e)
            {
                // Any exception, such as a missing file, ends the run as a transfer error.
                log.Error(e.Message);
                result = ErrType.ErrTransferData;
            }
            finally
            {
                if (aFile != null)
                    aFile.Close();

                // Invoke blocks this thread until RunWorkerCompleted has run on the UI thread.
                RunWorkerCompletedEventArgs e2 = new RunWorkerCompletedEventArgs(result, null, false);
                this.Invoke(new FinishWorkDelegate(backgroundWorker_RunWorkerCompleted), new object[] { this, e2 });
            }
        }

        /// <summary>
        /// Writes the burn file in 512-byte blocks over AT commands. It switches the module to
        /// download mode and queries its version. It then announces each block with
        /// "at+&amp;updd=528" and sends a 528-byte frame built with FW_BLK. Each step waits up to 2
        /// s for the DataReceived handler to signal a complete reply, then checks err. Returns
        /// ErrNo when the file runs out with no failure.
        /// </summary>
        private ErrType burnFlash(FileStream aFile, int offset = 0)
        {
            bool isFinished = false;
            byte[] Data = new byte[512];
				
            ErrType result = ErrType.ErrNo;
            int bytesRead;
            int retryTime = 0;
            FW_BLK fw = new FW_BLK();
            if (_workingObject == null || _workingObject.Open(false) == false)
            {
                log.Error(_workingObject.PortName + " could not be opened");
                err = true;
                result = ErrType.ErrOpenUart;
                return result;
            }
            _workingObject.RXClear();
            //Send DLD start command
            _workingObject.Send("at+&updm=1\r");
            // The handler signals once a reply ends in a blank line, after setting err if the
            // reply does not start with "+OK".
            isFinished = autoEvent.WaitOne(2000);
            if (err || !isFinished)
            {
                log.Error(_workingObject.PortName + " 设置下载模式失败");
                result = ErrType.ErrTransferData;
                return result;
            }
					 
            // Only the success of the query is checked; the reply text is not kept here.
            _workingObject.Send("at+qver\r");
            isFinished = autoEvent.WaitOne(2000);
            if (err || !isFinished)
            {
                log.Error(_workingObject.PortName + " 查询版本失败");
                result = ErrType.ErrTransferData;
                return result;
            }
            long fileSize = aFile.Length;
            // Number of 512-byte blocks, rounded up, over the whole file length: 1000 bytes give
            // 2, 1024 give 2, 1025 give 3.
            fw.Sum = (ushort)(fileSize % 512 == 0 ? fileSize / 512 : fileSize / 512 + 1);
            fw.Num = 0;
            pos = offset;
            // The first 16 bytes are skipped rather than sent, though pos still counts them.
            bytesRead = aFile.Read(Data, 0, 16);
            pos += bytesRead;

            bytesRead = aFile.Read(Data, 0, 512);//read data
            while (bytesRead > 0)
            {
                _workingObject.RXClear();
                _workingObject.Send("at+&updd=528\r");
                isFinished = autoEvent.WaitOne(2000);
                // A device error ends the transfer. A timeout reopens the port and goes on; after
                // a data timeout the same block is announced and sent again. retryTime is shared
                // by both steps, so the timeouts of the whole file are limited together, not per
                // block.
                if (err || !isFinished)
                {
                    log.Error(_workingObject.PortName + " updd失败");
                    if (err)
                    {
                        result = ErrType.ErrTransferData;
                        break;
                    }
                    _workingObject.Close();
                    // The limit is checked before retryTime grows, so six timeouts in total pass
                    // and the seventh ends the transfer; Open is still called first.
                    if (!_workingObject.Open(false) || retryTime > MAX_ERR_CNT)
                    {
                        result = ErrType.ErrTransferData;
                        break;
                    }
                    retryTime++;
                }
                //Send DLD data
                Array.Clear(Data, bytesRead, Data.Length - bytesRead);
                // Data was zeroed past bytesRead, so a short last block carries no bytes left over
                // from the block before.
                Data.CopyTo(fw.Data, 0);
                _workingObject.RXClear();
                isFinished = _workingObject.Send(fw.toByteArray(), 0, 528);
                isFinished = autoEvent.WaitOne(2000);
                if (err || !isFinished)
                {
                    log.Error(_workingObject.PortName + " data失败");
                    if (err)
                    {
                        result = ErrType.ErrTransferData;
                        break;
                    }
                    _workingObject.Close();
                    if (!_workingObject.Open(false) || retryTime > MAX_ERR_CNT)
                    {
                        result = ErrType.ErrTransferData;
                        break;
                    }
                    retryTime++;
                    // continue skips the read below, so Data still holds this block and fw.Num is
                    // unchanged when the block is announced again.
                    continue;
                }
                // Only after a confirmed block do pos, the next read and the block number advance.
                pos += bytesRead;
                bytesRead = aFile.Read(Data, 0, 512);//read data
                fw.Num++;
                ProgressChangedEventArgs pce = new ProgressChangedEventArgs(pos, null);
                this.Invoke(new UpdateProgressDelegate(backgroundWorker_ProgressChanged), new object[] { this, pce });
            }
            return result;
        }
        /// <summary>
        /// Burns the file from offset 0. When joinNetTest is on and burning succeeded, it runs up
        /// to ten network test rounds at 9600 baud. It then restores 115200 baud and reports the
        /// result.
        /// </summary>
        private void normalWork()
        {
            FileStream aFile = null;
            bool isFinished = false;
            ErrType result = 0;
				
            try
            {
                aFile = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                result = burnFlash(aFile);
					 
                if (joinNetTest)
                {
                    if (result == ErrType.ErrNo)
                    {
                        // Set before reopening, so the DataReceived handler switches to matching
                        // "+OK" or "+Err" suffixes instead of complete AT replies.
                        isStartNetTest = true;
                        _workingObject.Close();
						_workingObject.BaudRate = 9600;
                        if (_workingObject.Open(false) == false)
						 {
							 result = ErrType.ErrOpenUart;
						 }
						 
                    }
						  if (result == ErrType.ErrNo)
						  {
							  // Five seconds pass before the first round and between the two
							  // frames of each round; both 8-byte frames are sent as they stand.
							  Thread.Sleep(5 * 1000);

							  for (int j = 0; j < 10; j++)
							  {
                             _workingObject.Send(new byte[] { 0x55, 0xaa, 0, 5, 0, 1, 0xff, 0x04 }, 0, 8);
									  Thread.Sleep(5 * 1000);
									  // The handler only appends in this mode, so the text is
									  // cleared before the second frame to let its reply start
									  // fresh.
									  rcvData = "";
                             _workingObject.RXClear();
									  // 上传CM
                             _workingObject.Send(new byte[] { 0x55, 0xaa, 0, 5, 0, 1, 0xfe, 3 }, 0, 8);
                             isFinished = autoEvent.WaitOne(2000);
                             if (isFinished)
                             {
                                 if (testReply.EndsWith("+OK"))
                                 {
                                     testReply = testReply.Replace("+OK", "");
                                     result = ErrType.ErrNo;
                                     // Setting j to 9 ends the loop after this round, and the
                                     // progress update below then reports the full 102400 bytes.
                                     j = 9;
                                 }
                                 else if (testReply.EndsWith("+Err"))
                                 {
                                     testReply = testReply.Replace("+Err", "");
                                     // An error reply, or a timeout below, leaves the result
                                     // failed but lets the next round try; if no round succeeds,
                                     // the last round's result stands.
                                     result = ErrType.ErrNetTest;
                                 }

                                 // The version check applies to any reply, after the suffix is
                                 // stripped; a mismatch ends the rounds at once.
                                 if (testReply.EndsWith(version) == false)
                                 {
                                     result = ErrType.ErrVersionNo;
                                     break;
                                 }
                             }
                             else
                             {
                                 result = ErrType.ErrNetTest;
                             }
									  // Each round adds 10240 bytes on top of pos: round j = 0
									  // shows pos + 10240 and round j = 9 shows pos + 102400, the
									  // extra share Start added to the maximum.
									  ProgressChangedEventArgs pce = new ProgressChangedEventArgs(pos + 10 * (j + 1) * 1024, null);
									  this.Invoke(new UpdateProgressDelegate(backgroundWorker_ProgressChanged), new object[] { this, pce });
							  }

						  }

                }


            }
            catch (Exception e)
            {
                log.Error(e.Message);
                result = ErrType.ErrTransferData;
            }
            finally
            {
                // Runs on every exit, so the next run starts at 115200 baud with AT reply
                // matching.
                isStartNetTest = false;
				 _workingObject.BaudRate = 115200;
                if (aFile != null)
                    aFile.Close();
                RunWorkerCompletedEventArgs e2 = new RunWorkerCompletedEventArgs(result, null, false);
                this.Invoke(new FinishWorkDelegate(backgroundWorker_RunWorkerCompleted), new object[] { this, e2 });
            }
        }

        /// <summary>
        /// 接收模块的回应
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="arg"></param>
        private void _workingObject_DataReceived(object sender, SerialPortEventArgs arg)
        {
            // Text is appended because a reply can arrive over several calls.
            rcvData += arg.ReceivedData;
            if (isStartNetTest)
            {
                // In test mode, rcvData is not cleared here; normalWork clears it before each
                // second frame.
                if (rcvData.EndsWith("+OK"))
                {
                    testReply = rcvData;
                    autoEvent.Set();
                }
                else if (rcvData.EndsWith("+Err"))
                {
                    err = true;
                    testReply = rcvData;
                    autoEvent.Set();
                }
            }
            else
            {
                // An AT reply is complete once it ends in a blank line. Anything not starting with
                // "+OK" flags err, and the event is set in either case, so the waiting step wakes
                // and checks err.
                if (rcvData.EndsWith("\r\n\r\n"))
                {
                    if (!rcvData.StartsWith("+OK"))
                    {
                        log.Error(_workingObject.PortName + ": " + rcvData);
                        err = true;
                    }
                    autoEvent.Set();
                    rcvData = "";
                }
            }
        }

        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
        }
        public SerialPortInterface SerialPort
        {
            get { return _workingObject; }
            set
            {
                _workingObject = value;
					 // Removing before adding keeps a single subscription when the same object is
					 // assigned again; value must not be null, since it is used at once.
					 _workingObject.DataReceived -= new dataReceived(_workingObject_DataReceived);
                _workingObject.DataReceived += new dataReceived(_workingObject_DataReceived);
            }
        }
        /// <summary>
        /// Only detaches the handler; the port itself is left as it is.
        /// </summary>
        public void FreePort()
        {
            if (_workingObject != null)
            {
                _workingObject.DataReceived -= new dataReceived(_workingObject_DataReceived);
            }
        }

        /// <summary>
        /// 启动升级
        /// </summary>
        public void Start(string fileName, long fileSize, bool isReset = false, string fileBurnName="")
        {
            // A running update keeps its settings; the call then does nothing.
            if (IsBusy)
                return;
            this.fileName = fileName;
            this.fileSize = fileSize;
            this.fileBurnName = fileBurnName;
            this.isReset = isReset;
            progressBar1.Value = 0;
            progressBar1.Minimum = 0;
            if (isReset == false)
            {
                // Normal mode counts the file's bytes, plus 102400 for the ten test rounds of
                // 10240 each.
                progressBar1.Maximum = (int)fileSize;
                if (joinNetTest)
                {
                    progressBar1.Maximum += 102400;
                }
            }
            else
            {
                // Reset mode counts the bytes of the packet file.
                progressBar1.Maximum = (int)fileSize;
                // A burn file is written after the packet transfer, its blocks counted on top.
                if (!String.IsNullOrEmpty(fileBurnName) && File.Exists(fileBurnName))
                {
                    progressBar1.Maximum += (int)new FileInfo(fileBurnName).Length;
                }
            }
            // Each run gets a new thread; err, pos and rcvData are cleared before it starts, so
            // nothing from the last run carries over.
            currentTimeThread = new Thread(new ThreadStart(backgroundWorker_DoWork));
            currentTimeThread.IsBackground = true;
            err = false;
            pos = 0;
            rcvData = "";
            try
            {
                // Without a port object nothing starts, and isBusy stays false.
                if (_workingObject != null && IsBusy == false)
                {
                    isBusy = true;
                    log.Info(_workingObject.PortName + " start");
                    currentTimeThread.Start();
                }
            }
            catch (Exception )
            {
            }
        }
    }
}
