/*
 * Writes the public key from PubkeyFile into the module's OTP through
 * W800RomUtils.writeSignPubKey. Before that it clears the result display, opens the port and
 * checks that the file exists. ErrException codes are returned as they are, and any other
 * exception, such as invalid Base64 in the file, returns -1.
 */
using System;
using System.IO;
using System.Xml.Serialization;
using FirmUpdate.Common;
using log4net;

namespace FirmUpdate.TestCases
{

    [XmlType("WriteSignPubKeyTestCase")]
    public class WriteSignPubKeyTestCase : TestCase
    {
        private log4net.ILog log = log4net.LogManager.GetLogger("WriteSignPubKeyTestCase");
        [XmlElement("PubkeyFile")]
        public String PubkeyFile
        {
            get;
            set;
        }
        public override int DoTest()
        {
            try
            {
                // Set ResultRectInfo to empty
                FwupControl.ClearResultRectText();

                if (!_workingObject.Open(true))
                {
                    // An open failure is thrown rather than returned, so the finally block still
                    // calls Close.
                    throw new ErrException(_workingObject.PortName+": Open uart failed!", ErrType.ErrOpenUart);
                }

                if (String.IsNullOrEmpty(PubkeyFile) || !File.Exists(PubkeyFile))
                {
                    log.Error(_workingObject.PortName + ": PubkeyFile is not exists");
                    throw new ErrException(_workingObject.PortName+": PubkeyFile is not exists", ErrType.ErrParamInvalid);
                }
                W800RomUtils w800 = new W800RomUtils();
                // The helper works on this test's port as it stands; it neither opens nor closes
                // it.
                w800.WorkingObject = _workingObject;
                w800.writeSignPubKey(PubkeyFile);

            }
            catch (ErrException err)
            {
                log.Error(err.Message, err);
                return (int)err.Error;
            }
            catch (Exception err)
            {
                log.Error(err);
                return -1;
            }
            finally
            {
                // Close uart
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
