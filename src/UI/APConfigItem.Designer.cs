namespace FirmUpdate.UI
{
    partial class APConfigItem
    {
        /// <summary> 
        /// 必需的设计器变量。
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.CheckBox chkSsid;
        private System.Windows.Forms.TextBox txtPwd;
        private System.Windows.Forms.Label lblRssi;

        /// <summary> 
        /// 清理所有正在使用的资源。
        /// </summary>
        /// <param name="disposing">如果应释放托管资源，为 true；否则为 false。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region 组件设计器生成的代码

        /// <summary> 
        /// 设计器支持所需的方法 - 不要
        /// 使用代码编辑器修改此方法的内容。
        /// </summary>
        private void InitializeComponent()
        {
            this.chkSsid = new System.Windows.Forms.CheckBox();
            this.txtPwd = new System.Windows.Forms.TextBox();
            this.lblRssi = new System.Windows.Forms.Label();
            this.SuspendLayout();
            // 
            // chkSsid
            // 
            this.chkSsid.AutoSize = true;
            this.chkSsid.Location = new System.Drawing.Point(3, 5);
            this.chkSsid.Name = "chkSsid";
            this.chkSsid.Size = new System.Drawing.Size(216, 16);
            this.chkSsid.TabIndex = 0;
            this.chkSsid.Text = "checkcheckcheckcheckcheckcheckdd";
            this.chkSsid.UseVisualStyleBackColor = true;
            this.chkSsid.CheckedChanged += new System.EventHandler(this.chkSsid_CheckedChanged);
            // 
            // txtPwd
            // 
            this.txtPwd.Location = new System.Drawing.Point(248, 3);
            this.txtPwd.Name = "txtPwd";
            this.txtPwd.Size = new System.Drawing.Size(118, 21);
            this.txtPwd.TabIndex = 1;
            // 
            // lblRssi
            // 
            this.lblRssi.AutoSize = true;
            this.lblRssi.Location = new System.Drawing.Point(219, 6);
            this.lblRssi.Name = "lblRssi";
            this.lblRssi.Size = new System.Drawing.Size(23, 12);
            this.lblRssi.TabIndex = 2;
            this.lblRssi.Text = "-54";
            // 
            // APConfigItem
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.Controls.Add(this.lblRssi);
            this.Controls.Add(this.txtPwd);
            this.Controls.Add(this.chkSsid);
            this.Name = "APConfigItem";
            this.Size = new System.Drawing.Size(369, 28);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion


    }
}
