/*
 * Tests drive the ChessClocks form through reflection: they read private fields and controls by
 * name, invoke private methods, and raise events through the protected On... methods. xUnit builds
 * a new instance per test, so each test gets its own freshly shown form, and Dispose pauses the
 * clocks before disposing it. Pump runs the message loop so the form's timers can tick. Answer
 * uses a Windows Forms timer to click a button on the message box that an action shows, because a
 * modal box blocks the test thread until it closes.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace ChessClocks.Tests {
    /// <summary>
    /// Each test opens the real form as Program does, with the shipped ChessClockConfig.xml
    /// in the working folder and the hot-key stand-in preloaded (see README).
    /// </summary>
    public class ChessClocksTests : IDisposable {
        /// <summary>
        /// Covers public and non-public instance members, so private fields and protected methods
        /// such as OnMouseDown are found; static members are not.
        /// </summary>
        private const BindingFlags ANY = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        private ChessClocks _Form;

        public ChessClocksTests() {
            Open();
        }

        private void Open() {
            // Show makes the form visible, which the button Visible checks need, since a child
            // control reports Visible only while its parent is shown.
            _Form = new ChessClocks();
            _Form.Show();
        }

        public void Dispose() {
            // Uses the form's own SetPaused, so no stopwatch is left running when the form goes
            // away.
            Call("SetPaused");
            _Form.Dispose();
        }

        private object Field(string name) {
            // GetField returns null for an unknown name, so a misspelt name ends in a
            // NullReferenceException here.
            return typeof(ChessClocks).GetField(name, ANY).GetValue(_Form);
        }

        private T Control<T>(string name) {
            return (T)Field(name);
        }

        private void Call(string name, params object[] args) {
            // GetMethod by name alone throws AmbiguousMatchException if the name is overloaded,
            // and Invoke wraps any exception the method throws in TargetInvocationException.
            typeof(ChessClocks).GetMethod(name, ANY).Invoke(_Form, args);
        }

        /// <summary>
        /// Raises an event on a control the way Windows Forms does, through its On... method.
        /// </summary>
        private static void Raise(object target, string onEvent, EventArgs e) {
            // Reflection is needed because the On... methods are protected; invoking one runs
            // every handler subscribed to the matching event.
            target.GetType().GetMethod(onEvent, ANY).Invoke(target, new object[] { e });
        }

        private void Press(string button) {
            // Sends a left single-click mouse-down at (0, 0), and the tests expect the buttons to
            // act on this event.
            Raise(Field(button), "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
        }

        private void ChooseTimeControl(int index) {
            // The index is zero-based: index 3 is "40 / 02:00:00 +5s" and index 2 is "00:03:00
            // +2s", as asserted below.
            Control<ToolStripMenuItem>("timeControlsToolStripMenuItem").DropDownItems[index].PerformClick();
        }

        private static void Pump(int milliseconds) {
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < milliseconds) {
                // DoEvents handles queued messages, including Windows Forms timer ticks, on the
                // test thread, and the 10 ms sleep keeps the loop from spinning.
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private string Text(string label) {
            // Works for any control, including group boxes such as grpWhite, whose Text is their
            // caption.
            return Control<Control>(label).Text;
        }

        private bool Running(string stopWatch) {
            return ((Stopwatch)Field(stopWatch)).IsRunning;
        }

        /// <summary>
        /// Runs act, answers the message box it shows with the named button and returns the box's text.
        /// </summary>
        private static string Answer(Action act, string reply = "OK") {
            string text = null;
            // This timer ticks on the UI thread, and the modal box runs its own message loop, so
            // the tick fires while act is still blocked inside the box.
            var t = new System.Windows.Forms.Timer { Interval = 200 };
            t.Tick += delegate {
                // Boxes are matched by type name and their text is read from a non-public field.
                // ToList takes a copy first, because clicking a button closes the box and changes
                // OpenForms.
                foreach (var box in Application.OpenForms.Cast<Form>().Where(f => f.GetType().Name == "MessageBoxForm").ToList()) {
                    text = (string)box.GetType().GetField("msgbox_text", ANY).GetValue(box);
                    // First throws if no button has the reply text.
                    box.Controls.OfType<Button>().First(b => b.Text == reply).PerformClick();
                }
            };
            t.Start();
            try {
                act();
            }
            finally {
                // Disposed whether act returned or threw, so it cannot answer boxes shown later.
                t.Dispose();
            }
            // text stays null when no box appeared within act, which fails here.
            Assert.NotNull(text);
            return text;
        }

        [Fact]
        public void StartsWithTheFirstTimeControl() {
            // The time control shows as hh:mm:ss and the clocks as mm:ss while under an hour.
            Assert.Equal("00:05:00", Text("lblTCInfo"));
            Assert.Equal("05:00", Text("lblWhiteTime"));
            Assert.Equal("05:00", Text("lblBlackTime"));
            Assert.Equal("Chess Clocks v1.0.2.0", _Form.Text);
        }

        [Fact]
        public void ChoosingATimeControlStartsANewGame() {
            // Starts, plays a move and pauses, so the new time control must reset a game in
            // progress.
            Press("btnStart");
            Press("btnToggle");
            Press("btnPause");
            ChooseTimeControl(3);
            Assert.Equal("40 / 02:00:00 +5s", Text("lblTCInfo"));
            // Clocks of an hour or more show hours.
            Assert.Equal("02:00:00", Text("lblWhiteTime"));
            Assert.Equal("02:00:00", Text("lblBlackTime"));
            Assert.Equal("", Text("lblWhiteMoveNum"));
            Assert.Equal("White: has the move", Text("grpWhite"));
            Assert.Equal("Black", Text("grpBlack"));
            ChooseTimeControl(2);
            Assert.Equal("00:03:00 +2s", Text("lblTCInfo"));
        }

        [Fact]
        public void StartRunsWhitesClock() {
            Press("btnStart");
            // Pumps over a second so white's shown time changes.
            Pump(1200);
            Assert.NotEqual("05:00", Text("lblWhiteTime"));
            Assert.Equal("05:00", Text("lblBlackTime"));
            Assert.False(Control<ToolStripMenuItem>("timeControlsToolStripMenuItem").Enabled);
            Assert.True(Control<Button>("btnToggle").Visible);
            Assert.False(Control<Button>("btnStart").Visible);
        }

        [Fact]
        public void ToggleEndsTheMoveAndAddsTheTimeControl() {
            // 40 moves in two hours, plus 5 s per move.
            ChooseTimeControl(3);
            Press("btnStart");
            Press("btnToggle");
            // Move 1 ends almost at once, so white has 7,200,000 + 5,000 minus a few ms; the
            // display drops the fraction, so it reads 02:00:04.
            Assert.Equal("02:00:04", Text("lblWhiteTime"));
            Assert.Equal("Move #1", Text("lblWhiteMoveNum"));
            Assert.Equal("Black: has the move", Text("grpBlack"));
            Assert.Equal("White", Text("grpWhite"));
            Assert.True(Running("_BlackStopWatch"));
            Assert.False(Running("_WhiteStopWatch"));
            Press("btnToggle");
            // Black's move number is written as "Move #... n".
            Assert.Equal("Move #... 1", Text("lblBlackMoveNum"));
            Assert.Equal("White: has the move", Text("grpWhite"));
            Assert.True(Running("_WhiteStopWatch"));

            // i runs from 2 to 39, giving 38 more moves for each side, so white has finished 39
            // moves.
            for (int i = 2; i < 40; i++) {
                Press("btnToggle");
                Press("btnToggle");
            }
            // 7,200,000 ms is two hours; after 39 increments of 5,000 the total is 7,395,000.
            Assert.Equal(7200000.0 + 39 * 5000, Field("_WhiteExpectedTotalTime"));
            Press("btnToggle");
            // The 40th move ends the control, adding another 7,200,000 plus the 40th increment:
            // 14,600,000. Black, still at 39 moves, stays at 7,395,000.
            Assert.Equal(2 * 7200000.0 + 40 * 5000, Field("_WhiteExpectedTotalTime"));
            Assert.Equal(7200000.0 + 39 * 5000, Field("_BlackExpectedTotalTime"));
        }

        [Fact]
        public void PauseStopsBothClocksAndStartResumesTheSideToMove() {
            Press("btnStart");
            Press("btnToggle");
            // Paused while black has the move.
            Press("btnPause");
            Assert.False(Running("_WhiteStopWatch"));
            Assert.False(Running("_BlackStopWatch"));
            Assert.True(Control<ToolStripMenuItem>("timeControlsToolStripMenuItem").Enabled);
            var black = Text("lblBlackTime");
            Pump(1200);
            Assert.Equal(black, Text("lblBlackTime"));

            // Start resumes the side to move, which is black here.
            Press("btnStart");
            Assert.True(Running("_BlackStopWatch"));
            Assert.False(Running("_WhiteStopWatch"));
            Assert.False(Control<ToolStripMenuItem>("timeControlsToolStripMenuItem").Enabled);
        }

        [Fact]
        public void FlagFallPausesBothClocks() {
            // A 300 ms allowance makes white's flag fall well within the 1,000 ms pump.
            typeof(ChessClocks).GetField("_WhiteExpectedTotalTime", ANY).SetValue(_Form, 300.0);
            Press("btnStart");
            Pump(1000);
            // The time stops at 00:00, not a negative value, and only the side that ran out turns
            // red.
            Assert.Equal("00:00", Text("lblWhiteTime"));
            Assert.Equal(Color.Red, Control<Label>("lblWhiteTime").ForeColor);
            Assert.Equal(Color.White, Control<Label>("lblBlackTime").ForeColor);
            Assert.True((bool)Field("_Paused"));
            Assert.False(Running("_WhiteStopWatch"));
            Assert.True(Control<Button>("btnStart").Visible);

            // Two minutes left (120,000 ms) also turns black's time red after RefreshClocks.
            typeof(ChessClocks).GetField("_BlackTimeLeft", ANY).SetValue(_Form, 120000.0);
            Call("RefreshClocks");
            Assert.Equal(Color.Red, Control<Label>("lblBlackTime").ForeColor);
        }

        [Fact]
        public void ConfiguredKeysDoTheirActions() {
            // Key actions come from the config in the working folder and reach the form through
            // both the form's PreviewKeyDown and each button's KeyDown.
            Raise(_Form, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.X));
            Assert.True((bool)Field("_Paused"));

            Raise(_Form, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Space));
            Assert.True(Running("_WhiteStopWatch"));
            Raise(Field("btnToggle"), "OnKeyDown", new KeyEventArgs(Keys.Space));
            Assert.True(Running("_BlackStopWatch"));
            Raise(Field("btnPause"), "OnKeyDown", new KeyEventArgs(Keys.P));
            Assert.True((bool)Field("_Paused"));
            // W starts white's clock and ends black's move 1, and B then ends white's move 2.
            Raise(Field("btnStart"), "OnKeyDown", new KeyEventArgs(Keys.W));
            Assert.True(Running("_WhiteStopWatch"));
            Assert.Equal("Move #... 1", Text("lblBlackMoveNum"));
            Raise(_Form, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.B));
            Assert.True(Running("_BlackStopWatch"));
            Assert.Equal("Move #2", Text("lblWhiteMoveNum"));
        }

        [Fact]
        public void HotKeyMessageDoesItsAction() {
            // 0x0312 is WM_HOTKEY: the high word of lParam holds the key code and the low word the
            // modifiers (none here), so Space (0x20) gives 0x200000.
            var m = Message.Create(_Form.Handle, 0x0312, IntPtr.Zero, new IntPtr((int)Keys.Space << 16));
            // WndProc is protected, so it is called by reflection, with the Message passed boxed.
            Call("WndProc", m);
            Assert.True(Running("_WhiteStopWatch"));
            Assert.False((bool)Field("_Paused"));
        }

        [Fact]
        public void HelpAndAboutShowTheirTexts() {
            // Each key and its action are separated by two tabs.
            var keys = Answer(Control<ToolStripMenuItem>("quickKeysToolStripMenuItem").PerformClick);
            Assert.Contains("W\t\tStart white's clock", keys);
            Assert.Contains("B\t\tStart black's clock", keys);
            Assert.Contains("Space\t\tStart, or end the move", keys);
            Assert.Contains("P\t\tPause", keys);
            Assert.Contains("Then click START", Answer(Control<ToolStripMenuItem>("howToUseToolStripMenuItem").PerformClick));
            Assert.Contains("Paused.wav\t\tClocks paused", Answer(Control<ToolStripMenuItem>("soundFilenamesToolStripMenuItem").PerformClick));
            Assert.StartsWith("Chess Clocks v1.0.2.0 by", Answer(Control<ToolStripMenuItem>("aboutToolStripMenuItem").PerformClick));
        }

        [Fact]
        public void ExitAsksAndReleasesTheHotKeys() {
            var exit = Control<ToolStripMenuItem>("exitToolStripMenuItem");
            // Answering No leaves the form open.
            Assert.Equal("Quitting.  Are you sure?", Answer(exit.PerformClick, "No"));
            Assert.True(_Form.Visible);

            var hotKeys = Field("_HKA");
            // _HK holds the registered hot keys, four with the shipped config.
            var registered = (ICollection)hotKeys.GetType().GetField("_HK", ANY).GetValue(hotKeys);
            Assert.Equal(4, registered.Count);
            // Yes closes and disposes the form, and the collection is emptied.
            Answer(exit.PerformClick, "Yes");
            Assert.True(_Form.IsDisposed);
            Assert.Empty(registered);
        }

        [Theory]
        [InlineData("<TimeControls><TC Description='ok' MovesPerTC='0' TimePerTC='5' IncPerMove='0' /><TC Description='bad' MovesPerTC='-1' TimePerTC='5' IncPerMove='0' /></TimeControls>")]
        [InlineData("<TimeControls><TC Description='ok' MovesPerTC='0' TimePerTC='5' IncPerMove='0' /><TC Description='bad' MovesPerTC='0' TimePerTC='0' IncPerMove='0' /></TimeControls>")]
        [InlineData("<TimeControls><TC Description='ok' MovesPerTC='0' TimePerTC='5' IncPerMove='0' /></TimeControls><HotKeys><Key Code='Space' ActionCode='3' Description='ok' /><Key Code='bad' ActionCode='4' Description='bad' /></HotKeys>")]
        public void ConfigErrorNamesTheNodeAndKeepsTheEntriesBefore(string config) {
            var home = Environment.CurrentDirectory;
            var dir = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            // The form reads this file from the current directory.
            File.WriteAllText(Path.Combine(dir, "ChessClockConfig.xml"), "<ChessClocks>" + config + "</ChessClocks>");
            Directory.CreateDirectory(Path.Combine(dir, "Sounds"));
            foreach (var wav in Directory.GetFiles("Sounds")) {
                // A relative path such as Sounds\x.wav lands at dir\Sounds\x.wav.
                File.Copy(wav, Path.Combine(dir, wav)); // sounds still loading from an earlier test
            }
            Environment.CurrentDirectory = dir;
            try {
                // Open replaces _Form, so the class's Dispose later disposes the new form.
                _Form.Dispose();
                // Open runs inside Answer because the constructor shows the error box modally.
                var text = Answer(Open);
                Assert.StartsWith("Problem loading ChessClockConfig.xml.", text);
                Assert.Contains("Description=\"bad\"", text);
                // Only the "ok" entry is kept, so the menu has one item, and its 5 minutes shows
                // as "00:05:00".
                Assert.Single(Control<ToolStripMenuItem>("timeControlsToolStripMenuItem").DropDownItems);
                Assert.Equal("00:05:00", Text("lblTCInfo"));
            }
            finally {
                // Restored even if an assertion fails, and the temp folder is deleted recursively.
                Environment.CurrentDirectory = home;
                Directory.Delete(dir, true);
            }
            // In the hot-key case, the Space binding read before the bad key still works.
            if (config.Contains("Space")) {
                Raise(_Form, "OnPreviewKeyDown", new PreviewKeyDownEventArgs(Keys.Space));
                Assert.True(Running("_WhiteStopWatch"));
            }
        }

        [Fact]
        public void ResizingScalesTheClockDigits() {
            var before = Control<Label>("lblWhiteTime").Font.Size;
            _Form.Size = new Size(_Form.Width + 200, _Form.Height + 300);
            var label = Control<Label>("lblWhiteTime");
            Assert.True(label.Font.Size > before);
            // The font size tracks the label height: a 60-pixel label gets size 40.
            Assert.Equal(label.Height / 1.5f, label.Font.Size);
            // Both clocks share a single Font instance.
            Assert.Same(label.Font, Control<Label>("lblBlackTime").Font);
        }
    }
}
