/*
 * Runs the launcher's single borderless window: it builds every control once, lays them out in
 * code, and starts an update check as soon as the window is shown. Each update run, whether from
 * showing the window, the recheck button or picking another server, copies the host and port
 * fields into the shared config. It then fetches the manifest, hashes local files off the UI
 * thread, applies the resulting plan and enables play only if the game executable exists. Progress
 * and status text flow back through Report and Say. A certificate failure with a configured pin
 * raises the blocking modal instead of an ordinary error line.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.ComponentModel;
using System.IO;
using System.Security.Authentication;
using System.Windows.Forms;

namespace Pioneer.Launcher {
    public sealed class MainForm : Form {
        // 控件
        private readonly Label _status = new Label();
        private readonly Label _sub = new Label();
        private readonly StatusDot _dot = new StatusDot();
        private readonly Label _versionLabel = new Label();
        private readonly ThinBar _bar = new ThinBar();
        private readonly Label _barLeft = new Label();
        private readonly Label _barRight = new Label();
        private readonly SkinButton _play = new SkinButton(accent: true);
        private readonly SkinButton _cancel = new SkinButton(accent: false);
        private readonly SkinButton _recheck = new SkinButton(accent: false);
        private readonly SkinButton _advBtn = new SkinButton(accent: false);
        private readonly Label _pin = new Label();
        private readonly TextBox _host = new TextBox();
        private readonly TextBox _port = new TextBox();
        private readonly Label _hostLabel = new Label();
        private Panel _hostBox, _portBox, _profileBox;
        private readonly Panel _modal = new Panel();
        private readonly ComboBox _profile = new ComboBox();
        private readonly Label _profileLabel = new Label();
        /// <summary>
        /// True only while FillProfiles refills the dropdown, so the selection handler can tell its
        /// own programmatic changes from a user's choice.
        /// </summary>
        private bool _fillingProfiles;

        /// <summary>
        /// Loaded once when the form is constructed; every run, profile switch and game start reads
        /// and writes this same instance.
        /// </summary>
        private readonly Config _cfg = Config.Load();
        /// <summary>
        /// One source per update run; the cancel button and any newer run cancel the current token.
        /// </summary>
        private CancellationTokenSource _cts;
        private bool _advanced;

        private enum Tone { Normal, Ok, Warn, Bad }

        public MainForm() {
            Text = "開拓者 · 登入器";
            FormBorderStyle = FormBorderStyle.None;
            ClientSize = new Size(W, BaseH);
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Skin.Body;
            ForeColor = Skin.Ink;
            Font = Skin.Ui(9f);
            DoubleBuffered = true;

            BuildTitleBar();
            BuildHead();
            BuildAdvancedRow();
            BuildStatus();
            BuildButtons();
            BuildFooter();
            BuildModal();
            Relayout();

            // The first check starts only after the window is visible, so status text and progress
            // have somewhere to appear.
            Shown += async (_, __) => await RunUpdateAsync();
        }

        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e);
            using (var pen = new Pen(Skin.Edge))
                e.Graphics.DrawRectangle(pen, 0, 0, ClientSize.Width - 1, ClientSize.Height - 1);
        }

        // ── 視窗幾何 ─────────────────────────────────────────────
        // 沒有邊框之後，視窗要自己決定幾個像素寬。
        private const int W = 640, BaseH = 380;
        private const int AdvExtra = 40;   // 「進階」那一格展開後，底下三行會往下推多少
        private const int BarTop = 30;     // 標題列高度；拖曳、關閉、模態四處都得一致
        private const int Pad = 24;        // 左右留白
        /// <summary>
        /// Zero until the constructor's Relayout sets it, and OnPaintBackground draws nothing while
        /// it is zero.
        /// </summary>
        private int _footerLineY;          // OnPaintBackground 畫分隔線要讀的那一條

        private void BuildTitleBar() {
            // The bar is inset by one pixel on each side so the window's own one-pixel edge drawn
            // in OnPaint stays visible around it.
            var bar = new Panel { Location = new Point(1, 1), Size = new Size(W - 2, BarTop - 1), BackColor = Skin.TitleBar };
            bar.Paint += delegate (object _, PaintEventArgs e) {
                using (var pen = new Pen(Skin.TitleLine))
                    e.Graphics.DrawLine(pen, 0, bar.Height - 1, bar.Width, bar.Height - 1);
            };

            var title = new Label {
                Text = "開拓者 · 登入器", ForeColor = Skin.TitleInk,
                Font = Skin.Ui(9f), AutoSize = false,
                Location = new Point(10, 0), Size = new Size(300, bar.Height),
                TextAlign = ContentAlignment.MiddleLeft
            };
            var close = new Label {
                Text = "✕", ForeColor = Skin.Dim, AutoSize = false, Size = new Size(BarTop, 24),
                Location = new Point(bar.Width - BarTop - 4, 2),
                TextAlign = ContentAlignment.MiddleCenter, Cursor = Cursors.Hand
            };
            close.MouseEnter += delegate { close.ForeColor = Skin.CloseHover; };
            close.MouseLeave += delegate { close.ForeColor = Skin.Dim; };
            // Closing the main form ends Application.Run, so this exits the launcher.
            close.Click += delegate { Close(); };

            // 拖曳：按住標題列移動整個視窗。把滑鼠按下訊息轉給視窗來做。
            foreach (Control c in new Control[] { bar, title }) {
                // Releasing mouse capture and sending a non-client left-button-down on the caption
                // makes Windows run its normal window drag, even though the form has no real
                // caption.
                c.MouseDown += delegate (object _, MouseEventArgs me) {
                    if (me.Button != MouseButtons.Left) return;
                    NativeMethods.ReleaseCapture();
                    NativeMethods.SendMessage(Handle, NativeMethods.WM_NCLBUTTONDOWN, NativeMethods.HTCAPTION, 0);
                };
            }
            bar.Controls.Add(title);
            bar.Controls.Add(close);
            Controls.Add(bar);
        }

        private MetalText _title;
        private void BuildHead() {
            // 字標：鉻金屬光澤。
            _title = new MetalText { Text = "開拓者", Font = Skin.Ui(24f, FontStyle.Bold),
                Location = new Point(Pad, 46), Size = new Size(260, 46) };

            // 伺服器版本：副標，寫的是「這台在跑什麼」，不是「我客戶端有沒有問題」。
            // 客戶端的狀態另外在狀態列講，兩件事分開，客服才能判斷該問誰。
            _versionLabel.Text = "伺服器版本 —";
            _versionLabel.ForeColor = Skin.Dim;
            _versionLabel.Font = Skin.Ui(8.5f);
            _versionLabel.AutoSize = false;
            _versionLabel.Size = new Size(260, 20);
            _versionLabel.Location = new Point(W - Pad - 260, 68);
            _versionLabel.TextAlign = ContentAlignment.MiddleRight;

            Controls.Add(_title);
            Controls.Add(_versionLabel);
        }

        // 只有真的有多個伺服器時才值得佔一整格。
        private bool HasProfileRow => _cfg.Profiles != null && _cfg.Profiles.Length >= 2;

        // ── 進階 ── 預設隱藏。
        // 一般玩家照著畫面走就好；改位址這種事不該擺在他眼前。
        private void BuildAdvancedRow() {
            _profileLabel.Text = "連線到";
            _profileLabel.ForeColor = Skin.Dim;
            _profileLabel.AutoSize = false;
            _profileLabel.Size = new Size(52, 24);
            _profileLabel.TextAlign = ContentAlignment.MiddleLeft;

            _profile.DropDownStyle = ComboBoxStyle.DropDownList;
            _profile.FlatStyle = FlatStyle.Flat;
            _profile.BackColor = Skin.FieldBack;
            _profile.ForeColor = Skin.Ink;
            _profile.Font = Skin.Ui(9f);
            _profile.DrawMode = DrawMode.OwnerDrawFixed;
            _profile.ItemHeight = 18;
            // With owner draw, the combo's items are painted in the skin's colours; a negative
            // index is the empty edit area and is skipped.
            _profile.DrawItem += delegate (object _, DrawItemEventArgs e) {
                if (e.Index < 0) return;
                bool sel = (e.State & DrawItemState.Selected) != 0;
                using (var b = new SolidBrush(sel ? Skin.BevelDark : Skin.FieldBack))
                    e.Graphics.FillRectangle(b, e.Bounds);
                using (var t = new SolidBrush(sel ? Skin.BevelLit : Skin.Ink))
                    e.Graphics.DrawString(_profile.Items[e.Index]?.ToString() ?? "", _profile.Font,
                        t, e.Bounds.X + 3, e.Bounds.Y + 2);
            };
            // Picking a server rewrites the connection fields, saves the choice and immediately
            // re-runs the update against the new target; an unknown name rejected by SelectProfile
            // changes nothing.
            _profile.SelectedIndexChanged += async delegate {
                if (_fillingProfiles) return;
                string name = _profile.SelectedItem?.ToString();
                if (string.IsNullOrEmpty(name) || !_cfg.SelectProfile(name)) return;

                // 把連線欄位換成目標那台的，讓進階那格照實反映「現在會連去哪裡」。
                _host.Text = _cfg.Host;
                _port.Text = _cfg.Port.ToString();
                UpdatePinLabel();
                _cfg.Save();     // 選了就記住，下次開還是這台
                await RunUpdateAsync();
            };
            _profileBox = FieldFrame(_profile);

            _hostLabel.Text = "伺服器";
            _hostLabel.ForeColor = Skin.Dim;
            _hostLabel.AutoSize = false;
            _hostLabel.Size = new Size(52, 24);
            _hostLabel.TextAlign = ContentAlignment.MiddleLeft;

            // 起始值取「目前作用中」的那台，讓進階那格從一開始就照實顯示會連去哪裡。
            _host.Text = _cfg.Host;
            _port.Text = _cfg.Port.ToString();
            _hostBox = FieldFrame(_host);
            _portBox = FieldFrame(_port);

            foreach (Control c in new Control[] { _profileLabel, _profileBox, _hostLabel, _hostBox, _portBox }) {
                c.Visible = false;          // 預設就是收合的
                Controls.Add(c);
            }
            // Runs after the fields are created so the dropdown already shows the active profile
            // before the first layout.
            FillProfiles();
        }

        private void FillProfiles() {
            // With zero or one profile the dropdown is never filled and Relayout keeps its row
            // hidden.
            if (!HasProfileRow) return;
            _fillingProfiles = true;        // 自動把名單填回下拉式，不要觸發「選到另一台」
            try {
                _profile.Items.Clear();
                foreach (ServerProfile p in _cfg.Profiles)
                    if (p != null && !string.IsNullOrWhiteSpace(p.Name)) _profile.Items.Add(p.Name);

                ServerProfile active = _cfg.Active;
                if (active != null) {
                    // The match is by display name; if the active profile's name is blank or
                    // missing from the list, nothing is selected.
                    int idx = _profile.Items.IndexOf(active.Name);
                    if (idx >= 0) _profile.SelectedIndex = idx;
                }
            } finally { _fillingProfiles = false; }
        }

        // 輸入框顏色統一：哪一框都像同一套東西。
        // WinForms 的文字框自己畫一條立體邊就夠醜，把它關了自己畫一條細線。
        private static Panel FieldFrame(Control box) {
            box.BackColor = Skin.FieldBack;
            box.ForeColor = Skin.Ink;
            // Only text boxes lose their native border; other controls keep their own edge inside
            // the frame.
            if (box is TextBox tb) tb.BorderStyle = BorderStyle.None;
            box.Font = Skin.Ui(9f);

            var frame = new Panel { BackColor = Skin.FieldBack, Padding = new Padding(1) };
            frame.Paint += delegate (object _, PaintEventArgs e) {
                using (var pen = new Pen(Skin.Edge))
                    e.Graphics.DrawRectangle(pen, 0, 0, frame.Width - 1, frame.Height - 1);
            };
            // The child's position inside the frame is set later by Relayout through SetBounds,
            // not here.
            frame.Controls.Add(box);
            return frame;
        }

        private void BuildStatus() {
            _dot.Size = new Size(9, 9);
            _dot.Tone = Skin.Bevel;

            _status.Text = "準備中…";
            _status.ForeColor = Skin.Ink;
            _status.Font = Skin.Ui(10f);
            _status.AutoSize = false;
            _status.TextAlign = ContentAlignment.MiddleLeft;

            _sub.ForeColor = Skin.Dim;
            _sub.Font = Skin.Ui(8.5f);
            _sub.AutoSize = false;
            _sub.TextAlign = ContentAlignment.TopLeft;

            _barLeft.ForeColor = Skin.Dim;
            _barLeft.Font = Skin.Ui(8f);
            _barLeft.AutoSize = false;
            _barLeft.TextAlign = ContentAlignment.MiddleLeft;
            _barRight.ForeColor = Skin.Dim;
            _barRight.Font = Skin.Ui(8f);
            _barRight.AutoSize = false;
            _barRight.TextAlign = ContentAlignment.MiddleRight;

            Controls.AddRange(new Control[] { _dot, _status, _sub, _bar, _barLeft, _barRight });
        }

        private void BuildButtons() {
            _play.Text = "開始遊戲";
            _play.Font = Skin.Ui(12f, FontStyle.Bold);
            _play.Enabled = false;
            // The button starts disabled and is enabled only by a run that finishes with the game
            // executable present.
            _play.Click += delegate { StartGame(); };

            _cancel.Text = "取消";
            _cancel.Font = Skin.Ui(9f);
            // Hidden until a run starts; ShowCancel toggles it and re-lays out the button row.
            _cancel.Visible = false;
            _cancel.Click += delegate { _cts?.Cancel(); };

            _recheck.Text = "重新檢查";
            _recheck.Font = Skin.Ui(9f);
            _recheck.Click += async delegate { await RunUpdateAsync(); };

            Controls.AddRange(new Control[] { _play, _cancel, _recheck });
        }

        // ── 頁尾：進階 + 連線狀態 ────────────────────────────────
        // 「進階」放在這條線的最左邊。它是這條線上唯一不靠右的東西。
        private void BuildFooter() {
            _advBtn.Text = "進階";
            _advBtn.Font = Skin.Ui(8f);
            // Toggling only flips the flag; Relayout does the showing, moving and window resizing.
            _advBtn.Click += delegate { _advanced = !_advanced; Relayout(); };

            _pin.ForeColor = Skin.Ok;
            _pin.Font = Skin.Ui(8f);
            _pin.AutoSize = false;
            _pin.TextAlign = ContentAlignment.MiddleRight;
            UpdatePinLabel();

            Controls.Add(_advBtn);
            Controls.Add(_pin);
        }

        // ── 連線中斷（模態）─────────────────────────────────────
        // 憑證不符不是一般錯誤：使用者可能正把帳號密碼打進冒牌伺服器。
        // 所以這個畫面不只擋住送出，還要用畫面上的東西告訴人別輸入任何東西。
        // 藏在 Label 或 StatusBar 裡的提示沒人會看，使用者更習慣無視對話而不是讀 UI 文案。
        private void BuildModal() {
            // Hidden by default and shown only from the certificate-failure branch of
            // RunUpdateAsync.
            _modal.Visible = false;
            _modal.BackColor = Color.FromArgb(10, 12, 16);          // 燒黑：把疊層蓋掉
            _modal.Location = new Point(1, BarTop);
            // 349 is the base height 380 minus the 30-pixel title bar and the 1-pixel bottom edge;
            // Relayout recomputes it whenever the window height changes.
            _modal.Size = new Size(W - 2, 349);

            var box = new Panel { BackColor = Skin.PanelBack, Size = new Size(440, 190),
                                  Location = new Point((_modal.Width - 440) / 2, 40) };
            box.Paint += delegate (object _, PaintEventArgs e) {
                using (var pen = new Pen(Skin.Edge))
                    e.Graphics.DrawRectangle(pen, 0, 0, box.Width - 1, box.Height - 1);
            };

            var h = new Label { Text = "連到的伺服器不是我們的伺服器", ForeColor = Skin.Bad,
                Font = Skin.Ui(10f, FontStyle.Bold), AutoSize = false,
                Location = new Point(22, 18), Size = new Size(400, 24) };
            var p = new Label { Text = "請不要輸入帳號密碼。連線已經中止，沒有送出任何東西。\n\n可能是伺服器換了設定，也可能有人在中間攔截。\n請把這個畫面回報給管理員。",
                ForeColor = Color.FromArgb(192, 198, 207), Font = Skin.Ui(8.5f), AutoSize = false,
                Location = new Point(22, 48), Size = new Size(400, 86) };
            var d = new Label { Text = "技術細節寫在 Player.log，客服比對用。",
                ForeColor = Skin.Faint, Font = Skin.Ui(8f), AutoSize = false,
                Location = new Point(22, 132), Size = new Size(400, 18) };
            var b = new SkinButton(accent: false) { Text = "關閉", Font = Skin.Ui(9f), Size = new Size(400, 30), Location = new Point(22, 152) };
            // Closing only hides the overlay; it does not retry, and play stays disabled because
            // the failed run never enabled it.
            b.Click += delegate { _modal.Visible = false; };

            box.Controls.AddRange(new Control[] { h, p, d, b });
            _modal.Controls.Add(box);
            Controls.Add(_modal);
            // Brought to the front so that, once shown, it covers every control added before it
            // and leaves only the title bar usable.
            _modal.BringToFront();
        }

        // ── 排版 ─────────────────────────────────────────────────
        // 「進階」收起來時，所有元件回到各自的預設位置。
        // 進階展開時，「連線到」與伺服器兩行往下推。
        private void Relayout() {
            int contentW = W - Pad - Pad;   // 592
            int y = 102;

            // 「連線到」只有多於一台才存在。展開時，下面兩行多推一格。
            bool showProfile = _advanced && HasProfileRow;
            _profileLabel.Visible = showProfile;
            _profileBox.Visible = showProfile;
            _hostLabel.Visible = _advanced;
            _hostBox.Visible = _advanced;
            _portBox.Visible = _advanced;

            if (showProfile) {
                _profileLabel.Location = new Point(Pad, y);
                _profileBox.Location = new Point(80, y);
                _profileBox.Size = new Size(contentW - 56, 26);
                // Bounds are relative to the frame: a 4-pixel inset on each side leaves an
                // 8-pixel-narrower combo.
                _profile.SetBounds(4, 3, _profileBox.Width - 8, 20);
                y += AdvExtra;
            }
            if (_advanced) {
                _hostLabel.Location = new Point(Pad, y);
                _hostBox.Location = new Point(80, y);
                // 592 − 56 − 90 = 446 pixels wide, which leaves room for the 82-pixel port box at
                // the right margin.
                _hostBox.Size = new Size(contentW - 56 - 90, 26);
                _host.SetBounds(6, 5, _hostBox.Width - 12, 16);
                _portBox.Location = new Point(W - Pad - 82, y);
                _portBox.Size = new Size(82, 26);
                _port.SetBounds(6, 5, 70, 16);
                y += AdvExtra;
            }

            // 狀態列回到原本該在的位置
            _dot.Location = new Point(Pad, y + 6);
            _status.Location = new Point(41, y);
            _status.Size = new Size(contentW - 17, 22);
            _sub.Location = new Point(41, y + 26);
            _sub.Size = new Size(contentW - 17, 42);

            // 進度條與底下左右兩個標籤。
            _bar.Location = new Point(Pad, y + 96);
            _bar.Size = new Size(contentW, 10);
            _barLeft.Location = new Point(Pad, y + 110);
            _barLeft.Size = new Size(contentW / 2, 16);
            _barRight.Location = new Point(Pad + contentW / 2, y + 110);
            _barRight.Size = new Size(contentW - contentW / 2, 16);

            // Collapsed, y is 102, so the buttons sit at 252, the footer at 326 and the divider at
            // 314.
            int by = y + 150;
            const int recW = 110, gap = 8;
            // Without cancel: 592 − 110 − 8 = 474; with cancel: 474 − 118 = 356, so cancel spans
            // 388–498 and recheck starts at 506.
            int playW = contentW - recW - gap - (_cancel.Visible ? recW + gap : 0);

            _play.Location = new Point(Pad, by);
            _play.Size = new Size(playW, 44);
            _cancel.Location = new Point(Pad + playW + gap, by);
            _cancel.Size = new Size(recW, 44);
            _recheck.Location = new Point(W - Pad - recW, by);
            _recheck.Size = new Size(recW, 44);

            // 頁尾：「進階」左、連線狀態右，同一條線。
            int footY = by + 74;
            _advBtn.Location = new Point(Pad, footY);
            _advBtn.Size = new Size(58, 22);
            _pin.Location = new Point(W - Pad - 260, footY);
            _pin.Size = new Size(260, 22);

            // Each visible extra row adds 40 pixels: 380 collapsed, 420 with the server row, 460
            // with both rows.
            int folds = (_advanced ? 1 : 0) + (showProfile ? 1 : 0);
            ClientSize = new Size(W, BaseH + AdvExtra * folds);
            // The overlay must follow the new height or it would leave the lower rows uncovered
            // when advanced mode is open.
            _modal.Size = new Size(W - 2, ClientSize.Height - BarTop - 1);
            _footerLineY = by + 62;      // 暗線落在按鈕列與頁尾之間
            Invalidate();               // 分隔線要跟著按鈕列移動，得主動重畫一次
        }

        protected override void OnPaintBackground(PaintEventArgs e) {
            base.OnPaintBackground(e);
            // Skips drawing until the first layout has set a real position for the divider.
            if (_footerLineY <= 0) return;
            using (var pen = new Pen(Color.FromArgb(42, 46, 54)))
                e.Graphics.DrawLine(pen, Pad, _footerLineY, W - Pad, _footerLineY);
        }

        /// <summary>
        /// Passing no sub text clears the previous detail line rather than leaving it under a new
        /// status.
        /// </summary>
        private void Say(string text, Tone tone = Tone.Normal, string sub = "") {
            _status.Text = text;
            _sub.Text = sub;
            _dot.Tone = tone == Tone.Ok ? Skin.Ok
                     : tone == Tone.Warn ? Skin.Warn
                     : tone == Tone.Bad ? Skin.Bad
                     : Skin.Bevel;
        }

        /// <summary>
        /// Unless aborted, the label reflects the config's UseTls flag and appends the active
        /// profile's name when it has one.
        /// </summary>
        private void UpdatePinLabel(bool aborted = false) {
            if (aborted) { _pin.Text = "● 連線已中止"; _pin.ForeColor = Skin.Bad; return; }
            bool tls = _cfg.UseTls;
            string name = _cfg.Active?.Name;
            string tag = string.IsNullOrWhiteSpace(name) ? "" : " · " + name;
            _pin.Text = (tls ? "● 已加密" : "● 未加密") + tag;
            _pin.ForeColor = tls ? Skin.Ok : Skin.Warn;
        }

        private void ShowCancel(bool on) {
            // Returning early avoids a full relayout and repaint when the state is unchanged.
            if (_cancel.Visible == on) return;
            _cancel.Visible = on;
            Relayout();
        }

        // ── 更新 ─────────────────────────────────────────────────
        private async Task RunUpdateAsync() {
            // Cancelling first stops any run still in flight, so only the newest run keeps a live
            // token.
            _cts?.Cancel();
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;

            _play.Enabled = false;
            _recheck.Enabled = false;
            _bar.Value = 0;
            _barLeft.Text = "";
            _barRight.Text = "";
            UpdatePinLabel();
            // Shown before the work starts, so the button row already has its narrower play button
            // while the run is in progress.
            ShowCancel(true);

            // The typed host is trimmed and stored unvalidated; a port outside 1–65535 or
            // non-numeric is rejected and the field is reset to the stored port.
            _cfg.Host = _host.Text.Trim();
            if (int.TryParse(_port.Text.Trim(), out int p) && p > 0 && p < 65536)
                _cfg.Port = p;
            else
                _port.Text = _cfg.Port.ToString();

            // Progress<T> captures the UI synchronization context when created here, so Report
            // runs on the UI thread even though scanning happens on a worker.
            var progress = new Progress<Progress>(Report);

            try {
                // Built only after the fields are copied into the config, so it uses the settings just
                // entered.
                var updater = new Updater(_cfg.PatchBaseUri, _cfg.GameDirFull, _cfg.TlsPin);
                Say("連線伺服器…", sub: "取 manifest.json");
                Manifest manifest = await updater.FetchManifestAsync(ct);
                _versionLabel.Text = "伺服器版本 " + manifest.Version;

                Say("檢查本機檔案…", sub: "逐檔算 SHA-256 跟清單比對");
                // Hashing runs on a thread-pool task so the window keeps painting and the cancel
                // button keeps working.
                var localHashes = await Task.Run(() => updater.ScanLocal(progress, ct), ct);

                var plan = UpdatePlan.Compute(manifest, localHashes);
                long dl = UpdatePlan.BytesToDownload(plan);

                // Both checks must be zero to skip applying; a plan with only zero-byte or Stale
                // entries still goes through ApplyAsync.
                if (dl == 0 && plan.Count == 0) {
                    Say("已經是最新版本。", Tone.Ok, "按「開始遊戲」進入。");
                    _bar.Value = 1;
                    _barRight.Text = "100%";
                } else {
                    // The file count excludes Stale entries, and the size is in MB, e.g.
                    // 15,728,640 bytes shows as 15.0.
                    Say($"要更新 {plan.Count(c => c.Kind != ChangeKind.Stale)} 個檔案（{dl / 1024.0 / 1024:F1} MB）…");
                    await updater.ApplyAsync(plan, manifest, progress, ct);
                    Say("更新完成。", Tone.Ok);
                    _bar.Value = 1;
                    _barRight.Text = "100%";
                }

                // Settings are saved only after a run succeeds, so an edited host or port is
                // remembered only when it actually worked.
                _cfg.Save();
                _play.Enabled = File.Exists(Path.Combine(_cfg.GameDirFull, _cfg.Exe));
                if (!_play.Enabled)
                    Say($"更新完了，但找不到 {_cfg.Exe}。", Tone.Warn, "清單裡沒有它，或客戶端目錄設錯了。");
            } catch (OperationCanceledException) {
                // Reached both from the cancel button and when a newer run cancels this one; only
                // the newest run says so.
                if (ct == _cts.Token) Say("已取消。", Tone.Warn, "按「重新檢查」可以再來一次。未下載完的檔案不會留在遊戲目錄裡。");
            } catch (HttpRequestException ex) when (HasPin && IsCertificateFailure(ex)) {
                // 不只是「連不上」：有人站在憑證與我們之間。
                // 模態畫面直接說「你可能正在把密碼打給別人」，並且不送任何請求。
                Say("連到的伺服器不是我們的伺服器。", Tone.Bad, "請不要輸入帳號密碼，並回報給管理員。");
                UpdatePinLabel(aborted: true);
                _modal.Visible = true;
                _modal.BringToFront();
            } catch (HttpRequestException ex) {
                // The message shows the patch port, not the game port from the port field.
                Say($"連不上伺服器 {_cfg.Host}:{_cfg.PatchPort}。", Tone.Bad, "伺服器可能沒開，或位址打錯了。\n（" + ex.Message + "）");
            } catch (Exception ex) {
                Say("更新失敗。", Tone.Bad, ex.Message);
            } finally {
                // Runs for every outcome, so recheck is usable again and the cancel button
                // disappears once the newest run ends; a run cancelled by a newer one leaves both.
                if (ct == _cts.Token) {
                    _recheck.Enabled = true;
                    ShowCancel(false);
                }
            }
        }

        /// <summary>
        /// A blank or whitespace pin counts as no pin.
        /// </summary>
        private bool HasPin => !string.IsNullOrWhiteSpace(_cfg.TlsPin);

        /// <summary>
        /// 區分「你連錯地方」和「網路中斷」。
        /// 兩者在網路層都長得像「連不上」，但處理方式不同：前者要擋住送出密碼。
        /// </summary>
        private static bool IsCertificateFailure(Exception ex) {
            // The TLS failure may be wrapped at any depth, so the whole InnerException chain is
            // searched rather than only the top exception.
            for (Exception e = ex; e != null; e = e.InnerException)
                if (e is AuthenticationException) return true;
            return false;
        }

        /// <summary>
        /// When Total is zero only the text updates; otherwise, e.g. 5 MB done of 20 MB, the bar
        /// gets 0.25, the left label "5.0 / 20.0 MB" and the right label "25%".
        /// </summary>
        private void Report(Progress p) {
            _status.Text = FormatProgress(p);
            if (p.Total > 0) {
                _bar.Value = (double)p.Done / p.Total;
                _barLeft.Text = $"{p.Done / 1024.0 / 1024:F1} / {p.Total / 1024.0 / 1024:F1} MB";
                _barRight.Text = $"{(int)Math.Round(100.0 * p.Done / p.Total)}%";
            }
        }

        /// <summary>
        /// 「你還要等多久」比「現在第幾個檔」更決定玩家留不留。
        /// </summary>
        public static string FormatProgress(Progress p) {
            // Without an estimate the message is shown as is; otherwise a full-width space
            // separates it from the remaining time.
            if (p.Remaining == null) return p.Message;
            return p.Message + "\u3000剩 " + FormatRemaining(p.Remaining.Value);
        }

        public static string FormatRemaining(TimeSpan d) {
            // Rounded up and never below one second, so 0.2 s shows as 1 second rather than zero.
            int s = (int)Math.Ceiling(d.TotalSeconds);
            if (s < 1) s = 1;

            if (s < 60) return s + " 秒";
            if (s < 3600) {
                int m = s / 60, rs = s % 60;
                // 剛過整分鐘就寫「37 分鐘」而不是「37 分 0 秒」。
                return rs == 0 ? m + " 分鐘" : $"{m} 分 {rs} 秒";
            }
            // Seconds are dropped from the hour format: 3725 s gives 1 hour 2 minutes, and exactly
            // 3600 s gives just 1 hour.
            int h = s / 3600, rm = s % 3600 / 60;
            return rm == 0 ? h + " 小時" : $"{h} 小時 {rm} 分";
        }

        private void StartGame() {
            try {
                // The launcher closes only after the start call returns; only Win32Exception is
                // turned into a status message, and other exceptions propagate.
                Updater.StartGame(_cfg.GameDirFull, _cfg.Exe, _cfg.Host, _cfg.Port, _cfg.UseTls, _cfg.TlsPin);
                Close();
            } catch (Win32Exception ex) {
                Say("啟動不了遊戲。", Tone.Bad, ex.Message);
            }
        }
    }
}
