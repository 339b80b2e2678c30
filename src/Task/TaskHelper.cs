/*
 * Runs a control's test cases in order on one serial port and reduces the outcome to a single
 * error code. DoTest wires each case to the shared port, helper and control, shows its description
 * as the current step, and stops at the first failure or once the control is disabled. The final
 * code goes to FinishWorkCallback and is also returned.
 */
using System;
using System.Threading;
using log4net;
using System.IO;
using FirmUpdate.Common;

namespace FirmUpdate.Task
{
    public class TaskHelper
    {
        private ILog log = LogManager.GetLogger("TaskHelper");

        /// <summary>
        /// 串口
        /// </summary>
        public SerialPortInterface WorkingObject { get; set; }

        /// <summary>
        /// AT帮助类
        /// </summary>
        public UartATHelper AtHelper { get; set; }

        /// <summary>
        /// 响应类
        /// </summary>
        public UI.W800FwupControl FwupControl { get; set; }

        /// <summary>
        /// 测试步骤集
        /// </summary>
        public TaskCases AllCases { get; set; }

        /// <summary>
        /// 开始测试
        /// </summary>
        /// <returns></returns>
        public int DoTest()
        {
            int err = 0;
            // With no cases, err stays 0 and the run still ends through FinishWorkCallback.
            if (AllCases != null)
            {
                UI.ResultRectInfo result;
                foreach (TestCases.TestCase testCase in AllCases.Tests)
                {
                    // Each case gets the shared port, AT helper and control just before it runs.
                    testCase.FwupControl = FwupControl;
                    testCase.WorkingObject = WorkingObject;
                    testCase.AtHelper = AtHelper;
                    
                    FwupControl.UpdateStepTextCallback(testCase.Description);
                    try
                    {
                        log.Info(WorkingObject.PortName + " Test case " + testCase.Description + " Start");
                        err = testCase.DoTest();
                    }
                    catch (FileNotFoundException e)
                    {
                        // This handler must stay ahead of the general catch, which would otherwise
                        // map the error to -1.
                        log.Error(e.Message, e);
                        // A missing file is always reported as ErrFileNotFound.
                        err = (int)ErrType.ErrFileNotFound;
                    }
                    catch (Exception e)
                    {
                        log.Error(e.Message, e);
                        // An ErrException passes its own code through; every other exception
                        // becomes -1.
                        if (e is ErrException)
                        {
                            err = (int)(e as ErrException).Error;
                        }
                        else
                        {
                            err = -1;
                        }
                    }
                    log.Info(WorkingObject.PortName + " Test case " + testCase.Description + (err == 0 ? " Success" : " Failed"));
                    if (err != 0)
                    {
                        // On failure the error is shown in the result box and stays visible for 2
                        // seconds. The remaining cases are skipped.
                        result = new UI.ResultRectInfo();
                        result.Error = (ErrType)err;                       
                        FwupControl.UpdateResultRectInfoCallback(result);
                        Thread.Sleep(2000);
                        break;
                    }
                    else
                    {
                        // After a passing case, the run also ends once the control is disabled,
                        // for example by Stop.
                        if (!FwupControl.IsEnable)
                        {
                            break;
                        }
                    }                   
                }
            }
            // err is the last case's code, so a run stopped after a passing case reports 0.
            FwupControl.FinishWorkCallback((ErrType)err);
            return err;
        }

        /// <summary>
        /// 取消
        /// </summary>
        /// <returns></returns>
        public int CancelTest()
        {
            // Every case is asked to cancel, not only the running one, and the result is always 0.
            if (AllCases != null)
            {
                foreach (TestCases.TestCase testCase in AllCases.Tests)
                {
                    testCase.CancelTest();
                }
            }
            return 0;
        }
    }
}
