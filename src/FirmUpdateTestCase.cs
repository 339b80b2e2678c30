/*
 * Burns a firmware file onto the device. ImageHelper.SplitImg splits the file into a list of
 * streams, and each stream goes in turn to the inherited burnStream, along with its starting
 * offset and the whole file's length. The first error stops the sequence. Only a full run with
 * ErrNo reports success through FwupControl.
 */
using System.Collections.Generic;
using System.Xml.Serialization;
using System.IO;

namespace FirmUpdate
{
    [XmlType("FirmUpdateTestCase")]
    public class FirmUpdateTestCase : XmodemTestCase
    {
        [XmlElement("FilePath")]
        public string FilePath { get; set; }

        public override int DoTest()
        {
            // Starts as a failure, so a null or empty block list returns ErrTransferData and
            // reports nothing.
            ErrType error = ErrType.ErrTransferData;
            this.isEnable = true;
            // Opened outside the try, so a missing or unreadable file throws to the caller instead
            // of returning an error code.
            FileStream file = new FileStream(FilePath, FileMode.Open, FileAccess.Read);
            int fileLen = (int)file.Length;

            List<Stream> blocks;
            try
            {
                blocks = ImageHelper.SplitImg(file);
            }
            finally
            {
                file.Close();
            }
            int offset = 0;
            if (blocks != null)
            {
                foreach (Stream block in blocks)
                {
                    error = burnStream(block, offset, fileLen);
                    // Offsets accumulate in split order; blocks of 4096 and 1000 bytes are burned
                    // at offsets 0 and 4096.
                    offset += (int)block.Length;
                    block.Close();
                    if (error != ErrType.ErrNo) break;
                    // A 100 ms pause separates successive blocks.
                    System.Threading.Thread.Sleep(100);
                }
                if (error == ErrType.ErrNo)
                {
                    ResultRectInfo resultInfo = new ResultRectInfo();
                    resultInfo.Error = ErrType.ErrNo;
                    FwupControl.UpdateResultRectInfoCallback(resultInfo);
                }
            }
            return (int)error;
        }

        public override int CancelTest()
        {
            this.isEnable = false;
            return 0;
        }
    }
}
