/*
 * Runs each AT-firmware case type, given as an XML snippet, once or twice through a Rig panel's
 * DoTest against a Line whose Module has been switched into firmware mode. Each test then checks
 * the pass's return code, the panel's result box and the module's own state. Firmware applies the
 * test's setup to the module before it boots. DevIdCase and WiFiCase build the case XML. Temp
 * device-ID files are recorded in temps so that Dispose can delete them, together with the .ln and
 * .backup files the program writes beside them. Fault names put into Module.Faults make the module
 * refuse or ignore one command.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using FirmUpdate.Common;
using ModuleStub;
using Module = ModuleStub.Module;
using Xunit;

namespace FirmUpdate.Tests
{
    /// <summary>
    /// The AT-mode cases, each loaded from XML and run through the panel's own flow against the
    /// stand-in in its firmware mode.
    /// </summary>
    public class AtCaseTests : IDisposable
    {
        /// <summary>
        /// Every test reuses /dev/ttyUSB94. This works only because the assembly's
        /// CollectionBehavior runs tests one at a time.
        /// </summary>
        private const int PortNumber = 94;
        /// <summary>
        /// Paths made by DevIdFile; xUnit builds a new instance per test, so this list holds only
        /// the current test's files.
        /// </summary>
        private readonly List<string> temps = new List<string>();

        /// <summary>A line whose module runs its AT firmware; setup runs before it boots.</summary>
        private static Line Firmware(Action<Module> setup = null)
        {
            var line = new Line(PortNumber);
            // This is set before setup runs, so a setup can still override it.
            line.Module.IdleNextModuleSeconds = 60;
            if (setup != null) setup(line.Module);
            // FirmwareMode is set last, so the SSIDs, keys, flash contents and faults that setup
            // seeds are already in place when the module starts in firmware.
            line.Module.FirmwareMode = true;
            return line;
        }

        /// <summary>
        /// One line per argument. With no arguments the file is empty, which the no-line-left test
        /// relies on.
        /// </summary>
        private string DevIdFile(params string[] lines)
        {
            string path = Path.GetTempFileName();
            temps.Add(path);
            File.WriteAllLines(path, lines);
            return path;
        }

        private static string DevIdCase(string file, int length = 8)
        {
            // The location is hex without a prefix (1E0000, read back at 0x1E0000). The default
            // length of 8 matches "WM000001".
            return "<TestCase xsi:type=\"WriteDevIdTestCase\"><Description>Device ID</Description><DeviceIdFile>" + file
                + "</DeviceIdFile><DeviceIdLocation>1E0000</DeviceIdLocation><DeviceIdLength>" + length + "</DeviceIdLength></TestCase>";
        }

        private static string WiFiCase(int wleav, int type, string ranges, int apCount, string ssids, string pwds)
        {
            // RssiRange, SsidList and PwdList are semicolon lists paired by position:
            // "-70~-10;-90~-60" with "FactoryAP;Other" gives FactoryAP the range -70..-10 and
            // Other the range -90..-60.
            return "<TestCase xsi:type=\"WiFiTestCase\"><Description>WiFi</Description><WLEAV>" + wleav + "</WLEAV><TestType>" + type
                + "</TestType><RssiRange>" + ranges + "</RssiRange><ApCount>" + apCount + "</ApCount><SsidList>" + ssids
                + "</SsidList><PwdList>" + pwds + "</PwdList></TestCase>";
        }

        private static void AddAp(Module m, string ssid, int rssi, string password = "")
        {
            m.AccessPoints.Add(new AccessPoint { Ssid = ssid, Rssi = rssi, Password = password });
        }

        public void Dispose()
        {
            // File.Delete does nothing for a missing file, so companions the program never created
            // do no harm.
            foreach (var path in temps)
                foreach (var f in new[] { path, path + ".ln", path + ".backup" })
                    File.Delete(f);
        }

        [Fact]
        public void ResetParamRestoresTheFactoryParameters()
        {
            // Ssid and Key are seeded so the reset has values to clear.
            using (var line = Firmware(m => { m.Ssid = "Lab"; m.Key = "secret"; }))
            using (var rig = new Rig(line, "<TestCase xsi:type=\"ResetParamTestCase\"><Description>Factory reset</Description></TestCase>"))
            {
                // RunPass returns 0 on success, or the failing ErrType as an int.
                Assert.Equal(0, rig.RunPass());
                Assert.Null(line.Module.Ssid);
                Assert.Null(line.Module.Key);
                Assert.Equal(1, line.Module.FactoryResets);
            }
        }

        /// <summary>
        /// Both IDs are paired with "WM000002" as the file's second line, so the test shows that
        /// only the first line is taken.
        /// </summary>
        [Theory]
        [InlineData("WM000001")]
        [InlineData("WM0001")] // a length that is not a multiple of 4
        public void WriteDevIdWritesTheNextFileLineToABlankModuleAndShowsIt(string id)
        {
            string file = DevIdFile(id, "WM000002");
            using (var line = Firmware())
            using (var rig = new Rig(line, DevIdCase(file, id.Length)))
            {
                Assert.Equal(0, rig.RunPass());
                Assert.Equal(id, rig.Result.DeviceId);
                // The ID is written with a trailing zero byte, so "WM0001" occupies 7 bytes from
                // 0x1E0000.
                Assert.Equal(Encoding.ASCII.GetBytes(id + "\0"), line.Module.ReadFlash(0x1E0000, id.Length + 1));
            }
        }

        [Fact]
        public void WriteDevIdWithNoLineLeftGivesErrHasNoDeviceId()
        {
            string file = DevIdFile();
            using (var line = Firmware())
            using (var rig = new Rig(line, DevIdCase(file)))
            {
                Assert.Equal((int)ErrType.ErrHasNoDeviceId, rig.RunPass());
                // Erased flash reads 0xFF, so twelve 0xFF bytes mean nothing was written.
                Assert.All(line.Module.ReadFlash(0x1E0000, 12), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void WriteDevIdRefusedByTheModuleGivesErrDevIdWrite()
        {
            string file = DevIdFile("WM000001");
            // The "flsw" fault makes the module refuse the flash write.
            using (var line = Firmware(m => m.Faults.Add("flsw")))
            using (var rig = new Rig(line, DevIdCase(file)))
            {
                Assert.Equal((int)ErrType.ErrDevIdWrite, rig.RunPass());
                Assert.Equal(ErrType.ErrDevIdWrite, rig.Result.Err);
                Assert.All(line.Module.ReadFlash(0x1E0000, 12), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void AuthorizeWritesTheKeyMadeFromTheFlashUid()
        {
            using (var line = Firmware())
            using (var rig = new Rig(line, "<TestCase xsi:type=\"AuthorizeTestCase\"><Description>Authorize</Description></TestCase>"))
            {
                Assert.Equal(0, rig.RunPass());
                Assert.Equal(ErrType.ErrKeyWriteOK, rig.Result.Err);
                Assert.Equal("授权成功", rig.Result.Text);
                // The expected key is the Uid repeated 12 times. Matching 216 bytes therefore
                // means the Uid is 18 bytes long.
                var key = Enumerable.Repeat(line.Module.Uid, 12).SelectMany(u => u).ToArray();
                Assert.Equal(key, line.Module.ReadFlash(0x08000400, 216));
            }
        }

        [Fact]
        public void AuthorizeLeavesAnExistingKeyAndGivesErrKeyAlreadyWrite()
        {
            // "OLDKEY" makes the key area non-blank before boot.
            using (var line = Firmware(m => m.WriteFlash(0x08000400, Encoding.ASCII.GetBytes("OLDKEY"))))
            using (var rig = new Rig(line, "<TestCase xsi:type=\"AuthorizeTestCase\"><Description>Authorize</Description></TestCase>"))
            {
                // Taken after boot, so the later comparison shows the pass overwrote none of the
                // 216 bytes.
                var before = line.Module.ReadFlash(0x08000400, 216);
                Assert.Equal((int)ErrType.ErrKeyAlreadyWrite, rig.RunPass());
                Assert.Equal("已授权", rig.Result.Text);
                Assert.Equal(before, line.Module.ReadFlash(0x08000400, 216));
            }
        }

        [Fact]
        public void WiFiScanLeavesFirstAndPassesWithTheRssisInRange()
        {
            // The module starts joined to Other. WLEAV 1 must make it leave, since JoinedSsid ends
            // null. Noise is not listed, so it is ignored. FactoryAP at -45 lies in -70..-10 and
            // Other at -80 lies in -90..-60.
            using (var line = Firmware(m => { AddAp(m, "Noise", -30); AddAp(m, "FactoryAP", -45); AddAp(m, "Other", -80); m.JoinedSsid = "Other"; }))
            using (var rig = new Rig(line, WiFiCase(1, 0, "-70~-10;-90~-60", 2, "FactoryAP;Other", "")))
            {
                Assert.Equal(0, rig.RunPass());
                Assert.Null(line.Module.JoinedSsid);
                // A passed network case leaves ErrNoNetTest on the panel.
                Assert.Equal(ErrType.ErrNoNetTest, rig.Result.Err);
                Assert.Equal("测试成功", rig.Result.Text);
                // RSSIs come back in SsidList order, not in the module's own order.
                Assert.Equal(new[] { -45, -80 }, rig.Result.TestResults);
            }
        }

        [Fact]
        public void WiFiJoinJoinsTheListedNetworksWithTheirPasswords()
        {
            // PwdList "secret;" gives Lab "secret" and Guest an empty password. The networks are
            // joined in list order, so Guest is joined last while Key still holds Lab's password.
            using (var line = Firmware(m => { AddAp(m, "Lab", -50, "secret"); AddAp(m, "Guest", -60); }))
            using (var rig = new Rig(line, WiFiCase(0, 1, "", 0, "Lab;Guest", "secret;")))
            {
                Assert.Equal(0, rig.RunPass());
                Assert.Equal(ErrType.ErrNoNetTest, rig.Result.Err);
                Assert.Equal("secret", line.Module.Key);
                Assert.Equal("Guest", line.Module.JoinedSsid);
            }
        }

        [Fact]
        public void WiFiAutoJoinPassesWhenTheModuleJoinedItsSavedNetwork()
        {
            // TestType 2 uses empty lists. It relies on the Ssid and Key saved in the module
            // matching a visible access point.
            using (var line = Firmware(m => { AddAp(m, "Home", -50, "pw"); m.Ssid = "Home"; m.Key = "pw"; }))
            using (var rig = new Rig(line, WiFiCase(0, 2, "", 0, "", "")))
            {
                Assert.Equal(0, rig.RunPass());
                Assert.Equal(ErrType.ErrNoNetTest, rig.Result.Err);
            }
        }

        /// <summary>
        /// Each row misses in a different way. In all three the module must end joined to nothing.
        /// </summary>
        [Theory]
        [InlineData(0, "-70~-10", "Absent", "")]      // scan: the SSID is not seen
        [InlineData(0, "-30~-10", "FactoryAP", "")]   // scan: seen at -45, outside its range
        [InlineData(1, "", "FactoryAP", "wrong")]     // join: the module refuses the password
        public void WiFiMissGivesErrNetTest(int type, string ranges, string ssids, string pwds)
        {
            using (var line = Firmware(m => AddAp(m, "FactoryAP", -45, "secret")))
            using (var rig = new Rig(line, WiFiCase(0, type, ranges, 1, ssids, pwds)))
            {
                Assert.Equal((int)ErrType.ErrNetTest, rig.RunPass());
                Assert.Equal("测试错误", rig.Result.Text);
                Assert.Null(line.Module.JoinedSsid);
            }
        }

        [Theory]
        [InlineData("wscan")]        // the scan is answered with +ERR
        [InlineData("wscan silent")] // the scan is not answered
        public void WiFiScanThatFailsGivesErrNetTestAfterAPassedOne(string fault)
        {
            using (var line = Firmware(m => AddAp(m, "FactoryAP", -45)))
            using (var rig = new Rig(line, WiFiCase(0, 0, "-70~-10", 1, "FactoryAP", "")))
            {
                // The first pass must succeed, so the later ErrNetTest can only come from the
                // fault added afterwards. The silent variant waits out the one-second read timeout
                // that Rig sets.
                Assert.Equal(0, rig.RunPass());
                line.Module.Faults.Add(fault);
                Assert.Equal((int)ErrType.ErrNetTest, rig.RunPass());
                Assert.Equal("测试错误", rig.Result.Text);
            }
        }

        [Theory]
        [InlineData(0, "", 1)]             // empty RssiRange
        [InlineData(0, "-70~-10;~-20", 3)] // ApCount larger than SsidList
        [InlineData(3, "-70~-10;~-20", 1)] // unknown TestType
        public void WiFiInvalidParametersGiveErrParamInvalid(int type, string ranges, int apCount)
        {
            // SsidList holds two entries, so an ApCount of 3 is out of range. "~-20" is a range
            // with no lower bound.
            using (var line = Firmware(m => AddAp(m, "FactoryAP", -45)))
            using (var rig = new Rig(line, WiFiCase(0, type, ranges, apCount, "FactoryAP;Other", "")))
            {
                Assert.Equal((int)ErrType.ErrParamInvalid, rig.RunPass());
                Assert.Equal(ErrType.ErrParamInvalid, rig.Result.Err);
            }
        }

        [Fact]
        public void SleepWaitsItsTimeAndLeavesTheModuleAlone()
        {
            using (var line = Firmware(m => { AddAp(m, "Home", -50); m.Ssid = "Home"; }))
            using (var rig = new Rig(line, "<TestCase xsi:type=\"SleepTestCase\"><Description>Wait</Description><SleepTimeMs>400</SleepTimeMs></TestCase>"))
            {
                var sw = Stopwatch.StartNew();
                Assert.Equal(0, rig.RunPass());
                // The pass must take at least the configured 400 ms, and it must change neither
                // the saved nor the joined network nor reset the module.
                Assert.True(sw.ElapsedMilliseconds >= 400, "slept " + sw.ElapsedMilliseconds + " ms");
                Assert.Equal(new[] { "Home", "Home" }, new[] { line.Module.Ssid, line.Module.JoinedSsid });
                Assert.Equal(0, line.Module.FactoryResets);
            }
        }
    }
}
