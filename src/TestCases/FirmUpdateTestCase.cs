/*
 * Burns a firmware file through the inherited burnStream. The file is split into pieces, and each
 * piece is sent in order with its byte offset in the file and the total file length; the first
 * failing piece stops the run. On full success it reports a pass to the result display. If
 * BaudRate is positive, it then runs a BaudRateTestCase on the same control, port and AT helper,
 * and that result becomes the return value.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using FirmUpdate.Common;
using FirmUpdate.UI;
using log4net;
using System.IO;
using System.Threading;

namespace FirmUpdate.TestCases
{
    [XmlType("FirmUpdateTestCase")]
    public class FirmUpdateTestCase : XmodemTestCase
    {
        private ILog log = LogManager.GetLogger("FirmUpdateTestCase");
        [XmlElement("FilePath")]
        public string FilePath { get; set; }

        [XmlElement("BaudRatePostSuccess")]
        public int BaudRate { get; set; }

        public override int DoTest()
        {
            // Stays as the result when the split yields null or no pieces, so an empty split
            // counts as a failure.
            ErrType err = ErrType.ErrTransferData;
            this.isEnable = true;

            //clear rect text
            FwupControl.ClearResultRectText();

            if (string.IsNullOrEmpty(FilePath) || !File.Exists(FilePath))
            {
                log.Error(_workingObject.PortName + ": FilePath is not exists");
                throw new ErrException(_workingObject.PortName + ": FilePath is not exists",ErrType.ErrParamInvalid);
            }
           
            // The file is closed as soon as the split returns, and the pieces are read afterwards.
            FileStream fs = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            int fileLen = (int)fs.Length;
            List<Stream> streamList;
            try
            {
                streamList = ImageHelper.SplitImg(fs);
            }
            finally
            {
                fs.Close();
            }
            int originPos = 0;
            if (streamList != null)
            {
                foreach (Stream s in streamList)
                {
                    err = burnStream(s, originPos, fileLen);
                    // Offsets accumulate by piece length: pieces of 100 and 200 bytes go out at
                    // offsets 0 and 100, with fileLen 300.
                    originPos += (int)s.Length;
                    s.Close();

                    if (err != ErrType.ErrNo)
                    {
                        log.Error(_workingObject.PortName + ": Burn Stream error!");
                        break;
                    }
                    // A 100 ms pause follows each successfully sent piece.
                    Thread.Sleep(100);
                }

                if (err == ErrType.ErrNo)
                {
                    ResultRectInfo resultRectInfo = new ResultRectInfo();
                    resultRectInfo.Error = ErrType.ErrNo;
                    FwupControl.UpdateResultRectInfoCallback(resultRectInfo);
                    // A zero or negative BaudRate skips the follow-up baud change.
                    if (BaudRate > 0)
                    {
                        Thread.Sleep(100);
                        BaudRateTestCase testCase = new BaudRateTestCase();
                        testCase.FwupControl = this.FwupControl;
                        testCase.WorkingObject = this._workingObject;
                        testCase.AtHelper = this._atHelper;
                        testCase.BaudRate = this.BaudRate;
                        err = (ErrType)testCase.DoTest();
                        if (err != ErrType.ErrNo)
                        {
                            log.Error(_workingObject.PortName + ": BaudRateTestCase error!");
                        }
                    }
                }
            }
			
            return (int)err;
        }

        public override int CancelTest()
        {
            // Clears the flag that DoTest sets at its start.
            this.isEnable = false;
            return 0;
        }
    }
}
