/*
 * Runs each ROM-mode case type once through Rig.RunPass against a fresh Line on /dev/ttyUSB93. It
 * then reads back what the module holds: flash contents, OTP parameters, MAC, gain, and the baud
 * rate on both ends. Case wraps a settings fragment into a TestCase element. TempCopy hands each
 * test its own copy of a shipped data file, so the .ln and .backup files the program writes beside
 * it are removed by Dispose. Faults make the module refuse one step. The bad-settings theory
 * checks that rejected settings leave the module untouched.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using FirmUpdate.Common;
using Xunit;

namespace FirmUpdate.Tests
{
    /// <summary>
    /// The ROM-mode cases of TestCases.xml, each run once through the program's own flow
    /// (TaskHelper.DoTest) against the module stand-in on /dev/ttyUSB93.
    /// </summary>
    public class RomCaseTests : IDisposable
    {
        /// <summary>
        /// 84 gain bytes valued 0 through 83.
        /// </summary>
        static readonly byte[] Gain84 = Enumerable.Range(0, 84).Select(i => (byte)i).ToArray();
        readonly List<string> temps = new List<string>();

        static string Case(string type, string settings)
        {
            // The Description repeats the type name.
            return "<TestCase xsi:type=\"" + type + "\"><Description>" + type + "</Description>" + settings + "</TestCase>";
        }

        /// <summary>A fresh copy of a shipped data file, so that the lines it hands out are this test's own.</summary>
        string TempCopy(string name)
        {
            string path = Path.GetTempFileName();
            // Overwrite is needed because GetTempFileName has already created an empty file at
            // that path.
            File.Copy(Path.Combine("data", name), path, true);
            temps.Add(path);
            return path;
        }

        public void Dispose()
        {
            foreach (var path in temps)
                foreach (var f in new[] { path, path + ".ln", path + ".backup" })
                    File.Delete(f);
        }

        [Fact]
        public void CCCModeSeesThePromptsAndClearsThePanel()
        {
            // This Timer is System.Threading's, so the cancel runs on a pool thread while RunPass
            // blocks the test thread.
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("CCCModeTestCase", "<RetryTimes>0</RetryTimes>")))
            // RetryTimes 0 waits for ever; a cancel after 10 s ends it without clearing the panel.
            using (new Timer(_ => rig.Panel.TaskHelper.CancelTest(), null, 10000, Timeout.Infinite))
            {
                rig.Result.Err = ErrType.ErrTransferData; // what the last module left on the panel

                Assert.Equal(0, rig.RunPass());
                // ErrInit replacing ErrTransferData shows the panel was reset once the prompts
                // were seen.
                Assert.Equal(ErrType.ErrInit, rig.Result.Err);
            }
        }

        [Fact]
        public void BaudRateChangesTheModuleAndTheHostPort()
        {
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("BaudRateTestCase", "<BaudRate>921600</BaudRate>")))
            {
                Assert.Equal(0, rig.RunPass());
                Assert.Equal(921600, line.Module.BaudRate);
                // Both the module and the host port must move to the new rate.
                Assert.Equal(921600, rig.Panel.SerialPort.BaudRate);
            }
        }

        [Fact]
        public void BaudRateFailsAndKeepsTheRateWhenTheModuleDoesNotPrompt()
        {
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("BaudRateTestCase", "<BaudRate>921600</BaudRate>")))
            {
                // With "NAK prompts" the rate change fails, and both ends must stay at 115200.
                line.Module.Faults.Add("NAK prompts");
                Assert.Equal((int)ErrType.ErrChangeBuad, rig.RunPass());
                Assert.Equal(115200, line.Module.BaudRate);
                Assert.Equal(115200, rig.Panel.SerialPort.BaudRate);
            }
        }

        [Fact]
        public void FirmUpdateBurnsEverySectionAtItsAddressThenChangesTheRate()
        {
            var image = File.ReadAllBytes("data/image.fls");
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("FirmUpdateTestCase",
                "<FilePath>data/image.fls</FilePath><BaudRatePostSuccess>921600</BaudRatePostSuccess>")))
            {
                Assert.Equal(0, rig.RunPass());
                // Each section is a 64-byte header followed by its data. The header's bytes 8–11
                // hold the flash address and bytes 12–15 the data length. A section of length 1000
                // at offset 0 puts the next header at 1064. The walk stops when 64 bytes or fewer
                // remain.
                for (int at = 0; at + 64 < image.Length; )
                {
                    uint addr = BitConverter.ToUInt32(image, at + 8);
                    int len = BitConverter.ToInt32(image, at + 12);
                    Assert.Equal(image.Skip(at + 64).Take(len), line.Module.ReadFlash(addr, len));
                    at += 64 + len;
                }
                // The rate changes only after the sections are burned.
                Assert.Equal(921600, line.Module.BaudRate);
                Assert.Equal(921600, rig.Panel.SerialPort.BaudRate);
            }
        }

        [Fact]
        public void AliDeviceInfoBurnsTheNextRecordAtTheLocation()
        {
            string csv = TempCopy("devinfo.csv");
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("AliDeviceInfoTestCase",
                "<ProductDeviceFile>" + csv + "</ProductDeviceFile><ProductDeviceLocation>81F0000</ProductDeviceLocation>")))
            {
                Assert.Equal(0, rig.RunPass());
                string flash = Encoding.ASCII.GetString(line.Module.ReadFlash(0x081F0000, 256));
                // The keys come from the CSV header and the values from its first record.
                foreach (var text in new[] { "ProductKey", "DeviceName", "DeviceSecret", "a1PrKey01", "dev0001", "secret00007919" })
                    Assert.Contains(text, flash);
                // The record that was used is appended to the copy's .backup file.
                Assert.Contains("a1PrKey01,dev0001,secret00007919", File.ReadAllLines(csv + ".backup"));
            }
        }

        [Fact]
        public void AliDeviceInfoKeepsAnEmptyValueOnItsOwnKey()
        {
            string csv = Path.GetTempFileName();
            temps.Add(csv);
            // A header plus one record whose DeviceName is empty.
            File.WriteAllLines(csv, new[] { "ProductKey,DeviceName,DeviceSecret", "a1PrKey01,,secret00007919" });
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("AliDeviceInfoTestCase",
                "<ProductDeviceFile>" + csv + "</ProductDeviceFile><ProductDeviceLocation>81F0000</ProductDeviceLocation>")))
            {
                Assert.Equal(0, rig.RunPass());
                // A record is the key, 00, the value length's low byte, two more bytes, '=', the value.
                string flash = Encoding.ASCII.GetString(line.Module.ReadFlash(0x081F0000, 256));
                // "DeviceName" is 10 characters plus the zero byte, so offset +11 is the value
                // length's low byte. It is 0 for the empty value.
                Assert.Equal('\0', flash[flash.IndexOf("DeviceName\0") + 11]);
                // "DeviceSecret" plus its zero byte is 13 bytes, followed by three length bytes,
                // so '=' sits at +16 and is followed by the 14-character value.
                Assert.Equal("=secret00007919", flash.Substring(flash.IndexOf("DeviceSecret\0") + 16, 15));
            }
        }

        [Fact]
        public void AvoidCopyWritesTheUidEncryptedWithTheShortKeyPadded()
        {
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("AvoidCopyTestCase", "<Location>0x081FF000</Location><Key>0x1234</Key>")))
            {
                Assert.Equal(0, rig.RunPass());
                var key = new byte[16];
                key[14] = 0x12;
                // The short key is right-aligned in 16 zeroed bytes: 0x1234 fills bytes 14 and 15.
                key[15] = 0x34;
                byte[] plain;
                using (var aes = Aes.Create())
                {
                    aes.Mode = CipherMode.ECB;
                    aes.Padding = PaddingMode.PKCS7;
                    aes.Key = key;
                    // 48 cipher bytes are three AES blocks. A 32-byte plaintext means PKCS7
                    // removed a full block of padding.
                    plain = aes.CreateDecryptor().TransformFinalBlock(line.Module.ReadFlash(0x081FF000, 48), 0, 48);
                }
                var uid = line.Module.Uid;
                Assert.Equal(32, plain.Length);
                // The 18-byte Uid is split in two: bytes 0–8 start the first block and bytes 9–17
                // start the second at offset 16.
                Assert.Equal(uid.Take(9), plain.Take(9));
                Assert.Equal(uid.Skip(9), plain.Skip(16).Take(9));
            }
        }

        [Fact]
        public void WriteSignPubKeyWritesTheKeyAddressRecordAndTheKey()
        {
            // Drops the PEM BEGIN and END lines and decodes the base64 body into the DER key
            // bytes.
            var der = Convert.FromBase64String(string.Concat(File.ReadAllLines("data/pub.pem").Where(l => !l.StartsWith("-----"))));
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("WriteSignPubKeyTestCase", "<PubkeyFile>data/pub.pem</PubkeyFile>")))
            {
                Assert.Equal(0, rig.RunPass());
                // addr0 = OTP base 0x1000 (flash id EF,17) + 0x54, len0 = key length, addr1 = len1 = 0.
                var record = BitConverter.GetBytes(0x1054u).Concat(BitConverter.GetBytes((short)der.Length)).Concat(new byte[6]);
                Assert.Equal(record, line.Module.OtpParams[5]);
                var reserved = line.Module.OtpParams[7];
                // OTP slot 7 holds 24 bytes ahead of the key itself.
                Assert.Equal(24 + der.Length, reserved.Length);
                Assert.Equal(der, reserved.Skip(24));
            }
        }

        [Fact]
        public void WriteSignEnableWritesTheFlagToOtp()
        {
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("WriteSignEnableTestCase", "<Enable>1</Enable>")))
            {
                Assert.Equal(0, rig.RunPass());
                // The enable flag is stored as a 4-byte little-endian value in OTP slot 0.
                Assert.Equal(new byte[] { 1, 0, 0, 0 }, line.Module.OtpParams[0]);
            }
        }

        [Fact]
        public void WriteDebugLevelWritesTheLevelToOtp()
        {
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("WriteDebugLevelTestCase", "<DebugLevel>2</DebugLevel>")))
            {
                Assert.Equal(0, rig.RunPass());
                // The debug level goes to OTP slot 1 in the same 4-byte form.
                Assert.Equal(new byte[] { 2, 0, 0, 0 }, line.Module.OtpParams[1]);
            }
        }

        [Fact]
        public void LockOtpLocksItSoALaterOtpWriteFails()
        {
            // The lock runs first, so the sign-enable write after it fails with ErrWriteOTP and no
            // OTP parameter is stored.
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("LockOTPTestCase", "") + Case("WriteSignEnableTestCase", "<Enable>1</Enable>")))
            {
                Assert.Equal((int)ErrType.ErrWriteOTP, rig.RunPass());
                Assert.True(line.Module.OtpLocked);
                Assert.Empty(line.Module.OtpParams);
            }
        }

        [Fact]
        public void ResetDutChangesTheRateThenBootsTheFirmware()
        {
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("ResetDutTestCase", "<BaudRatePostReset>921600</BaudRatePostReset>")))
            {
                Assert.Equal(0, rig.RunPass());
                // The module boots its firmware after the pass has returned, so the test polls for
                // up to 2 s.
                Assert.True(Rig.WaitFor(() => line.Module.FirmwareMode, 2000));
                Assert.Equal(921600, line.Module.BaudRate);
                Assert.Equal(921600, rig.Panel.SerialPort.BaudRate);
            }
        }

        [Fact]
        public void WriteMacGivesABlankModuleTheNextMacAndShowsIt()
        {
            string macs = TempCopy("mac.txt");
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("WriteMacTestCase",
                "<WriteMacAlways>0</WriteMacAlways><ShowMac>1</ShowMac><MacFile>" + macs + "</MacFile><SortEnable>0</SortEnable>")))
            {
                Assert.Equal(0, rig.RunPass());
                Assert.Equal("A1B2C3000001", line.Module.Mac);
                // With ShowMac 1 the written MAC also appears on the panel.
                Assert.Equal("A1B2C3000001", rig.Result.Mac);
            }
        }

        [Fact]
        public void WriteMacSortedTakesTheLineOfThePanelSlot()
        {
            string macs = TempCopy("mac.txt");
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("WriteMacTestCase",
                "<WriteMacAlways>1</WriteMacAlways><ShowMac>0</ShowMac><MacFile>" + macs + "</MacFile><SortEnable>1</SortEnable>"), 1, 2))
            {
                line.Module.Mac = "001122334455"; // not blank: only WriteMacAlways makes it write
                Assert.Equal(0, rig.RunPass());
                Assert.Equal("A1B2C3000002", line.Module.Mac);
            }
        }

        [Fact]
        public void WriteGainWritesTheConfiguredBytes()
        {
            // Formats the bytes as "0x00,0x01,…,0x53".
            string gain = string.Join(",", Gain84.Select(b => "0x" + b.ToString("X2")));
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("WriteGainTestCase", "<Gain>" + gain + "</Gain>")))
            {
                Assert.Equal(0, rig.RunPass());
                Assert.Equal(Gain84, line.Module.Gain);
            }
        }

        /// <summary>
        /// The rows are a zero rate, a missing image, a flag of 2, a level of 3, two locations at
        /// 0x09000000 or 0x9000000, and 3 gain bytes where 84 are expected.
        /// </summary>
        [Theory]
        [InlineData("BaudRateTestCase", "<BaudRate>0</BaudRate>", ErrType.ErrParamInvalid)]
        [InlineData("FirmUpdateTestCase", "<FilePath>data/none.fls</FilePath>", ErrType.ErrParamInvalid)]
        [InlineData("WriteSignEnableTestCase", "<Enable>2</Enable>", ErrType.ErrWriteSignature)]
        [InlineData("WriteDebugLevelTestCase", "<DebugLevel>3</DebugLevel>", ErrType.ErrWriteDebugLevel)]
        [InlineData("AvoidCopyTestCase", "<Location>0x09000000</Location><Key>0x1234</Key>", ErrType.ErrParamInvalid)]
        [InlineData("AliDeviceInfoTestCase", "<ProductDeviceFile>{csv}</ProductDeviceFile><ProductDeviceLocation>9000000</ProductDeviceLocation>", ErrType.ErrParamInvalid)]
        [InlineData("WriteGainTestCase", "<Gain>0x00,0x01,0x02</Gain>", ErrType.ErrParamInvalid)]
        public void BadSettingsFailBeforeAnythingIsSent(string type, string settings, ErrType expected)
        {
            // InlineData can carry only constants, so the {csv} token is replaced with a fresh
            // copy's path.
            if (settings.Contains("{csv}"))
                settings = settings.Replace("{csv}", TempCopy("devinfo.csv"));
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case(type, settings)))
            {
                Assert.Equal((int)expected, rig.RunPass());
                var module = line.Module;
                // Each field keeps its initial value and 64 bytes at 0x09000000 stay erased,
                // showing the case failed before writing anything.
                Assert.Equal(115200, module.BaudRate);
                Assert.Null(module.OtpWrParam);
                Assert.Empty(module.OtpParams);
                Assert.Null(module.Gain);
                Assert.All(module.ReadFlash(0x09000000, 64), b => Assert.Equal(0xFF, b));
            }
        }

        [Fact]
        public void WriteMacFailsWhenTheMacReadsBackDifferent()
        {
            string macs = TempCopy("mac.txt");
            using (var line = new Line(93))
            using (var rig = new Rig(line, Case("WriteMacTestCase",
                "<WriteMacAlways>0</WriteMacAlways><ShowMac>1</ShowMac><MacFile>" + macs + "</MacFile><SortEnable>0</SortEnable>")))
            {
                // WR_MAC makes the MAC read back differently from the one written.
                line.Module.Faults.Add("WR_MAC");
                Assert.Equal((int)ErrType.ErrMacWrite, rig.RunPass());
                Assert.Equal(ErrType.ErrMacWrite, rig.Result.Err);
            }
        }
    }
}
