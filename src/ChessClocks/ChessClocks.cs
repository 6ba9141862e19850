/*
 * Runs a two-sided chess clock in a Windows Forms window. A thread-pool timer ticks every few
 * milliseconds and recomputes the remaining time of the side to move; it then marshals to the UI
 * thread to repaint and to pause when a side reaches zero. Each side's remaining time is its
 * expected total budget minus its own stopwatch. Moves add increments and, at each move-count
 * boundary, a fresh period to that budget. Time controls and key bindings come from
 * ChessClockConfig.xml. Keys reach one dispatcher both from focused buttons and from hot keys
 * registered through the window's message loop.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using System.Xml;
using System.Diagnostics;
using System.Runtime.InteropServices;

using TimerTimer = System.Timers.Timer; // distinguish System.Timers.Timer (Visual Studio)
using System.Text;
using System.ComponentModel;
using System.Media;

namespace ChessClocks {
    public class ChessClocks : Form {
        public ChessClocks() {
            InitializeComponent();

            // Replaces the title set in InitializeComponent, so the shown version is the
            // assembly's, not the designer literal.
            Text = string.Format("Chess Clocks v{0}", System.Reflection.Assembly.GetExecutingAssembly().GetName().Version);

            // The timer starts at once and keeps running for the form's lifetime; ticks while
            // paused return early, so only the stopwatches decide how much time is consumed.
            _t.Elapsed += new System.Timers.ElapsedEventHandler(t_Elapsed);
            _t.Start();
        }

        /// <summary>
        /// Runs on a timer thread, and also directly on the UI thread when a move is completed
        /// (sender and e are then null). Only the side to move is recomputed; the other side keeps
        /// its last value, which is exact because its stopwatch is stopped.
        /// </summary>
        void t_Elapsed(object sender, System.Timers.ElapsedEventArgs e) {
            if (_Paused) {
                return;
            }

            // Shared with btnToggle_MouseDown and SetNewGame, which change the expected totals on
            // the UI thread.
            lock (_Lock) {
                if (_WTM) {
                    _WhiteTimeLeft = _WhiteExpectedTotalTime - _WhiteStopWatch.ElapsedMilliseconds;
                }
                else {
                    _BlackTimeLeft = _BlackExpectedTotalTime - _BlackStopWatch.ElapsedMilliseconds;
                }
                // Clamps to zero so the display never shows negative time, and so both flag checks
                // below see exactly zero.
                if (_WhiteTimeLeft <= 0.0) {
                    _WhiteTimeLeft = 0.0;
                }
                if (_BlackTimeLeft <= 0.0) {
                    _BlackTimeLeft = 0.0;
                }
            }
            // Label updates must happen on the UI thread; Invoke blocks this thread until the
            // repaint and any flag handling finish.
            this.Invoke(new Action(() =>
            {
                RefreshClocks();
                // On the first tick at zero, SetPaused sets _Paused, so later ticks return early
                // and the flag sound plays once.
                if (_WhiteTimeLeft <= 0)
                {
                    PlaySound(SND_W_FLAG_FALL);
                    SetPaused();
                }
                if (_BlackTimeLeft <= 0)
                {
                    PlaySound(SND_B_FLAG_FALL);
                    SetPaused();
                }
            }));
        }

        /// <summary>
        /// One entry from the TimeControls section of the config, attached to a menu item's Tag.
        /// MovesPerTC of 0 means no move-count periods: only the initial budget and the increments
        /// are ever granted.
        /// </summary>
        private sealed class TimeControl {
            public string Description { get; set; }
            public int MovesPerTC { get; set; }
            public TimeSpan TotalTimePerTC { get; set; }
            public TimeSpan IncPerMove { get; set; }

            public TimeControl(XmlNode n) {
                Description = n.Attributes["Description"].Value;
                MovesPerTC = Convert.ToInt32(n.Attributes["MovesPerTC"].Value);
                if (MovesPerTC < 0) {
                    throw new ArgumentOutOfRangeException();
                }
                // Accepts either whole minutes ("90") or a TimeSpan string ("1:30:00" becomes 90).
                // The TimeSpan form is rounded to whole minutes by Convert.ToInt32.
                var TimePerTCString = n.Attributes["TimePerTC"].Value;
                int TimePerTCMinutes = 0;
                if (!int.TryParse(TimePerTCString, out TimePerTCMinutes)) {
                    var ts = TimeSpan.Parse(TimePerTCString);
                    TimePerTCMinutes = Convert.ToInt32(ts.TotalMinutes);
                }
                if (TimePerTCMinutes <= 0) {
                    throw new ArgumentOutOfRangeException();
                }
                TotalTimePerTC = TimeSpan.FromMinutes(Convert.ToDouble(TimePerTCMinutes));
                // The increment is read as whole seconds. int.Parse throws on a decimal value, and
                // that exception surfaces through ReadXmlConfig's error box.
                IncPerMove = TimeSpan.FromSeconds(Convert.ToDouble(int.Parse(n.Attributes["IncPerMove"].Value)));
                if (IncPerMove.TotalMilliseconds < 0.0) {
                    throw new ArgumentOutOfRangeException();
                }
            }

            /// <summary>
            /// Builds the label shown under the clocks. For example, 40 moves, 120 minutes and a
            /// 30-second increment give "40 / 02:00:00 +30s". A zero move count drops the prefix,
            /// and a zero increment drops the suffix.
            /// </summary>
            public override string ToString() {
                var sb = new StringBuilder(100);
                if (MovesPerTC > 0) {
                    sb.AppendFormat("{0} / ", MovesPerTC);
                }
                sb.AppendFormat("{0}", TotalTimePerTC);
                if (IncPerMove.TotalMilliseconds > 0.0) {
                    sb.AppendFormat(" +{0}s", IncPerMove.TotalSeconds);
                }
                return sb.ToString();
            }
        }

        /// <summary>
        /// Maps keys to actions and owns the Hotkey objects created for them. Disposing it releases
        /// every registration.
        /// </summary>
        private sealed class HotKeyActions : IDisposable {
            public void Clear() {
                _KeyActions.Clear();
            }

            public void AddActionKey(Keys k, ActionCode c) {
                // Dictionary.Add throws on a repeated key. During config loading this aborts
                // InitHotKeys, so no hot keys get registered.
                _KeyActions.Add(k, c);
            }

            /// <summary>
            /// Indexer to determine which action to take for a specified key.
            /// </summary>
            /// <param name="k">The key to check.</param>
            /// <returns>The action associated with the specified key.</returns>
            public ActionCode this[Keys k] {
                // Unmapped keys yield None, so HandleKeyDown ignores them rather than throwing.
                get {
                    if (!_KeyActions.ContainsKey(k)) {
                        return ActionCode.None;
                    }
                    return _KeyActions[k];
                }
            }

            /// <summary>
            /// Predefined action codes to avoid magic numbers elsewhere.
            /// </summary>
            public enum ActionCode : int {
                None,
                White,
                Black,
                Toggle,
                Pause,
            }

            /// <summary>
            /// Register the system-wide hot keys.
            /// </summary>
            /// <param name="f">Window handle to be notified.</param>
            public void RegisterKeys(Form f) {
                // If any registration throws, every key registered so far is released, and the
                // last Win32 error code is shown as a bare number.
                try {
                    lock (f) {
                        // ToList snapshots the keys before the loop creates Hotkey objects.
                        foreach (var k in _KeyActions.Keys.ToList()) {
                            _HK.Add(new Hotkey(f, k));
                        }
                    }
                } catch (Exception) {
                    UnregisterKeys();
                    MessageBox.Show(Marshal.GetLastWin32Error().ToString());
                }
            }

            /// <summary>
            /// Unregister all registered system-wide hot keys.
            /// </summary>
            private void UnregisterKeys() {
                foreach (var hk in _HK) {
                    hk.Dispose();
                }
                _HK.Clear();
            }

            public void Dispose() {
                UnregisterKeys();
            }

            private List<Hotkey> _HK = new List<Hotkey>(20);
            private Dictionary<Keys, ActionCode> _KeyActions = new Dictionary<Keys, ActionCode>(8); // for quick lookups
        }

        /// <summary>
        /// Menu items built by InitMenus carry their TimeControl in Tag. Choosing one discards the
        /// current game entirely.
        /// </summary>
        private void menu_Click(object sender, EventArgs e) {
            var m = sender as ToolStripMenuItem;
            if (m != null) {
                var tc = m.Tag as TimeControl;
                if (tc != null) {
                    _CurrentTC = tc;
                    SetNewGame();
                }
            }
        }

        /// <summary>
        /// Resets both sides to the start of a game. The stopwatches are reset before SetPaused
        /// stops them, so elapsed time is zero. Both budgets equal one full period, and both move
        /// counters count down from MovesPerTC.
        /// </summary>
        private void SetNewGame() {
            _WhiteStopWatch.Reset();
            _BlackStopWatch.Reset();
            // SetPaused also enables START. The designer leaves START disabled, so nothing can
            // start until a time control has been chosen here.
            SetPaused();
            lock (_Lock) {
                _WTM = true; // give white the move
                _WhiteMovesMade = _BlackMovesMade = 0;
                _WhiteTimeLeft = _BlackTimeLeft = _WhiteExpectedTotalTime = _BlackExpectedTotalTime = _CurrentTC.TotalTimePerTC.TotalMilliseconds;
                _WhiteMovesToTC = _BlackMovesToTC = _CurrentTC.MovesPerTC;
            }
            SetGroupText();
            RefreshMoves();
            RefreshClocks();
            lblTCInfo.Text = _CurrentTC.ToString();
        }

        /// <summary>
        /// Converts milliseconds into a time of day so the DateTime format strings can be used.
        /// Under ten minutes it shows minutes and seconds only. For example, 125000 gives "02:05",
        /// while 5400000 gives "01:30:00".
        /// </summary>
        private static string TimeFormat(double t) {
            var ts = DateTime.Today.AddMilliseconds(t);
            var fmt = t < SHORT_TIME_LIMIT ? "{0:mm:ss}" : "{0:HH:mm:ss}";
            return String.Format(fmt, ts);
        }

        private void RefreshClocks() {
            // Each label's normal colour contrasts with its background (white label, black label);
            // both turn red at two minutes or less.
            lblWhiteTime.ForeColor = _WhiteTimeLeft <= WARN_LIMIT ? Color.Red : Color.Black;
            lblBlackTime.ForeColor = _BlackTimeLeft <= WARN_LIMIT ? Color.Red : Color.White;
            lblWhiteTime.Text = TimeFormat(_WhiteTimeLeft);
            lblBlackTime.Text = TimeFormat(_BlackTimeLeft);
        }

        private void RefreshMoves() {
            // A side's move number appears only after its first completed move. Black's uses the
            // "..." notation for black moves.
            if (_WhiteMovesMade > 0) {
                lblWhiteMoveNum.Text = string.Format("Move #{0}", _WhiteMovesMade);
            }
            else {
                lblWhiteMoveNum.Text = String.Empty;
            }

            if (_BlackMovesMade > 0) {
                lblBlackMoveNum.Text = string.Format("Move #... {0}", _BlackMovesMade);
            }
            else {
                lblBlackMoveNum.Text = String.Empty;
            }
        }

        /// <summary>
        /// Timer period in milliseconds; the display can lag a stopwatch by up to one period.
        /// </summary>
        private const double INTERVAL = 103; // milliseconds
        private const double SHORT_TIME_LIMIT = 60000 * 10; // 10 minutes
        private const double WARN_LIMIT = 120000; // 2 minutes
        private const int WM_HOTKEY = 0x0312;
        private volatile TimeControl _CurrentTC;
        /// <summary>
        /// True while White has the move. It is read on the timer thread to choose which side to
        /// recompute.
        /// </summary>
        private volatile bool _WTM = true;
        private volatile bool _Paused = true;
        /// <summary>
        /// The MovesToTC counters count down to the next period boundary and reload from MovesPerTC
        /// when they reach zero.
        /// </summary>
        private volatile int _WhiteMovesMade, _BlackMovesMade, _WhiteMovesToTC, _BlackMovesToTC;
        private Stopwatch _WhiteStopWatch = new Stopwatch(), _BlackStopWatch = new Stopwatch();
        /// <summary>
        /// ExpectedTotalTime is the total time granted so far (initial period plus increments plus
        /// later periods). TimeLeft equals that total minus the side's stopwatch.
        /// </summary>
        private double _WhiteTimeLeft, _BlackTimeLeft, _WhiteExpectedTotalTime, _BlackExpectedTotalTime;
        private TimerTimer _t = new TimerTimer(INTERVAL);
        private volatile object _Lock = new object();
        
        /// <summary>
        /// Stops both stopwatches and restores the paused button layout. The time-control menu is
        /// re-enabled so a new game can be chosen.
        /// </summary>
        private void SetPaused() {
            _BlackStopWatch.Stop();
            _WhiteStopWatch.Stop();
            _Paused = true;

            btnStart.Enabled = true;
            btnToggle.Visible = false;
            btnStart.Visible = true;
            btnPause.Enabled = false;

            timeControlsToolStripMenuItem.Enabled = true;
        }

        /// <summary>
        /// _Paused is cleared before _WTM is set. A tick arriving between the two steps recomputes
        /// from whichever side _WTM still names.
        /// </summary>
        private void StartWhiteClock() {
            _BlackStopWatch.Stop();
            _WhiteStopWatch.Start();
            _Paused = false;
            PlaySound(SND_WHITE_START);
            _WTM = true;
            SetGroupText();
            RefreshMoves();

            // resync stopwatches
            _BlackStopWatch.Stop();
            _WhiteStopWatch.Start();
        }

        /// <summary>
        /// Stopping White's stopwatch before starting Black's keeps at most one stopwatch running
        /// at a time.
        /// </summary>
        private void StartBlackClock() {
            _WhiteStopWatch.Stop();
            _BlackStopWatch.Start();
            _Paused = false;
            PlaySound(SND_BLACK_START);
            _WTM = false;
            SetGroupText();
            RefreshMoves();
        }

        private void exitToolStripMenuItem_Click(object sender, EventArgs e) {
            this.Close();
        }

        private void aboutToolStripMenuItem_Click(object sender, EventArgs e) {
            MessageBox.Show(String.Format("{0} by Jordan Vale, Copyright 2012.  Use at own risk.\n\nYou may only distribute this program only non-commercial use.", Text));
        }

        /// <summary>
        /// Order matters: the menus and hot keys are loaded before the first time control is
        /// applied. The size handler is run once by hand so the fonts fit the initial layout.
        /// </summary>
        private void ChessClocks_Load(object sender, EventArgs e) {
            InitMenus();
            InitHotKeys();
            SetGroupText();
            RefreshMoves();
            RefreshClocks();
            ChessClocks_SizeChanged(null, null);
            // If the config supplied no time controls, _CurrentTC stays null and HandleKeyDown
            // ignores every key.
            if (timeControlsToolStripMenuItem.HasDropDownItems) {
                menu_Click(timeControlsToolStripMenuItem.DropDownItems[0], null);
            }
        }

        private void ChessClocks_FormClosing(object sender, FormClosingEventArgs e) {
            // Only a user-initiated close asks for confirmation; closes for other reasons proceed
            // silently.
            if (e.CloseReason == CloseReason.UserClosing) {
                e.Cancel = MessageBox.Show("Quitting.  Are you sure?", "Form Closing", MessageBoxButtons.YesNo) == DialogResult.No;
            }
            // Hot keys are released only when the close goes ahead.
            if (!e.Cancel && _HKA != null) {
                _HKA.Dispose(); // release keys
            }
        }

        /// <summary>
        /// Looks for the file under a Sounds folder relative to the working directory. Any failure
        /// is swallowed so a missing sound never interrupts the clocks.
        /// </summary>
        private static void PlaySound(string Filepath) {
            try {
                var snd = new SoundPlayer("Sounds/" + Filepath);
                snd.Play();
            }
            catch (Exception) {
                // Fail silently
            }

        }

        /// <summary>
        /// The group caption marks which side's clock is or will be running.
        /// </summary>
        private void SetGroupText() {
            grpBlack.Text = _WTM ? "Black" : "Black: has the move";
            grpWhite.Text = _WTM ? "White: has the move" : "White";
        }

        const string SND_W_FLAG_FALL = "WhiteFlagFallen.wav";
        const string SND_B_FLAG_FALL = "BlackFlagFallen.wav";
        const string SND_WHITE_START = "WhiteClockStart.wav";
        const string SND_BLACK_START = "BlackClockStart.wav";
        const string SND_PAUSED = "Paused.wav";

        /// <summary>
        /// Completes the current side's move. First its budget gains the increment. If that move
        /// ends a move-count period, the budget also gains a whole new period. For example, with 40
        /// moves in 120 minutes, White's 40th move takes the counter from 1 to 0, reloads it to 40
        /// and adds 7,200,000 ms. Next the clock is refreshed and the opponent's clock starts.
        /// </summary>
        private void btnToggle_MouseDown(object sender, MouseEventArgs e) {
            btnStart.Visible = false;
            btnToggle.Visible = true;
            btnPause.Enabled = true;

            if (_WTM) {
                lock (_Lock) {
                    _WhiteExpectedTotalTime += _CurrentTC.IncPerMove.TotalMilliseconds;
                    _WhiteMovesMade++;
                    if (_CurrentTC.MovesPerTC > 0) {
                        if (--_WhiteMovesToTC <= 0) {
                            _WhiteMovesToTC = _CurrentTC.MovesPerTC;
                            _WhiteExpectedTotalTime += _CurrentTC.TotalTimePerTC.TotalMilliseconds;
                        }
                    }
                }

                // Refreshes the mover's remaining time, including the new credit, before its
                // stopwatch is stopped; this call returns at once if paused.
                t_Elapsed(null, null);
                StartBlackClock();
            }
            else {
                lock (_Lock) {
                    _BlackExpectedTotalTime += _CurrentTC.IncPerMove.TotalMilliseconds;
                    _BlackMovesMade++;
                    if (_CurrentTC.MovesPerTC > 0) {
                        if (--_BlackMovesToTC <= 0) {
                            _BlackMovesToTC = _CurrentTC.MovesPerTC;
                            _BlackExpectedTotalTime += _CurrentTC.TotalTimePerTC.TotalMilliseconds;
                        }
                    }
                }

                t_Elapsed(null, null);
                StartWhiteClock();
            }

        }

        /// <summary>
        /// Resumes whichever side has the move. The time-control menu is disabled so the control
        /// cannot change mid-game.
        /// </summary>
        private void btnStart_MouseDown(object sender, MouseEventArgs e) {
            btnStart.Visible = false;
            btnToggle.Visible = true;
            btnToggle.Enabled = true;
            btnPause.Enabled = true;

            if (_WTM) {
                StartWhiteClock();
            }
            else {
                StartBlackClock();
            }

            timeControlsToolStripMenuItem.Enabled = false;
        }

        /// <summary>
        /// Stops both clocks. START resumes the same side, because _WTM is left unchanged.
        /// </summary>
        private void btnPause_MouseDown(object sender, MouseEventArgs e) {
            PlaySound(SND_PAUSED);
            SetPaused();
            btnToggle.Visible = false;
            btnStart.Visible = true;
            btnStart.Enabled = true;

            timeControlsToolStripMenuItem.Enabled = true;
        }

        private void ChessClocks_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e) {
            HandleKeyDown(e.KeyCode);
        }

        /// <summary>
        /// Single dispatcher for keys from the form, the buttons and the system hot keys. Actions
        /// are replayed by calling the button handlers directly, with null arguments.
        /// </summary>
        private void HandleKeyDown(Keys k) {
            if (_CurrentTC == null) {
                return;
            }
            switch (_HKA[k]) {
                // The White key starts White's clock when White has the move. Otherwise it
                // completes Black's move through the toggle handler, even when paused.
                case HotKeyActions.ActionCode.White:
                    if (_WTM) {
                        btnStart_MouseDown(null, null);
                    }
                    else {
                        btnToggle_MouseDown(null, null);
                    }
                    break;
                case HotKeyActions.ActionCode.Black:
                    if (!_WTM) {
                        btnStart_MouseDown(null, null);
                    }
                    else {
                        btnToggle_MouseDown(null, null);
                    }
                    break;
                case HotKeyActions.ActionCode.Pause:
                    // PAUSE is enabled only while a clock runs, so pausing an already paused clock
                    // is ignored.
                    if (btnPause.Enabled) { // prevent a pauseless pause
                        btnPause_MouseDown(null, null);
                    }
                    break;
                case HotKeyActions.ActionCode.Toggle:
                    // The Toggle key does whatever the visible, enabled button would do: START
                    // when paused, TOGGLE while running.
                    if (btnStart.Visible && btnStart.Enabled) {
                        btnStart_MouseDown(null, null);
                    }
                    else if(btnToggle.Visible && btnToggle.Enabled) {
                        btnToggle_MouseDown(null, null);
                    }
                    break;
                default:
                    break;
            }
        }

        private void btnStart_KeyDown(object sender, KeyEventArgs e) {
            HandleKeyDown(e.KeyCode);
        }

        private void btnToggle_KeyDown(object sender, KeyEventArgs e) {
            HandleKeyDown(e.KeyCode);
        }

        private void btnPause_KeyDown(object sender, KeyEventArgs e) {
            HandleKeyDown(e.KeyCode);
        }

        /// <summary>
        /// White's group takes half the height between the menu and the bottom panel; Black's fills
        /// the rest. The clock font is set in pixels to two thirds of the label height, so a
        /// 153-pixel label gets a 102-pixel font.
        /// </summary>
        private void ChessClocks_SizeChanged(object sender, EventArgs e) {
            grpWhite.Height = (ClientRectangle.Height - MainMenu.Height - panel2.Height) / 2;

            Font f = lblWhiteTime.Font;
            f = new Font(f.FontFamily, lblWhiteTime.Height / 1.5f, GraphicsUnit.Pixel);
            lblWhiteTime.Font = lblBlackTime.Font = f;
        }

        private void quickKeysToolStripMenuItem_Click(object sender, EventArgs e) {
            var sb = new StringBuilder(200);
            sb.AppendLine("Quick Keys:");
            sb.AppendLine();

            // Lists the key bindings straight from the config file, so the help text matches
            // whatever InitHotKeys loaded.
            ReadXmlConfig("ChessClocks/HotKeys/Key",
            delegate(XmlNode n)
            {
                sb.AppendFormat("    {0}\t\t{1}", n.Attributes["Code"].Value, n.Attributes["Description"].Value);
                sb.AppendLine();
            });

            MessageBox.Show(sb.ToString(), "Quick keys");
        }

        private void howToUseToolStripMenuItem_Click(object sender, EventArgs e) {
            var sb = new StringBuilder(200);
            sb.AppendLine("Select a time control first; the first one is loaded by default.");
            sb.AppendLine("Then click START to start white's clock.");
            sb.AppendLine("Click TOGGLE to stop the current clock and start the opposite colour's clock.");
            sb.AppendLine("Click PAUSE to stop both clocks; then use START to resume.");
            sb.AppendLine();
            sb.AppendLine("When one of the clocks reaches 0 or below, pause mode is automatically entered.");
            sb.AppendLine();
            sb.AppendLine("You can set a new time control in pause mode then start a new session.");
            MessageBox.Show(sb.ToString(), "How to use");
        }

        private void soundFilenamesToolStripMenuItem_Click(object sender, EventArgs e) {
            var sb = new StringBuilder(200);
            sb.AppendFormat("{0}\t\t{1}", SND_WHITE_START, "White's clock started");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendFormat("{0}\t\t{1}", SND_BLACK_START, "Black's clock started");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendFormat("{0}\t\t{1}", SND_PAUSED, "Clocks paused");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendFormat("{0}\t\t{1}", SND_W_FLAG_FALL, "White's flag has fallen");
            sb.AppendLine();
            sb.AppendLine();
            sb.AppendFormat("{0}\t\t{1}", SND_B_FLAG_FALL, "Black's flag has fallen");
            MessageBox.Show(sb.ToString(), "Sound filenames");
        }

        #region Config Files

        /// <summary>
        /// Adds one menu item per TC node. A malformed node stops the loop, but items already added
        /// stay in the menu.
        /// </summary>
        private bool InitMenus() {
            return ReadXmlConfig("ChessClocks/TimeControls/TC",
                delegate(XmlNode n)
                {
                    var tc = new TimeControl(n);
                    var menu = new ToolStripMenuItem(tc.Description);
                    menu.Tag = tc;
                    menu.Click += new EventHandler(menu_Click);
                    timeControlsToolStripMenuItem.DropDownItems.Add(menu);
                });
        }

        /// <summary>
        /// Read configuration options from the configuration files.
        /// </summary>
        private bool ReadXmlConfig(string Path, Action<XmlNode> ProcessNode) {
            // The file is reloaded from the working directory on every call. XmlResolver is null,
            // so no external resources referenced by the XML are fetched.
            var b = false;
            var doc = new XmlDocument();
            doc.XmlResolver = null;
            XmlNode Current = null;
            try {
                doc.Load("ChessClockConfig.xml");
                foreach (XmlNode n in doc.SelectNodes(Path)) {
                    // Remembers the node being processed so the error box can show the entry that
                    // failed.
                    Current = n;
                    if (ProcessNode != null) {
                        ProcessNode(n);
                    }
                }
                b = true;
            }
            catch {
                var sb = new StringBuilder(200);
                sb.AppendLine("Problem loading ChessClockConfig.xml.");
                if (Current != null) {
                    sb.AppendLine();
                    sb.AppendLine("Error:");
                    sb.AppendLine(Current.OuterXml);
                }
                sb.AppendLine();
                sb.AppendLine("This program may not run properly.");
                MessageBox.Show(sb.ToString());
            }
            // True only if the file loaded and every node was processed without an exception.
            return b;
        }

        HotKeyActions _HKA;

        /// <summary>
        /// Key names must match the Keys enum. ActionCode is cast from an integer without a range
        /// check, and unknown values fall through to HandleKeyDown's default case.
        /// </summary>
        private bool InitHotKeys() {
            _HKA = new HotKeyActions();

            var b = ReadXmlConfig("ChessClocks/HotKeys/Key",
                delegate(XmlNode n) {
                    var k = Keys.None;
                    if (!Enum.TryParse<Keys>(n.Attributes["Code"].Value, out k)) {
                        throw new InvalidEnumArgumentException();
                    }
                    var c = (HotKeyActions.ActionCode)int.Parse(n.Attributes["ActionCode"].Value);
                    _HKA.AddActionKey(k, c);
                });
            if (b) {
                _HKA.RegisterKeys(this); // register global hotkeys for the entire session
            }

            return b;
        }

        /// <summary>
        /// Trigger processing of a system-wide hot key.
        /// </summary>
        /// <param name="key">The hot key code.</param>
        private void ProcessHotKey(int key) {
            // For WM_HOTKEY, the high word of lParam holds the virtual-key code and the low word
            // the modifiers. Modifiers are dropped, so only the key itself is dispatched.
            HandleKeyDown((Keys)(key >> 16)); // form only handles keys
        }
        
        /// <summary>
        /// WndProc override to process hot keys.
        /// </summary>
        /// <param name="m">System message data to process.</param>
        protected override void WndProc(ref Message m) {
            // Hot keys are handled, yet the message is still passed to the base WndProc.
            switch (m.Msg) {
                case WM_HOTKEY:
                    ProcessHotKey(m.LParam.ToInt32());
                    break;
            }
            base.WndProc(ref m);
        }

        #endregion

        #region Designer Code

        /// <summary>
        /// Releases designer-owned components. The hot key registrations are released separately in
        /// ChessClocks_FormClosing.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && (components != null)) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private IContainer components = null;
        private MenuStrip MainMenu;
        private ToolStripMenuItem fileToolStripMenuItem;
        private ToolStripMenuItem aboutToolStripMenuItem;
        private ToolStripMenuItem exitToolStripMenuItem;
        private ToolStripMenuItem timeControlsToolStripMenuItem;
        private Panel panel2;
        private Button btnToggle;
        private Button btnPause;
        private Label lblTCInfo;
        private Button btnStart;
        private Panel panel1;
        private GroupBox grpWhite;
        private Label lblWhiteTime;
        private Label lblWhiteMoveNum;
        private ToolStripMenuItem helpToolStripMenuItem;
        private ToolStripMenuItem quickKeysToolStripMenuItem;
        private ToolStripMenuItem howToUseToolStripMenuItem;
        private GroupBox grpBlack;
        private Label lblBlackTime;
        private Label lblBlackMoveNum;
        private ToolStripMenuItem soundFilenamesToolStripMenuItem;

        /// <summary>
        /// Designer layout. START begins disabled, TOGGLE hidden and PAUSE disabled until a time
        /// control is applied. Buttons have TabStop off. The Text set here is replaced by the
        /// constructor.
        /// </summary>
        private void InitializeComponent() {
            this.MainMenu = new MenuStrip();
            this.fileToolStripMenuItem = new ToolStripMenuItem();
            this.aboutToolStripMenuItem = new ToolStripMenuItem();
            this.exitToolStripMenuItem = new ToolStripMenuItem();
            this.timeControlsToolStripMenuItem = new ToolStripMenuItem();
            this.helpToolStripMenuItem = new ToolStripMenuItem();
            this.quickKeysToolStripMenuItem = new ToolStripMenuItem();
            this.howToUseToolStripMenuItem = new ToolStripMenuItem();
            this.soundFilenamesToolStripMenuItem = new ToolStripMenuItem();
            this.panel2 = new Panel();
            this.btnToggle = new Button();
            this.btnPause = new Button();
            this.lblTCInfo = new Label();
            this.btnStart = new Button();
            this.panel1 = new Panel();
            this.grpBlack = new GroupBox();
            this.lblBlackTime = new Label();
            this.lblBlackMoveNum = new Label();
            this.grpWhite = new GroupBox();
            this.lblWhiteTime = new Label();
            this.lblWhiteMoveNum = new Label();
            this.MainMenu.SuspendLayout();
            this.panel2.SuspendLayout();
            this.panel1.SuspendLayout();
            this.grpBlack.SuspendLayout();
            this.grpWhite.SuspendLayout();
            this.SuspendLayout();
            // 
            // MainMenu
            // 
            this.MainMenu.Font = new Font("Segoe UI", 18F);
            this.MainMenu.Items.AddRange(new ToolStripItem[] {
                this.fileToolStripMenuItem,
                this.timeControlsToolStripMenuItem,
                this.helpToolStripMenuItem});
            this.MainMenu.Location = new Point(0, 0);
            this.MainMenu.Name = "MainMenu";
            this.MainMenu.Padding = new Padding(14, 5, 0, 5);
            this.MainMenu.Size = new Size(784, 51);
            this.MainMenu.TabIndex = 0;
            this.MainMenu.Text = "menuStrip1";
            // 
            // fileToolStripMenuItem
            // 
            this.fileToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                this.aboutToolStripMenuItem,
                this.exitToolStripMenuItem});
            this.fileToolStripMenuItem.Font = new Font("Segoe UI", 20F);
            this.fileToolStripMenuItem.Name = "fileToolStripMenuItem";
            this.fileToolStripMenuItem.Size = new Size(70, 41);
            this.fileToolStripMenuItem.Text = "&File";
            // 
            // aboutToolStripMenuItem
            // 
            this.aboutToolStripMenuItem.Name = "aboutToolStripMenuItem";
            this.aboutToolStripMenuItem.Size = new Size(167, 42);
            this.aboutToolStripMenuItem.Text = "&About";
            this.aboutToolStripMenuItem.Click += new EventHandler(this.aboutToolStripMenuItem_Click);
            // 
            // exitToolStripMenuItem
            // 
            this.exitToolStripMenuItem.Name = "exitToolStripMenuItem";
            this.exitToolStripMenuItem.Size = new Size(167, 42);
            this.exitToolStripMenuItem.Text = "E&xit";
            this.exitToolStripMenuItem.Click += new EventHandler(this.exitToolStripMenuItem_Click);
            // 
            // timeControlsToolStripMenuItem
            // 
            this.timeControlsToolStripMenuItem.Name = "timeControlsToolStripMenuItem";
            this.timeControlsToolStripMenuItem.Size = new Size(176, 41);
            this.timeControlsToolStripMenuItem.Text = "&Time Controls";
            // 
            // helpToolStripMenuItem
            // 
            this.helpToolStripMenuItem.DropDownItems.AddRange(new ToolStripItem[] {
                this.quickKeysToolStripMenuItem,
                this.howToUseToolStripMenuItem,
                this.soundFilenamesToolStripMenuItem});
            this.helpToolStripMenuItem.Name = "helpToolStripMenuItem";
            this.helpToolStripMenuItem.Size = new Size(77, 41);
            this.helpToolStripMenuItem.Text = "&Help";
            // 
            // quickKeysToolStripMenuItem
            // 
            this.quickKeysToolStripMenuItem.Name = "quickKeysToolStripMenuItem";
            this.quickKeysToolStripMenuItem.Size = new Size(273, 36);
            this.quickKeysToolStripMenuItem.Text = "&Quick Keys";
            this.quickKeysToolStripMenuItem.Click += new EventHandler(this.quickKeysToolStripMenuItem_Click);
            // 
            // howToUseToolStripMenuItem
            // 
            this.howToUseToolStripMenuItem.Name = "howToUseToolStripMenuItem";
            this.howToUseToolStripMenuItem.Size = new Size(273, 36);
            this.howToUseToolStripMenuItem.Text = "How To &Use";
            this.howToUseToolStripMenuItem.Click += new EventHandler(this.howToUseToolStripMenuItem_Click);
            // 
            // soundFilenamesToolStripMenuItem
            // 
            this.soundFilenamesToolStripMenuItem.Name = "soundFilenamesToolStripMenuItem";
            this.soundFilenamesToolStripMenuItem.Size = new Size(273, 36);
            this.soundFilenamesToolStripMenuItem.Text = "&Sound Filenames";
            this.soundFilenamesToolStripMenuItem.Click += new EventHandler(this.soundFilenamesToolStripMenuItem_Click);
            // 
            // panel2
            // 
            this.panel2.Controls.Add(this.btnToggle);
            this.panel2.Controls.Add(this.btnPause);
            this.panel2.Controls.Add(this.lblTCInfo);
            this.panel2.Controls.Add(this.btnStart);
            this.panel2.Dock = DockStyle.Bottom;
            this.panel2.Location = new Point(0, 468);
            this.panel2.Name = "panel2";
            this.panel2.Size = new Size(784, 94);
            this.panel2.TabIndex = 2;
            // 
            // btnToggle
            // 
            this.btnToggle.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnToggle.AutoSize = true;
            this.btnToggle.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnToggle.Font = new Font("Microsoft Sans Serif", 36F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.btnToggle.Location = new Point(539, 12);
            this.btnToggle.Name = "btnToggle";
            this.btnToggle.Size = new Size(233, 65);
            this.btnToggle.TabIndex = 4;
            this.btnToggle.TabStop = false;
            this.btnToggle.Text = "TOGGLE";
            this.btnToggle.UseVisualStyleBackColor = true;
            this.btnToggle.Visible = false;
            this.btnToggle.KeyDown += new KeyEventHandler(this.btnToggle_KeyDown);
            this.btnToggle.MouseDown += new MouseEventHandler(this.btnToggle_MouseDown);
            // 
            // btnPause
            // 
            this.btnPause.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.btnPause.AutoSize = true;
            this.btnPause.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnPause.Enabled = false;
            this.btnPause.Font = new Font("Microsoft Sans Serif", 36F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.btnPause.Location = new Point(257, 12);
            this.btnPause.Name = "btnPause";
            this.btnPause.Size = new Size(197, 65);
            this.btnPause.TabIndex = 3;
            this.btnPause.TabStop = false;
            this.btnPause.Text = "PAUSE";
            this.btnPause.UseVisualStyleBackColor = true;
            this.btnPause.KeyDown += new KeyEventHandler(this.btnPause_KeyDown);
            this.btnPause.MouseDown += new MouseEventHandler(this.btnPause_MouseDown);
            // 
            // lblTCInfo
            // 
            this.lblTCInfo.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblTCInfo.Font = new Font("Microsoft Sans Serif", 22F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.lblTCInfo.Location = new Point(4, 6);
            this.lblTCInfo.Name = "lblTCInfo";
            this.lblTCInfo.Size = new Size(247, 76);
            this.lblTCInfo.TabIndex = 2;
            this.lblTCInfo.Text = "No Time Control Selected";
            this.lblTCInfo.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // btnStart
            // 
            this.btnStart.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Right;
            this.btnStart.AutoSize = true;
            this.btnStart.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            this.btnStart.Enabled = false;
            this.btnStart.Font = new Font("Microsoft Sans Serif", 36F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.btnStart.Location = new Point(581, 12);
            this.btnStart.Name = "btnStart";
            this.btnStart.Size = new Size(191, 65);
            this.btnStart.TabIndex = 0;
            this.btnStart.TabStop = false;
            this.btnStart.Text = "START";
            this.btnStart.UseVisualStyleBackColor = true;
            this.btnStart.KeyDown += new KeyEventHandler(this.btnStart_KeyDown);
            this.btnStart.MouseDown += new MouseEventHandler(this.btnStart_MouseDown);
            // 
            // panel1
            // 
            this.panel1.Controls.Add(this.grpBlack);
            this.panel1.Controls.Add(this.grpWhite);
            this.panel1.Dock = DockStyle.Fill;
            this.panel1.Location = new Point(0, 51);
            this.panel1.Name = "panel1";
            this.panel1.Size = new Size(784, 417);
            this.panel1.TabIndex = 3;
            // 
            // grpBlack
            // 
            this.grpBlack.Controls.Add(this.lblBlackTime);
            this.grpBlack.Controls.Add(this.lblBlackMoveNum);
            this.grpBlack.Dock = DockStyle.Fill;
            this.grpBlack.Font = new Font("Microsoft Sans Serif", 26F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.grpBlack.Location = new Point(0, 208);
            this.grpBlack.Name = "grpBlack";
            this.grpBlack.Size = new Size(784, 209);
            this.grpBlack.TabIndex = 2;
            this.grpBlack.TabStop = false;
            this.grpBlack.Text = "Black";
            // 
            // lblBlackTime
            // 
            this.lblBlackTime.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lblBlackTime.BackColor = Color.Black;
            this.lblBlackTime.Font = new Font("Microsoft Sans Serif", 60F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.lblBlackTime.ForeColor = Color.White;
            this.lblBlackTime.Location = new Point(219, 43);
            this.lblBlackTime.Name = "lblBlackTime";
            this.lblBlackTime.Size = new Size(553, 153);
            this.lblBlackTime.TabIndex = 1;
            this.lblBlackTime.Text = "00:00:00";
            this.lblBlackTime.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblBlackMoveNum
            // 
            this.lblBlackMoveNum.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblBlackMoveNum.Font = new Font("Microsoft Sans Serif", 22F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.lblBlackMoveNum.Location = new Point(13, 43);
            this.lblBlackMoveNum.Name = "lblBlackMoveNum";
            this.lblBlackMoveNum.Size = new Size(200, 153);
            this.lblBlackMoveNum.TabIndex = 0;
            this.lblBlackMoveNum.Text = "Move #1...";
            this.lblBlackMoveNum.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // grpWhite
            // 
            this.grpWhite.Controls.Add(this.lblWhiteTime);
            this.grpWhite.Controls.Add(this.lblWhiteMoveNum);
            this.grpWhite.Dock = DockStyle.Top;
            this.grpWhite.Font = new Font("Microsoft Sans Serif", 26F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.grpWhite.Location = new Point(0, 0);
            this.grpWhite.Name = "grpWhite";
            this.grpWhite.Size = new Size(784, 208);
            this.grpWhite.TabIndex = 1;
            this.grpWhite.TabStop = false;
            this.grpWhite.Text = "White";
            // 
            // lblWhiteTime
            // 
            this.lblWhiteTime.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            this.lblWhiteTime.BackColor = Color.White;
            this.lblWhiteTime.Font = new Font("Microsoft Sans Serif", 60F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.lblWhiteTime.ForeColor = Color.Black;
            this.lblWhiteTime.Location = new Point(219, 39);
            this.lblWhiteTime.Name = "lblWhiteTime";
            this.lblWhiteTime.Size = new Size(553, 153);
            this.lblWhiteTime.TabIndex = 2;
            this.lblWhiteTime.Text = "00:00:00";
            this.lblWhiteTime.TextAlign = ContentAlignment.MiddleCenter;
            // 
            // lblWhiteMoveNum
            // 
            this.lblWhiteMoveNum.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left;
            this.lblWhiteMoveNum.Font = new Font("Microsoft Sans Serif", 22F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.lblWhiteMoveNum.Location = new Point(12, 43);
            this.lblWhiteMoveNum.Name = "lblWhiteMoveNum";
            this.lblWhiteMoveNum.Size = new Size(201, 149);
            this.lblWhiteMoveNum.TabIndex = 1;
            this.lblWhiteMoveNum.Text = "Move #1";
            this.lblWhiteMoveNum.TextAlign = ContentAlignment.MiddleLeft;
            // 
            // ChessClocks
            // 
            this.AutoScaleDimensions = new SizeF(14F, 29F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(784, 562);
            this.Controls.Add(this.panel1);
            this.Controls.Add(this.panel2);
            this.Controls.Add(this.MainMenu);
            this.Font = new Font("Microsoft Sans Serif", 18F, FontStyle.Regular, GraphicsUnit.Point, (byte)0);
            this.MainMenuStrip = this.MainMenu;
            this.Margin = new Padding(7);
            this.MinimizeBox = false;
            this.Name = "ChessClocks";
            this.SizeGripStyle = SizeGripStyle.Hide;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Text = "Chess Clocks v1.0.2";
            this.FormClosing += new FormClosingEventHandler(this.ChessClocks_FormClosing);
            this.Load += new EventHandler(this.ChessClocks_Load);
            this.SizeChanged += new EventHandler(this.ChessClocks_SizeChanged);
            this.PreviewKeyDown += new PreviewKeyDownEventHandler(this.ChessClocks_PreviewKeyDown);
            this.MainMenu.ResumeLayout(false);
            this.MainMenu.PerformLayout();
            this.panel2.ResumeLayout(false);
            this.panel2.PerformLayout();
            this.panel1.ResumeLayout(false);
            this.grpBlack.ResumeLayout(false);
            this.grpWhite.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();
        }
        #endregion
    }
}
