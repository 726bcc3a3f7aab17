/*
 * Main window with a menu strip on top and a tab control holding a log page and a thumbnail page.
 * When started with exactly three arguments it loads a log, narrows it if the filter text parses,
 * lists each kept entry as "name: message", and starts building thumbnails from the movie file.
 * Selecting a row turns that entry's capture time, taken relative to the log's start tick, into
 * milliseconds and shows the thumbnail for that position. Row i of the list box must stay entry i
 * of FilteredLogList, because the selection index is used directly as the list index.
 */
using FF14MovieRecorder2.Forms;
using FF14MovieRecorder2.Manager;
using System;
using System.Windows.Forms;

namespace FF14MovieRecorder2
{
    public class Form1 : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Panel pnlMenu;
        private System.Windows.Forms.TabControl tabContents;
        private System.Windows.Forms.TabPage tpLog;
        private System.Windows.Forms.TabPage tpThumbnail;
        private System.Windows.Forms.Panel pnlLog;
        private System.Windows.Forms.Panel pnlThumbnail;
        private System.Windows.Forms.ListBox lbLog;
        private System.Windows.Forms.PictureBox pbThumbnail;
        private PanelMenu panelMenu;
        private MovieLogReader logReader = new MovieLogReader();
        private ThumbnailManager thumbnailManager = new ThumbnailManager();

        // コンストラクタ
        public Form1()
        {
            InitializeComponent();

            // Built after InitializeComponent so that the panel and tab control already exist; the
            // tests show index 0 makes the first page visible.
            this.panelMenu = new PanelMenu(this.pnlMenu, this.tabContents, 0);
            this.panelMenu.MenuWidth = 80;
            // メニューを先にドッキングさせ、ページのパネルは残りを埋める
            this.pnlMenu.SendToBack();

            // 引数: ログファイル 動画ファイル フィルタ（引数なしの場合は空で開く）
            string[] args = System.Environment.GetCommandLineArgs();
            // GetCommandLineArgs puts the executable path at index 0, so 4 elements means exactly
            // three user arguments; any other count opens the window empty.
            if (4 == args.Length)
            {
                LoadFiles(args[1], args[2], args[3]);
            }
        }

        // ログ・サムネイルの読み込み
        private void LoadFiles(string logFilePath, string movieFilePath, string filterText)
        {
            // If the log fails to load, the list stays empty, but thumbnails are still built from
            // the movie path.
            if (this.logReader.LoadLog(logFilePath))
            {
                // Text with no tab parses to null, and the filter step is then skipped.
                var filterData = MovieLogReader.AnalyzeLogFilterData(filterText);
                if (null != filterData)
                {
                    this.logReader.ApplyFilter(filterData);
                }
                foreach (var item in this.logReader.FilteredLogList)
                {
                    this.lbLog.Items.Add(item.Name + ": " + item.Message);
                }
            }

            this.thumbnailManager.CreateThumbnails(movieFilePath);
        }

        // ログ選択時、その時点のサムネイルを表示する
        private void lbLog_SelectedIndexChanged(object sender, EventArgs e)
        {
            // -1 means the selection was cleared, and there is no entry to look up.
            if (-1 == this.lbLog.SelectedIndex)
            {
                return;
            }

            var item = this.logReader.FilteredLogList[this.lbLog.SelectedIndex];
            // Ticks are 100 ns, so an entry at tick 10,000,100 with StartTicks 100 gives
            // 10,000,000 ticks = 1000 ms.
            double pos = TimeSpan.FromTicks(item.CaptureTimeTicks - this.logReader.StartTicks).TotalMilliseconds;
            var info = this.thumbnailManager.GetThumbnail(pos);
            // GetThumbnail can return null, for example while thumbnails are still being made; the
            // picture is then cleared.
            this.pbThumbnail.Image = (null != info) ? info.Thumbnail : null;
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
            this.pnlMenu = new System.Windows.Forms.Panel();
            this.tabContents = new System.Windows.Forms.TabControl();
            this.tpLog = new System.Windows.Forms.TabPage();
            this.tpThumbnail = new System.Windows.Forms.TabPage();
            this.pnlLog = new System.Windows.Forms.Panel();
            this.pnlThumbnail = new System.Windows.Forms.Panel();
            this.lbLog = new System.Windows.Forms.ListBox();
            this.pbThumbnail = new System.Windows.Forms.PictureBox();
            this.SuspendLayout();
            // 
            // pnlMenu
            // 
            this.pnlMenu.BackColor = System.Drawing.Color.FromArgb(43, 44, 50);
            this.pnlMenu.Dock = System.Windows.Forms.DockStyle.Top;
            this.pnlMenu.Name = "pnlMenu";
            this.pnlMenu.Size = new System.Drawing.Size(640, 32);
            this.pnlMenu.TabIndex = 0;
            // 
            // tabContents
            // 
            this.tabContents.Controls.Add(this.tpLog);
            this.tabContents.Controls.Add(this.tpThumbnail);
            this.tabContents.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tabContents.Name = "tabContents";
            this.tabContents.TabIndex = 1;
            // 
            // tpLog
            // 
            this.tpLog.Controls.Add(this.pnlLog);
            this.tpLog.Name = "tpLog";
            this.tpLog.Text = "ログ";
            // 
            // tpThumbnail
            // 
            this.tpThumbnail.Controls.Add(this.pnlThumbnail);
            this.tpThumbnail.Name = "tpThumbnail";
            this.tpThumbnail.Text = "サムネイル";
            // 
            // pnlLog
            // 
            this.pnlLog.Controls.Add(this.lbLog);
            this.pnlLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlLog.Name = "pnlLog";
            // 
            // pnlThumbnail
            // 
            this.pnlThumbnail.Controls.Add(this.pbThumbnail);
            this.pnlThumbnail.Dock = System.Windows.Forms.DockStyle.Fill;
            this.pnlThumbnail.Name = "pnlThumbnail";
            // 
            // lbLog
            // 
            this.lbLog.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lbLog.Name = "lbLog";
            this.lbLog.TabIndex = 0;
            this.lbLog.SelectedIndexChanged += new System.EventHandler(this.lbLog_SelectedIndexChanged);
            // 
            // pbThumbnail
            // 
            this.pbThumbnail.Location = new System.Drawing.Point(8, 8);
            this.pbThumbnail.Name = "pbThumbnail";
            this.pbThumbnail.Size = new System.Drawing.Size(160, 90);
            this.pbThumbnail.TabStop = false;
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(640, 400);
            this.Controls.Add(this.tabContents);
            this.Controls.Add(this.pnlMenu);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "FF14 MovieRecorder 2";
            this.ResumeLayout(false);

        }
        #endregion
    }
}
