/*
 * Provides one serial port's lane on screen: a check box showing the port name, a step label, a
 * progress bar and a result box. The lane also wires together the port, AT helper, ROM utility and
 * task runner. Checking the box starts a background thread that repeats TaskHelper.DoTest while
 * IsEnable is true, and unchecking it calls Stop. The test cases report back from that thread
 * through the public callback methods. FinishWorkCallback ends each pass by running the completion
 * handler on the UI thread, which raises FinishUpdate unless the lane was stopped.
 */
using FirmUpdate.Common;
using FirmUpdate.Task;
using log4net;
using System.ComponentModel;
using System;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace FirmUpdate.UI
{
    public class W800FwupControl : UserControl
    {
        #region 变量声明

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.ProgressBar progressBar1;
        /// <summary>
        /// The check box text is the port name (see PortName), and its check state starts and stops
        /// the lane.
        /// </summary>
        private System.Windows.Forms.CheckBox lbl;

        private System.Windows.Forms.Label lblStep;

        private ILog log = LogManager.GetLogger("fwupControl");

         
        /// <summary>
        /// One port object per control, shared with the AT helper, the ROM utility and every test
        /// case through TaskHelper.
        /// </summary>
        private SerialPortInterface _workingObject = new SerialPortInterface();

        private UartATHelper _atHelper = new UartATHelper();

        private W800RomUtils w800RomUtils = new W800RomUtils();

        private W800ResultRect resultRect1 = new W800ResultRect();

        /// <summary>
        /// The worker thread running backgroundWorker_DoWork. It is kept so Start can refuse to
        /// launch a second one while it is alive.
        /// </summary>
        private Thread currentTimeThread = null;

        /// <summary>
        /// Set in Start when the thread is launched and cleared in
        /// backgroundWorker_RunWorkerCompleted; lbl_CheckedChanged checks it before starting.
        /// </summary>
        private bool isBusy = false;

        /// <summary>
        /// Loop condition of the worker. TaskHelper.DoTest also reads it after each passing case,
        /// so clearing it ends the run after the current case.
        /// </summary>
        private bool isEnable = false;
        private ApplicationParams applicationParams;
        /// <summary>
        /// 事件处理函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="err"></param>
        public delegate void FinishUpdateHandler(object sender, ErrType err, UpdateResult updateResult);

        public delegate void ShowMsgBoxDelegate(string msg);

        public ShowMsgBoxDelegate ShowMessageBox;

        /// <summary>
        /// Signature shared by UpdateProgressInfo and backgroundWorker_ProgressChanged, so
        /// UpdateProgressInfoCallback can Invoke either one.
        /// </summary>
        public delegate void UpdateProgressDelegate(object sender, ProgressChangedEventArgs e);

        /// <summary>
        /// Signature of backgroundWorker_RunWorkerCompleted, used by FinishWorkCallback to run it
        /// on the UI thread.
        /// </summary>
        public delegate void FinishWorkDelegate(object sender, RunWorkerCompletedEventArgs e, ErrType err);

        /// <summary>
        /// 各个测试case
        /// </summary>
        private TaskHelper taskHelper = new TaskHelper();

        /// <summary>
        /// 获取TaskHelper
        /// </summary>
        /// <returns></returns>
        public TaskHelper TaskHelper
        {
            get { return taskHelper; }
        }

        #endregion 变量声明

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="taskCases"></param>
        public W800FwupControl(TaskCases taskCases)
        {
            InitializeComponent();
            // Mono's layout shrinks an AutoSize panel over its anchored result box and progress bar.
            if (Type.GetType("Mono.Runtime") != null)
                this.AutoSize = false;
            applicationParams = ApplicationParams.GetInstance();
            #region 结果文本框

            // The result box is added below the 20-pixel header row with layout suspended. Its
            // height leaves 16 pixels at the bottom, and anchoring on all four sides makes it
            // stretch with the control.
            this.SuspendLayout();
            resultRect1.Location = new System.Drawing.Point(0, 20);
            resultRect1.Size=new System.Drawing.Size(this.Width, this.Height - 20 - 16);
            resultRect1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.Controls.Add(resultRect1);
            this.ResumeLayout(false);
            this.PerformLayout();


            #endregion 结果文本框

            // Port settings are fixed at 115200 baud, 8 data bits, one stop bit and no handshake;
            // the port name arrives later through PortName.
            _atHelper.WorkingObject = _workingObject;

            _workingObject.BaudRate = 115200;
            _workingObject.DataBits = 8;
            _workingObject.Handshake = Handshake.None;
            _workingObject.StopBits = StopBits.One;
         

            w800RomUtils.WorkingObject = _workingObject;

            // If Clone does not yield a TaskCases, AllCases is null and DoTest runs no cases.
            taskHelper.AllCases = taskCases.Clone() as TaskCases;
            taskHelper.FwupControl = this;
            taskHelper.WorkingObject = _workingObject;
            taskHelper.AtHelper = _atHelper;
        }

        /// <summary>
        /// 析构函数
        /// </summary>
        ~W800FwupControl()
        {
            // Only the non-UI part of Stop: this runs on the finalizer thread, and the controls
            // may already be finalized.
            IsEnable = false;
            taskHelper.CancelTest();
        }

        /// <summary>
        /// 升级完成事件
        /// </summary>
        public event FinishUpdateHandler FinishUpdate;

        /// <summary>
        /// 升级完成触发函数
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="err"></param>
        protected virtual void OnFinishUpdate(object sender, ErrType err, UpdateResult updateResult)
        {
            // With no subscriber, the completion reaches only the console.
            if (FinishUpdate != null)
            {
                FinishUpdate(sender, err, updateResult); //与FinishUpdateHandler事件绑在一起了，触发器FinishUpdateHandler    
            }
            else
            {
                Console.WriteLine("Event fired!");
            }
        }

        #region 公开函数

        /// <summary>
        /// 第几路
        /// </summary>
        public int LayoutIndex { get; set; }

        /// <summary>
        /// 本路使用的串口数
        /// </summary>
        public int ComsCount { get; set; }

        /// <summary>
        /// 端口的名字
        /// </summary>
        public string PortName
        {
            get
            {
                return lbl.Text;
            }
            set
            {
                // Writing the name sets both the check box label and the serial port, so the two
                // stay the same.
                lbl.Text = value;
                _workingObject.PortName = value;
            }
        }

        /// <summary>
        /// 是否选中端口
        /// </summary>
        public bool Checked
        {
            get
            {
                return lbl.Checked;
            }
            set
            {
                // CheckBox raises CheckedChanged when the state changes, so setting this starts or
                // stops the lane like a user click.
                lbl.Checked = value;
            }
        }

        private void backgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e, ErrType err)
        {
            // Runs on the UI thread through Invoke in FinishWorkCallback, while the worker waits.
            // isBusy is cleared after the first completed pass even though the worker loop may run
            // further passes; Start's IsAlive check still blocks a second thread.
            this.isBusy = false;
          
            log.Info("backgroundWorker_RunWorkerCompleted: ");

            if (e.Cancelled == false)
            {
                // e.Result carries the UpdateResult passed in by FinishWorkCallback.
                OnFinishUpdate(sender, err, e.Result as UpdateResult);
            }
        }

        private void backgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // The value must lie within the bar's Minimum and Maximum, or the setter throws, so
            // type 0 should have set the maximum first.
            this.progressBar1.Value = e.ProgressPercentage;
        }

        private void backgroundWorker_DoWork()
        {
            // Each iteration is one full pass over all cases. The baud rate is set back to 115200
            // and UpdateResult is cleared before every pass, so a pass never reports the previous
            // pass's MACs.
            while (isEnable)
            {
                _workingObject.BaudRate = 115200;
                UpdateResult = null;
                taskHelper.DoTest();
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// 设置此控件message
        /// </summary>
        /// <param name="txt"></param>
        private void SetStepText(string txt)
        {
            lblStep.Text = txt;
        }

        /// <summary>
        /// 设置此控件提醒用户文本
        /// </summary>
        /// <param name="txt"></param>
        public void UpdateStepTextCallback(string txt)
        {
            // Moves the call to the UI thread when it comes from the worker; Invoke waits for the
            // label update.
            if (this.InvokeRequired)
            {
                W800ResultRect.SetTextDelegate callback = new W800ResultRect.SetTextDelegate(SetStepText);
                this.Invoke(callback, txt);
            }
            else
            {
                SetStepText(txt);
            }
        }

        /// <summary>
        /// 设置此控件测试情况
        /// </summary>
        /// <param name="result"></param>
        public void UpdateResultRectInfoCallback(ResultRectInfo result)
        {
            // null resets the box. Otherwise only the filled-in fields are copied, so a result
            // with only Error set leaves the earlier text and MAC in place. An Error equal to
            // ErrInit is not copied.
            if (result == null)
            {
                resultRect1.Reset();
            }
            else
            {
                if (!string.IsNullOrEmpty(result.Text))
                {
                    resultRect1.Text = result.Text;
                }
                if (result.Mac != null && result.Mac != "")
                {
                    resultRect1.Mac = result.Mac;
                }
                if (result.Error != ErrType.ErrInit)
                {
                    resultRect1.Err = result.Error;
                }
                if (result.TestResults != null)
                {
                    resultRect1.TestResults = result.TestResults;
                }
                if (!string.IsNullOrEmpty(result.DeviceId))
                {
                    resultRect1.DeviceId = result.DeviceId;
                }
            }
        }

        /// <summary>
        /// 清除结果文本
        /// </summary>
        public void ClearResultRectText()
        {
            resultRect1.Text = "";
        }

        /// <summary>
        /// 设置进度条
        /// </summary>
        /// <param name="type">type为0代表进度条的maximum设为val；type为1代表进度条的Value设为val</param>
        /// <param name="val"></param>
        public void UpdateProgressInfoCallback(int type, int val)
        {
            // Both cases carry the number in ProgressPercentage, even when it is the maximum. Each
            // runs through Invoke on the UI thread, and any type other than 0 or 1 is ignored.
            ProgressChangedEventArgs e = new ProgressChangedEventArgs(val, null);
            switch (type)
            {
                case 0:
                    UpdateProgressDelegate UpdateProgressDelegateInvoke = new UpdateProgressDelegate(UpdateProgressInfo);
                    this.Invoke(UpdateProgressDelegateInvoke, this, e);
                    break;

                case 1:
                    UpdateProgressDelegateInvoke = new UpdateProgressDelegate(backgroundWorker_ProgressChanged);
                    this.Invoke(UpdateProgressDelegateInvoke, this, e);
                    break;
            }
        }

        /// <summary>
        /// 執行完成
        /// </summary>
        /// <param name="err"></param>
        public void FinishWorkCallback(ErrType err)
        {
            // Hands on the pass's UpdateResult (null when no case filled it) with the pass's outcome.
            if (UpdateResult != null)
                UpdateResult.result = err == ErrType.ErrNo;
            // Cancelled is set when the lane has been disabled, which keeps the completion handler
            // from raising FinishUpdate.
            RunWorkerCompletedEventArgs e = new RunWorkerCompletedEventArgs(UpdateResult, null, !IsEnable);
            FinishWorkDelegate callback = new FinishWorkDelegate(backgroundWorker_RunWorkerCompleted);
            // Invoke blocks the worker until the completion handler has finished on the UI thread.
            this.Invoke(callback, this, e, err);
        }

        /// <summary>
        /// The MACs of the current pass, filled by WriteMacTestCase; cleared at the start of each pass.
        /// </summary>
        public UpdateResult UpdateResult { get; set; }

        /// <summary>
        /// 是否在运行
        /// </summary>
        public bool IsBusy
        {
            get
            {
                return isBusy;
            }
        }

        /// <summary>
        /// 是否允许运行
        /// </summary>
        public bool IsEnable
        {
            get
            {
                return isEnable;
            }
            set
            {
                isEnable = value;
            }
        }

        /// <summary>
        /// 获取SerialPort
        /// </summary>
        /// <returns></returns>
        public SerialPortInterface SerialPort
        {
            get
            {
                return _workingObject;
            }
        }

        #endregion 公开函数

        #region 内部函数

        /// <summary>
        /// 更新进度条
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void UpdateProgressInfo(object sender, ProgressChangedEventArgs e)
        {
            progressBar1.Maximum = e.ProgressPercentage;
        }

        /// <summary>
        /// 开始
        /// </summary>
        public void Start(bool isReset = false, string fileBurnName = "")
        {
            // The bar is zeroed before the thread starts, so a new run does not show the old
            // progress.
            progressBar1.Value = 0;
            progressBar1.Minimum = 0;
            Start();
        }
        /// <summary>
        /// 开始运行
        /// </summary>
        private void Start()
        {
            // A thread from an earlier Start that is still alive blocks a new one. The user is
            // told and nothing else changes.
            if (currentTimeThread != null && currentTimeThread.IsAlive)
            {
                MessageBox.Show(this, "后台线程忙，请取消后重新勾选！");
                return;
            }
            // IsEnable is set before the thread starts, so the worker's loop condition is already
            // true on its first check.
            IsEnable = true;
            currentTimeThread = new Thread(backgroundWorker_DoWork);
            currentTimeThread.IsBackground = true;
            try
            {
                
                // When isBusy is already set, the new thread object is never started and only a
                // log line is written.
                if (_workingObject != null && (false == IsBusy))
                {
                    isBusy = true;
                    _workingObject.ReadTimeout = 1000;                  
                    log.Info(_workingObject.PortName + " start");
                    currentTimeThread.Start();
                }
                else
                {
                    log.Info(_workingObject.PortName + " thread is busy.");
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// 停止
        /// </summary>
        public void Stop()
        {
            // Disabling comes first so the worker loop and DoTest end after the current case;
            // CancelTest then asks the cases to end early.
            IsEnable = false;
            resultRect1.Reset();
            progressBar1.Value = 0;
            taskHelper.CancelTest();
        }

        /// <summary>
        /// 升级选中或者不选中时响应
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void lbl_CheckedChanged(object sender, System.EventArgs e)
        {
            // Checking starts the lane only when no pass is marked busy; unchecking always stops
            // it.
            if (lbl.Checked)
            {
                if (!IsBusy)
                {
                    Start(true);
                }
                else
                {
                    MessageBox.Show(this, "后台线程忙，请取消后重新勾选！");
                }
            }
            else
            {
                Stop();
            }
        }

        #endregion 内部函数

        /// <summary>
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: the check box sits at the top left, the step label to its right at
        /// x=50, and the progress bar is anchored to the bottom edge. The control sizes itself
        /// around them.
        /// </summary>
        private void InitializeComponent()
        {
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.lbl = new System.Windows.Forms.CheckBox();
            this.lblStep = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // progressBar1
            // 
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right));
            this.progressBar1.Location = new System.Drawing.Point(0, 31);
            this.progressBar1.Name = "progressBar1";
            this.progressBar1.Size = new System.Drawing.Size(200, 12);
            this.progressBar1.TabIndex = 1;
            // 
            // lbl
            // 
            this.lbl.AutoSize = true;
            this.lbl.Location = new System.Drawing.Point(0, 0);
            this.lbl.Name = "lbl";
            this.lbl.Size = new System.Drawing.Size(15, 14);
            this.lbl.TabIndex = 2;
            this.lbl.UseVisualStyleBackColor = true;
            this.lbl.CheckedChanged += new System.EventHandler(this.lbl_CheckedChanged);
            // 
            // lblStep
            // 
            this.lblStep.AutoSize = true;
            this.lblStep.Font = new System.Drawing.Font("SimSun", 10.5F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(134)));
            this.lblStep.ForeColor = System.Drawing.Color.Blue;
            this.lblStep.Location = new System.Drawing.Point(50, 0);
            this.lblStep.Name = "lblStep";
            this.lblStep.Size = new System.Drawing.Size(0, 14);
            this.lblStep.TabIndex = 3;
            // 
            // W800FwupControl
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.AutoSize = true;
            this.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            this.Controls.Add(this.lblStep);
            this.Controls.Add(this.lbl);
            this.Controls.Add(this.progressBar1);
            this.Margin = new System.Windows.Forms.Padding(0);
            this.Name = "W800FwupControl";
            this.Size = new System.Drawing.Size(203, 46);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
    }
}
