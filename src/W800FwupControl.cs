/*
 * Repeatedly runs the loaded task set over one serial port. A checkbox starts and stops a
 * background thread that keeps calling TaskHelper.DoTest while isEnable holds. The constructor
 * sets up the shared SerialPortInterface at 115200 baud, 8 data bits, one stop bit and no
 * handshake. It then loads the TaskHelper from the XML test-case file and hands it this control,
 * the port and the AT helper. The public Callback methods are the way back in from worker code:
 * they move the progress bar, set the step text, fill the result area or end the run, and raise
 * FinishUpdate unless the run was stopped.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.ComponentModel;
using System.Windows.Forms;
using log4net;

namespace FirmUpdate
{
    public class W800FwupControl : UserControl
    {
        /// <summary>
        /// Worker thread running backgroundWorker_DoWork. A new one is created on each start, and
        /// Start refuses while the previous one is still alive.
        /// </summary>
        private Thread currentTimeThread;

        /// <summary>
        /// Loop flag for the worker. Start sets it, Stop and the finalizer clear it, and
        /// FinishWorkCallback reads it to tell a stopped run from one that ended by itself.
        /// </summary>
        private bool isEnable;

        /// <summary>
        /// Set by Start just before the thread starts and cleared only in
        /// backgroundWorker_RunWorkerCompleted, so a new run cannot begin until FinishWorkCallback
        /// has been called for the previous one.
        /// </summary>
        private bool isBusy;

        private ApplicationParams applicationParams;

        private IContainer components;

        private ProgressBar progressBar1;

        private CheckBox lbl;

        private Label lblStep;

        private ILog log = LogManager.GetLogger("fwupControl");

        // 为了避免多线程冲突， UI 界面刷新放到主线程处理

        public delegate void ShowMsgBoxDelegate(String msg);

        // 回调显示提示信息
        public ShowMsgBoxDelegate ShowMessageBox;

        /// <summary>
        /// One port object shared by the AT helper, the ROM utilities and the task helper. The
        /// constructor fixes its line settings, and PortName forwards the port name to it.
        /// </summary>
        private SerialPortInterface _workingObject = new SerialPortInterface();

        private UartATHelper _atHelper = new UartATHelper();

        private W800RomUtils w800RomUtils = new W800RomUtils();

        private W800ResultRect resultRect1 = new W800ResultRect();

        /// <summary>
        /// Default instance, replaced in the constructor by the one read from the task XML.
        /// </summary>
        private TaskHelper taskHelper = new TaskHelper();

        public delegate void FinishUpdateHandler(Object sender, ErrType err, UpdateResult updateResult);

        public event FinishUpdateHandler FinishUpdate;

        /// <summary>
        /// With no subscriber, the completion is only written to the console.
        /// </summary>
        protected virtual void OnFinishUpdate(Object sender, ErrType err, UpdateResult updateResult)
        {
            if (this.FinishUpdate != null)
                FinishUpdate(sender, err, updateResult);   // 这个相当于事件被回调了
            else
                Console.WriteLine("Event fired!");
        }

        public W800FwupControl()
        {
            this.InitializeComponent();
            applicationParams = ApplicationParams.GetInstance();

            this.SuspendLayout();

            // The result area sits below the 20-pixel checkbox row and leaves 16 pixels for the
            // progress bar. For a control 46 pixels high it is 46 - 20 - 16 = 10 pixels high, and
            // the anchors keep those margins on resize.
            resultRect1.Location = new System.Drawing.Point(0, 20);
            resultRect1.Size = new System.Drawing.Size(this.Width, this.Height - 20 - 16);
            resultRect1.Anchor = ((AnchorStyles.Top | AnchorStyles.Bottom
                        | AnchorStyles.Left
                        | AnchorStyles.Right));
            this.Controls.Add(resultRect1);
            this.ResumeLayout(false);
            this.PerformLayout();

            // 导入配置文件
            _atHelper.WorkingObject = _workingObject;
            _workingObject.BaudRate = 115200;
            _workingObject.DataBits = 8;
            _workingObject.Handshake = Handshake.None;
            _workingObject.StopBits = StopBits.One;
            w800RomUtils.WorkingObject = _workingObject;

            try
            {
                // FileMode.Open makes a missing file throw, which lands in the catch below.
                using (System.IO.FileStream stream = new System.IO.FileStream(applicationParams.TestCaseConfigFile, System.IO.FileMode.Open))
                {
                    object result = XmlSerializeUtil.Deserialize(typeof(TaskHelper), stream);
                    if (result != null)
                    {
                        // "as" yields null when the XML root is not a TaskHelper, and the null
                        // check below handles that.
                        taskHelper = result as TaskHelper;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Fail to Read tasks xml!");
                log.Error(ex.Message, ex);
                // Returning here, or at the null check, skips the wiring at the end, so the task
                // helper is left without FwupControl, WorkingObject and AtHelper set.
                return;
            }
            if (taskHelper == null)
            {
                MessageBox.Show("Fail to parse tasks xml!");
                return;
            }
            taskHelper.FwupControl = this;
            taskHelper.WorkingObject = _workingObject;
            taskHelper.AtHelper = _atHelper;
        }

        ~W800FwupControl()
        {
            // Only the non-UI part of Stop: the controls may already be finalized here.
            IsEnable = false;
            taskHelper.CancelTest();
        }

        public int LayoutIndex
        {
            get;set;
        }

        public int ComsCount
        {
            get;set;
        }

        /// <summary>
        /// The checkbox caption doubles as the displayed port name; setting it also retargets the
        /// serial port.
        /// </summary>
        public String PortName
        {
            get
            {
                return lbl.Text;
            }
            set
            {
                lbl.Text = value;
                _workingObject.PortName = value;
            }
        }

        // 多线程冲突时回调
        public delegate void UpdateProgressDelegate(Object sender, ProgressChangedEventArgs e);

        public delegate void FinishWorkDelegate(Object sender, RunWorkerCompletedEventArgs e, ErrType err);

        /// <summary>
        /// Always clears isBusy so Start can run again; FinishUpdate is raised only for runs that
        /// were not cancelled.
        /// </summary>
        void backgroundWorker_RunWorkerCompleted(Object sender, RunWorkerCompletedEventArgs e, ErrType err)
        {
            isBusy = false;
            log.Info("backgroundWorker_RunWorkerCompleted: ");
            if (!e.Cancelled)
            {
                OnFinishUpdate(sender, err, e.Result as UpdateResult);
            }
        }

        void backgroundWorker_ProgressChanged(Object sender, ProgressChangedEventArgs e)
        {
            progressBar1.Value = e.ProgressPercentage;

        }

        /// <summary>
        /// Safe to call from a worker thread: the text reaches the label through a blocking Invoke
        /// on the UI thread.
        /// </summary>
        public void UpdateStepTextCallback(string txt)
        {
            if (this.InvokeRequired)
            {
                W800ResultRect.SetTextDelegate setTextDelegate = new W800ResultRect.SetTextDelegate(SetStepText);
                this.Invoke(setTextDelegate, txt);
            }
            else
            {
                SetStepText(txt);
            }
        }

        /// <summary>
        /// Partial update. Null resets the whole area; otherwise only filled-in fields overwrite
        /// the display, so empty text, MAC or device id, null TestResults or an ErrInit error keep
        /// the current value. Unlike the other callbacks it does not marshal, so it writes
        /// resultRect1 on the calling thread.
        /// </summary>
        public void UpdateResultRectInfoCallback(ResultRectInfo result)
        {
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
        /// The type selects the target: 0 sets the progress bar Maximum to val, 1 sets its Value,
        /// and any other type is ignored. Both go through a blocking Invoke. For example, (0, 50)
        /// then (1, 25) shows the bar half full.
        /// </summary>
        public void UpdateProgressInfoCallback(int type, int val)
        {
            ProgressChangedEventArgs p = new ProgressChangedEventArgs(val, null);
            switch (type)
            {
                case 0:
                    UpdateProgressDelegate updateProgressDelegate = new UpdateProgressDelegate(UpdateProgressInfo);
                    this.Invoke(updateProgressDelegate, this, p);
                    break;
                case 1:
                    updateProgressDelegate = new UpdateProgressDelegate(backgroundWorker_ProgressChanged);
                    this.Invoke(updateProgressDelegate, this, p);
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Cancelled is true when IsEnable is already false, as after Stop, so a stopped run clears
        /// isBusy without raising FinishUpdate. Result is null, so subscribers get a null
        /// UpdateResult from this path.
        /// </summary>
        public void FinishWorkCallback(ErrType err)
        {
           var   p = new RunWorkerCompletedEventArgs(null, null, !this.IsEnable);
            FinishWorkDelegate finishWorkDelegate = new FinishWorkDelegate(backgroundWorker_RunWorkerCompleted);
            this.Invoke(finishWorkDelegate, this, p, err);
        }

        public Boolean IsBusy
        {
            get
            {
                return isBusy;
            }

        }

        // Is thread stop
        public Boolean IsEnable
        {
            get
            {
                return this.isEnable;
            }
            set
            {
                isEnable = value;
            }

        }

        public Boolean Checked
        {
            get
            {
                return lbl.Checked;
            }

            set
            {
                lbl.Checked = value;
            }
        }

        // 供其他类使用
        public SerialPortInterface SerialPort
        {
            get
            {
                return _workingObject;
            }
        }

        private void UpdateProgressInfo(Object sender, ProgressChangedEventArgs e)
        {
            progressBar1.Maximum = e.ProgressPercentage;
        }

        private void SetStepText(string txt)
        {
            lblStep.Text = txt;
        }      

        /// <summary>
        /// Each pass restores 115200 baud before DoTest and pauses 100 ms after it. The loop ends
        /// only when isEnable is found false at the check after a pass returns.
        /// </summary>
        private void backgroundWorker_DoWork()
        {
            while (isEnable)
            {
                _workingObject.BaudRate = 115200;
                taskHelper.DoTest();
                Thread.Sleep(100);

            }

        }

        /// <summary>
        /// Clears the bar so a new run starts from zero.
        /// </summary>
        public void Start(Boolean isReset = false, string fileBurnName = "")
        {
            progressBar1.Value = 0;
            progressBar1.Minimum = 0;
            Start();
        }

        private void Start()
        {
            // A thread from an earlier run that has not yet left its loop blocks a new start.
            if (currentTimeThread != null && currentTimeThread.IsAlive)
            {
                MessageBox.Show(this, "后台线程忙，请取消后重新勾选！");
                return;
            }

            // isEnable is set before the busy check, so it is true even when the thread is not
            // started below.
            isEnable = true;
                 currentTimeThread = new Thread(new ThreadStart(backgroundWorker_DoWork));
                currentTimeThread.IsBackground = true;
                try { 
                    if (_workingObject != null && !IsBusy)
                    {
                        isBusy = true;
                        // Every port read during the run times out after 1000 ms.
                        _workingObject.ReadTimeout = 1000;
                        log.Info(_workingObject.PortName + " start");
                        currentTimeThread.Start();
                    }
                    else
                    {
                        log.Info(_workingObject.PortName + " thread is busy.");
                    }
                } catch (Exception)
                {
                    // msg 没法主线程执行
                }

        }

        /// <summary>
        /// Only signals the worker: it clears the loop flag and asks the task helper to cancel,
        /// then resets the display at once without waiting for the thread to exit. isBusy stays set
        /// until FinishWorkCallback runs.
        /// </summary>
        public void Stop()
        {
            // 线程停止
            IsEnable = false;
            resultRect1.Reset();
            progressBar1.Value = 0;
            taskHelper.CancelTest();

        }

        /// <summary>
        /// The checkbox is the start/stop switch. When a run is still busy, the box stays checked
        /// and nothing starts.
        /// </summary>
        private void lbl_CheckedChanged(object sender, EventArgs e)
        {
            if (lbl.Checked)
            {
                if (IsBusy)
                {
                    MessageBox.Show(this, "后台线程忙，请取消后重新勾选！");
                }
                else
                {
                    Start(true, "");
                }
            }
            else
            {
                Stop();
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Checkbox at the top left, blue step label 50 pixels to its right, and progress bar at
        /// y=31 anchored to the bottom edge. The control auto-sizes from a 203×46 start.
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
            this.progressBar1.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)
            | System.Windows.Forms.AnchorStyles.Right)));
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
