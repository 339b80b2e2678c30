/*
 * Draws a WinForms status box for one device result as a coloured frame with the MAC, device id,
 * status text and, on ErrNoNetTest, up to three test values. SetError maps an ErrType to status
 * text and frame colour. The Err and Text setters route through Invoke when called off the UI
 * thread, and every state change ends in Invalidate so OnPaint redraws. OnPaint lays items out
 * left to right, sharing a remaining-width counter and a row index, and wraps to new rows when an
 * item does not fit. ResultRectInfo carries the same fields as a plain data object.
 */
using System;
using System.Drawing;
using System.Collections.Generic;
using System.Windows.Forms;

namespace FirmUpdate
{
    public class W800ResultRect : Control
    {
        public delegate void SetErrorDelegate(ErrType e);
        public delegate void SetTextDelegate(String txt);

        private bool isReset = false;
        protected override void OnPaint(PaintEventArgs e)
        {
            String testres = "";
            Rectangle rect = ClientRectangle;
            // Shrinking the rectangle by one pixel on each side keeps the 2-pixel pen from being
            // clipped at the control's edges.
            rect.Inflate(-1, -1);
            base.OnPaint(e);
            using (Pen pen = new Pen(rectColor, 2))
                e.Graphics.DrawRectangle(pen, rect);

            if (err == ErrType.ErrNoNetTest && TestResults != null)
            {
                // Post-decrement makes the loop stop after the third value. With i = 2, 1 and 0
                // the check is false, false, then true, so at most three results are appended.
                // Each is prefixed with a space, which is trimmed later.
                int i = 2;
            
                foreach (int f in TestResults)
                {
                    testres += " " + f;
                    if (i-- == 0) break;
                }
            }
            
            Font font = new Font(SystemFonts.DefaultFont.FontFamily, 12);
            SolidBrush brush = new SolidBrush(rectColor);
            
            // widthchar counts the characters of the status text still to draw, taken from its
            // end. width is the space left on the current row, and each item is drawn at x = Width
            // - width. For example, with Width 200 and a MAC 80 wide, width becomes 115 and the
            // next item starts at x 85.
            int widthchar = text.Length;
            
            int j = widthchar;
            int row = 0;
            float width = Width;
            // A fixed sample is measured so that sz holds a row height even when the status text
            // is empty. The test-result block later positions its row with sz.Height.
            SizeF sz = e.Graphics.MeasureString("成功", font);
            if (!String.IsNullOrEmpty(Mac))
            {
                Font mac_font = new Font(SystemFonts.DefaultFont.FontFamily, 12);
                SizeF macsz = e.Graphics.MeasureString(Mac, mac_font);
                txtLocation = new PointF(0, 2);
                e.Graphics.DrawString(Mac, mac_font,
                 brush, txtLocation);
                mac_font.Dispose();

                // A MAC wider than the row moves later items to a new row. width is still the full
                // width here, so no reset is needed.
                if (macsz.Width > width - 5)
                {
                    row++;
                }
                else
                {
                    width -= macsz.Width + 5;
                }
            }
            
            if (!String.IsNullOrEmpty(DeviceId))
            {
                Font devid_font = new Font(SystemFonts.DefaultFont.FontFamily, 12);
                SizeF devid_sz = e.Graphics.MeasureString(DeviceId, devid_font);
                // A DeviceId that does not fit in the remaining space starts a new row at full
                // width before it is drawn.
                if (devid_sz.Width > width - 5)
                {
                    row++;
                    width = Width;
                }

                txtLocation = new PointF(Width - width,
                               row * devid_sz.Height + 2);
                              
                e.Graphics.DrawString(DeviceId, devid_font,
                brush, txtLocation);
                devid_font.Dispose();

                // This checks again against the possibly reset width, so later content starts
                // another row only when the DeviceId is wider than the whole control.
                if (devid_sz.Width > width - 5)
                {
                    row++;
                    width = Width;
                }
                else
                {
                    width -= devid_sz.Width + 5;
                }
            }
            if (widthchar > 0)
            {
                while (true)
                {
                    // The loop drops j characters from the end of the remaining tail until the
                    // piece fits or is one character long. For example, with 10 characters left
                    // and only 6 fitting, j becomes 4: the first 6 are drawn, the row advances,
                    // and the last 4 remain for the next pass.
                    for (j = 0; j <= widthchar; j++)
                    {
                        String restext = text.Substring(text.Length - widthchar, widthchar - j);
                        sz = e.Graphics.MeasureString(restext, font);
                        if (sz.Width <= width - 5 || restext.Length == 1)
                        {
                            txtLocation = new PointF(Width - width,
                               row * sz.Height + 2);
                        
                            e.Graphics.DrawString(restext, font,
                            brush, txtLocation);

                            // Only when the whole remainder fits (j == 0) does it share the row
                            // with later items. Otherwise, including when a single character is
                            // too wide, the next item starts a new full-width row.
                            if (sz.Width <= width - 5 && j == 0)
                            {
                                width -= sz.Width + 5;
                                break;
                            }
                            else
                            {
                                width = Width;
                                row++;
                                break;
                            }
                        }
                    }
                    widthchar = j;
                    if (widthchar != 0)
                    {
                        // Drawing stops once the next row would start below the control's bottom.
                        // Font and brush are disposed before the early return, and the test
                        // results are skipped.
                        if (row * sz.Height + 2 > Height)
                        {
                            font.Dispose();
                            brush.Dispose();
                            return;
                        }
                        continue;
                    }
                    break;
                }  
            }
            if (!String.IsNullOrEmpty(testres))
            {
                testres = testres.TrimStart();
                Font font_ = new Font(SystemFonts.DefaultFont.FontFamily, 8);
                SizeF sz_ = e.Graphics.MeasureString(testres, font_);
                // Test results go on the current row if they fit, otherwise at the left of a new
                // row. Row height comes from the last measured 12-point text, not the 8-point font
                // used here.
                if (sz_.Width < width - 5)
                {
                    txtLocation = new PointF(Width - width,
                             row * sz.Height + 2);
                    width -= sz_.Width + 5;
                }
                else
                {
                    row++;
                    txtLocation = new PointF(0, row * sz.Height + 2);
                    width = Width - sz_.Width;
                }

                e.Graphics.DrawString(testres, font_,
                brush, txtLocation);
                font_.Dispose();
            }
            font.Dispose();
            brush.Dispose();
        }

