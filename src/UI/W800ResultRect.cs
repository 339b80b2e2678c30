/*
 * Draws a bordered status box for one device. Err picks a status message and border colour, while
 * Mac, DeviceId and TestResults add extra text. OnPaint lays these pieces out left to right on
 * 12-point lines, wraps to new lines as space runs out, and stops once the lines pass the bottom
 * edge. The Err and Text setters use Invoke to move onto the UI thread when called from elsewhere.
 * Every setter ends with Invalidate so the next paint shows the new state. ResultRectInfo carries
 * the same fields in a plain object.
 */
using FirmUpdate.Common;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace FirmUpdate.UI
{
    public class W800ResultRect : Control
    {
        public delegate void SetErrorDelegate(ErrType e);
        public delegate void SetTextDelegate(string txt);
        /// <summary>
        /// Starts as ErrUnknow, so the status is unknown until Err is set; Reset changes it to
        /// ErrInit instead.
        /// </summary>
        private ErrType err = ErrType.ErrUnknow;
        private bool isReset;
        private string text = "";
        private string mac = "";
        private string devId = "";
        private Color rectColor = Color.Transparent;
        /// <summary>
        /// SetError stores a starting position here, but OnPaint assigns its own position before
        /// each DrawString.
        /// </summary>
        private PointF txtLocation = new PointF(70, 40);


        /// <summary>
        /// Layout tracks remainWidth, the unused width on the current line, and fontLine, the
        /// current line index. Each piece is drawn at x = Width - remainWidth and y = fontLine ×
        /// line height + 2, and a 5-pixel gap is kept after it.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            string testResultText = "";
            Rectangle rect = ClientRectangle;
            rect.Inflate(-1, -1);
            base.OnPaint(e);
            using (Pen pen = new Pen(rectColor, 2))
                e.Graphics.DrawRectangle(pen, rect);

            // Test results are shown only in the ErrNoNetTest state, and only the first three. i
            // counts 2, 1, 0 and the loop breaks after the third, so results [5, 7, 9, 11] give "
            // 5 7 9".
            if (ErrType.ErrNoNetTest == err && TestResults != null)
            {
                int i = 2;
                foreach (int result in TestResults)
                {
                    testResultText += " " + result;
                    if (i-- == 0) break;
                }
            }

            // strFont and brush are disposed on both exits from this method: the early return
            // below and the normal end.
            Font strFont = new Font(SystemFonts.DefaultFont.FontFamily, 12);
            SolidBrush brush = new SolidBrush(rectColor);

            int len = this.text.Length;
            int len2 = len;
            int fontLine = 0;

            float remainWidth = this.Width;
            // strSize starts as the size of a two-character sample, so the result-list position
            // further down has a line height even when the status text is empty.
            SizeF strSize = e.Graphics.MeasureString("成功", strFont);
            // The MAC always starts at the top-left. If it is wider than the box minus the 5-pixel
            // gap, the next piece starts on a new line; otherwise it shares the first line.
            if (!string.IsNullOrEmpty(this.Mac))
            {
                Font strFont2 = new Font(SystemFonts.DefaultFont.FontFamily, 12);
                SizeF strSize2 = e.Graphics.MeasureString(this.Mac, strFont2);
                txtLocation = new PointF(0, 2);
                e.Graphics.DrawString(this.Mac, strFont2, brush, txtLocation);
                strFont2.Dispose();
                if (strSize2.Width > remainWidth - 5) fontLine++;
                else remainWidth -= strSize2.Width + 5;
            }

            if (!string.IsNullOrEmpty(this.DeviceId))
            {
                Font strFont3 = new Font(SystemFonts.DefaultFont.FontFamily, 12);
                SizeF strSize3 = e.Graphics.MeasureString(this.DeviceId, strFont3);

                // Before drawing, the device ID moves to a new line if it does not fit. The same
                // test after drawing decides whether the next piece can follow on this line.
                if (strSize3.Width > remainWidth - 5)
                {
                    fontLine++;
                    remainWidth = Width;
                }
                txtLocation = new PointF(Width - remainWidth, fontLine * strSize3.Height + 2);
                e.Graphics.DrawString(this.DeviceId, strFont3, brush, txtLocation);
                strFont3.Dispose();
                if (strSize3.Width > remainWidth - 5)
                {
                    fontLine++;
                    remainWidth = Width;
                }
                else remainWidth -= strSize3.Width + 5;
            }

            // Wraps the status text greedily. Each pass tries the whole remaining tail and then
            // shorter prefixes, dropping one character at a time, until one fits in remainWidth -
            // 5 or only one character is left. That piece is drawn and the pass ends.
            if (len > 0)
            {
                int i;
                while (true)
                {
                    for (i = 0; i < len2; i++)
                    {
                        // For example, with len 6: if all six fit, i is 0, the whole text is drawn
                        // and len2 becomes 0, ending the loop. If only four fit, i is 2, those
                        // four are drawn, the line is closed, and the last two are tried on the
                        // next line.
                        string str = text.Substring(len - len2, len2 - i);
                        strSize = e.Graphics.MeasureString(str, strFont);
                        if (strSize.Width <= (remainWidth - 5) || str.Length == 1)
                        {
                            txtLocation = new PointF(Width - remainWidth, fontLine * strSize.Height + 2);
                            e.Graphics.DrawString(str, strFont, brush, txtLocation);
                            // Only a piece that fits and holds all the remaining text leaves room
                            // on this line; a partial piece, or a single character forced in,
                            // closes the line.
                            if (strSize.Width <= (remainWidth - 5) && i == 0)
                                remainWidth -= strSize.Width + 5;
                            else
                            {
                                remainWidth = Width;
                                fontLine++;
                            }
                            break;
                        }
                    }
                    len2 = i;
                    if (0 == len2)
                        break;
                    else
                    {
                        // Stops once the next line would start below the bottom edge, which also
                        // skips the test-result list.
                        if (fontLine * strSize.Height + 2 > Height)
                        {
                            strFont.Dispose();
                            brush.Dispose();
                            return;
                        }
                    }
                }
            }

            // The result list uses an 8-point font but the status line height for its y position.
            // It goes on the current line if it fits, otherwise at the start of the next one.
            if (!string.IsNullOrEmpty(testResultText))
            {
                testResultText = testResultText.TrimStart();
                Font strFont2 = new Font(SystemFonts.DefaultFont.FontFamily, 8);
                SizeF strSize2 = e.Graphics.MeasureString(testResultText, strFont2);
                if (strSize2.Width < remainWidth - 5)
                {
                    txtLocation = new PointF(Width - remainWidth, fontLine * strSize.Height + 2);
                    remainWidth -= strSize2.Width + 5;
                }
                else
                {
                    fontLine++;
                    txtLocation = new PointF(0, fontLine * strSize.Height + 2);
                    remainWidth = Width - strSize2.Width;
                }
                e.Graphics.DrawString(testResultText, strFont2, brush, txtLocation);
                strFont2.Dispose();
            }
            strFont.Dispose();
            brush.Dispose();

        }

        public bool IsReset
        {
            get
            {
                return isReset;
            }
            set
            {
                isReset = value;
            }
        }

        public List<int> TestResults { get; set; }

        /// <summary>
        /// Each status gets its message, border colour and a starting position. Green marks ErrNo
        /// and ErrKeyWriteOK, DarkBlue a passed test, LightBlue a test in progress, and red every
        /// error, including values not listed.
        /// </summary>
        private void SetError(ErrType error)
        {
            this.err = error;
            switch (this.err)
            {
                case ErrType.ErrNo:
                    this.text = "升级成功";
                    this.rectColor = Color.Green;
                    txtLocation = new PointF(30, 5);
                    break;
                case ErrType.ErrNetTest:
                    this.text = "测试错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrOpenUart:
                    this.text = "串口打开错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrTransferData:
                    this.text = "烧写错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrVersionNo:
                    this.text = "版本号错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(20, 5);
                    break;
                case ErrType.ErrNoNetTest:
                    this.text = "测试成功";
                    this.rectColor = Color.DarkBlue;
                    txtLocation = new PointF(5, 5);
                    break;
                case ErrType.ErrNetTesting:
                    this.text = "测试中...";
                    this.rectColor = Color.LightBlue;
                    txtLocation = new PointF(20, 5);
                    break;
                case ErrType.ErrMacWrite:
                    this.text = "写MAC错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrMacRead:
                    this.text = "读MAC错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrGainWrite:
                    this.text = "写Gain错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrDevIdWrite:
                    this.text = "写DeviceId错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrDevIdRead:
                    this.text = "读DeviceId错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrProductDevWrite:
                    this.text = "写ProductDevice错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrKeyExist:
                    this.text = "已授权";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrKeyWrite:
                    this.text = "写授权失败";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrKeyRead:
                    this.text = "读授权失败";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrKeyWriteOK:
                    this.text = "授权成功";
                    this.rectColor = Color.Green;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrFlsUidRead:
                    this.text = "获取Flash UID失败";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrLockOTP:
                    this.text = "锁OTP失败";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrFileNotFound:
                    this.text = "文件未找到失败";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrUserCancel:
                    this.text = "用户取消";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrChangeBuad:
                    this.text = "切换波特率失败";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrWriteOTP:
                    this.text = "写OTP参数失败";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                case ErrType.ErrParamInvalid:
                    this.text = "测试用例参数错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(10, 5);
                    break;
                default:
                    this.text = "未知错误";
                    this.rectColor = Color.Red;
                    txtLocation = new PointF(30, 5);
                    break;
            }
            Invalidate();
        }

        public ErrType Err
        {
            get
            {
                return this.err;
            }

            set
            {
                // Invoke blocks the caller until SetError has run on the UI thread, so the new
                // status is stored by the time the setter returns.
                if (this.InvokeRequired)
                {
                    SetErrorDelegate ssd = new SetErrorDelegate(SetError);
                    this.Invoke(ssd, new object[] { value });
                    return;
                }

                this.SetError(value);
            }
        }

        /// <summary>
        /// Any non-empty text turns the border green and empty text makes it transparent, replacing
        /// the colour chosen through Err.
        /// </summary>
        void SetText(string txt)
        {
            this.text = txt;
            if (!string.IsNullOrEmpty(txt))
            {
                this.rectColor = Color.Green;
            }
            else
                this.rectColor = Color.Transparent;
            Invalidate();
        }

        /// <summary>
        /// The setter stores into the local field only and never calls the base Text setter.
        /// </summary>
        public override string Text
        {
            get
            {
                return text;
            }

            set
            {
                if (this.InvokeRequired)
                {
                    SetTextDelegate ssd = new SetTextDelegate(SetText);
                    this.Invoke(ssd, new object[] { value });
                    return;
                }
                SetText(value);
            }
        }


        /// <summary>
        /// TestResults is left as it is. Unlike the Err and Text setters, Reset and the Mac and
        /// DeviceId setters do not marshal, so callers on other threads must invoke them on the UI
        /// thread themselves.
        /// </summary>
        public void Reset()
        {
            this.err = ErrType.ErrInit;
            this.text = "";
            this.mac = "";
            this.devId = "";
            this.rectColor = Color.Transparent;
            Invalidate();
        }

        public string Mac
        {
            get
            {
                return this.mac;
            }
            set
            {
                mac = value;
                Invalidate();
            }
        }

        public string DeviceId
        {
            get
            {
                return this.devId;
            }
            set
            {
                devId = value;
                // Setting a device ID, even an empty one, turns the border DarkBlue and replaces
                // any colour set through Err or Text.
                this.rectColor = Color.DarkBlue;
                Invalidate();
            }
        }
    }

    /// <summary>
    /// Defaults Text and Mac to empty strings and Error to ErrInit; TestResults and DeviceId stay
    /// null until they are set.
    /// </summary>
    public class ResultRectInfo
    {
        public ResultRectInfo()
        {
            this.Text = "";
            this.Error = ErrType.ErrInit;
            this.Mac = "";
        }

        public string Text { get; set; }
        public ErrType Error { get; set; }
        public string Mac { get; set; }
        public List<int> TestResults { get; set; }
        public string DeviceId { get; set; }
    }
}
