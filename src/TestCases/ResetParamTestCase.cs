/*
 * Opens the port, runs AtHelper.ResetParam and returns its result, or the Error code of an
 * ErrException it throws, closing the port in either case.
 */
using FirmUpdate.Common;

namespace FirmUpdate.TestCases
{
    using System.Xml.Serialization;
    using log4net;

    [XmlType("ResetParamTestCase")]
    public class ResetParamTestCase : TestCase
    {
        private log4net.ILog log = log4net.LogManager.GetLogger("ResetParamTestCase");
        public override int DoTest()
        {
            // If the port cannot be opened, ErrOpenUart is returned without calling Close.
            if (!_workingObject.Open(false))
            {
                return (int)ErrType.ErrOpenUart;
            }
            int ret;
            try
            {
                ret = AtHelper.ResetParam();
            }
            catch (ErrException err)
            {
                log.Error(err.Message, err);
                return (int)err.Error;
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
