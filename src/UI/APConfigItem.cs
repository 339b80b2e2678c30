/*
 * Shows a small row control with a network name as a check box, its signal strength in a label and
 * a password text box. Checking the box turns the text red and makes OnPaint draw a red 2-pixel
 * border. Unchecking restores black text and a transparent border.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace FirmUpdate.UI {
    public partial class APConfigItem : UserControl {
        /// <summary>
        /// Border colour read by OnPaint; only the check handler changes it.
        /// </summary>
        private Color rectColor = Color.Transparent;

        public APConfigItem() {
            InitializeComponent();
        }

        /// <summary>
        /// 设置/获取SSID
        /// </summary>
        public string SSID {
            get {
                return this.chkSsid.Text;
            }
            set {
                this.chkSsid.Text = value;
            }
        }

        public int Rssi {
            get {
                int r = 0;
                // Returns 0 when the label text is not a whole number, because TryParse sets r to
                // 0 on failure.
                int.TryParse(this.lblRssi.Text, out r);
                return r;
            }
            set {
                this.lblRssi.Text = value.ToString();
            }
        }


        /// <summary>
        /// 设置/获取SSID密码
        /// </summary>
        public string Password {
            get {
                return this.txtPwd.Text;
            }
            set {
                this.txtPwd.Text = value;
            }
        }

        /// <summary>
        /// 是否选择当前选项
        /// </summary>
        public bool Checked {
            get {
                return this.chkSsid.Checked;
            }
            set {
                this.chkSsid.Checked = value;
            }
        }


        /// <summary>
        /// Invalidate is needed because OnPaint only reads rectColor; without it the border would
        /// not change until something else caused a repaint.
        /// </summary>
        private void chkSsid_CheckedChanged(object sender, EventArgs e) {
            if (this.chkSsid.Checked) {
                this.chkSsid.ForeColor = Color.Red;
                this.lblRssi.ForeColor = Color.Red;
                this.rectColor = Color.Red;
            } else {
                this.chkSsid.ForeColor = Color.Black;
                this.lblRssi.ForeColor = Color.Black;
                this.rectColor = Color.Transparent;
            }
            this.Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);

            Rectangle rect = this.ClientRectangle;
            // Shrinking by one pixel keeps the 2-pixel pen inside the client area; for example, a
            // 369×28 control gets a border rectangle at (1,1) sized 367×26.
            rect.Inflate(-1, -1);
            using (Pen pen = new Pen(rectColor, 2))
                e.Graphics.DrawRectangle(pen, rect);
        }
    }
}
