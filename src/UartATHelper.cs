/*
 * Drives AT commands over a serial port and parses their replies. Each command method clears the
 * receive side, sends one command and blocks on autoEvent for a bounded time. The DataReceived
 * handler gathers text until a blank line ends the reply, sets err and lastErr, keeps the reply
 * from its +OK or +ERR= marker in rcvAllData, and signals the event. All command methods share
 * these fields, so one command must finish before the next is sent. Some failures return ErrType
 * codes while others throw ErrException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.IO.Ports;
using FirmUpdate.Common;

namespace FirmUpdate
{
    public class UartATHelper
    {
        //event wait object signalled when an AT response is complete
        private AutoResetEvent autoEvent = new AutoResetEvent(false);
        private log4net.ILog log = log4net.LogManager.GetLogger("UartATHelper");

        protected SerialPortInterface _workingObject;
        public SerialPortInterface WorkingObject
        {
            get { return _workingObject; }
            set { if (_workingObject != null) _workingObject.DataReceived -= new dataReceived(_workingObject_DataReceived);
                _workingObject = value; 
                // The previous port loses the handler. Removing it first keeps it from being attached
                // twice when the same port is assigned again, which would append every received chunk
                // to rcvData twice.
                _workingObject.DataReceived -= new dataReceived(_workingObject_DataReceived);
                _workingObject.DataReceived += new dataReceived(_workingObject_DataReceived); 
            }
        }


        #region At Cmd Process
        /// <summary>
        /// Raw text of the reply in progress; the handler appends to it and empties it after each
        /// complete reply.
        /// </summary>
        private string rcvData = "";
        /// <summary>
        /// The last reply from its +OK or +ERR= marker onward, trailing line breaks included;
        /// callers read it after a successful wait.
        /// </summary>
        private string rcvAllData = "";
        /// <summary>
        /// True when the last complete reply held no +OK; most command methods reset it before
        /// sending.
        /// </summary>
        private bool err = false;
        /// <summary>
        /// Number after +ERR= in the last error reply; Wscan compares it with -8.
        /// </summary>
        private int lastErr;

        public string RecvAllData
        {
            get
            {
                return rcvAllData;
            }
        }

        public int Wleav()
        {
            err = false;
            _workingObject.RXClear();
            _workingObject.Send("at+wleav\r");

            // A timeout and an error reply both give ErrNetTest.
            bool isWaitOne = autoEvent.WaitOne(2000);
            if (err || (!isWaitOne))
            {
                return (int)ErrType.ErrNetTest;
            }

            return 0;            
        }

        /// <summary>
        /// Resends the scan only while the reply is an error with code -8. Any other outcome,
        /// success included, ends the loop at once. retryTimes of n allows up to n+1 sends, and the
        /// last parsed code (-1 for no reply) is returned, so 0 means success.
        /// </summary>
        public int Wscan(int retryTimes)
        {
            bool isWaitOne;

            int t = retryTimes;
            do
            {
                err = false;
                lastErr = 0;
                _workingObject.RXClear();

                _workingObject.Send("at+wscan\r");
                isWaitOne = autoEvent.WaitOne(5000);

                // lastErr keeps its reset value of 0 unless an "+ERR=" reply sets it; a timeout
                // sets -1, so the loop breaks and a failure is returned.
                if (!isWaitOne)
                    lastErr = -1;
                if ((!err && isWaitOne) || lastErr != -8)
                {
                    break;
                }

                Thread.Sleep(200);
            } while (t-- > 0);

            // When every retry gets a -8 reply, -8 itself is returned.
            return lastErr;
        }

        public bool DoAutoJoinNetTest()
        {       
            // Polls the link state up to 10 times with 1.5 second pauses; an error reply or a 2
            // second timeout stops polling and gives false.
            for (int i = 0; i < 10; i++)
            {
                err = false;
                _workingObject.RXClear();
                _workingObject.Send("at+lkstt\r");
                bool isWaitOne = autoEvent.WaitOne(2000);

                if (err || !isWaitOne)
                {
                    break;
                }

                if (rcvAllData.StartsWith("+OK", true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    // Substring(4) drops "+OK" and the one character after it, so for "+OK=1..."
                    // the state starts with 1 and counts as joined.
                    string state = rcvAllData.Substring(4).ToUpper();
                    if (state.StartsWith("1", true, System.Globalization.CultureInfo.CurrentCulture))
                    {
                        return true;
                    }
                }

                Thread.Sleep(1500);
            }

            return false;
        }

        public bool DoJoinNetTest(string ssidList, string pwdList, int apCount)
        {
            if (!string.IsNullOrEmpty(ssidList)
                && !string.IsNullOrEmpty(pwdList))
            {
                string[] ssids = ssidList.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
                // Passwords keep empty entries so they stay paired by position with the SSIDs:
                // "a;b" with ";k" gives a no key and gives b the key k.
                string[] pwds = pwdList.Split(new char[] { ';' });

                // When there are more SSIDs than passwords, only the paired ones are used. For
                // example, 3 SSIDs and 2 passwords give len 2.
                int len = ssids.Length > pwds.Length ? pwds.Length : ssids.Length;
                if (len <= 0)
                {
                    log.Error("The length of SSID List or Pwd List is 0");
                    return false;
                }

                // An apCount of 0 or less requires every paired network to join; a count above len
                // fails at once.
                if (apCount <= 0)
                {
                    apCount = len;
                }
                else if (apCount > len)
                {
                    log.Error("AP Count is more than net's count.");
                    return false;
                }

                int successCount = 0;
                for (int i = 0; i < len; i++)
                {
                    err = false;

                    //set ssid; a join reply that came after its wait timed out is dropped first
                    _workingObject.RXClear();
                    autoEvent.Reset();
                    rcvData = "";
                    _workingObject.Send(string.Format("at+SSID=!{0}\r", ssids[i]));
                    bool isWaitOne = autoEvent.WaitOne(2000);
                    // An SSID or key failure stops trying further networks, but joins that already
                    // succeeded still count in the check below.
                    if (err || !isWaitOne)
                    {
                        break;
                    }

                    //set pwd
                    if (!string.IsNullOrEmpty(pwds[i]))
                    {
                        err = false;
                        _workingObject.RXClear();
                        // An empty password skips this step, so no key command is sent for that
                        // network.
                        _workingObject.Send(string.Format("AT+KEY=!1,0,{0}\r", pwds[i]));
                        isWaitOne = autoEvent.WaitOne(2000);

                        if (err || !isWaitOne)
                        {
                            break;
                        }
                    }

                    //wjoin
                    err = false;
                    _workingObject.RXClear();
                    _workingObject.Send("AT+WJOIN\r");

                    // A join gets up to 25 seconds; a failed join does not stop the loop.
                    isWaitOne = autoEvent.WaitOne(25000);
                    if (!err && isWaitOne)
                    {
                        successCount++;
                    }
                }

                // Example: with 3 paired networks and apCount 2, two successful joins give true.
                if (successCount >= apCount)
                {
                    return true;
                }
            }
            else
            {
                log.Error("SSID List or Pwd List is Empty");
            }

            return false;
        }

        void _workingObject_DataReceived(object sender, SerialPortEventArgs arg)
        {
            // Chunks only accumulate until the text ends with a blank line, "\r\n\r\n", which
            // marks a complete reply.
            rcvData += arg.ReceivedData;
            if (rcvData.EndsWith("\r\n\r\n"))
            {
                err = false;
     
                //AT Cmd echo + err
                if (rcvData.ToUpper().StartsWith("AT+"))
                {
                    // The echoed command is cut at the first '+' from index 3, so
                    // "AT+WSCAN\r\n+OK=..." keeps "+OK=...".
                    rcvData = rcvData.Substring(rcvData.IndexOf('+', 3));
                }

                // A reply with no +OK anywhere sets err, so +ERR= replies count as failures.
                if (!rcvData.ToUpper().Contains("+OK"))
                {
                    log.Error(_workingObject.PortName + ": " + rcvData);
                    err = true;
                }
        
                //get all return data
                if (rcvData.ToUpper().Contains("+ERR="))
                {
                    // The code is the text between "+ERR=" and the blank line: "+ERR=-8\r\n\r\n"
                    // gives -8; text that doesn't parse leaves lastErr 0.
                    int.TryParse(rcvData.Substring(rcvData.ToUpper().IndexOf("+ERR=") + 5, rcvData.ToUpper().IndexOf("\r\n\r\n") - rcvData.ToUpper().IndexOf("+ERR=") - 5), out lastErr);
                    rcvAllData = rcvData.Substring(rcvData.ToUpper().IndexOf("+ERR="));
                }
                else if (rcvData.ToUpper().Contains("+OK"))
                {
                    rcvAllData = rcvData.Substring(rcvData.ToUpper().IndexOf("+OK"));
                }
                else
                {
                    rcvAllData = rcvData;
                }

                //stop wait
                autoEvent.Set();

                //clear rx data
                rcvData = "";
            }
        }

        public int WriteDevId(string devId, uint deviceIdLocation, int deviceIdLen)
        {
            bool isWaitOne;

            // ASCII encoding gives one byte per character, so the character count must equal
            // deviceIdLen.
            byte[] bytes = Encoding.ASCII.GetBytes(devId);
            if (bytes.Length != deviceIdLen)
            {
                log.Error(_workingObject.PortName + " Device ID's Length is error");
                throw new ErrException("Write Device ID error!", ErrType.ErrDevIdWrite);
            }

            //device ID should be align to 4: the ID and its zero terminator, rounded up to whole words.
            byte[] alignBytes = new byte[(deviceIdLen + 4 + 3) / 4 * 4];
            System.Array.Copy(bytes, alignBytes, deviceIdLen);
            for (int i = 0; i < 4; i++)
            {
                alignBytes[deviceIdLen + i] = 0;
            }

            //get location string
            string deviceIdLocationStr = deviceIdLocation.ToString("x");
            // With deviceIdLen 6 the buffer is 12 bytes, so the last word at index 8 is all zeros.
            for (int i = 0; i < deviceIdLen + 4; i += 4)
            {
                // BitConverter reads each word in the machine's byte order, so on a little-endian
                // host "ab12" (61 62 31 32) is sent as 32316261.
                uint u = BitConverter.ToUInt32(alignBytes, i);
                deviceIdLocationStr += ",";
                deviceIdLocationStr += u.ToString("x");
            }

            _workingObject.RXClear();
            // The command carries the lowercase hex address followed by the words; a 6-byte ID
            // sends three words.
            _workingObject.Send(string.Format("at+&flsw={0}\r", deviceIdLocationStr));
            isWaitOne = autoEvent.WaitOne(2000);

            if (err || !isWaitOne)
            {
                log.Error(_workingObject.PortName + " At指令不响应");
                throw new ErrException("Write Device ID error!", ErrType.ErrDevIdWrite);
            }

            //read device id to verify.
            string read = ReadDevId(deviceIdLocation, deviceIdLen);
            // The read-back is compared without regard to case; ReadDevId returns an empty string
            // for a badly formed ID, which also fails here.
            if (string.IsNullOrEmpty(devId) || (!devId.ToUpper().Equals(read.ToUpper())))
            {
                throw new ErrException("Read Device ID is not correct!", ErrType.ErrDevIdWrite);
            }

            return 0;
        }

        public string ReadDevId(uint deviceIdLocation, int deviceIdLen)
        {
            bool isWaitOne;
            string devId = "";

            // Counts ID bytes plus terminator in whole words, rounded down: deviceIdLen 6 asks for
            // 2 words (8 bytes), and 8 asks for 3.
            int u32Count = (deviceIdLen + 4) / 4;
            _workingObject.RXClear();
            _workingObject.Send("at+&flsr=" + deviceIdLocation.ToString("x") + "," + u32Count + "\r");
            isWaitOne = autoEvent.WaitOne(1000);
            if (err || !isWaitOne)
            {
                log.Error(_workingObject.PortName + " At指令不响应");
                throw new ErrException("Read Device ID error!", ErrType.ErrDevIdRead);
            }

            if (rcvAllData.StartsWith("+OK", true, System.Globalization.CultureInfo.CurrentCulture))
            {
                // Drops "+OK" and one separator, then splits the words on commas.
                string deviceIds = rcvAllData.Substring(4).ToUpper();
                string[] bs = deviceIds.Split(new char[] { ',' });
                byte[] result = new byte[u32Count * 4];
                int k = 0;
                // Each hex word becomes 4 little-endian bytes, which mirrors WriteDevId. If the
                // reply holds more words than u32Count, the copy overflows result.
                foreach (string b in bs)
                {
                    // HexNumber allows leading and trailing white space, so the last word may keep
                    // the reply's closing line breaks.
                    uint t = uint.Parse(b, System.Globalization.NumberStyles.HexNumber);
                    byte[] deviceIdBytes = BitConverter.GetBytes(t);
                    Array.Copy(deviceIdBytes, 0, result, k, 4);
                    k += 4;
                }

                if (!IsDevIdValid(result, deviceIdLen))
                {
                    log.Info(_workingObject.PortName + " Device ID格式错误 " + rcvAllData);
                    return devId;
                }

                // Only the first deviceIdLen bytes are decoded, which leaves out the terminator.
                devId = Encoding.Default.GetString(result, 0, deviceIdLen);
            }
            else
            {
                log.Error(_workingObject.PortName + " At指令读取Device ID失败: " + rcvAllData);
                throw new ErrException("Read Device ID error!", ErrType.ErrDevIdRead);
            }

            return devId;
        }

        private bool IsDevIdValid(byte[] bytes, int deviceIdLen)
        {
            int validCount = 0;
            // The byte just after the ID must be its zero terminator, for example bytes[6] for a
            // 6-byte ID.
            int deviceIdEndSymbolIndex = deviceIdLen;

            if ((bytes.Length <= deviceIdEndSymbolIndex) || (bytes[deviceIdEndSymbolIndex] != 0))
            {
                return false;
            }

             foreach (byte b in bytes)
            {
                // Bytes are checked from the start until deviceIdLen printable ASCII characters
                // (0x20 to 0x7E) are counted; any other byte before that point fails.
                if (b >= 0x20 && b <= 0x7E)
                {
                    validCount++;
                    if (validCount >= deviceIdEndSymbolIndex)
                    {
                        break;
                    }
                }
                else
                {
                    return false;
                }
            }

             return true;
        }
        
        //AT+RSTF
        public int ResetParam()
        {
            bool isWaitOne = false;

            err = false;
            _workingObject.RXClear();
            _workingObject.Send("AT+RSTF\r");
            // A factory reset gets 5 seconds, and its failure is reported as ErrNetTest.
            isWaitOne = autoEvent.WaitOne(5000);

            if (err || !isWaitOne)
            {
                log.Error("Reset parameter to factory parameter Error!");
                return (int)ErrType.ErrNetTest;
            }

            return 0;
        }

        //AT+FUID
        public int QueryFlashUid(byte[] unique_id)
        {
            bool isWaitOne = false;

            err = false;
            _workingObject.RXClear();
            _workingObject.Send("AT+FUID\r");
            isWaitOne = autoEvent.WaitOne(2000);
            if (err || !isWaitOne)
            {
                log.Error("Query Flash Unique Id Error!");
                return (int)ErrType.ErrFlsUidRead;
            }

            // A timeout or an error reply returns ErrFlsUidRead, while a reply that passes that
            // check but doesn't start with +OK throws.
            if (rcvAllData.StartsWith("+OK", true, System.Globalization.CultureInfo.CurrentCulture))
            {
                string fuid = rcvAllData.Substring(4).ToUpper();
                fuid = fuid.Replace("\r\n", "");
                // An odd final digit is dropped; unique_id must hold at least as many bytes as are
                // decoded.
                byte[] bs = Struct_Transform.HexStringToBytes(fuid);
                Array.Copy(bs, unique_id, bs.Length);
            }
            else
            {
                log.Error(_workingObject.PortName + " At指令读取Flash Unique ID失败: " + rcvAllData);
                throw new ErrException("Read Flash Unique ID error!", ErrType.ErrFlsUidRead);
            }

            return 0;
        }

        //AT+FLASHR
        public int ReadAuthKey(uint keyLocation, int keyLen, byte[] authKey)
        {
            const int perLen = 64;

            bool isWaitOne = false;

            int offset = 0;
            int remainLen = keyLen;

            // A keyLen of 0 or less sends nothing and returns 0.
            while (remainLen > 0)
            {
                err = false;

                // Reads at most 64 bytes per command: keyLen 100 reads 0x40 bytes at keyLocation,
                // then 0x24 bytes at keyLocation + 0x40.
                int len = remainLen > perLen ? perLen : remainLen;

                _workingObject.RXClear();
                _workingObject.Send("AT+FLASHR=" + (keyLocation + offset).ToString("x") + "," + len.ToString("x") + "\r");
                isWaitOne = autoEvent.WaitOne(2000);
                if (err || !isWaitOne)
                {
                    log.Error("Read Authorize Key Error!");
                    return (int)ErrType.ErrKeyRead;
                }

                if (rcvAllData.StartsWith("+OK", true, System.Globalization.CultureInfo.CurrentCulture))
                {
                    string key = rcvAllData.Substring(4).ToUpper();
                    key = key.Replace("\r\n", "");

                    byte[] keybs = Struct_Transform.HexStringToBytes(key); 
                    // Each chunk's decoded bytes are copied into authKey starting at that chunk's
                    // offset.
                    Array.Copy(keybs, 0, authKey, offset, keybs.Length);
                }
                else
                {
                    log.Error(_workingObject.PortName + " At指令读取Authorize Key失败: " + rcvAllData);
                    throw new ErrException("Read Authorize Key error!", ErrType.ErrKeyRead);
                }

                offset += len;
                remainLen -= len;
            }

            return 0;
        }

        //AT+FLASHW
        public int WriteAuthKey(uint keyLocation, byte[] authKey)
        {
            const int perLen = 64;

            bool isWaitOne = false;

            int offset = 0;
            // An empty key sends nothing and returns 0.
            int remainLen = authKey.Length;

            while (remainLen > 0)
            {
                err = false;

                int len = remainLen > perLen ? perLen : remainLen;

                _workingObject.RXClear();
                // Each command carries up to 64 bytes as 128 uppercase hex digits, addressed at
                // keyLocation + offset in lowercase hex.
                _workingObject.Send("AT+FLASHW=" + (keyLocation + offset).ToString("x") + "," + Struct_Transform.BytesToHexString(authKey, offset, len) + "\r");
                isWaitOne = autoEvent.WaitOne(2000);
                // A failed chunk stops the write, and chunks already written stay as they are.
                if (err || !isWaitOne)
                {
                    log.Error("Write Authorize Key Error!");
                    return (int)ErrType.ErrKeyWrite;
                }

                offset += len;
                remainLen -= len;
            }

            return 0;
        }

        #endregion
    }
}
