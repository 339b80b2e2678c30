/*
 * Opens the working object, runs AtHelper.ResetParam and returns its code. An ErrException is
 * logged and its Error becomes the result. The finally closes the port on every path after a
 * successful Open, including the return inside the catch.
 */
using System.Xml.Serialization;
using System.Windows.Forms;
using log4net;

namespace FirmUpdate
{
    [XmlType("ResetParamTestCase")]
    public class ResetParamTestCase : TestCase
    {
        private ILog log = LogManager.GetLogger("ResetParamTestCase");

        public override int DoTest()
        {
            if (!_workingObject.Open())
            {
                return (int)ErrType.ErrOpenUart;
            }
            int ret;
            try
            {
                ret = AtHelper.ResetParam();
            }
            catch (ErrException ex)
            {
                log.Error(ex.Message, ex);
                return (int)ex.Error;
            }
            finally
            {
                _workingObject.Close();
            }

            return ret;
        }

        public override int CancelTest()
        {
            return 0;
        }
    }
}
