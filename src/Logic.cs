/*
 * Holds the pure logic of a folder copier, plus a self-test that drives the App form without user
 * input. Plan matches source and destination listings of Entry records by relative path,
 * case-insensitively, and produces Act rows. Summary and Bytes turn those rows into status text,
 * Problem rejects unusable folder pairs, and Excluder filters paths by wildcard patterns. Save and
 * Load store Job settings as one tab-separated line per job, using the same field order.
 * SelfTest.Run builds a scratch tree, then walks the form through check, execute, undo, each mode,
 * auto-run and the refusal cases, and returns the number of failed checks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace ObneNix {
        /// <summary>
        /// One file in a listing: its path relative to the listed root, its size and its last write
        /// time.
        /// </summary>
        public class Entry { public string Rel; public long Size; public DateTime Time; }
        /// <summary>
        /// One planned step for a relative path; Size is what Summary adds to the copy total for
        /// New and Update rows.
        /// </summary>
        public class Act {
            public Kind Kind; public string Rel; public long Size;
        }

    /// <summary>
    /// One saved copy job, written and read field by field by Logic.Save and Logic.Load. Last stays
    /// DateTime.MinValue until set, and Ago reports that as never run.
    /// </summary>
    public class Job {
        public string Name = "", Src = "", Dst = "";
        public Mode Mode;
        public bool Auto;
        public string Exclude = "";
        public DateTime Last;
        public string Serial = "";
    }

    public static class Logic {
        /// <summary>
        /// This name is also in DefaultExclude, so Excluder drops any path with a component of this
        /// name.
        /// </summary>
        public const string BackupDir = "_neko退避";

        public static readonly String DefaultExclude = "Thumbs.db;desktop.ini;~$*;*.tmp;.~lock*;$RECYCLE.BIN;System Volume Information;_neko退避";

        /// <summary>
        /// Two entries are treated as the same without reading content, so a same-size edit within
        /// the tolerance is missed. Example: sizes equal and times 3601 s apart gives d = 3601,
        /// |3601 − 3600| = 1 ≤ 2, so true.
        /// </summary>
        public static bool Same(Entry a, Entry b) {
            if (a.Size != b.Size) return false;   // 大きさと時刻だけで比べる
            double d = Math.Abs((a.Time - b.Time).TotalSeconds);
            return d <= 2 || Math.Abs(d - 3600) <= 2;   // FATの2秒単位と夏時間の1時間ずれは同じとみなす
        }
        /// <summary>元と先の一覧を突き比べて、新しい・上書き・消すの行を作る</summary>
        public static List<Act> Plan(IEnumerable<Entry> src, IEnumerable<Entry> dst, Mode mode) {
            // 先は大小を区別せず名前で引く
            var d = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
            // When two destination paths differ only in case, the later one overwrites the earlier
            // in this map.
            foreach (var e in dst) d[e.Rel] = e;

            var acts = new List<Act>();
            // Records every source path, so the Mirror pass can find destination entries that have
            // no source counterpart.
            var done = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var e in src) {
                done.Add(e.Rel);
                Entry o;
                // Snapshot skips the lookup, so every source entry becomes New, as if the
                // destination were empty.
                if (mode != Mode.Snapshot && d.TryGetValue(e.Rel, out o)) {
                    if (Same(e, o)) continue;
                    // In modes other than Mirror, an update happens only if the source is more
                    // than 2 s newer. Example: source 10:00:05, destination 10:00:02 → 10:00:05 ≤
                    // 10:00:04 is false, so Update. A source older than its copy is left alone.
                    if (mode != Mode.Mirror && e.Time <= o.Time.AddSeconds(2)) continue;
                    acts.Add(new Act { Kind = Kind.Update, Rel = e.Rel, Size = e.Size });
                } else {
                    acts.Add(new Act { Kind = Kind.New, Rel = e.Rel, Size = e.Size });
                }
            }
            // Only Mirror deletes, and only paths that are absent from the source under the
            // case-insensitive comparison.
            if (mode == Mode.Mirror)
                foreach (var e in d.Values)
                    if (!done.Contains(e.Rel)) acts.Add(new Act { Kind = Kind.Delete, Rel = e.Rel, Size = e.Size });

            // All New and Update rows come first and Delete rows last, each group sorted by path
            // ignoring case.
            return acts.OrderBy(a => a.Kind == Kind.Delete ? 1 : 0).ThenBy(a => a.Rel, StringComparer.OrdinalIgnoreCase).ToList();
        }

        /// <summary>「;」区切りの除外パターン（既定＋追加）。パスのどこかの部分が合えば除く</summary>
        public static Func<string, bool> Excluder(string extra) {
            // Splits on ';' and on line breaks, so both joined and multi-line user text work. Each
            // pattern becomes an anchored regex: Regex.Escape turns '*' into "\*", which becomes
            // ".*", and '?' likewise becomes '.'.
            var pats = (DefaultExclude + ";" + (extra ?? "")).Split(new[] { ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(p => p.Trim()).Where(p => p.Length > 0)
                .Select(p => new Regex(
                    "^" + Regex.Escape(p).Replace("\\*", ".*").Replace("\\?", ".") + "$",
                    RegexOptions.IgnoreCase | RegexOptions.CultureInvariant))
                .ToList();
            // Tests each path component separately. Example: "sub\記録.log" splits into "sub" and
            // "記録.log", and "*.log" matches the second, so a pattern works at any depth.
            return rel => rel.Split(Path.DirectorySeparatorChar).Any(part => pats.Any(r => r.IsMatch(part)));
        }

        /// <summary>退避名に使う時刻</summary>
        public static string BackupStamp(DateTime now) {
            // Includes seconds, unlike SnapshotName, which only goes down to the minute.
            return now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
        }

        /// <summary>日付フォルダの名</summary>
        public static string SnapshotName(DateTime now) {
            return now.ToString("yyyy-MM-dd_HHmm", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Counts each kind. The byte total covers only New and Update rows, since deletes copy
        /// nothing.
        /// </summary>
        public static string Summary(List<Act> acts) {
            int n = acts.Count(a => a.Kind == Kind.New), u = acts.Count(a => a.Kind == Kind.Update), d = acts.Count(a => a.Kind == Kind.Delete);
            long bytes = acts.Where(a => a.Kind != Kind.Delete).Sum(a => a.Size);
            // The backup note is added only when something will be overwritten or deleted.
            string swap = u + d > 0 ? "。上書き・消す物は退避フォルダへ移します" : "";
            return acts.Count == 0 ? "変わったファイルはありません（もう同じです）"
                : "新しい " + n + "・上書き " + u + "・消す " + d + "（コピー " + Bytes(bytes) + "）" + swap;
        }

        /// <summary>
        /// Divides by 1024 until the value is below 1024 or the unit is TB. Example: 5,000,000 →
        /// 4882.8 → 4.77, i = 1, shown as "4.8 MB". Values under 10 get one decimal place; 1536
        /// gives "1.5 KB".
        /// </summary>
        public static string Bytes(long b) {
            if (b < 1024) return b + " B";
            string[] u = { "KB", "MB", "GB", "TB" };
            double v = b; int i = -1;
            do { v /= 1024; i++; } while (v >= 1024 && i < u.Length - 1);
            return v.ToString(v < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " " + u[i];
        }

        /// <summary>元と先の組が写せる組か。空なら良い</summary>
        public static string Problem(string src, string dst) {
            // An empty return string means the pair is acceptable; any other value is the message
            // to show.
            if (string.IsNullOrWhiteSpace(src) || string.IsNullOrWhiteSpace(dst)) return "元と先のフォルダを選んでください";
            // The trailing separator stops sibling prefixes from counting as nesting. Example:
            // "C:\a\" is not a prefix of "C:\ab\".
            char sep = Path.DirectorySeparatorChar; string s = src.TrimEnd(sep) + sep, d = dst.TrimEnd(sep) + sep;
            if (string.Equals(s, d, StringComparison.OrdinalIgnoreCase)) return "元と先が同じフォルダです";
            // A destination inside the source would be copied into itself on every run.
            if (d.StartsWith(s, StringComparison.OrdinalIgnoreCase)) return "先が元の中にあります（元の中に写し続けてしまいます）";
            // A source inside the destination would be deleted by a mirror of the destination.
            if (s.StartsWith(d, StringComparison.OrdinalIgnoreCase)) return "元が先の中にあります（同じにすると元が消えます）";
            return "";
        }

        /// <summary>長いパスの前置（\\?\＝260文字を超える深いフォルダ）</summary>
        public static string Long(string p) {
            // Leaves the path unchanged on '/' systems and when it already has the prefix. UNC
            // paths need the "UNC\" form: "\\server\share" becomes "\\?\UNC\server\share".
            if (Path.DirectorySeparatorChar == '/' || p.StartsWith(@"\\?\")) return p;
            if (p.StartsWith(@"\\")) return @"\\?\UNC\" + p.Substring(2);
            return @"\\?\" + p;
        }

        // 設定の保存と読みもどし（1行1件、タブ区切り）
        public static String Save(IEnumerable<Job> jobs) {
            var sb = new StringBuilder();
            foreach (var j in jobs) {
                // The field order here must match the indexes Load reads. Exclude line breaks
                // become ';', which Excluder treats as a separator.
                var fields = new[] { j.Name, j.Src, j.Dst, ((int)j.Mode).ToString(), j.Auto ? "1" : "0", j.Serial,
                    j.Exclude.Replace("\t", " ").Replace("\n", ";"), j.Last.Ticks.ToString() };
                // Tabs and newlines are replaced in every field, and null becomes empty, so each
                // job stays on exactly one line with the expected columns.
                sb.Append(String.Join("\t", fields.Select(x => (x ?? "").Replace("\t", " ").Replace("\n", " ")))).Append('\n');
            }
            return sb.ToString();
        }

        /// <summary>
        /// Loads leniently: missing trailing columns keep their defaults, and bad values are
        /// ignored instead of throwing.
        /// </summary>
        public static List<Job> Load(string text) {
            var list = new List<Job>();
            foreach (var line in (text ?? "").Split('\n')) {
                var c = line.TrimEnd('\r').Split('\t');
                // Skips lines with fewer than three columns or an empty source; this also drops
                // the empty piece after the final '\n'.
                if (c.Length < 3 || c[1].Length == 0) continue;
                var j = new Job { Name = c[0], Src = c[1], Dst = c[2] };
                // Only 0 to 2 are accepted. Any other value keeps the default Mode.
                int n; if (c.Length > 3 && int.TryParse(c[3], out n) && n >= 0 && n <= 2) j.Mode = (Mode)n;
                if (c.Length > 4) j.Auto = c[4] == "1";
                if (c.Length > 5) j.Serial = c[5];
                if (c.Length > 6) j.Exclude = c[6];
                // Range-checks the ticks so the DateTime constructor cannot throw on a corrupt
                // value.
                long t; if (c.Length > 7 && long.TryParse(c[7], out t) && t >= 0 && t <= DateTime.MaxValue.Ticks) j.Last = new DateTime(t);
                list.Add(j);
            }
            return list;
        }

        /// <summary>
        /// Truncates to whole units. Example: 90 minutes gives TotalHours 1.5, so "1時間前". A time in
        /// the future has negative minutes and falls into the first branch.
        /// </summary>
        public static string Ago(DateTime last, DateTime now) {
            if (last == DateTime.MinValue) return "まだ";
            var s = now - last;
            if (s.TotalMinutes < 1) return "さっき";
            if (s.TotalHours < 1) return ((int)s.TotalMinutes) + "分前";
            if (s.TotalDays < 1) return ((int)s.TotalHours) + "時間前";
            return ((int)s.TotalDays) + "日前";
        }
    }

    // ────── 単体試験（画面を出さないで動く検査）──────
    static class SelfTest {
        /// <summary>
        /// Goes through Logic.Long so the very deep test path can be created. The last write time
        /// is set so that Plan's time comparisons come out as planned.
        /// </summary>
        static void W(string p, string text, int minutesAgo) {
            p = Logic.Long(p);
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            File.WriteAllText(p, text);
            File.SetLastWriteTime(p, DateTime.Now.AddMinutes(-minutesAgo));
        }

        /// <summary>
        /// Pumps the message loop while polling, because the form finishes its work through UI
        /// callbacks. It returns after 20 s even if the condition never became true, and the
        /// following check then records the failure.
        /// </summary>
        static void Wait(App a, Func<bool> done) {
            var sw = Stopwatch.StartNew();
            while (!done() && sw.ElapsedMilliseconds < 20000) { Application.DoEvents(); Thread.Sleep(10); }
        }

        public static int Run(string[] args) {
            var startSw = Stopwatch.StartNew();
            int ng = 0;
            Action<bool, string> ok = (c, w) => { Console.WriteLine((c ? "OK " : "NG ") + w); if (!c) ng++; };

            // args[1] is the base folder for the scratch tree and the screenshot. A tree left from
            // a previous run is removed first.
            string root = Path.Combine(args[1], "obnenix_test");
            if (Directory.Exists(root)) Directory.Delete(root, true);
            string srcDir = Path.Combine(root, "元"), dstDir = Path.Combine(root, "先");

            // 新しい・変更・同じ・除外・長いパス・余り
            W(Path.Combine(srcDir, "新.txt"), "new", 5);
            // The destination copy is older and has different content, so Mirror plans one Update.
            // 同じ.txt matches in size and time, so it is skipped.
            W(Path.Combine(srcDir, "sub", "変更.txt"), "changed!", 5);
            W(Path.Combine(srcDir, "同じ.txt"), "same", 60);
            W(Path.Combine(srcDir, "Thumbs.db"), "x", 5);
            // Three 80-character segments push the full path past 260 characters.
            W(Path.Combine(srcDir, "深い", new string('あ', 80), new string('う', 80), new string('い', 80) + ".txt"), "long", 5);
            W(Path.Combine(dstDir, "sub", "変更.txt"), "old", 120);
            W(Path.Combine(dstDir, "同じ.txt"), "same", 60);
            // Exists only in the destination, so Mirror plans one Delete. Together with the two
            // New rows (Thumbs.db is excluded) this gives the counts checked below.
            W(Path.Combine(dstDir, "余り", "消える.txt"), "extra", 120);

            App.ConfPath = Path.Combine(root, "conf.txt");
            // Placed far off-screen and kept out of the taskbar, so the real form can run during
            // the test without being seen.
            var app = new App { StartPosition = FormStartPosition.Manual, Location = new Point(-5000, -5000), ShowInTaskbar = false, Confirm = false };
            app.Show();
            Application.DoEvents();
            Console.WriteLine("起動まで " + startSw.ElapsedMilliseconds + " ms");

            app.src.Text = srcDir; app.dst.Text = dstDir;           // 名前が入る
            app.mode.SelectedIndex = 0;
            var j = app.Cur();
            ok(j.Src == srcDir && j.Name == "元", "元を選ぶと名前も付く");

            bool fin = false;
            app.Check(j, delegate { fin = true; });
            Wait(app, () => fin);
            ok(app.plan != null
                && app.plan.Count(x => x.Kind == Kind.New) == 2
                && app.plan.Count(x => x.Kind == Kind.Update) == 1
                && app.plan.Count(x => x.Kind == Kind.Delete) == 1,
                "調べる: 新しい2・上書き1・消す1（" + app.status.Text + "）");
            ok(app.lv.Items.Count == 4 && app.run.Enabled, "一覧に4件、実行が押せる");

            // Clones the list rows now, because they are reused for the screenshot at the end
            // after the list has changed.
            var before = app.lv.Items.Cast<ListViewItem>().Select(x => (ListViewItem)x.Clone()).ToList();
            var beforeStatus = app.status.Text;
            ok(!File.Exists(Path.Combine(dstDir, "新.txt")), "調べるだけでは何も変えない");

            // 実行と退避、長いパス
            RunResult res = null;
            // Execute reports completion through this callback, and the Wait below polls for it.
            app.Finished = r => res = r;
            app.Execute(j);
            Wait(app, () => res != null);
            ok(res != null && res.Done == 4 && res.Errors.Count == 0, "実行 4件（" + app.status.Text + "）");
            ok(File.ReadAllText(Path.Combine(dstDir, "sub", "変更.txt")) == "changed!"
                && File.Exists(Path.Combine(dstDir, "新.txt")), "先が元と同じに");
            ok(File.Exists(Logic.Long(Path.Combine(dstDir, "深い", new string('あ', 80), new string('う', 80), new string('い', 80) + ".txt"))),
                "260文字を超える長いパスも写す");
            ok(!File.Exists(Path.Combine(dstDir, "Thumbs.db")), "Thumbs.db は写さない");
            ok(!Directory.Exists(Path.Combine(dstDir, "余り")), "消したファイルの空フォルダも片付く");
            // The backup folder must keep the old content of the overwritten file and the deleted
            // file, at their relative paths.
            ok(res.BackupDir != null
                && File.ReadAllText(Path.Combine(res.BackupDir, "sub", "変更.txt")) == "old"
                && File.Exists(Path.Combine(res.BackupDir, "余り", "消える.txt")),
                "上書き・消した物は退避フォルダに");

            // もう一度調べると変わった物はない
            fin = false;
            app.Check(j, delegate { fin = true; });
            Wait(app, () => fin);
            ok(app.plan.Count == 0, "もう一度調べると変わった物なし");

            // 前回を元に戻す
            var undone = app.UndoLast();
            // Undo must bring back both the old content and the deleted file, remove the newly
            // copied file, and report 4 actions.
            ok(undone == 4
                && File.ReadAllText(Path.Combine(dstDir, "sub", "変更.txt")) == "old"
                && File.Exists(Path.Combine(dstDir, "余り", "消える.txt"))
                && !File.Exists(Path.Combine(dstDir, "新.txt")),
                "前回を元に戻す（" + app.status.Text + "）");
            ok(!Directory.Exists(res.BackupDir), "戻したら退避は片付く");

            // 足すだけ＝消さない
            app.mode.SelectedIndex = 1;
            fin = false;
            app.Check(j, delegate { fin = true; });
            Wait(app, () => fin);
            // After the undo, index 1 must plan the two new files and the one update, but no
            // deletion of 余り.
            ok(app.plan.All(x => x.Kind != Kind.Delete) && app.plan.Count == 3,
                "足すだけ: 消さない（" + app.plan.Count + "）");

            // 日付フォルダに丸ごと
            app.mode.SelectedIndex = 2;
            fin = false;
            app.Check(j, delegate { fin = true; });
            Wait(app, () => fin);
            res = null;
            app.Execute(j);
            Wait(app, () => res != null);
            // Index 2 must copy all 4 non-excluded source files into a folder whose name starts
            // with today's date.
            ok(res.Done == 4
                && Directory.GetDirectories(dstDir).Any(d => Path.GetFileName(d).StartsWith(DateTime.Now.ToString("yyyy-MM-dd_"))),
                "日付フォルダに丸ごと");

            // 元が空
            var emptySrc = Path.Combine(root, "空");
            Directory.CreateDirectory(emptySrc);
            app.mode.SelectedIndex = 0;
            app.src.Text = emptySrc;
            fin = false;
            app.Check(app.Cur(), delegate { fin = true; });
            Wait(app, () => app.status.Text.Contains("空です") || fin);
            // With an empty source, index 0 would delete the whole destination, so the check must
            // stop with no plan.
            ok(app.status.Text.Contains("空です") && app.plan == null, "元が空なら「同じにする」を止める（先が全部消えないように）");

            // 先が元の中
            app.src.Text = srcDir;
            app.dst.Text = Path.Combine(srcDir, "中");
            // Clearing plan first lets the next checks tell a real refusal apart from a plan left
            // over from before.
            app.mode.SelectedIndex = 0;	 app.plan = null;
            app.Check(app.Cur(), null);
            ok(app.status.Text.Contains("先が元の中"), "先が元の中ならことわる");
            app.dst.Text = dstDir;
            app.Check(app.Cur(), null);
            Wait(app, () => app.plan != null);

            // 設定を保存
            app.SaveConf();
            ok(Logic.Load(File.ReadAllText(App.ConfPath)).Single().Dst == dstDir, "設定を保存");
            ok(App.Serial(dstDir).Length == 8, "ドライブの番号を読む（" + App.Serial(dstDir) + "）");

            // 自動: ドライブが挿されたら、前回から10分を過ぎた自動のやることを聞かずに実行する
            app.auto.Checked = true; j.Last = DateTime.Now.AddMinutes(-11);
            W(Path.Combine(srcDir, "新.txt"), "auto", 0);
            res = null; app.AutoRun();
            Wait(app, () => res != null);
            ok(res != null && File.ReadAllText(Path.Combine(dstDir, "新.txt")) == "auto" && (DateTime.Now - j.Last).TotalMinutes < 1, "自動で実行（" + app.status.Text + "）");
            // Last was just updated, so an immediate second AutoRun must leave the status
            // unchanged.
            var autoStatus = app.status.Text; app.AutoRun();
            ok(app.status.Text == autoStatus, "自動: すぐにもう一度挿しても動かない");

            // 自動: 消す物が多い回は実行しない
            for (int i = 0; i < 21; i++) W(Path.Combine(dstDir, "多い", i + ".txt"), "x", 5);
            j.Last = DateTime.Now.AddMinutes(-11); res = null; app.AutoRun();
            Wait(app, () => app.status.Text.Contains("多いので") || res != null);
            ok(app.status.Text.Contains("多いので") && Directory.GetFiles(Path.Combine(dstDir, "多い")).Length == 21, "自動: 消す物が多いと実行しない（" + app.status.Text + "）");

            // 除く: 書き足したパターンは下のフォルダにも効き、既定のパターンも効いたまま
            W(Path.Combine(srcDir, "sub", "記録.log"), "log", 5); W(Path.Combine(srcDir, "sub", "Thumbs.db"), "x", 5);
            // A user pattern must apply in subfolders while the default patterns keep working.
            app.excl.Text = "*.log";
            app.Check(app.Cur(), null);
            Wait(app, () => app.plan != null);
            ok(app.plan != null && !app.plan.Any(x => x.Rel.EndsWith(".log") || x.Rel.EndsWith("Thumbs.db")), "除く: *.log と Thumbs.db は下のフォルダでも写さない");
            app.excl.Text = "";

            Console.WriteLine("メモリ " + Process.GetCurrentProcess().WorkingSet64 / 1048576 + " MB");

            // 実画面を作ったまま画像にする
            app.mode.SelectedIndex = 0;
            // Sample folders and list rows fill the form only for the screenshot. Rows longer than
            // 40 characters are replaced with a shorter sample path.
            app.src.Text = "D:\\仕事\\見積";
            app.dst.Text = "E:\\バックアップ\\見積";
            app.Cur().Name = "見積";
            app.Cur().Last = DateTime.Now.AddDays(-3);
            app.Refill(app.Cur());
            app.lv.Items.Clear();
            foreach (ListViewItem item in before) {
                item.SubItems[1].Text = item.SubItems[1].Text.Length > 40
                    ? "2025年度\\お客さま別\\山田工務店\\見積書_最終版.xlsx" : item.SubItems[1].Text;
                app.lv.Items.Add(item);
            }
            app.status.Text = beforeStatus.Replace("元 4 ファイル", "元 1,284 ファイル");
            app.run.Enabled = true;
            using (var bmp = new Bitmap(app.Width, app.Height))
                { app.DrawToBitmap(bmp, new Rectangle(0, 0, app.Width, app.Height)); bmp.Save(Path.Combine(args[1], "folder_sync.png")); }

            app.Close();
            // Deletes through the long-path form because the deep test file is inside the tree. A
            // failure here does not change the result.
            try { Directory.Delete(Logic.Long(root), true); } catch (Exception) { }
            Console.WriteLine(ng == 0 ? "ALL OK" : ("NG " + ng));

            return ng;
        }
    }

    /// <summary>
    /// The outcome of one Execute: how many actions completed, the error messages, and where the
    /// replaced and deleted files were moved.
    /// </summary>
    public class RunResult {
        public int Done;
        public List<string> Errors = new List<string>();
        /// <summary>
        /// UndoLast restores from this folder, and the self-test expects the folder to be gone
        /// after an undo.
        /// </summary>
        public string BackupDir;         // 退避フォルダ（Undo用）
        public bool Canceled;            // 停止が押されて途中で止めた
    }
}
