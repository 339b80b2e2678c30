/*
 * Abstract base for the test steps run against a device. Each step is given a serial port wrapper,
 * an AT helper and a UI control to report into, and implements DoTest and CancelTest, which return
 * an integer result code. The XmlInclude list lets XmlSerializer read and write every listed
 * subclass through a list typed as TestCase. A new subclass must be added to that list, or
 * serializing it fails.
 */
using FirmUpdate.Common;
using FirmUpdate.UI;
using System.Xml.Serialization;

namespace FirmUpdate.TestCases
{
    [XmlInclude(typeof(ResetParamTestCase))]
    [XmlInclude(typeof(FirmUpdateTestCase))]
    [XmlInclude(typeof(CCCModeTestCase))]
    [XmlInclude(typeof(BaudRateTestCase))]
    [XmlInclude(typeof(WiFiTestCase))]
    [XmlInclude(typeof(WriteMacTestCase))]
    [XmlInclude(typeof(WriteGainTestCase))]
    [XmlInclude(typeof(WriteDevIdTestCase))]
    [XmlInclude(typeof(AvoidCopyTestCase))]
    [XmlInclude(typeof(AliDeviceInfoTestCase))]
    [XmlInclude(typeof(AuthorizeTestCase))]
    [XmlInclude(typeof(SleepTestCase))]
    [XmlInclude(typeof(WriteSignEnableTestCase))]
    [XmlInclude(typeof(WriteSignPubKeyTestCase))]
    [XmlInclude(typeof(WriteDebugLevelTestCase))]
    [XmlInclude(typeof(ResetDutTestCase))]
    [XmlInclude(typeof(LockOTPTestCase))]
    public abstract class TestCase
    {
        /// <summary>
        /// 要操作的对象
        /// </summary>
        protected SerialPortInterface _workingObject;

        protected UartATHelper _atHelper;

        public SerialPortInterface WorkingObject
        {
            get
            {
                return _workingObject;
            }
            set
            {
                _workingObject = value;
            }
        }

        public UartATHelper AtHelper
        {
            get
            {
                return _atHelper;
            }
            set
            {
                _atHelper = value;
            }
        }

        /// <summary>
        /// 具体执行该用例运行时的信息
        /// </summary>
        [XmlIgnore]
        public W800FwupControl FwupControl
        {
            get;
            set;
        }

        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// Does nothing when no control is attached or the control has no ShowMessageBox callback,
        /// so steps can call it without checking first.
        /// </summary>
        protected void ShowMessageBox(string msg)
        {
            if (FwupControl != null && FwupControl.ShowMessageBox != null)
            {
                FwupControl.ShowMessageBox(msg);
            }
        }

        /// <summary>
        /// LockOTPTestCase, for example, returns an ErrType value cast to int, or -1 for unexpected
        /// exceptions.
        /// </summary>
        public abstract int DoTest();

        public abstract int CancelTest();
    }
}