        public bool IsReset
        {
            get { return isReset; }
            set
            {
                isReset = value;
            }
        }
        private ErrType err = ErrType.ErrUnknow;
        private String text = "";
        private String mac = "";
        private String devId = "";
        private Color rectColor = Color.Transparent;
        private PointF txtLocation = new PointF(70, 40);


        public List<int> TestResults { get; set; }

        private void SetError(ErrType error)
        {
            // Only a changed value updates text, colour and location and repaints. Assigning the
            // current value, including the initial ErrUnknow on a fresh control, changes nothing.
            if (err != error)
            {
                err = error;
                switch (err)
                {
                case ErrType.ErrNo: text = "升级成功"; rectColor = Color.Green;
                    txtLocation = new PointF(30, 5);
                    break;
                case ErrType.ErrNetTest: text = "测试错误"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrOpenUart: text = "串口打开错误"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrTransferData: text = "烧写错误"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrVersionNo: text = "版本号错误"; rectColor = Color.Red;
                    txtLocation = new PointF(20, 5);
                    break;
                
                case ErrType.ErrNoNetTest: text = "测试成功"; rectColor = Color.DarkBlue;
                    txtLocation = new PointF(5, 5);
                    break;
                case ErrType.ErrNetTesting: text = "测试中..."; rectColor = Color.LightBlue; 
                    txtLocation = new PointF(20, 5);
                    break;
                case ErrType.ErrMacWrite: text = "写MAC错误"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrMacRead: text = "读MAC错误"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrGainWrite: text = "写Gain错误"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrDevIdWrite: text = "写DeviceId错误"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrDevIdRead: text = "读DeviceId错误"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrProductDevWrite: text = "写ProductDevice错误"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrKeyExist: text = "已授权"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrKeyWrite: text = "授权失败"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrKeyRead: text = "授权失败"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrKeyWriteOK: text = "授权成功"; rectColor = Color.Green;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrFlsUidRead: text = "获取Flash UID失败"; rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                default: text = "未知错误"; rectColor = Color.Red;
                    txtLocation = new PointF(30, 5);
                    break;
                }
                Invalidate();
            }
        }

        public ErrType Err
        {
            get { return err; }
            set {
                // Invoke is synchronous, so the setter returns only after SetError has run on the
                // UI thread, where Invalidate must be called.
                if (InvokeRequired)
                {
                    SetErrorDelegate d = new SetErrorDelegate(SetError);
                    Invoke(d, new object[] { value });
                }
                else SetError(value);
            }
        }
        private void SetText(String txt)
        {
            // Unlike SetError, this always applies the text and a green frame without comparing,
            // and leaves err unchanged.
            text = txt; rectColor = Color.Green;
            Invalidate();
        }

        public override String Text
        {
            get { return text; }
            set {
                if (InvokeRequired)
                {
                    SetTextDelegate d = new SetTextDelegate(SetText);
                    Invoke(d, new object[] { value });
                }
                else SetText(value);
            }
        }
        public void Reset()
        {
            // TestResults is not cleared here, but OnPaint shows results only for ErrNoNetTest, so
            // they are hidden after a reset. A later Err = ErrInit does not repaint, because
            // SetError sees no change.
            err = ErrType.ErrInit;
            text = "";
            mac = "";
            devId = "";
            rectColor = Color.Transparent;
            Invalidate();
        }
        public String Mac
        {
            get
            {
                return mac;
            }
            set
            {
                mac = value;
                Invalidate();  //update clientrect
            }
        }
        public String DeviceId
        {
            get
            {
                return devId;
            }
            set
            {
                devId = value;
                // Setting a DeviceId also turns the frame dark blue, replacing any colour set by
                // Err or Text.
                rectColor = Color.DarkBlue;
                Invalidate();
            }
        }
    }
    public class ResultRectInfo
    {
        public String Text { get; set; }
        public ErrType Error { get; set; }
        public String Mac { get; set; }
        public List<int> TestResults { get; set; }
        public String DeviceId { get; set; }
        /// <summary>
        /// TestResults and DeviceId stay null unless assigned, while the other fields start empty
        /// or as ErrInit.
        /// </summary>
        public ResultRectInfo()
        {
            Text = "";
            Error = ErrType.ErrInit;
            Mac = "";
        }
    }
}
