/*
 * Runs a serializable list of test cases in order against one device. Each case is handed the
 * shared port, AT helper and update control. Progress, the first failure and the final result are
 * reported through the control's callbacks.
 */
using System.Collections.Generic;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace FirmUpdate
{
    /// <summary>
    /// Serializes with root AllTests and the cases under TestCases; WorkingObject and FwupControl
    /// are ignored, but AtHelper carries no XmlIgnore and is treated as an element.
    /// </summary>
    [XmlRoot("AllTests")]
    public class TaskHelper
    {
        public TaskHelper()
        {
            Tests = new List<TestCase>();
        }

        [XmlIgnore]
        public SerialPortInterface WorkingObject { get; set; }
        public UartATHelper AtHelper { get; set; }

        [XmlArray("TestCases")]
        public List<TestCase> Tests { get; set; }
        [XmlIgnore]
        public W800FwupControl FwupControl { get; set; }

        public int DoTest()
        {
            int iRet = 0;
            ResultRectInfo rr;
            foreach (TestCase tc in Tests)
            {
                rr = new ResultRectInfo();
                // The shared objects are copied onto each case just before it runs.
                tc.FwupControl = FwupControl;
                tc.WorkingObject = WorkingObject;
                tc.AtHelper = AtHelper;
                FwupControl.UpdateStepTextCallback(tc.Description);
                try
                {
                    iRet = tc.DoTest();
                }
                catch
                {
                    // Any exception from a case counts as error code -1.
                    iRet = -1;
                }

                // The first nonzero code is cast to ErrType, reported, and ends the run.
                if (iRet != 0)
                {
                    rr.Error = (ErrType)iRet;
                    FwupControl.UpdateResultRectInfoCallback(rr);
                    break;
                }

                // Once the control is disabled, no further case starts.
                if(!FwupControl.IsEnable)
                {
                    break;
                }
            }

            // Called once per run, whatever the outcome; an empty list reports 0.
            FwupControl.FinishWorkCallback((ErrType)iRet);
 
            return iRet;
        }

        public int CancelTest()
        {
            // Every case is asked to cancel, and 0 is always returned.
            foreach (TestCase tc in Tests)
            {
                tc.CancelTest();
            }

            return 0;
        }
    }
}
