/*
 * Starts the Windows Forms application with MainForm and routes failures to two handlers.
 * Exceptions on the UI thread go to Application_ThreadException, which logs and reports them so
 * the app keeps running. Other unhandled exceptions reach CurrentDomain_UnhandledException, which
 * logs them.
 */
using System;
using System.Windows.Forms;
using FirmUpdate.UI;
using log4net;


namespace FirmUpdate
{
    static class Program
    {
        static ILog log = LogManager.GetLogger("fwupControl");
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // CatchException makes UI-thread exceptions raise ThreadException instead of ending
            // the process.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += new System.Threading.ThreadExceptionEventHandler(Application_ThreadException);
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            Application.Run(new MainForm());
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            log.Error(e.ExceptionObject);
            // The message is shown only when the runtime is about to end the process.
            if (e.IsTerminating)
            {
                MessageBox.Show("程序发生异常，即将关闭...");
            }
        }

        static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            log.Error(e.Exception.Message);
            log.Error(e.Exception.StackTrace);
            MessageBox.Show(e.Exception.Message);
            MessageBox.Show(e.Exception.StackTrace);
        }
    }
}
