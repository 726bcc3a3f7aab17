/*
 * Loads a recorded chat log into ChatLogItem entries and filters them. The filter is a
 * LogFilterData of numeric category IDs plus optional keywords, stored as one tab-separated text
 * line. ThumbnailManager plans evenly spaced positions in a video and decodes frames into 160x90
 * bitmaps on a background thread. The worker writes each bitmap into a shared ThumbnailInfo in
 * place, while GetThumbnail reads those entries and returns the nearest finished one.
 * CreateThumbnails must run before GetThumbnail so the thumbnail list holds at least one entry.
 */
using FF14MovieRecorder2.Properties;
using Sharlayan;
using Sharlayan.Core;
using Sharlayan.Models;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace FF14MovieRecorder2.Manager {
	public class MovieLogReader {
		
		public bool IsValid { get; set; }

		/// <summary>
		/// Taken from the first line of the log file; zero until a load gets past that line.
		/// </summary>
		public long StartTicks { get; set; }
		
		public List<ChatLogItem> LogList { get; set; }

		/// <summary>
		/// Holds only what the last ApplyFilter kept; LoadLog does not clear it.
		/// </summary>
		public List<ChatLogItem> FilteredLogList { get; set; }

		private string logFilePath = "";

		private LogFilterData filterData;
		private string filterText = "";
		
		public MovieLogReader() {
			this.IsValid = false;
			this.StartTicks = 0;
			this.LogList = new List<ChatLogItem>();
			this.FilteredLogList = new List<ChatLogItem>();
		}

		/// <summary>
		/// Returns false and shows a message box on any failure, leaving IsValid false. LogList is
		/// cleared first, so a failed load can leave it empty or partly filled.
		/// </summary>
		public bool LoadLog(string logFilePath) {
			bool ret = false;
			try {
				this.IsValid = false;
				LogList.Clear();
				StartTicks = 0;
				
				this.logFilePath = logFilePath;

				if (string.IsNullOrEmpty(logFilePath) || !File.Exists(logFilePath)) {
					throw new InvalidDataException("指定されたログファイルが存在しません。: " + logFilePath);
				}
				
				string[] lines = File.ReadAllLines(logFilePath);
				
				long tmpStartTicks = 0;
				// An empty file throws here on lines[0], which the catch below turns into the same
				// message box.
				if (!long.TryParse(lines[0].Trim(), out tmpStartTicks)) {
					throw new InvalidDataException("ログファイルのフォーマットが不正です。:line=1, time format is invalid");
				} else {
					StartTicks = tmpStartTicks;
					
					for (int i = 1; i < lines.Length; i++) {
						// Trimming first removes a trailing tab, so a line whose message field is
						// empty splits into four tokens and is skipped.
						string[] tokens = lines[i].Trim().Split(new string[]{"\t"}, StringSplitOptions.None);
						
						// Lines without exactly five fields are skipped silently, but a five-field
						// line with a non-numeric tick or type throws and aborts the whole load.
						if (5 == tokens.Length) {
							var chatLogItem = new ChatLogItem();
							chatLogItem.CaptureTimeTicks = long.Parse(tokens[0]);
							chatLogItem.LogType0 = short.Parse(tokens[1]);
							chatLogItem.LogType1 = short.Parse(tokens[2]);
							chatLogItem.Name = tokens[3];
							chatLogItem.Message = tokens[4];
							
							LogList.Add(chatLogItem);
						}
					}
				}

				ret = true;
				this.IsValid = true;

			} catch (Exception ex) {
				MessageBox.Show("ログ読み込みに失敗しました。: " + ex.Message, "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
			return ret;
		}

		/// <summary>
		/// Stores the filter and rebuilds FilteredLogList from LogList. An entry passes if any
		/// selected category ID matches its log types. If keywords are given, it must also contain
		/// at least one of them.
		/// </summary>
		public void ApplyFilter(LogFilterData filterData) {
			this.filterData = filterData;
			
			// Used only as a set, so duplicate IDs in the filter have no effect.
			var idDic = new Dictionary<int, bool>();
			foreach (var id in this.filterData.IDList) {
				if (!idDic.ContainsKey(id)) {
					idDic[id] = true;
				}
			}
			
			var reTextLine = new Regex("([0-9]+)ダメージ");
			var reTextBattle = new Regex("([0-9]+)\\(.*?\\)ダメージ");
			// Threshold for category 104. For example, with a border of 1000, a message with 1234
			// before the damage word passes and one with 999 does not.
			int borderDamage = Settings.Default.LOG_DAMAGE_BORDER;
			
			FilteredLogList.Clear();

			// Each check below runs only while isValid is still false, so the first matching
			// category decides. Checking order affects no result, only how much work is done.
			foreach (var itemLog in this.LogList) {
				bool isValid = false;

				if (idDic.ContainsKey(101)) {
					if (43 == itemLog.LogType1) {
						if (40 == itemLog.LogType0 || 48 == itemLog.LogType0) {
							isValid = true;
						}
					}
				}

				if (!isValid && idDic.ContainsKey(102)) {
					if (68 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(103)) {
					if (58 == itemLog.LogType1) {
						if (itemLog.Message.Contains("倒された") || itemLog.Message.Contains("力尽きた")) {
							isValid = true;
						}
					}
				}

				if (!isValid && idDic.ContainsKey(104)) {
					if (41 == itemLog.LogType1 || 169 == itemLog.LogType1) {
						if (40 == itemLog.LogType0 || 41 == itemLog.LogType0 || 48 == itemLog.LogType0 || 49 == itemLog.LogType0) {
							// Tries the plain pattern first, then the one with a parenthesised
							// part between the number and the damage word. A message matching
							// neither is not kept by this category.
							string damageText = "";
							var match = reTextLine.Match(itemLog.Message);
							if (match.Success) {
								damageText = match.Groups[1].Value;
							} else {
								match = reTextBattle.Match(itemLog.Message);
								if (match.Success) {
									damageText = match.Groups[1].Value;
								}
							}
							
							if (!String.IsNullOrEmpty(damageText)) {
								// A digit run beyond int range makes int.Parse throw out of
								// ApplyFilter.
								if (int.Parse(damageText) >= borderDamage) {
									isValid = true;
								}
							}
						}
					}
				}
				
				if (!isValid && idDic.ContainsKey(201)) {
					if (58 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(202)) {
					if (41 == itemLog.LogType1 || 169 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(203)) {
					if (42 == itemLog.LogType1 || 170 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(204)) {
					if (43 == itemLog.LogType1 || 171 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(205)) {
					if (44 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(206)) {
					if (45 == itemLog.LogType1 || 173 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(207)) {
					if (46 == itemLog.LogType1 || 174 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(208)) {
					if (47 == itemLog.LogType1 || 175 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(209)) {
					if (48 == itemLog.LogType1 || 176 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(210)) {
					if (49 == itemLog.LogType1 || 177 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(211)) {
					if (57 == itemLog.LogType1 || 60 == itemLog.LogType1 || 185 == itemLog.LogType1) {
						isValid = true;
					}
				}

				if (!isValid && idDic.ContainsKey(212)) {
					if ((10 <= itemLog.LogType1 && 24 >= itemLog.LogType1)
					    || 30 == itemLog.LogType1
					    || 37 == itemLog.LogType1
					    || 56 == itemLog.LogType1
					    || 61 == itemLog.LogType1
					    || 68 == itemLog.LogType1
					    || (101 <= itemLog.LogType1 && 107 >= itemLog.LogType1)) {
						isValid = true;
					}
				}

				if (isValid) {
					
					// An empty keyword list keeps every category match. Otherwise the match is an
					// ordinal, case-sensitive substring test against Name or Message.
					if (this.filterData.KeywordList.Count > 0) {
						isValid = false;
						foreach (string keyword in this.filterData.KeywordList) {
							if (itemLog.Name.Contains(keyword) || itemLog.Message.Contains(keyword)) {
								isValid = true;
								break;
							}
						}
					}
					if (isValid) {
						this.FilteredLogList.Add(itemLog);
					}
				}
			}
		}

		public static LogFilterData AnalyzeLogFilterData(string text) {
			LogFilterData retData = null;
			
			// Format is name, comma-separated IDs, then optional keywords, all separated by tabs.
			// Empty fields are kept, so an empty ID field reads back as no IDs. Fewer than two
			// fields returns null.
			var tokens = text.Split(new string[]{"\t"}, StringSplitOptions.None);
			
			if (tokens.Length >= 2) {
				retData = new LogFilterData();
				retData.Name = tokens[0];
				
				// Non-numeric IDs are dropped without error. Null text throws at the Split above.
				var ids = tokens[1].Split(new string[]{","}, StringSplitOptions.RemoveEmptyEntries);
				int id = 0;
				foreach (var idStr in ids) {
					if (int.TryParse(idStr, out id)) {
						retData.IDList.Add(id);
					}
				}

				if (tokens.Length > 2) {
					for (int i = 2; i < tokens.Length; i++) {
						string keyword = tokens[i].Trim();
						if (!string.IsNullOrEmpty(keyword)) {
							retData.KeywordList.Add(keyword);
						}
					}
				}
			}
			
			return retData;
		}

		/// <summary>
		/// Builds the inverse of AnalyzeLogFilterData. For example, Name "A", IDs 101 and 104, and
		/// keyword "x" give "A", "101,104", "x" joined by tabs. A tab inside Name or a keyword
		/// would shift the fields on reading back.
		/// </summary>
		public static string CreateLogFilterText(LogFilterData filterData) {
			// A config placeholder has no text form, so callers get null.
			if (filterData.IsDummyForConfig) {
				return null;
			}
			
			var ret = "";
			ret += filterData.Name + "\t";
			ret += string.Join(",", filterData.IDList.ToArray());

			foreach (var keyword in filterData.KeywordList) {
				string tmpKeyword = keyword.Trim();
				if (!string.IsNullOrEmpty(tmpKeyword)) {
					ret += "\t" + tmpKeyword;
				}
			}
			return ret;
		}
	}

	public class LogFilterData {
		public string Name { get; set; }
		public List<int> IDList { get; set; }
		public List<string> KeywordList { get; set; }
		public bool IsDummyForConfig { get; set; }

		public LogFilterData() {
			this.Name = "";
			this.IDList = new List<int>();
			this.KeywordList = new List<string>();
			this.IsDummyForConfig = false;
		}

		public override string ToString() {
			var retStr = "";
			// A placeholder shows a fixed label instead of its Name.
			if (this.IsDummyForConfig) {
				retStr = "【フィルタ設定】";
			} else {
				retStr = this.Name;
			}
			return retStr;
		}
	}

	public class ThumbnailManager {

		/// <summary>
		/// Target count. The spacing floor in InitThumbnailTimings can give fewer entries for short
		/// videos.
		/// </summary>
		private const int THUMBNAIL_MAX_COUNT = 240;

		/// <summary>
		/// Stride used to interleave the decode order, so the whole video gets coarse coverage
		/// early.
		/// </summary>
		private const int THUMBNAIL_CREATE_SPAN = 15;

		private const int THUMBNAIL_WIDTH = 160;
		
		private const int THUMBNAIL_HEIGHT = 90;

		private List<ThumbnailInfo> thumbnails = new List<ThumbnailInfo>();

		private string movieFilePath = "";

		/// <summary>
		/// Static, so it is shared by every ThumbnailManager instance.
		/// </summary>
		private static object lockObject = new object();
		
		private System.Collections.Concurrent.ConcurrentQueue<ThumbnailInfo> thumbnailOrderQueue;
		private OpenCvSharp.VideoCapture vc;
		private System.Threading.Thread createThread;

		private bool isStopCreateThread;
		
		/// <summary>
		/// Order matters. The old worker must stop before its bitmaps and capture are disposed, and
		/// the new timings must exist before the worker starts dequeuing.
		/// </summary>
		public void CreateThumbnails(string movieFilePath) {
			StopCreateThread();
			DisposeThumbnails();
			this.movieFilePath = movieFilePath;
			InitThumbnailTimings();
			StartCreateThread();
		}

		~ThumbnailManager() {
			DisposeThumbnails();
		}
		
		/// <summary>
		/// Asks the worker to stop and waits 500 ms. The flag is only checked between thumbnails,
		/// so a decode still running after that wait ends with Abort.
		/// </summary>
		private void StopCreateThread() {
			if (createThread != null && createThread.IsAlive) {
				isStopCreateThread = true;
				System.Threading.Thread.Sleep(500);
				if (createThread.IsAlive) {
					createThread.Abort();
				}
				createThread = null;
				isStopCreateThread = false;
			}
		}
		
		private void StartCreateThread() {
			StopCreateThread();
			
			if (vc != null) {
				try {
					vc.Dispose();
				} catch (Exception) {}
				vc = null;
			}
			
			// This capture is used only by the worker thread; GetMediaDurationMsec opens its own.
			vc = new OpenCvSharp.VideoCapture(movieFilePath);

			createThread = new System.Threading.Thread(RunCreateThumbnail);
			createThread.Start();
		}
		
		/// <summary>
		/// Exits once the queue is empty, so the thread ends after every planned thumbnail is made.
		/// </summary>
		private void RunCreateThumbnail() {
			while (true) {
				if (this.isStopCreateThread) {
					break;
				}
				ThumbnailInfo info = null;
				if (!this.thumbnailOrderQueue.TryDequeue(out info)) {
					break;
				}
				CreateThumbnail(info);
			}
		}

		private void CreateThumbnail(ThumbnailInfo info) {
			var sw = System.Diagnostics.Stopwatch.StartNew();
			var frame = new OpenCvSharp.Mat();
			// Seeks by milliseconds; Pos is stored as a double and truncated here.
			vc.PosMsec = (int)info.Pos;
			vc.Read(frame);
			var bmp = OpenCvSharp.Extensions.BitmapConverter.ToBitmap(frame);
			// Storing the result in the shared info is what makes it visible to GetThumbnail.
			info.Thumbnail = ResizeImage(bmp);
			bmp.Dispose();
			frame.Dispose();
			sw.Stop();
			System.Console.WriteLine("extract thumbnail: " + sw.ElapsedMilliseconds + " ms");
		}

		/// <summary>
		/// Fits the frame inside 160x90, keeping its aspect ratio and centring it on black. A
		/// 1920x1080 frame gives rh = 90 and fills the box. A 640x480 frame first gives rh = 120,
		/// so it becomes 120x90 at left 20.
		/// </summary>
		private Bitmap ResizeImage(Bitmap bmp) {
			var ret = new Bitmap(THUMBNAIL_WIDTH, THUMBNAIL_HEIGHT);
			
			double rw = THUMBNAIL_WIDTH;
			double rh = (double)THUMBNAIL_WIDTH / bmp.Width * bmp.Height;
			if (rh > THUMBNAIL_HEIGHT) {
				rh = THUMBNAIL_HEIGHT;
				rw = (double)THUMBNAIL_HEIGHT / bmp.Height * bmp.Width;
			}
			double left = (THUMBNAIL_WIDTH - rw) / 2;
			double top = (THUMBNAIL_HEIGHT - rh) / 2;
			var g = Graphics.FromImage(ret);
			g.FillRectangle(Brushes.Black, 0, 0, THUMBNAIL_WIDTH, THUMBNAIL_HEIGHT);
			g.DrawImage(bmp, new Rectangle((int)left, (int)top, (int)rw, (int)rh ), new Rectangle(0, 0, bmp.Width, bmp.Height), GraphicsUnit.Pixel);
			g.Dispose();
			
			return ret;
		}
		
		private void InitThumbnailTimings() {
			
			// A 60 s video at this point is 60000 ms. Trimming the last second leaves 59000, and
			// 59000/240 is about 246 ms, raised to 1000, giving positions 0 to 58000 in 59
			// entries.
			double duration = GetMediaDurationMsec(this.movieFilePath);
			
			// 最後の1秒はサムネイルは作らないようにしておく
			if (duration > 1000) {
				duration -= 1000;
			}
			
			// MAX画像枚数を決める
			int maxThum = THUMBNAIL_MAX_COUNT;
			
			// 画像作成間隔を計算
			double intervalMsec = duration / maxThum;
			// 最小間隔は1秒にしておく
			if (intervalMsec < 1000) {
				intervalMsec = 1000;
			}
			
			// とりあえず間隔とサムネイルの画像数を求める
			double pos = 0;
			// The do-while always adds the entry at 0, even when the duration is zero.
			do {
				var thumbInfo = new ThumbnailInfo(){Pos = pos, Thumbnail = null};
				thumbnails.Add(thumbInfo);
				pos += intervalMsec;
			} while (pos < duration);

			// 作成する順番をキューに入れておく
			this.thumbnailOrderQueue = new System.Collections.Concurrent.ConcurrentQueue<ThumbnailInfo>();
			// With 40 thumbnails, the queue order is 0, 15, 30, 1, 16, 31, and so on.
			for (int n = 0; n < THUMBNAIL_CREATE_SPAN; n++) {
				for (int x = n; x < thumbnails.Count; x+=THUMBNAIL_CREATE_SPAN) {
					this.thumbnailOrderQueue.Enqueue(this.thumbnails[x]);
				}
			}
		}
		
		/// <summary>
		/// Frame count over frame rate; for example, 1800 frames at 30 fps give 60000 ms.
		/// </summary>
		private double GetMediaDurationMsec(string filePath) {
			double ret = 0.0d;

			using (var vc = new OpenCvSharp.VideoCapture(filePath)) {
				double fps = vc.Fps;

				double frameCount = vc.FrameCount;
				double duration = frameCount / fps;

				ret = duration * 1000;
			}

			return ret;
		}
		
		/// <summary>
		/// Returns the entry nearest to pos, in milliseconds, that already has a bitmap, or null if
		/// none does.
		/// </summary>
		public ThumbnailInfo GetThumbnail(double pos) {

			double maxMsec = this.thumbnails[this.thumbnails.Count - 1].Pos;
			// A single entry at position 0 gives a zero maximum, which would divide by zero below.
			if (0 == maxMsec) {
				return null;
			}
			// Maps pos linearly onto list indices. With 59 entries and a maximum of 58000, pos
			// 29000 gives 0.5 × 59 = 29.5, so index 29.
			int tmpIndex = (int)((pos / maxMsec) * this.thumbnails.Count);
			if (tmpIndex >= this.thumbnails.Count) {
				tmpIndex = this.thumbnails.Count - 1;
			}
			if (tmpIndex < 0) {
				tmpIndex = 0;
			}
			if (this.thumbnails[tmpIndex].Thumbnail != null) {
				return this.thumbnails[tmpIndex];
			}
			
			ThumbnailInfo ret = null;
			double minSpan = -1;
			
			int idx = 0;
			// Widens the search one step per pass on both sides. It stops at the first distance
			// where any finished entry is found, keeping the closer side. If both sides run off
			// the list, it returns null.
			while (true) {
				//前方向のサムネを探す
				int checks = 0;
				if ((tmpIndex - idx < 0)) {
					checks++;
				} else {
					if (this.thumbnails[tmpIndex - idx].Thumbnail != null) {
						double span = Math.Abs(this.thumbnails[tmpIndex - idx].Pos - pos);
						if (-1 == minSpan || span < minSpan) {
							minSpan = span;
							ret = this.thumbnails[tmpIndex - idx];
							Console.WriteLine("pos=" + pos + ", tmpIndex=" + tmpIndex + ", near=" + (tmpIndex - idx));
						}
					}
				}

				if ((tmpIndex + idx >= this.thumbnails.Count)) {
					checks++;
				} else {
					if (this.thumbnails[tmpIndex + idx].Thumbnail != null) {
						double span = Math.Abs(this.thumbnails[tmpIndex + idx].Pos - pos);
						if (-1 == minSpan || span < minSpan) {
							minSpan = span;
							ret = this.thumbnails[tmpIndex + idx];
							Console.WriteLine("pos=" + pos + ", tmpIndex=" + tmpIndex + ", near=" + (tmpIndex + idx));
						}
					}
				}
				
				if (ret != null || 2 == checks) {
					break;
				}
				
				idx++;
			}
			
			return ret;
		}

		/// <summary>
		/// Runs from CreateThumbnails and from the finalizer. It frees every bitmap, empties the
		/// list and releases the worker's capture.
		/// </summary>
		private void DisposeThumbnails() {
			lock (ThumbnailManager.lockObject) {
				foreach (var thum in this.thumbnails) {
					if (thum.Thumbnail != null) {
						thum.Thumbnail.Dispose();
					}
				}
				this.thumbnails.Clear();
			}
			if (vc != null) {
				try {
					vc.Dispose();
				} catch (Exception) {}
				vc = null;
			}
			GC.Collect();
		}
	}

	public class ThumbnailInfo {
		/// <summary>
		/// Position in milliseconds from the start of the video.
		/// </summary>
		public double Pos { get; set; }
		/// <summary>
		/// Null until the worker has decoded this position.
		/// </summary>
		public Bitmap Thumbnail { get; set; }
	}
}
