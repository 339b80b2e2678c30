// Stand-in for the Wi-Fi module (a device), used because there is no module here.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace ModuleStub
{
    public class AccessPoint
    {
        public string Ssid { get; set; }
        public int Rssi { get; set; }
        public string Password { get; set; }
        public string Bssid { get; set; }
        public int Channel { get; set; }
    }

    /// <summary>
    /// Speaks the module's side of the pty: ROM download mode ('C' prompts, 0x21 special-command
    /// frames, XMODEM-1K) and, after RESET, AT-command firmware mode. One background thread runs
    /// the protocol; the public state is what tests read and set.
    /// </summary>
    public class Module : IDisposable
    {
        const byte STX = 0x02, EOT = 0x04, ACK = 0x06, NAK = 0x15, CAN = 0x18, PROMPT = (byte)'C';
        const uint FlashBase = 0x08000000;
        const int PromptMs = 300, ByteGapMs = 500, RebootMs = 300;

        readonly object sync = new object();
        readonly string ptyPath;
        readonly Stopwatch clock = Stopwatch.StartNew();
        readonly Dictionary<uint, byte> flash = new Dictionary<uint, byte>();
        readonly byte[] rx = new byte[4096];
        int rxPos, rxLen, fd = -1;
        volatile bool stopping;
        Thread thread;
        long lastRxMs, lastBlockMs;
        bool firmwareMode;
        // XMODEM session: null when none is open.
        MemoryStream session;
        byte expectedSeq;
        readonly StringBuilder atLine = new StringBuilder();

        public string Mac { get; set; }
        public byte[] Gain { get; set; }
        public byte[] Uid { get; set; }
        public string FlashId { get; set; } = "EF,17";
        public Dictionary<byte, byte[]> OtpParams { get; } = new Dictionary<byte, byte[]>();
        public byte[] OtpWrParam { get; set; }
        public bool OtpLocked { get; set; }
        public int BaudRate { get; set; }
        public int ModuleCount { get; set; } = 1;
        public List<AccessPoint> AccessPoints { get; } = new List<AccessPoint>();
        public string Ssid { get; set; }
        public string Key { get; set; }
        public string JoinedSsid { get; set; }
        public int FactoryResets { get; set; }
        public double IdleNextModuleSeconds { get; set; } = 5;
        public HashSet<string> Faults { get; } = new HashSet<string>();

        /// <summary>False = ROM download mode. Switching to true boots the firmware: it auto-joins
        /// a saved network and restarts the idle timer.</summary>
        public bool FirmwareMode
        {
            get { return firmwareMode; }
            set
            {
                lock (sync)
                {
                    if (value && !firmwareMode)
                    {
                        var ap = FindJoinable(Ssid);
                        if (ap != null) JoinedSsid = ap.Ssid;
                    }
                    firmwareMode = value;
                    lastRxMs = Now;
                }
            }
        }

        public Module(string ptyPath, string apFile = null)
        {
            this.ptyPath = ptyPath;
            BlankModule();
            if (apFile == null) return;
            foreach (var raw in File.ReadAllLines(apFile))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                var f = line.Split(new[] { ',' }, 3);
                AccessPoints.Add(new AccessPoint
                {
                    Ssid = f[0].Trim(),
                    Rssi = f.Length > 1 ? int.Parse(f[1].Trim(), CultureInfo.InvariantCulture) : -50,
                    Password = f.Length > 2 ? f[2] : ""
                });
            }
            for (int i = 0; i < AccessPoints.Count; i++) FillBssid(AccessPoints[i], i);
        }

        public void Start()
        {
            if (thread != null) return;
            fd = open(ptyPath, O_RDWR | O_NOCTTY);
            if (fd < 0) throw new IOException("cannot open " + ptyPath + " (errno " + Marshal.GetLastWin32Error() + ")");
            lastRxMs = Now;
            thread = new Thread(Run) { IsBackground = true, Name = "ModuleStub " + ptyPath };
            thread.Start();
        }

        public void Dispose()
        {
            stopping = true;
            if (thread != null && !thread.Join(2000)) thread.Abort();
            thread = null;
            if (fd >= 0) close(fd);
            fd = -1;
        }

        /// <summary>Reads flash; never-written bytes are 0xFF. Addresses below 0x08000000 are
        /// offsets from the flash base.</summary>
        public byte[] ReadFlash(uint addr, int len)
        {
            addr = MapAddr(addr);
            var data = new byte[len];
            lock (sync)
                for (int i = 0; i < len; i++)
                {
                    byte b;
                    data[i] = flash.TryGetValue(addr + (uint)i, out b) ? b : (byte)0xFF;
                }
            return data;
        }

        public void WriteFlash(uint addr, byte[] data)
        {
            addr = MapAddr(addr);
            lock (sync)
                for (int i = 0; i < data.Length; i++) flash[addr + (uint)i] = data[i];
        }

        static uint MapAddr(uint addr) { return addr < FlashBase ? FlashBase + addr : addr; }

        long Now { get { return clock.ElapsedMilliseconds; } }

        void BlankModule()
        {
            Mac = "FFFFFFFFFFFF";
            Gain = null;
            var uid = new byte[18];
            using (var rng = RandomNumberGenerator.Create()) rng.GetBytes(uid);
            Uid = uid;
            flash.Clear();
            OtpParams.Clear();
            OtpWrParam = null;
            OtpLocked = false;
            BaudRate = 115200;
            Ssid = Key = JoinedSsid = null;
            firmwareMode = false;
            session = null;
            atLine.Clear();
        }

        /// <summary>The operator takes the module off the jig and puts the next, blank one on,
        /// in ROM download mode.</summary>
        void NextModule()
        {
            lock (sync)
            {
                BlankModule();
                ModuleCount++;
            }
        }

        bool ConsumeFault(string name) { return Faults.Remove(name); }

        static void FillBssid(AccessPoint ap, int index)
        {
            if (string.IsNullOrEmpty(ap.Bssid)) ap.Bssid = "a0b1c2d3e4" + (index & 0xFF).ToString("x2");
            if (ap.Channel <= 0) ap.Channel = 1 + (index * 5) % 13;
        }

        AccessPoint FindJoinable(string ssid)
        {
            if (ssid == null) return null;
            return AccessPoints.FirstOrDefault(a => a.Ssid == ssid && (string.IsNullOrEmpty(a.Password) || a.Password == Key));
        }

        // ---------------------------------------------------------------- protocol thread

        void Run()
        {
            long nextPrompt = Now + PromptMs;
            try
            {
                while (!stopping)
                {
                    if (FirmwareMode)
                    {
                        int wait = 100;
                        double idle = IdleNextModuleSeconds;
                        if (idle > 0)
                        {
                            long left = lastRxMs + (long)(idle * 1000) - Now;
                            if (left <= 0) { NextModule(); nextPrompt = Now + PromptMs; continue; }
                            wait = (int)Math.Min(wait, left);
                        }
                        int b = Next(wait);
                        if (b < 0) continue;
                        lastRxMs = Now;
                        AtByte((byte)b);
                    }
                    else
                    {
                        bool inSession = session != null && Now - lastBlockMs < 1000;
                        if (Now >= nextPrompt)
                        {
                            if (!inSession) Send(Faults.Contains("NAK prompts") ? NAK : PROMPT);
                            nextPrompt = Now + PromptMs;
                        }
                        int b = Next((int)Math.Max(1, Math.Min(100, nextPrompt - Now)));
                        if (b < 0) continue;
                        // FirmwareMode may have been set from another thread while this read waited.
                        if (FirmwareMode) { lastRxMs = Now; AtByte((byte)b); continue; }
                        RomByte((byte)b);
                        nextPrompt = Now + PromptMs;
                    }
                }
            }
            catch (ThreadAbortException) { }
            catch (Exception e) { Console.Error.WriteLine("ModuleStub: " + e); }
        }

        // ---------------------------------------------------------------- ROM download mode

        void RomByte(byte b)
        {
            switch (b)
            {
                case 0x21: Frame(); break;
                case STX: Block(); break;
                case EOT: Send(ACK); EndSession(); break;
                case CAN: session = null; break;
                default: break; // ACK and other stray bytes
            }
        }

        void Frame()
        {
            var lenBytes = ReadExact(2);
            if (lenBytes == null) return;
            int len = lenBytes[0] | lenBytes[1] << 8;
            var body = ReadExact(len);
            if (body == null) return;
            if (len < 6 || (body[0] | body[1] << 8) != Crc16(body, 2, len - 2, 0xFFFF)) { Send(NAK); return; }
            byte cmd = body[2];
            var payload = body.Skip(6).ToArray();
            if (cmd == 0x3F) { Reboot(); return; }
            byte[] reply;
            lock (sync) reply = Command(cmd, payload);
            Send(reply);
        }

        byte[] Command(byte cmd, byte[] p)
        {
            byte[] C = { PROMPT }, Nak = { NAK };
            switch (cmd)
            {
                case 0x31: // CHBD
                    if (p.Length < 4) return Nak;
                    BaudRate = BitConverter.ToInt32(p, 0);
                    return new[] { ACK };
                case 0x3C: // RD_FLSID
                    return Ascii("FID:" + FlashId + "\n");
                case 0x3D: // SET_OPT_WR_PARAM
                    OtpWrParam = p;
                    return C;
                case 0x39: // WR_OTP_PARAM
                    if (OtpLocked || p.Length < 1) return Nak;
                    OtpParams[p[0]] = p.Skip(1).ToArray();
                    return C;
                case 0x3A: // RD_OTP_PARAM
                    if (p.Length < 1) return Nak;
                    byte[] otp;
                    return Ascii("OTP:" + Hex(OtpParams.TryGetValue(p[0], out otp) ? otp : new byte[0]) + "\n");
                case 0x52: // LOCK_OTP
                    OtpLocked = true;
                    return C;
                case 0x50: // RD_FLS_UID
                    return Ascii("UID:" + Hex(Uid) + "\n");
                case 0x4B: // WR_FLS
                    if (p.Length < 4) return Nak;
                    WriteFlash(BitConverter.ToUInt32(p, 0), p.Skip(4).ToArray());
                    return C;
                case 0x37: // WR_MAC
                    if (p.Length < 6) return Nak;
                    var mac = p.Take(6).ToArray();
                    if (ConsumeFault("WR_MAC")) mac[5]++;
                    Mac = Hex(mac);
                    return C;
                case 0x38: // RD_MAC
                    return Ascii("MAC:" + Mac + "\n");
                case 0x35: // WR_GAIN
                    Gain = p;
                    return C;
                case 0x36: // RD_GAIN
                    var gain = new byte[84];
                    for (int i = 0; i < gain.Length; i++) gain[i] = Gain != null && i < Gain.Length ? Gain[i] : (byte)0xFF;
                    return Ascii("G:" + Hex(gain));
                default:
                    return Nak;
            }
        }

        /// <summary>RESET: silent while rebooting (input is lost), then the firmware runs.</summary>
        void Reboot()
        {
            long end = Now + RebootMs;
            while (!stopping && Now < end) Next((int)Math.Max(1, end - Now));
            while (Next(0) >= 0) { }
            session = null;
            FirmwareMode = true;
        }

        void Block()
        {
            var d = ReadExact(1028);
            if (d == null) return;
            lastBlockMs = Now;
            byte seq = d[0];
            if ((seq ^ d[1]) != 0xFF || (d[1026] << 8 | d[1027]) != Crc16(d, 2, 1024, 0)) { Send(NAK); return; }
            if (session == null || (seq == 1 && expectedSeq != 1 && expectedSeq != 2))
            {
                session = new MemoryStream();
                expectedSeq = 1;
            }
            if (seq == expectedSeq)
            {
                session.Write(d, 2, 1024);
                expectedSeq++;
                Send(ACK);
            }
            else if (seq == (byte)(expectedSeq - 1)) Send(ACK);
            else Send(NAK);
        }

        /// <summary>The image is a 64-byte header, then run_img_len body bytes that belong at
        /// run_img_addr; the XMODEM padding after them is dropped.</summary>
        void EndSession()
        {
            var s = session;
            session = null;
            if (s == null || s.Length < 64) return;
            var data = s.ToArray();
            uint addr = BitConverter.ToUInt32(data, 8);
            long len = Math.Min(BitConverter.ToUInt32(data, 12), data.Length - 64);
            var body = new byte[len];
            Array.Copy(data, 64, body, 0, len);
            WriteFlash(addr, body);
        }

        // ---------------------------------------------------------------- firmware (AT) mode

        void AtByte(byte b)
        {
            if (b == '\n') return;
            if (b != '\r')
            {
                if (atLine.Length > 8192) atLine.Clear();
                atLine.Append((char)b);
                return;
            }
            var line = atLine.ToString();
            atLine.Clear();
            int at = line.IndexOf("at", StringComparison.OrdinalIgnoreCase);
            if (at < 0 && line.Trim().Length == 0) return;
            string reply;
            lock (sync) reply = at < 0 ? Err(-1) : AtCommand(line.Substring(at));
            if (reply != null) Send(Ascii(reply));
        }

        string AtCommand(string line)
        {
            int eq = line.IndexOf('=');
            string name = (eq < 0 ? line : line.Substring(0, eq)).Trim().ToLowerInvariant();
            string arg = eq < 0 ? null : line.Substring(eq + 1);
            try
            {
                switch (name)
                {
                    case "at+wleav":
                        JoinedSsid = null;
                        return Ok(null);
                    case "at+wscan":
                        if (ConsumeFault("wscan")) return Err(-1);
                        if (ConsumeFault("wscan silent")) return null;
                        var lines = AccessPoints.Select((a, i) =>
                        {
                            FillBssid(a, i);
                            return string.Format(CultureInfo.InvariantCulture, "0,1,{0},{1},\"{2}\",{3}", a.Bssid.ToLowerInvariant(), a.Channel, a.Ssid, a.Rssi);
                        });
                        return Ok(string.Join("\r\n", lines));
                    case "at+lkstt":
                        return Ok(JoinedSsid != null ? "1" : "0");
                    case "at+ssid":
                        Ssid = Unbang(arg);
                        return Ok(null);
                    case "at+key":
                        var k = Unbang(arg).Split(new[] { ',' }, 3);
                        if (k.Length < 3) return Err(-2);
                        Key = k[2];
                        return Ok(null);
                    case "at+wjoin":
                        var ap = FindJoinable(Ssid);
                        if (ap == null) return Err(-3);
                        JoinedSsid = ap.Ssid;
                        return Ok(null);
                    case "at+rstf":
                        Ssid = Key = JoinedSsid = null;
                        FactoryResets++;
                        return Ok(null);
                    case "at+&flsr":
                    {
                        var a = Args(arg, 2);
                        int n = int.Parse(a[1], CultureInfo.InvariantCulture);
                        if (n < 1 || n > 1024) return Err(-2);
                        var data = ReadFlash(HexU32(a[0]), n * 4);
                        var words = Enumerable.Range(0, n).Select(i => BitConverter.ToUInt32(data, i * 4).ToString("x"));
                        return Ok(string.Join(",", words));
                    }
                    case "at+&flsw":
                    {
                        if (ConsumeFault("flsw")) return Err(-1);
                        var a = Args(arg, 2);
                        var data = a.Skip(1).SelectMany(w => BitConverter.GetBytes(HexU32(w))).ToArray();
                        WriteFlash(HexU32(a[0]), data);
                        return Ok(null);
                    }
                    case "at+fuid":
                        return Ok(Hex(Uid));
                    case "at+flashr":
                    {
                        var a = Args(arg, 2);
                        uint len = HexU32(a[1]);
                        if (len < 1 || len > 4096) return Err(-2);
                        return Ok(Hex(ReadFlash(HexU32(a[0]), (int)len)));
                    }
                    case "at+flashw":
                    {
                        var a = Args(arg, 2);
                        WriteFlash(HexU32(a[0]), FromHex(a[1].Trim()));
                        return Ok(null);
                    }
                    default:
                        return Err(-1);
                }
            }
            catch (Exception e) when (e is FormatException || e is OverflowException || e is ArgumentException)
            {
                return Err(-2);
            }
        }

        static string Ok(string data) { return data == null ? "+OK\r\n\r\n" : "+OK=" + data + "\r\n\r\n"; }
        static string Err(int n) { return "+ERR=" + n + "\r\n\r\n"; }

        static string Unbang(string arg)
        {
            if (arg == null) throw new ArgumentException("missing argument");
            return arg.StartsWith("!") ? arg.Substring(1) : arg;
        }

        static string[] Args(string arg, int min)
        {
            var a = (arg ?? "").Split(',');
            if (a.Length < min) throw new ArgumentException("too few arguments");
            return a;
        }

        static uint HexU32(string s) { return uint.Parse(s.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture); }

        static byte[] FromHex(string s)
        {
            if (s.Length % 2 != 0) throw new FormatException("odd hex length");
            var b = new byte[s.Length / 2];
            for (int i = 0; i < b.Length; i++) b[i] = byte.Parse(s.Substring(i * 2, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
            return b;
        }

        static string Hex(byte[] b) { return BitConverter.ToString(b).Replace("-", ""); }
        static byte[] Ascii(string s) { return Encoding.ASCII.GetBytes(s); }

        /// <summary>CRC-16 with poly 0x1021, not reflected: init 0xFFFF is CCITT-FALSE (frames),
        /// init 0 is XMODEM (blocks).</summary>
        static ushort Crc16(byte[] b, int off, int len, ushort crc)
        {
            for (int i = off; i < off + len; i++)
            {
                crc ^= (ushort)(b[i] << 8);
                for (int j = 0; j < 8; j++) crc = (crc & 0x8000) != 0 ? (ushort)((crc << 1) ^ 0x1021) : (ushort)(crc << 1);
            }
            return crc;
        }

        // ---------------------------------------------------------------- pty I/O

        const int O_RDWR = 2, O_NOCTTY = 0x100;
        const short POLLIN = 1;

        [StructLayout(LayoutKind.Sequential)]
        struct PollFd { public int fd; public short events; public short revents; }

        [DllImport("libc", SetLastError = true)] static extern int open(string path, int flags);
        [DllImport("libc", SetLastError = true)] static extern IntPtr read(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern IntPtr write(int fd, byte[] buf, IntPtr count);
        [DllImport("libc", SetLastError = true)] static extern int close(int fd);
        [DllImport("libc", SetLastError = true)] static extern int poll([In, Out] PollFd[] fds, uint nfds, int timeout);

        /// <summary>Next received byte, or -1 after timeoutMs (or when stopping).</summary>
        int Next(int timeoutMs)
        {
            if (rxPos < rxLen) return rx[rxPos++];
            long end = Now + timeoutMs;
            while (!stopping)
            {
                var fds = new[] { new PollFd { fd = fd, events = POLLIN } };
                int wait = (int)Math.Max(0, Math.Min(100, end - Now));
                int r = poll(fds, 1, wait);
                if (r > 0 && (fds[0].revents & POLLIN) != 0)
                {
                    long n = (long)read(fd, rx, (IntPtr)rx.Length);
                    if (n > 0) { rxPos = 1; rxLen = (int)n; return rx[0]; }
                }
                if (r != 0) Thread.Sleep(Math.Min(wait, 20)); // error or hang-up: do not spin
                if (Now >= end) break;
            }
            return -1;
        }

        /// <summary>Exactly n bytes, each within ByteGapMs of the last; null when the line goes
        /// quiet first.</summary>
        byte[] ReadExact(int n)
        {
            var d = new byte[n];
            for (int i = 0; i < n; i++)
            {
                if (rxPos < rxLen)
                {
                    int k = Math.Min(n - i, rxLen - rxPos);
                    Array.Copy(rx, rxPos, d, i, k);
                    rxPos += k;
                    i += k - 1;
                    continue;
                }
                int b = Next(ByteGapMs);
                if (b < 0) return null;
                d[i] = (byte)b;
            }
            return d;
        }

        void Send(params byte[] data)
        {
            int off = 0;
            while (off < data.Length && fd >= 0)
            {
                var chunk = off == 0 ? data : data.Skip(off).ToArray();
                long n = (long)write(fd, chunk, (IntPtr)chunk.Length);
                if (n <= 0) return;
                off += (int)n;
            }
        }
    }
}
