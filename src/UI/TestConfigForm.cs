/*
 * Loads the test cases by deserialising TaskCases from the file named in ApplicationParams and
 * lists each case by its Description, or by its type name when that is null. The selected case is
 * shown in a PropertyGrid, which edits that object in place. Save serialises the whole TaskCases
 * over the file and closes with OK. Cancel closes with Cancel and leaves the file as it was.
 */
using System;
using System.IO;
using System.Windows.Forms;
using FirmUpdate.Common;
using FirmUpdate.Task;
using log4net;

namespace FirmUpdate.UI
{
    /// <summary>
    /// Edits the test cases in ApplicationParams.TestCaseConfigFile. Save writes them back; the
    /// panels already built keep their copy until the next start.
    /// </summary>
    public class TestConfigForm : Form
    {
        private ILog log = LogManager.GetLogger("fwupControl");
        private TaskCases taskCases;
        private ListBox lstCases;
        private PropertyGrid propertyGrid1;
        private Button btnSave;
        private Button btnCancel;

        public TestConfigForm()
        {
            InitializeComponent();
        }

        private void TestConfigForm_Load(object sender, EventArgs e)
        {
            try
            {
                using (FileStream fs = new FileStream(ApplicationParams.GetInstance().TestCaseConfigFile, FileMode.Open))
                {
                    taskCases = XmlSerializeUtil.Deserialize(typeof(TaskCases), fs) as TaskCases;
                }
            }
            catch (Exception ex)
            {
                log.Error(ex.Message, ex);
            }
            // A missing or unparsable file is only logged; taskCases stays null, so the form shows
            // a message and closes at once.
            if (taskCases == null)
            {
                MessageBox.Show(this, "Fail to Read Test Cases xml!");
                this.Close();
                return;
            }
            foreach (TestCases.TestCase testCase in taskCases.Tests)
            {
                lstCases.Items.Add(testCase.Description ?? testCase.GetType().Name);
            }
            if (lstCases.Items.Count > 0)
                lstCases.SelectedIndex = 0;
        }

        private void lstCases_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (lstCases.SelectedIndex >= 0)
                propertyGrid1.SelectedObject = taskCases.Tests[lstCases.SelectedIndex];
        }

        private void btnSave_Click(object sender, EventArgs e)
        {
            File.WriteAllText(ApplicationParams.GetInstance().TestCaseConfigFile,
                XmlSerializeUtil.Serializer(typeof(TaskCases), taskCases));
            this.DialogResult = DialogResult.OK;
            this.Close();
        }

        private void btnCancel_Click(object sender, EventArgs e)
        {
            this.DialogResult = DialogResult.Cancel;
            this.Close();
        }

        private void InitializeComponent()
        {
            this.lstCases = new System.Windows.Forms.ListBox();
            this.propertyGrid1 = new System.Windows.Forms.PropertyGrid();
            this.btnSave = new System.Windows.Forms.Button();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lstCases
            // 
            this.lstCases.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left)));
            this.lstCases.Location = new System.Drawing.Point(12, 12);
            this.lstCases.Name = "lstCases";
            this.lstCases.Size = new System.Drawing.Size(200, 400);
            this.lstCases.TabIndex = 0;
            this.lstCases.SelectedIndexChanged += new System.EventHandler(this.lstCases_SelectedIndexChanged);
            // 
            // propertyGrid1
            // 
            this.propertyGrid1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
            this.propertyGrid1.Location = new System.Drawing.Point(220, 12);
            this.propertyGrid1.Name = "propertyGrid1";
            this.propertyGrid1.Size = new System.Drawing.Size(400, 400);
            this.propertyGrid1.TabIndex = 1;
            // 
            // btnSave
            // 
            this.btnSave.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnSave.Location = new System.Drawing.Point(464, 420);
            this.btnSave.Name = "btnSave";
            this.btnSave.Size = new System.Drawing.Size(75, 25);
            this.btnSave.TabIndex = 2;
            this.btnSave.Text = "保存";
            this.btnSave.Click += new System.EventHandler(this.btnSave_Click);
            // 
            // btnCancel
            // 
            this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnCancel.Location = new System.Drawing.Point(545, 420);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 25);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "取消";
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // TestConfigForm
            // 
            this.ClientSize = new System.Drawing.Size(632, 455);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.btnSave);
            this.Controls.Add(this.propertyGrid1);
            this.Controls.Add(this.lstCases);
            this.Name = "TestConfigForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "测试项设置";
            this.Load += new System.EventHandler(this.TestConfigForm_Load);
            this.ResumeLayout(false);
        }
    }
}
