/*
 * Opens the working object's serial port, has W800RomUtils write the configured Level to the
 * device, and closes the port whatever happens. DoTest returns 0 on success, the ErrType code of
 * an ErrException, or -1 for any other exception.
 */
using System;
using System.Xml.Serialization;
using log4net;
using FirmUpdate.Common;

namespace FirmUpdate.TestCases
{
    [XmlType("WriteDebugLevelTestCase")]
    public class WriteDebugLevelTestCase : TestCase
    {
        ILog log = LogManager.GetLogger("WriteDebugLevelTestCase");
        /// <summary>
        /// The XML element is named DebugLevel, not Level, so the test-case file must use that
        /// name.
        /// </summary>
        [XmlElement("DebugLevel")]
        public int Level { get; set; }

        public override int DoTest()
        {
            try
            {
                FwupControl.ClearResultRectText();
                if (!_workingObject.Open(true))
                {
                    throw new ErrException(_workingObject.PortName + ": Open uart failed!", ErrType.ErrOpenUart);
                }
                W800RomUtils util = new W800RomUtils();
                util.WorkingObject = _workingObject;
                util.writeDebugLevel(this.Level);
            }
            catch (ErrException ex)
            {
                log.Error(ex.Message, ex);
                return (int)ex.Error;
            }
            catch (Exception ex)
            {
                log.Error(ex);
                return -1;
            }
            finally
            {
                _workingObject.Close();
            }
            return 0;
        }

        public override int CancelTest()
        {
            return 0;
        }
    }
}
