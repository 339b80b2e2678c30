/*
 * A bordered status box that shows the result of one update attempt. Setting Err chooses the text,
 * border colour and text position for that result, and OnPaint draws them. Reset returns the box
 * to an empty, transparent state.
 */
using System.Windows.Forms;
using System.Drawing;
namespace FirmUpdate
{
    public class ResultRect:Control
    {
        ErrType err = ErrType.ErrUnknow;
        string text = "";
        Color rectColor = Color.Transparent;
        PointF txtLocation = new PointF(70, 40);
        bool isReset = false;
        /// <summary>
        /// The client rectangle is shrunk by one pixel on each side so the 2-pixel border is drawn
        /// inside the control's edge. Text is drawn at txtLocation in a 16-point default font.
        /// </summary>
        protected override void OnPaint(PaintEventArgs e)
        {
            Rectangle r = this.ClientRectangle;
            r.Inflate(-1,-1);
            base.OnPaint(e);
            using (Pen pen = new Pen(this.rectColor, 2))
            using (Font font = new Font(SystemFonts.DefaultFont.FontFamily, 16))
            {
                e.Graphics.DrawRectangle(pen, r);
                e.Graphics.DrawString(this.text, font, Brushes.Black, this.txtLocation);
            }
        }
        public bool IsReset
        {
            set { isReset = value; }
            get { return isReset; }
        }
        public ErrType Err
        {
            set { 
                // Setting the value the control already holds is ignored, so it does not repaint
                // again. Invalidate only queues a repaint, so the field changes that follow still
                // appear in it.
                if (err != value)
                {
                    this.err = value;
                    this.Invalidate();
                    switch (this.err)
                    {
                        // ErrNo is the only case with a green border; every other value, known or
                        // unknown, gets a red border.
                        case ErrType.ErrNo:
                            this.text = "成功";
                            this.rectColor = Color.Green;
                            // Each case has its own x offset, set by hand for the length of its
                            // message; y is always 40.
                            this.txtLocation = new PointF(70, 40);
                            break;
                        case ErrType.ErrNetTest:
                            this.text = "连网测试错误";
                            this.rectColor = Color.Red;
                            this.txtLocation = new PointF(20, 40);
                            break;
                        case ErrType.ErrOpenUart:
                            this.text = "串口打开错误";
                            this.rectColor = Color.Red;
                            this.txtLocation = new PointF(20, 40);
                            break;
                        case ErrType.ErrTransferData:
                            this.text = "烧写错误";
                            this.rectColor = Color.Red;
                            this.txtLocation = new PointF(40, 40);
                            break;
                        case ErrType.ErrVersionNo:
                            this.text = "版本号错误";
                            this.rectColor = Color.Red;
                            this.txtLocation = new PointF(30, 40);
                            break;
                        default:
                            this.text = "未知错误";
                            this.rectColor = Color.Red;
                            this.txtLocation = new PointF(20, 40);
                            break;
                    }
                }
            }
            get { return err; }
        }

        /// <summary>
        /// txtLocation is left as it was, which has no visible effect because the text is empty.
        /// </summary>
        public void Reset()
        {
            this.err = ErrType.ErrUnknow;
            this.text = "";
            this.rectColor = Color.Transparent;
            this.Invalidate();
        }
    }
}
