/*
 * Starts the updater form on a single-threaded apartment thread after hooking two global exception
 * handlers. Both handlers pass the exception to PerformException, which writes the message and
 * stack trace to a timestamped Shift_JIS text file in the working directory and then exits. A
 * failure while writing the log is swallowed, so the exit still happens.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace FF14TextReaderUpdater
{
    static class Program
    {
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            Application.ThreadException += new ThreadExceptionEventHandler(Application_ThreadException);
            // Covers exceptions on non-UI threads such as the update worker, which ThreadException
            // does not receive.
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(Application_UnhandledException);

            Application.Run(new MainForm());
        }

        // ThreadExceptionイベント処理メソッド
        public static void Application_ThreadException(object sender, System.Threading.ThreadExceptionEventArgs e)
        {
            PerformException(e.Exception);
        }

        // UnhandledExceptionイベント処理メソッド
        public static void Application_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // 例外オブジェクト取得
            Exception ex = e.ExceptionObject as Exception;

            // 独自の例外処理メソッド呼出し
            if (null != ex)
            {
                // ExceptionObject may be something other than an Exception; then no log is written
                // and no exit is requested.
                PerformException(ex);
            }
        }

        // 独自の例外処理メソッド
        public static void PerformException(Exception ex)
        {
            // Second-resolution timestamp; two exceptions within the same second write to the same
            // file name, and the second overwrites the first.
            string now = DateTime.Now.ToString("yyyyMMddHHmmss");
            string fileName = "exception_" + now + ".txt";
            try
            {
                // ログファイル出力
                using (StreamWriter sw = new StreamWriter(fileName, false, Encoding.GetEncoding("Shift_JIS")))
                {
                    sw.WriteLine("Date: " + now);
                    sw.WriteLine("Message: " + ex.Message);
                    sw.WriteLine("StackTrace: ");
                    sw.WriteLine(ex.StackTrace);
                    sw.Flush();
                }
            }
            catch (Exception)
            {
            }
            Application.Exit();
        }
    }
}
