/*
 * Runs an updater window that downloads a zip archive, unpacks it into a fresh work folder, checks
 * each listed file and copies those that are missing or different into the current working
 * directory. The constructor validates the command line and keeps the version-file path. The Shown
 * handler then starts a background thread whose Run calls DoReady, DoDownload, DoExtract, DoListup
 * and DoUpdate in that order, stopping at the first that returns false. Each step hands its
 * results to the next through instance fields: the work folder, archive path, archive URL, extract
 * folder and the two file lists. Progress is pushed to the label and bar through UpdateStatus, and
 * the Cancel button aborts the worker and exits.
 */
using ICSharpCode.SharpZipLib.Zip;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FF14TextReaderUpdater
{
    public class MainForm : System.Windows.Forms.Form
    {
        /// <summary>
        /// Worker thread that runs Run; it is kept in a field so the Cancel handler can abort it,
        /// and it stays null until the form has been shown with valid arguments.
        /// </summary>
        System.Threading.Thread updateThread;
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label lbStatus;
        private System.Windows.Forms.ProgressBar pbStatus;
        private System.Windows.Forms.Button btnCancel;
        /// <summary>
        /// Work folder created by DoReady under a relative "tmp" folder; download.zip is written
        /// and extracted here.
        /// </summary>
        private string dirTmpUpdate = "";
        private string fileArchive = "";
        private string processName = "";
        /// <summary>
        /// Second command-line argument; an empty value also signals that argument checking failed,
        /// which both Load and Shown test.
        /// </summary>
        private string versionFilePath = "";
        private string newVersion = "";
        private string newArchiveURL = "";
        /// <summary>
        /// Full path of the single top-level folder inside the extracted archive; every listed file
        /// path is taken relative to it.
        /// </summary>
        private string extractDir = "";

        /// <summary>
        /// Every well-formed file= entry from the version file, in file order.
        /// </summary>
        private List<UpdateFileInfo> newFileInfoList = new List<UpdateFileInfo>();
        /// <summary>
        /// Entries DoListup picked from newFileInfoList for DoUpdate to copy.
        /// </summary>
        private List<UpdateFileInfo> applyFileInfoList = new List<UpdateFileInfo>();

        /// <summary>
        /// One file= entry: a relative path with '/' turned into the platform separator, a type
        /// that DoListup acts on only when it is "add" or "update", and an MD5 hex string compared
        /// ordinally.
        /// </summary>
        class UpdateFileInfo
        {
            public string FilePath { get; set; }
            public string Type { get; set; }
            public string Hash { get; set; }
        }

        /// <summary>
        /// Steps in run order; each member's numeric value is also the progress-bar value, so Ready
        /// is 0 and Complete is 5, matching the maximum set on load. Reordering or inserting
        /// members changes both.
        /// </summary>
        public enum Status
        {
            Ready,                  // 準備
            FileDownload,           // ファイルダウンロード
            FileExtract,            // ファイル解凍
            ListupUpdateFiles,      // 適用対象ファイルのリストアップ
            UpdateFiles,            // アップデート
            Complete                // 終了
        }

        // コンストラクタ
        public MainForm()
        {
            InitializeComponent();

            // CheckArgs may already have stored args[2] before rejecting it, for example when the
            // file does not exist, so the path is cleared here to make Load and Shown end the
            // program.
            if (!CheckArgs())
            {
                this.versionFilePath = "";
            }
        }

        // ロード時
        private void MainForm_Load(object sender, EventArgs e)
        {
            if ("".Equals(this.versionFilePath))
            {
                // 引数が不正な場合は終了
                System.Windows.Forms.Application.Exit();
                return;
            }

            // Six Status members give a maximum of 5, so Complete fills the bar.
            this.pbStatus.Maximum = Enum.GetNames(typeof(Status)).Length - 1;
            this.pbStatus.Minimum = 0;
            this.pbStatus.Value = 0;
        }

        // 表示後
        private void MainForm_Shown(object sender, EventArgs e)
        {
            if ("".Equals(this.versionFilePath))
            {
                // 引数が不正な場合は終了済み（Monoではロード時の終了後も表示後イベントが来る）
                return;
            }

            // Starting the worker here, after the window is shown, keeps the UI thread free to
            // repaint while the steps run.
            this.updateThread = new Thread(Run);
            this.updateThread.Start();
        }

        // アップデート実行スレッド
        public void Run()
        {
            // Stays false unless every step succeeds; a false step jumps to finish, so the
            // application is not started.
            bool isSuccess = false;
            try
            {
                // 準備
                UpdateStatus(Status.Ready);
                if (!DoReady())
                {
                    goto finish;
                }
                // ファイルダウンロード
                UpdateStatus(Status.FileDownload);
                if (!DoDownload())
                {
                    goto finish;
                }
                // ファイル解凍
                UpdateStatus(Status.FileExtract);
                if (!DoExtract())
                {
                    goto finish;
                }
                // 適用ファイルリストアップ
                UpdateStatus(Status.ListupUpdateFiles);
                if (!DoListup())
                {
                    goto finish;
                }
                // ファイル適用
                UpdateStatus(Status.UpdateFiles);
                if (!DoUpdate())
                {
                    goto finish;
                }

                // 完了
                UpdateStatus(Status.Complete);
                // Leaves the completion message on screen for two seconds before DoExit.
                Thread.Sleep(2000);

                isSuccess = true;
            }
            catch (Exception)
            {
                // An exception escaping a step is treated like a failed step.
                isSuccess = false;
            }

        // Reached both after a failed step and after normal completion.
        finish:
            DoExit(isSuccess);
            return;
        }

        // 適用
        private bool DoUpdate()
        {
            // Copies each selected file from the extract folder to the same relative path under
            // the working directory, overwriting existing files. The first failure stops the loop,
            // shows the message with its stack trace and returns false; files copied before it
            // stay in place.
            try
            {
                foreach (UpdateFileInfo ufi in applyFileInfoList)
                {
                    string tmpFilePath = Path.Combine(extractDir, ufi.FilePath);
                    string toFilePath = ufi.FilePath;

                    // GetFullPath makes GetDirectoryName return a real folder even for a bare file
                    // name such as "a.txt", for which it would otherwise return an empty string
                    // that CreateDirectory rejects.
                    Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(toFilePath)));
                    File.Copy(tmpFilePath, toFilePath, true);
                }
            }
            catch (Exception ex)
            {
                ShowMessage("ファイルの適用に失敗しました。:" + ex.Message + "/" + ex.StackTrace);
                return false;
            }

            return true;
        }

        // 適用対象ファイルのリストアップ
        private bool DoListup()
        {
            // Fills applyFileInfoList and returns false on the first bad path, hash mismatch or
            // exception, before DoUpdate copies anything. An "add" entry is chosen only when the
            // target does not exist; an "update" entry is chosen when the target is missing or its
            // MD5 differs. Entries of any other type pass the checks but are never chosen.
            try
            {
                foreach (UpdateFileInfo ufi in newFileInfoList)
                {
                    string tmpFilePath = Path.Combine(extractDir, ufi.FilePath);
                    string toFilePath = ufi.FilePath;

                    // パスが作業ディレクトリ・適用先ディレクトリの内側にあること
                    if (!IsInsideDirectory(extractDir, tmpFilePath)
                        || !IsInsideDirectory(Directory.GetCurrentDirectory(), toFilePath))
                    {
                        ShowMessage("更新情報のファイルパスが不正です。");
                        return false;
                    }

                    string fileMD5 = GetMD5FromFile(tmpFilePath);

                    // ハッシュチェック
                    if (!ufi.Hash.Equals(fileMD5))
                    {
                        ShowMessage("ダウンロードしたファイルが破損している可能性があります。");
                        return false;
                    }

                    if ("add".Equals(ufi.Type))
                    {
                        // ADDの場合はファイルの存在だけをチェック
                        if (!File.Exists(toFilePath))
                        {
                            applyFileInfoList.Add(ufi);
                        }
                    }
                    else if ("update".Equals(ufi.Type))
                    {
                        // UPDATEの場合はファイルの存在とハッシュをチェック
                        if (!File.Exists(toFilePath))
                        {
                            // ファイルがない場合は適用する
                            applyFileInfoList.Add(ufi);
                        }
                        else
                        {
                            string fileMD5_2 = GetMD5FromFile(toFilePath);
                            // The extracted file already matches the listed hash, so an equal
                            // target hash means the file is current and is skipped.
                            if (!fileMD5_2.Equals(fileMD5))
                            {
                                // ハッシュが異なる場合は適用する
                                applyFileInfoList.Add(ufi);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                ShowMessage("適用対象ファイルのリストアップに失敗しました。");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resolves both paths to absolute form and tests the prefix. Adding one separator to the
        /// base stops a sibling such as C:\tmp2\x from matching base C:\tmp. Example: base C:\app
        /// with path ..\x resolves to C:\x, which does not start with C:\app\ and fails. Case is
        /// ignored, and the base folder itself fails because it lacks the trailing separator.
        /// </summary>
        private static bool IsInsideDirectory(string baseDir, string path)
        {
            string basePath = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the MD5 as lower-case hex with the dashes removed; bytes shown as "0A-1B" become
        /// "0a1b". A missing file throws, which the caller catches.
        /// </summary>
        private string GetMD5FromFile(string filePath)
        {
            System.Security.Cryptography.MD5CryptoServiceProvider md5 =
                new System.Security.Cryptography.MD5CryptoServiceProvider();
            string checkCode = "";
            using (FileStream fs = new FileStream(filePath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
            {
                byte[] hash = md5.ComputeHash(fs);
                checkCode = BitConverter.ToString(hash).ToLower().Replace("-", "");
            }
            return checkCode;
        }

        // 解凍
        private bool DoExtract()
        {
            // Unpacks download.zip into the work folder and requires exactly one top-level folder
            // there, whose full path becomes extractDir. The archive itself is a file beside that
            // folder and does not count; zero or several folders fail the step.
            try
            {
                FastZip fz = new FastZip();
                fz.CreateEmptyDirectories = true;   // 空のディレクトリも作成する
                fz.RestoreDateTimeOnExtract = true; // 日時を復元する

                fz.ExtractZip(this.fileArchive, this.dirTmpUpdate, "");

                DirectoryInfo di = new DirectoryInfo(this.dirTmpUpdate);
                DirectoryInfo[] dirs = di.GetDirectories();

                if (1 != dirs.Length)
                {
                    // 1ディレクトリのみであること
                    throw new Exception("解凍ディレクトリが複数存在します。");
                }

                this.extractDir = dirs[0].FullName;
            }
            catch (Exception)
            {
                ShowMessage("ダウンロードしたファイルの解凍に失敗しました。");
                return false;
            }

            return true;
        }

        // ダウンロード
        private bool DoDownload()
        {
            // Streams the response body in 1 KB chunks into download.zip, creating or truncating
            // it, through the system proxy. Any network or file error shows a message and returns
            // false; a partial file may remain in the work folder.
            try
            {
                this.fileArchive = Path.Combine(this.dirTmpUpdate, "download.zip");

                using (FileStream fs = new System.IO.FileStream(
                    this.fileArchive, System.IO.FileMode.Create, System.IO.FileAccess.Write))
                {
                    HttpWebRequest hwr = (HttpWebRequest)HttpWebRequest.Create(this.newArchiveURL);

                    // Proxy
                    hwr.Proxy = WebRequest.GetSystemWebProxy();

                    using (WebResponse wr = hwr.GetResponse())
                    using (Stream st = wr.GetResponseStream())
                    {
                        const int fss = 1024;
                        byte[] buffer = new byte[fss];
                        int size = 0;

                        while (true)
                        {
                            size = st.Read(buffer, 0, fss);
                            // Read returns 0 at the end of the stream, which ends the loop.
                            if (0 >= size)
                            {
                                break;
                            }

                            fs.Write(buffer, 0, size);
                        }

                        st.Close();
                    }
                    fs.Flush();									// 書き込みの終了
                }
            }
            catch (Exception)
            {
                ShowMessage("ファイルダウンロードに失敗しました。");
                return false;
            }

            return true;
        }

        /// <summary>
        /// 処理開始前のチェック
        /// </summary>
        /// <returns></returns>
        private bool DoReady()
        {
            // Creates the work folder and then parses the version file; each part shows its own
            // message and returns false on failure.
            try
            {
                // 一時ディレクトリを作成する
                this.dirTmpUpdate = "";
                // Names the folder after the current tick count and tries again, up to 100 times,
                // while that name exists; CreateDirectory also creates the parent "tmp" folder.
                for (int i = 0; i < 100; i++)
                {
                    this.dirTmpUpdate = Path.Combine("tmp", DateTime.Now.Ticks.ToString());

                    if (Directory.Exists(this.dirTmpUpdate))
                    {
                        this.dirTmpUpdate = "";
                        continue;
                    }
                    else
                    {
                        Directory.CreateDirectory(this.dirTmpUpdate);
                        break;
                    }
                }
                // Empty here means all 100 tries found an existing folder.
                if ("".Equals(this.dirTmpUpdate) || !Directory.Exists(this.dirTmpUpdate))
                {
                    // ディレクトリ作成に失敗
                    throw new Exception("作業用ディレクトリの作成に失敗しました。");
                }
            }
            catch (Exception)
            {
                ShowMessage("作業用ディレクトリの作成に失敗しました。");
                return false;
            }

            // versionファイルを解析する
            try
            {
                // Each line is tested against the version=, archive= and file= prefixes in that
                // order; unmatched lines are ignored, and a later version or archive line
                // overwrites an earlier one.
                string[] lines = File.ReadAllLines(this.versionFilePath);
                Match mc;
                foreach (string line in lines)
                {
                    // バージョン
                    mc = Regex.Match(line, @"^version=(.*?)$");
                    // Groups[0] is the whole match, so a non-zero length means the prefix matched,
                    // even with an empty value.
                    if (0 != mc.Groups[0].Length)
                    {
                        this.newVersion = mc.Groups[1].Value;
                        continue;
                    }

                    // アーカイブURL
                    mc = Regex.Match(line, @"^archive=(.*?)$");
                    if (0 != mc.Groups[0].Length)
                    {
                        this.newArchiveURL = mc.Groups[1].Value;
                        continue;
                    }

                    // ファイル情報
                    mc = Regex.Match(line, @"^file=(.*?)$");
                    if (0 != mc.Groups[0].Length)
                    {
                        // Splits into at most three parts, so commas after the second stay in the
                        // hash. Example: "bin/a.dll,update,abc" gives path bin\a.dll on Windows,
                        // type update and hash abc. Empty parts are dropped, so an entry with an
                        // empty field yields fewer than three parts and is skipped.
                        string[] tmp = mc.Groups[1].Value.Split(new string[] { "," }, 3, StringSplitOptions.RemoveEmptyEntries);
                        if (3 == tmp.Length)
                        {
                            this.newFileInfoList.Add(new UpdateFileInfo()
                            {
                                FilePath = tmp[0].Replace('/', Path.DirectorySeparatorChar),
                                Type = tmp[1],
                                Hash = tmp[2]
                            });
                            continue;
                        }
                    }
                }
            }
            catch (Exception)
            {
                ShowMessage("更新情報の読み込みに失敗しました。");
                return false;
            }

            return true;
        }

        // 終了
        private void DoExit(bool isRunAp)
        {
            // The executable is started only when every step succeeded; the application exits
            // either way.
            if (isRunAp)
            {
                System.Diagnostics.Process.Start("FF14MovieRecorder2.exe");
            }

            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// メッセージ表示
        /// </summary>
        /// <param name="msg"></param>
        private void ShowMessage(string msg)
        {
            // An abort requested on this thread means Cancel was pressed, so the failure message
            // is suppressed.
            if (Thread.CurrentThread.ThreadState.HasFlag(ThreadState.AbortRequested))
            {
                // キャンセルで中断した場合は失敗を表示しない
                return;
            }
            MessageBox.Show(msg, "確認", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Asks for confirmation, then aborts the worker if one was started and exits; files
        /// DoUpdate already copied are not undone.
        /// </summary>
        private void btnCancel_Click(object sender, EventArgs e)
        {
            var res = MessageBox.Show("更新処理を中断します。よろしいですか？"
                            , "確認", MessageBoxButtons.OKCancel, MessageBoxIcon.Question);
            if (DialogResult.OK != res)
            {
                return;
            }

            if (null != updateThread)
            {
                updateThread.Abort();
            }
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// ステータスの更新
        /// </summary>
        /// <param name="st"></param>
        public void UpdateStatus(Status st)
        {
            // When called from the worker, it re-invokes itself synchronously on the UI thread, so
            // the worker waits until the label and bar change. If the form is disposed or Invoke
            // throws, the update is dropped silently.
            try
            {
                if (this.IsDisposed)
                {
                    return;
                }

                if (this.InvokeRequired)
                {
                    this.Invoke(new MethodInvoker(delegate
                    {
                        this.UpdateStatus(st);
                    }));
                    return;
                }
            }
            catch (Exception)
            {
                return;
            }

            string msg = "";
            int status = 0;

            // The bar value is the enum's numeric value; any unlisted value shows the Ready text
            // with value 0.
            switch (st)
            {
                case Status.Complete:
                    msg = "完了しました。自動起動しない場合は、手動で再度起動してください。";
                    status = (int)Status.Complete;
                    break;
                case Status.UpdateFiles:
                    msg = "ファイルを適用しています...";
                    status = (int)Status.UpdateFiles;
                    break;
                case Status.ListupUpdateFiles:
                    msg = "適用対象ファイルを確認中です...";
                    status = (int)Status.ListupUpdateFiles;
                    break;
                case Status.FileExtract:
                    msg = "新しいファイルを解凍しています...";
                    status = (int)Status.FileExtract;
                    break;
                case Status.FileDownload:
                    msg = "新しいファイルのダウンロード中です...";
                    status = (int)Status.FileDownload;
                    break;
                default:
                    msg = "準備中です...";
                    status = (int)Status.Ready;
                    break;
            }

            this.lbStatus.Text = msg;
            this.pbStatus.Value = status;
            // Repainting and pumping messages here make the new text and bar value appear at once.
            Refresh();
            Application.DoEvents();
        }

        // 引数チェック
        private bool CheckArgs()
        {
            // GetCommandLineArgs puts the executable path at index 0, so exactly two user
            // arguments are required: a process name, checked here only for being non-empty, and
            // the path of an existing version file.
            string[] args = System.Environment.GetCommandLineArgs();
            string msg = "";

            if (3 != args.Length)
            {
                msg = "更新情報が入力されていません。";
            }
            else
            {
                this.processName = args[1];
                this.versionFilePath = args[2];

                if ("".Equals(this.processName))
                {
                    msg = "プロセス名が入力されていません。";
                }
                else if ("".Equals(this.versionFilePath))
                {
                    msg = "バージョンファイルパスが入力されていません。";
                }
                else if (!File.Exists(this.versionFilePath))
                {
                    msg = "バージョンファイルが存在しません。";
                }
            }

            if (!"".Equals(msg))
            {
                MessageBox.Show(msg, "確認", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                return false;
            }

            return true;
        }

        #region Windows フォーム デザイナで生成されたコード
        /// <summary>
        /// 使用されているすべてのリソースをクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースを破棄する場合は true を指定し、その他の場合は false を指定します。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// デザイナ サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディタで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.lbStatus = new System.Windows.Forms.Label();
            this.pbStatus = new System.Windows.Forms.ProgressBar();
            this.btnCancel = new System.Windows.Forms.Button();
            this.SuspendLayout();
            // 
            // lbStatus
            // 
            this.lbStatus.AutoSize = true;
            this.lbStatus.Location = new System.Drawing.Point(12, 9);
            this.lbStatus.Name = "lbStatus";
            this.lbStatus.Size = new System.Drawing.Size(65, 12);
            this.lbStatus.TabIndex = 1;
            this.lbStatus.Text = "処理状況：-";
            // 
            // pbStatus
            // 
            this.pbStatus.Location = new System.Drawing.Point(14, 26);
            this.pbStatus.Name = "pbStatus";
            this.pbStatus.Size = new System.Drawing.Size(305, 23);
            this.pbStatus.TabIndex = 2;
            // 
            // btnCancel
            // 
            this.btnCancel.Location = new System.Drawing.Point(128, 55);
            this.btnCancel.Name = "btnCancel";
            this.btnCancel.Size = new System.Drawing.Size(75, 23);
            this.btnCancel.TabIndex = 3;
            this.btnCancel.Text = "キャンセル";
            this.btnCancel.UseVisualStyleBackColor = true;
            this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(331, 87);
            this.Controls.Add(this.btnCancel);
            this.Controls.Add(this.pbStatus);
            this.Controls.Add(this.lbStatus);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "updater - FF14 MovieRecorder 2";
            this.Load += new System.EventHandler(this.MainForm_Load);
            this.Shown += new System.EventHandler(this.MainForm_Shown);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion

    }
}
