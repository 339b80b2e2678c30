/*
 * Pauses the test sequence for SleepTimeMs milliseconds on the calling thread; a value of zero
 * only yields the thread, and CancelTest does nothing.
 */
using System.Xml.Serialization;
using System.Threading;

namespace FirmUpdate.TestCases
{
    [XmlType("SleepTestCase")]
    public class SleepTestCase : TestCase
    {
        [XmlElement("SleepTimeMs")]
        public int SleepTimeMs { get; set; }

        public override int DoTest()
        {
            Thread.Sleep(SleepTimeMs);
            return 0;
        }

        public override int CancelTest()
        {
            return 0;
        }
    }
}
