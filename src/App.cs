/*
 * Shows a window that keeps a list of folder-copy jobs and lets the user preview what would change
 * between a source and a destination, apply it, undo the last run, or have it run when a drive is
 * plugged in. Check scans both sides on a background task through Sync.Scan and Logic.Plan and
 * keeps the result in plan and planFor, Execute hands that plan to Sync.Run, and UndoLast calls
 * Sync.Undo. The fields cts, plan and loading are shared by all of these. cts is non-null while
 * work runs, an edit throws the plan away, and loading stops programmatic control updates from
 * being written back into a job. Every edit saves all jobs through Logic.Save to ConfPath.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Drawing;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace ObneNix {
	internal class App : Form {
		// === 画面の部品 ===
		public readonly ComboBox jobBox;
		public readonly TextBox src;
		public readonly TextBox dst;
		public readonly TextBox excl;
		public readonly ComboBox mode = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 230 };
		public readonly CheckBox auto = new CheckBox { Text = "このドライブを挿したら自動で", AutoSize = true, Margin = new Padding(8, 5, 0, 0) };
		readonly Button addJob = new Button { Text = "＋ 新しく", AutoSize = true };
		readonly Button delJob = new Button { Text = "🗑", Width = 34 };
		public readonly Button check = new Button { Text = "① 調べる（何が変わるか）", AutoSize = true, Height = 30 };
		public readonly Button run = new Button { Text = "② 実行", AutoSize = true, Height = 30, Enabled = false };
		readonly Button undo = new Button { Text = "↶ 前回を元に戻す", AutoSize = true, Height = 30 };
		readonly Button openBk = new Button { Text = "退避フォルダを開く", AutoSize = true, Height = 30 };
		public readonly ListView lv = new ListView { View = View.Details, FullRowSelect = true, Dock = DockStyle.Fill, HideSelection = false };
		public readonly Label status = new Label { Dock = DockStyle.Bottom, Height = 24, Padding = new Padding(8, 4, 0, 0), ForeColor = Color.DimGray };
		readonly ProgressBar bar = new ProgressBar { Dock = DockStyle.Bottom, Height = 6, Visible = false };
		readonly NotifyIcon tray = new NotifyIcon { Text = "ネコバックアップ" };

		/// <summary>
		/// Kept in the same order as the jobBox items, because Cur maps the selected index straight
		/// into this list.
		/// </summary>
		public List<Job> jobs = new List<Job>();
		/// <summary>
		/// The result of the last successful Check, or null once any edit, Show, Execute or
		/// UndoLast clears it; planFor records which job it was built for.
		/// </summary>
		public List<Act> plan;
		Job planFor;
		/// <summary>
		/// Non-null only while a Check or Execute is running. Busy(false) resets it, the check and
		/// run buttons cancel instead of starting while it is set, and AutoRun stays idle.
		/// </summary>
		CancellationTokenSource cts;

		public Action<RunResult> Finished;
		/// <summary>
		/// When false, Execute and UndoLast skip their confirmation dialogs; AutoRun clears it for
		/// one Execute call and then restores it.
		/// </summary>
		public bool Confirm = true;

		[DllImport("user32.dll")]
		static extern bool SetProcessDpiAwarenessContext(nint v);
		[DllImport("kernel32.dll")]
		static extern bool SetProcessWorkingSetSize(nint p, nint a, nint b);

		[DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
		static extern bool GetVolumeInformation(string root, StringBuilder name, int nl, out uint serial, out uint maxc, out uint fl, StringBuilder fs, int fsl);

		/// <summary>
		/// Forces a collection, then passes -1 for both sizes so Windows trims the process working
		/// set; any failure is ignored.
		/// </summary>
		static void Trim() { try { GC.Collect(); SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, -1, -1); } catch { } }

		// 設定は1枚の小さなファイル
		public static string ConfPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SolsavikTools", "folder-sync.txt");

		public App() {
			Text = "ネコバックアップ";
			Font = new Font("Yu Gothic UI", 9.5f);
			ClientSize = new Size(860, 600);
			StartPosition = FormStartPosition.CenterScreen;
			AutoScaleMode = AutoScaleMode.Dpi;
			BackColor = Color.FromArgb(255, 253, 248);
			AllowDrop = true;
			// If the icon cannot be extracted, the form and the tray keep their default icon.
			try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); tray.Icon = Icon; } catch { }

			// 上の入力欄
			jobBox = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill };
			src = new TextBox { Dock = DockStyle.Fill };
			dst = new TextBox { Dock = DockStyle.Fill };
			excl = new TextBox { Dock = DockStyle.Fill };

			var grid = new TableLayoutPanel { Dock = DockStyle.Top, Height = 204, ColumnCount = 3, Padding = new Padding(8, 6, 8, 0) };
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70));
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 130));
			// Five 30-pixel rows for the inputs and a 40-pixel last row for the action buttons.
			for (int i = 0; i < 6; i++) grid.RowStyles.Add(new RowStyle(SizeType.Absolute, i == 5 ? 40 : 30));
			Func<string, Label> L = t => new Label { Text = t, AutoSize = true, Margin = new Padding(0, 7, 0, 0) };
			var jobBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
			jobBar.Controls.AddRange(new Control[] { addJob, delJob });
			var pickSrc = new Button { Text = "選ぶ…", Width = 64 };
			var pickDst = new Button { Text = "選ぶ…", Width = 64 };
			grid.Controls.Add(L("やること"), 0, 0); grid.Controls.Add(jobBox, 1, 0); grid.Controls.Add(jobBar, 2, 0);
			grid.Controls.Add(L("元"), 0, 1); grid.Controls.Add(src, 1, 1); grid.Controls.Add(pickSrc, 2, 1);
			grid.Controls.Add(L("先"), 0, 2); grid.Controls.Add(dst, 1, 2); grid.Controls.Add(pickDst, 2, 2);
			var modeBar = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
			modeBar.Controls.AddRange(new Control[] { mode, auto });
			grid.Controls.Add(L("方式"), 0, 3); grid.Controls.Add(modeBar, 1, 3); grid.SetColumnSpan(modeBar, 2);
			grid.Controls.Add(L("除く"), 0, 4); grid.Controls.Add(excl, 1, 4);
			var btns = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Margin = Padding.Empty };
			btns.Controls.AddRange(new Control[] { check, run, undo, openBk });
			grid.Controls.Add(btns, 1, 5); grid.SetColumnSpan(btns, 2);

			// The item order must match the Mode enum values, because Store and Show convert
			// between SelectedIndex and Mode with a plain cast.
			mode.Items.AddRange(new object[] { "同じにする（先を元と同じに）", "足すだけ（先からは消さない）", "日付フォルダに丸ごと（世代）" });
			new ToolTip().SetToolTip(excl, "写さないファイル・フォルダ（; 区切り、* が使えます）。Thumbs.db・Office の一時ファイルなどは最初から除きます");

			lv.Columns.Add("やること", 90); lv.Columns.Add("ファイル", 560); lv.Columns.Add("大きさ", 90, HorizontalAlignment.Right);
			Controls.Add(lv); Controls.Add(grid); Controls.Add(bar); Controls.Add(status);

			// --- 押したとき ---
			pickSrc.Click += (o, e) => Pick(src);
			pickDst.Click += (o, e) => Pick(dst);
			// The default name "やること N" uses the current count plus one; Store later replaces it
			// with the source folder name.
			addJob.Click += (o, e) => { var j = new Job { Name = "やること " + (jobs.Count + 1) }; jobs.Add(j); Refill(j); src.Focus(); };
			delJob.Click += (o, e) => {
				var j = Cur(); if (j == null || MessageBox.Show(this, "「" + j.Name + "」を一覧から消しますか？（フォルダやファイルは消しません）", Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return;
				// Selects the first remaining job; when the list is empty, Refill(null) leaves
				// nothing selected and Cur returns null.
				jobs.Remove(j); Refill(jobs.FirstOrDefault()); SaveConf();
			};
			jobBox.SelectedIndexChanged += (o, e) => { if (!loading) Show(Cur()); };
			// Any edit writes the controls back into the current job and saves it, then drops the
			// plan so Run cannot apply a preview made from old settings.
			EventHandler store = (o, e) => { if (loading) return; Store(); plan = null; run.Enabled = false; };
			src.TextChanged += store; dst.TextChanged += store; excl.TextChanged += store; mode.SelectedIndexChanged += store; auto.CheckedChanged += store;
			// While work is running the same button acts as a stop button and cancels the token.
			check.Click += (o, e) => { if (cts != null) cts.Cancel(); else Check(Cur(), null); };
			// Runs only a plan built for the job that is selected now, so switching jobs after
			// Check cannot apply another job's plan.
			run.Click += (o, e) => { if (cts != null) cts.Cancel(); else { var j = Cur(); if (plan != null && planFor == j) Execute(j); } };
			undo.Click += (o, e) => UndoLast();
			openBk.Click += (o, e) => { var j = Cur(); if (j == null) return; var d = Path.Combine(j.Dst, Logic.BackupDir); if (Directory.Exists(d)) Process.Start("explorer.exe", "\"" + d + "\""); else status.Text = "まだ退避した物はありません"; };
			// ドラッグは「上(元)/下(先)」どちらか近い方へ
			DragEnter += (o, e) => e.Effect = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
			// Only the first dropped item is used, and only if it is a directory. Because && binds
			// tighter than ||, the path goes to dst when src already has text, or when the drop is
			// below the destination row and dst is empty. Example: src empty, dst filled, drop on
			// the lower half, so src gets the path.
			DragDrop += (o, e) => { var p = ((string[])e.Data.GetData(DataFormats.FileDrop))[0]; if (!Directory.Exists(p)) return; var y = PointToClient(new Point(e.X, e.Y)).Y; (y > dst.Parent.Top + dst.Top - 4 && string.IsNullOrEmpty(dst.Text) || src.Text.Length > 0 ? dst : src).Text = p; };
			// 最小化したら、自動のやることがあれば隠れて待つ
			Resize += (o, e) => { if (WindowState == FormWindowState.Minimized && jobs.Any(j => j.Auto)) { Hide(); tray.Visible = true; tray.ShowBalloonTip(3000, "ネコバックアップ", "ここで待っています。ドライブを挿すと自動で写します", ToolTipIcon.Info); } };
			tray.DoubleClick += (o, e) => { Show(); WindowState = FormWindowState.Normal; tray.Visible = false; Activate(); };
			FormClosing += (o, e) => { SaveConf(); tray.Visible = false; };

			// --- 動かす ---
			try { jobs = Logic.Load(File.Exists(ConfPath) ? File.ReadAllText(ConfPath) : ""); } catch { }
			if (jobs.Count == 0) jobs.Add(new Job { Name = "やること 1" });
			Refill(jobs[0]);
			status.Text = "元と先を選んで「① 調べる」。何が変わるかを見てから「② 実行」。上書き・消すファイルは先の「_neko退避」へ移すので、あとで戻せます";
		}

		/// <summary>
		/// Returns null when nothing is selected or the index is past the end of jobs.
		/// </summary>
		public Job Cur() { return jobBox.SelectedIndex < 0 || jobBox.SelectedIndex >= jobs.Count ? null : jobs[jobBox.SelectedIndex]; }

		void Pick(TextBox t) { using (var d = new FolderBrowserDialog { SelectedPath = t.Text }) { if (d.ShowDialog(this) == DialogResult.OK) t.Text = d.SelectedPath; } }

		bool loading;
		/// <summary>
		/// Rebuilds the labels with loading set so clearing the box does not trigger Show. Setting
		/// SelectedIndex afterwards, from -1 after the clear, fires the handler, which shows sel
		/// and clears the plan and list.
		/// </summary>
		public void Refill(Job sel) {
			loading = true; jobBox.Items.Clear();
			foreach (var j in jobs) jobBox.Items.Add(Label(j));
			loading = false;
			if (sel != null) jobBox.SelectedIndex = jobs.IndexOf(sel);
		}

		string Label(Job j) { return (j.Name.Length > 0 ? j.Name : "名前なし") + (j.Src.Length > 0 ? "　" + j.Src + " → " + j.Dst : "") + "（前回 " + Logic.Ago(j.Last, DateTime.Now) + "）"; }

		void Show(Job j) {
			if (j == null) return;
			// Stops the store handler from saving half-filled values back while each control is
			// being set.
			loading = true;
			src.Text = j.Src; dst.Text = j.Dst; excl.Text = j.Exclude;
			mode.SelectedIndex = (int)j.Mode; auto.Checked = j.Auto;
			lv.Items.Clear(); plan = null; run.Enabled = false;
			loading = false;
		}

		void Store() {
			var j = Cur(); if (j == null) return;
			// Math.Max turns an unselected mode (-1) into the first enum value.
			j.Src = src.Text.Trim(); j.Dst = dst.Text.Trim(); j.Exclude = excl.Text; j.Mode = (Mode)Math.Max(0, mode.SelectedIndex); j.Auto = auto.Checked;
			// 元があれば、既定の名前を元のフォルダ名に直しておく
			if (j.Name.StartsWith("やること ") && j.Src.Length > 0) { var n = Path.GetFileName(j.Src.TrimEnd('\\')); if (n.Length > 0) j.Name = n; }
			// The serial comes from the destination drive at editing time, so if the drive is
			// absent when Auto is ticked it stays empty and AutoRun never matches this job.
			j.Serial = j.Auto ? Serial(j.Dst) : "";
			SaveConf();
		}

		// 外付けドライブの識別。自動で写す先だけ測る
		public static string Serial(string path) { try { var root = Path.GetPathRoot(path); uint s, max, fl; return string.IsNullOrEmpty(root) || !GetVolumeInformation(root, new StringBuilder(261), 261, out s, out max, out fl, new StringBuilder(261), 261) ? "" : s.ToString("X8"); } catch { return ""; } }

		/// <summary>
		/// While on, only the button that started the work stays enabled, and it shows the stop
		/// label; when off, run is enabled only for a non-empty plan.
		/// </summary>
		void Busy(bool on, Button which) {
			check.Text = on && which == check ? "■ 止める" : "① 調べる（何が変わるか）";
			run.Text = on && which == run ? "■ 止める" : "② 実行";
			check.Enabled = !on || which == check; run.Enabled = on ? which == run : plan != null && plan.Count > 0;
			undo.Enabled = openBk.Enabled = jobBox.Enabled = addJob.Enabled = delJob.Enabled = !on;
			bar.Visible = on; if (!on) cts = null;
		}

		// 調べる。then があれば、結果が出てから続けて実行する（自動で写す用）
		public void Check(Job j, Action then) {
			if (j == null) return;
			var hint = Logic.Problem(j.Src, j.Dst);
			if (hint.Length > 0) { status.Text = "⚠ " + hint; return; }
			if (!Directory.Exists(j.Src)) { status.Text = "⚠ 元のフォルダが見つかりません: " + j.Src; return; }
			if (!Directory.Exists(Path.GetPathRoot(j.Dst) ?? "")) { status.Text = "⚠ 先のドライブが見つかりません（外付けドライブは挿してありますか？）"; return; }
			cts = new CancellationTokenSource();
			var ct = cts.Token;
			Busy(true, check); bar.Style = ProgressBarStyle.Marquee; status.Text = "調べています…"; lv.Items.Clear();
			var errs = new List<string>(); var sw = Stopwatch.StartNew();
			Task.Run(() => {
				var ex = Logic.Excluder(j.Exclude);
				var from = Sync.Scan(j.Src, ex, ct, errs);
				// Snapshot mode plans against an empty destination list, so every source file is
				// treated as new.
				var to = j.Mode == Mode.Snapshot ? new List<Entry>() : Sync.Scan(j.Dst, ex, ct, errs);
				return Tuple.Create(Logic.Plan(from, to, j.Mode), from.Count);
			}, ct).ContinueWith(t => BeginInvoke((Action)(() => {
				Busy(false, null); bar.Style = ProgressBarStyle.Continuous;
				// For a faulted task the message shown is that of the first inner exception.
				if (t.IsCanceled || t.IsFaulted) { status.Text = t.IsCanceled ? "止めました" : "⚠ 読めませんでした: " + t.Exception.InnerException.Message; return; }
				// 元が 0 件なのに「同じにする」は、読めていないのだから消しにいかない
				if (t.Result.Item2 == 0 && j.Mode == Mode.Mirror && t.Result.Item1.Count > 0) { status.Text = "⚠ 元のフォルダが空です。このまま「同じにする」と先の " + t.Result.Item1.Count + " 件が全部消えるので止めました（元のドライブやフォルダを確かめてください）"; return; }
				plan = t.Result.Item1; planFor = j; Fill(plan);
				status.Text = "元 " + t.Result.Item2 + " ファイル（" + (sw.ElapsedMilliseconds / 1000.0).ToString("0.0") + " 秒）。" + Logic.Summary(plan) + (errs.Count > 0 ? "。読めない所 " + errs.Count : "");
				run.Enabled = plan.Count > 0;
				// then runs only after a plan has been stored; every early return above skips it.
				if (then != null) then();
			})));
		}

		/// <summary>
		/// Shows at most 5000 rows; for 5200 actions it adds one extra row reading "…ほか 200 件".
		/// </summary>
		void Fill(List<Act> acts) {
			lv.BeginUpdate(); lv.Items.Clear();
			foreach (var a in acts.Take(5000)) {
				var it = new ListViewItem(new[] { a.Kind == Kind.New ? "＋ 新しい" : a.Kind == Kind.Update ? "↻ 上書き" : "－ 消す", a.Rel, a.Kind == Kind.Delete ? "" : Logic.Bytes(a.Size) });
				it.ForeColor = a.Kind == Kind.Delete ? Color.FromArgb(180, 50, 40) : a.Kind == Kind.Update ? Color.FromArgb(160, 95, 0) : Color.FromArgb(30, 110, 50);
				lv.Items.Add(it);
			}
			if (acts.Count > 5000) lv.Items.Add(new ListViewItem(new[] { "", "…ほか " + (acts.Count - 5000) + " 件", "" }));
			lv.EndUpdate();
		}

		/// <summary>
		/// Before starting, compares the bytes to copy (all non-delete actions) with the
		/// destination drive's free space. UNC roots skip this check, and any exception during it
		/// lets the run go ahead.
		/// </summary>
		public void Execute(Job j) {
			if (plan == null || plan.Count == 0) return;
			var del = plan.Count(a => a.Kind == Kind.Delete);
			var need = plan.Where(a => a.Kind != Kind.Delete).Sum(a => a.Size);
			try {
				var drv = Path.GetPathRoot(j.Dst);
				if (!drv.StartsWith(@"\\")) {
					var free = new DriveInfo(drv).AvailableFreeSpace;
					if (need > free) { status.Text = "⚠ 先の空きが足りません（コピー " + Logic.Bytes(need) + "・空き " + Logic.Bytes(free) + "）。何も変えずに止めました"; return; }
				}
			} catch { }
			// Asks only when something would be deleted; a plan with only new files and overwrites
			// runs without asking.
			if (Confirm && del > 0 && MessageBox.Show(this, Logic.Summary(plan) + "\n\n消す・上書きする " + (del + plan.Count(a => a.Kind == Kind.Update)) + " 件は「_neko退避」へ移します。実行しますか？", Text, MessageBoxButtons.OKCancel, MessageBoxIcon.Question) != DialogResult.OK) return;
			cts = new CancellationTokenSource();
			var ct = cts.Token;
			// Keeps a local reference so the background run keeps its list after plan is set to
			// null at the end.
			var acts = plan;
			Busy(true, run); bar.Style = ProgressBarStyle.Continuous; bar.Maximum = Math.Max(1, acts.Count); bar.Value = 0;
			int last = 0;
			// Progress is posted to the UI at most once per 100 ms of Environment.TickCount, so
			// large plans do not flood the message queue.
			Task.Run(() => Sync.Run(j, acts, DateTime.Now, (i, rel) => { if (Environment.TickCount - last > 100) { last = Environment.TickCount; BeginInvoke((Action)(() => { bar.Value = Math.Min(bar.Maximum, i); status.Text = (i + 1) + " / " + acts.Count + "　" + rel; })); } }, ct)).ContinueWith(t => BeginInvoke((Action)(() => {
				plan = null; Busy(false, null);
				var r = t.Result;
				j.Last = DateTime.Now; SaveConf(); Refill(j); // 最終実行を覚えたので表示を直す
				var msg = (r.Canceled ? "止めました（" + r.Done + " 件まで）" : "終わりました（" + r.Done + " 件）") + (r.Errors.Count > 0 ? "。写せなかった " + r.Errors.Count + " 件（使用中など）: " + string.Join("、", r.Errors.Take(3)) : "") + (r.BackupDir != null ? "。もし違ったら「↶ 前回を元に戻す」" : "");
				status.Text = msg;
				// The balloon appears only when the window is hidden or minimized, for example
				// after an automatic run.
				if (!Visible || WindowState == FormWindowState.Minimized) { tray.Visible = true; tray.ShowBalloonTip(5000, "ネコバックアップ: " + j.Name, msg, r.Errors.Count > 0 ? ToolTipIcon.Warning : ToolTipIcon.Info); }
				lv.Items.Clear();
				if (r.Errors.Count > 0) foreach (var e in r.Errors) lv.Items.Add(new ListViewItem(new[] { "⚠ 写せない", e, "" }) { ForeColor = Color.FromArgb(180, 50, 40) });
				Trim(); // 終わったら使っていたメモリを返す
				if (Finished != null) Finished(r);
			})));
		}

		// 一つ前の回を全部なかったことにする
		public int UndoLast() {
			var j = Cur(); if (j == null) return 0;
			var bk = Sync.LastBackup(j.Dst);
			if (bk == null) { status.Text = "元に戻せる回がありません（日付フォルダの方式は、その日付フォルダを消すだけで戻ります）"; return 0; }
			if (Confirm && MessageBox.Show(this, Path.GetFileName(bk) + " の実行を元に戻しますか？\n（その回に足したファイルを消し、上書き・消したファイルを戻します）", Text, MessageBoxButtons.OKCancel) != DialogResult.OK) return 0;
			var err = new List<string>(); var n = Sync.Undo(j.Dst, bk, err);
			status.Text = n + " 件を元に戻しました" + (err.Count > 0 ? "。戻せなかった " + err.Count + " 件: " + string.Join("、", err.Take(3)) : "");
			plan = null; run.Enabled = false; lv.Items.Clear();
			return n;
		}

		/// <summary>
		/// Creates the settings folder if needed; write failures are ignored, so an unsaved change
		/// shows no message.
		/// </summary>
		public void SaveConf() { try { Directory.CreateDirectory(Path.GetDirectoryName(ConfPath)); File.WriteAllText(ConfPath, Logic.Save(jobs)); } catch { } }

		// 外付けドライブが挿された。自動で写す仕事なら、挿し終わって落ち着いたら動く
		const int DBT_DEVICEARRIVAL = 0x8000;
		protected override void WndProc(ref Message m) {
			base.WndProc(ref m);
			// Each arrival message starts its own 2.5 second one-shot timer. A second timer finds
			// either cts set or the job's Last within ten minutes, so the same job does not start
			// twice.
			if (m.Msg == 0x0219 && (int)m.WParam == DBT_DEVICEARRIVAL) { var t = new System.Windows.Forms.Timer { Interval = 2500 }; t.Tick += (o, e) => { t.Stop(); t.Dispose(); AutoRun(); }; t.Start(); }
		}

		// 挿されたドライブのシリアルで、自動で写す仕事を探して動かす
		public void AutoRun() {
			if (cts != null) return; // 手動でやっている最中
			// Picks the first auto job whose source exists, whose destination drive serial matches
			// the stored one, and which last ran more than ten minutes ago.
			var j = jobs.FirstOrDefault(x => x.Auto && x.Serial.Length > 0 && Directory.Exists(x.Src) && Serial(x.Dst) == x.Serial && (DateTime.Now - x.Last).TotalMinutes > 10);
			if (j == null) return;
			Refill(j); Show(j);
			Check(j, () => {
				// 消す件数が多い回は自動では動かさない（フォルダを空にしても気づけないため）
				var del = plan.Count(a => a.Kind == Kind.Delete);
				// Any count from 1000 up blocks the run; below that, more than 20 deletes that are
				// over 30% of the plan also block it. Example: 100 actions with 31 deletes gives
				// 310 > 300, so it is blocked; 30 deletes gives 300, so it runs.
				if (del >= 1000 || (del > 20 && del * 10 > plan.Count * 3)) {
					status.Text = "⚠ 消すファイルが " + del + " 件と多いので、自動では実行しませんでした。中身を確かめて「② 実行」を押してください";
					tray.Visible = true; tray.ShowBalloonTip(8000, "ネコバックアップ", status.Text, ToolTipIcon.Warning);
					return;
				}
				if (plan.Count == 0) return; // 変わった所が一つも無ければ黙ってしまう
				// Restoring Confirm right away is enough, because Execute reads it before it
				// starts the background task and returns.
				var was = Confirm; Confirm = false; Execute(j); Confirm = was;
			});
		}

		[STAThread]
		static int Main(string[] args) {
			// 長いパスも扱えるようにする
			AppContext.SetSwitch("Switch.System.IO.UseLegacyPathHandling", false);
			AppContext.SetSwitch("Switch.System.IO.BlockLongPaths", false);
			try { SetProcessDpiAwarenessContext(-4); } catch { }
			Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
			// The self-test path returns its own exit code before any window is created.
			if (args.Length >= 2 && args[0] == "--selftest") return SelfTest.Run(args);
			var win = new App();
			// --min のときは最小化して始める
			bool min = args.Contains("--min");
			// 起動して少し経ったらメモリを縮める
			win.Shown += (o, e) => { if (min) win.WindowState = FormWindowState.Minimized; var t = new System.Windows.Forms.Timer { Interval = 3000 }; t.Tick += (x, y) => { t.Stop(); Trim(); }; t.Start(); };
			Application.Run(win);
			return 0;
		}
	}
}
