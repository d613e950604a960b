/*
 * A modeless WPF window edits the settings of the last balustrade placed in the active drawing and
 * asks AutoCAD to rebuild it. Only one window is kept, in a static field, and ShowFor reuses it
 * while it is loaded. A control change passes the _suppress check, restarts a 450 ms debounce
 * timer, and then QueueUpdate sends an update command to the active document. BuildPending and
 * RefreshRunHint each load the stored job from the document and overlay the control values on it,
 * the second only to show a preview. _suppress is held true while code fills the controls, so the
 * change events that filling raises schedule nothing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices.Core;
using NorbeZa.Talnevel;
using NorbeZa.Support;
using Application = System.Windows.Application;
using Controls = System.Windows.Controls;
using MessageBox = System.Windows.MessageBox;
using TextBox = System.Windows.Controls.TextBox;
using UserControl = System.Windows.Controls.UserControl;

namespace NorbeZa.UI
{
    public partial class TalnevelLiveWindow : Window
    {
        /// <summary>
        /// OnSystemChanged and RefreshSystemUi compare the selected text with "FOH", so this item
        /// text must stay as it is.
        /// </summary>
        private static readonly string[] Systems = { "NORLATRA", "FOH" };
        /// <summary>
        /// LoopLh, LoopRh and LoopIsNone match these texts by the prefixes "LH" and "RH" and by
        /// "Both" and "None", so renaming an entry changes which ends loop.
        /// </summary>
        private static readonly string[] LoopEndChoices = { "None", "LH (P1)", "RH (P2)", "Both" };
        /// <summary>
        /// Index 1 is the corner choice, and FohEndsAreCorners checks for the "Corner" prefix.
        /// </summary>
        private static readonly string[] FohEndChoices = { "End 34.1610", "Corner 34.1630" };

        private static TalnevelLiveWindow _instance;

        /// <summary>
        /// Each ScheduleLive restarts this timer, so a burst of edits gives one update 450 ms after
        /// the last edit.
        /// </summary>
        private readonly DispatcherTimer _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        private readonly LiveUpdateQueue _queue = new LiveUpdateQueue();
        /// <summary>
        /// Starts true, so events raised while the controls are built and first filled are ignored
        /// until OnLoaded clears it at idle.
        /// </summary>
        private bool _suppress = true;

        public TalnevelLiveWindow()
        {
            InitializeComponent();
            _debounce.Tick += (_, _) =>
            {
                // The timer is stopped so it fires once per burst, and LiveApply is checked again
                // at fire time.
                _debounce.Stop();
                if (LiveApply?.IsChecked == true)
                    QueueUpdate();
            };
            Closed += (_, _) =>
            {
                // An older window that closes after a newer one has replaced it does not clear the
                // newer one.
                if (ReferenceEquals(_instance, this)) _instance = null;
            };
        }

        public static TalnevelLiveWindow ActiveInstance => _instance;

        public static void ShowFor(TalnevelInput input)
        {
            ArgumentNullException.ThrowIfNull(input);
            // Only a loaded window is reused, and a hidden one is shown again. Otherwise a new
            // window is created and stored.
            if (_instance is { IsLoaded: true })
            {
                _instance.LoadFrom(input);
                if (!_instance.IsVisible)
                    _instance.Show();
                _instance.Activate();
                return;
            }

            _instance = new TalnevelLiveWindow();
            _instance.LoadFrom(input);
            AcadModelessUi.Show(_instance);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WpfWindowPlacement.EnsureOnScreen(this);
            // ApplicationIdle runs after input and layout work, so selection events queued by the
            // fill still see _suppress as true.
            Dispatcher.BeginInvoke(new Func<bool>(() => _suppress = false),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        public TalnevelInput BuildPending()
        {
            // Returns null when there is no active document or no stored job, so callers must
            // handle null.
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null) return null;
            var pending = TalnevelLastRunStore.LoadJob(doc);
            if (pending == null) return null;

            // A typed value is passed only if it parses and meets its minimum: centres 200, rail
            // 100, mid 50, kick 20, loop return 20. Otherwise null is passed. For example, "150"
            // in centres gives null. End inset and kick offset are always null here.
            pending.ApplyLive(SystemBox.SelectedItem?.ToString(),
                LayMid.IsChecked == true, LayKick.IsChecked == true,
                LoopCreate, LoopOut.IsChecked == true,
                LoopLh, LoopRh,
                maxPostCentresMm: TryMm(CentresBox.Text, out var mx) && mx >= 200 ? mx : null,
                endInsetMm: null,
                railHeightAboveFflMm: TryMm(RailHBox.Text, out var rh) && rh >= 100 ? rh : null,
                midRailHeightAboveFflMm: TryMm(MidHBox.Text, out var mh) && mh >= 50 ? mh : null,
                kickHeightMm: TryMm(KickHBox.Text, out var kh) && kh >= 20 ? kh : null,
                loopReturnMm: TryMm(LoopRetBox.Text, out var lr) && lr >= 20 ? lr : null,
                kickOffsetMm: null,
                fohUseCornerEnds: FohEndsAreCorners);
            return pending;
        }

        public void SetBusy(bool busy, string status = null)
        {
            // The whole window is disabled while busy, so no edits are possible until release.
            _queue.SetBusy(busy);
            IsEnabled = !busy;
            if (!busy)
            {
                // On release, _suppress is raised and cleared again at idle, so change events
                // queued before idle do not schedule another update.
                _suppress = true;
                IsEnabled = true;
                Dispatcher.BeginInvoke(new Func<bool>(() => _suppress = false),
                    System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }

            // A blank or null status leaves the current text shown.
            if (!string.IsNullOrWhiteSpace(status))
                Status.Text = status;
        }

        public void LoadFrom(TalnevelInput input)
        {
            // When LoadFrom runs before the window is loaded, as on first ShowFor, _suppress stays
            // true until OnLoaded clears it.
            _suppress = true;
            try
            {
                FillCombo(SystemBox, Systems, input.IsFoh ? "FOH" : "NORLATRA");
                // LoopChoiceFrom normalizes the loop flags on the passed input itself.
                FillCombo(LoopEndsBox, LoopEndChoices, LoopChoiceFrom(input));
                FillCombo(FohEndsBox, FohEndChoices, input.FohUseCornerEnds ? FohEndChoices[1] : FohEndChoices[0]);
                CentresBox.Text = FormatMm(input.MaxPostCentresMm);
                // The inset box only displays values computed from the loop ends. BuildPending
                // never reads it.
                InsetBox.Text = FormatInsets(input);
                RailHBox.Text = FormatMm(input.RailHeightAboveFflMm);
                MidHBox.Text = FormatMm(input.MidRailHeightAboveFflMm);
                KickHBox.Text = FormatMm(input.KickHeightMm);
                LoopRetBox.Text = FormatMm(input.LoopReturnMm);
                LayMid.IsChecked = input.CreateMidRail;
                LayKick.IsChecked = input.CreateKickRail;
                LoopOut.IsChecked = input.LoopOutboard;
                // This runs after the fills because for FOH it clears the mid and kick ticks even
                // when the input set them.
                RefreshSystemUi();
                RefreshRunHint();
                Status.Text = "Linked. Change centres, ticks or system to rebuild the last balustrade.";
            }
            finally
            {
                if (IsLoaded)
                    Dispatcher.BeginInvoke(new Func<bool>(() => _suppress = false),
                        System.Windows.Threading.DispatcherPriority.ApplicationIdle);
            }
        }

        private void OnLoopEndsChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            // The inset display follows the new loop-end choice at once, before any rebuild.
            InsetBox.Text = FormatInsets(LoopLh, LoopRh);
            ScheduleLive();
        }

        private void OnFohEndsChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            ScheduleLive();
        }

        /// <summary>
        /// There is no _suppress check here, but ScheduleLive performs one.
        /// </summary>
        private void OnLiveChanged(object sender, RoutedEventArgs e) => ScheduleLive();

        private void OnSystemChanged(object sender, SelectionChangedEventArgs e)
        {
            if (_suppress) return;
            // Preset values overwrite the fields first, and then RefreshSystemUi disables the
            // fields FOH does not use.
            ApplySystemSwitchToUi(SystemBox.SelectedItem?.ToString());
            RefreshSystemUi();
            ScheduleLive();
        }

        private void ApplySystemSwitchToUi(string system)
        {
            // A fresh TalnevelInput gives the preset for the chosen system. Typed centres, heights
            // and mid/kick ticks are replaced by it, while loop return and loop ends are kept.
            var preset = new TalnevelInput();
            preset.SwitchSystem(system);
            CentresBox.Text = FormatMm(preset.MaxPostCentresMm);
            RailHBox.Text = FormatMm(preset.RailHeightAboveFflMm);
            MidHBox.Text = FormatMm(preset.MidRailHeightAboveFflMm);
            KickHBox.Text = FormatMm(preset.KickHeightMm);
            LayMid.IsChecked = preset.CreateMidRail;
            LayKick.IsChecked = preset.CreateKickRail;
        }

        private void OnLiveTextCommit(object sender, RoutedEventArgs e)
        {
            RefreshRunHint();
            ScheduleLive();
        }

        private void OnLiveTextKey(object sender, KeyEventArgs e)
        {
            // Enter is consumed and focus moves to the next control, then the same hint refresh
            // and scheduling as a commit follow.
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            if (sender is TextBox tb)
                tb.MoveFocus(new System.Windows.Input.TraversalRequest(System.Windows.Input.FocusNavigationDirection.Next));
            RefreshRunHint();
            ScheduleLive();
        }

        /// <summary>
        /// The hint refreshes on every keystroke, but only a commit or Enter schedules a model
        /// update.
        /// </summary>
        private void OnHintTextChanged(object sender, TextChangedEventArgs e) => RefreshRunHint();

        private void OnLiveApplyToggled(object sender, RoutedEventArgs e)
        {
            if (_suppress) return;
            if (LiveApply.IsChecked == true)
                ScheduleLive();
            else
                _debounce.Stop();
        }

        private void RefreshSystemUi()
        {
            // FOH disables mid and kick and enables loop outboard and FOH ends. Other systems do
            // the reverse.
            bool isFoh = string.Equals(SystemBox.SelectedItem?.ToString(), "FOH", StringComparison.OrdinalIgnoreCase);
            LayMid.IsEnabled = !isFoh;
            LayKick.IsEnabled = !isFoh;
            MidHBox.IsEnabled = !isFoh;
            KickHBox.IsEnabled = !isFoh;
            LoopOut.IsEnabled = isFoh;
            if (FohEndsBox != null)
                FohEndsBox.IsEnabled = isFoh;
            if (isFoh)
            {
                LayMid.IsChecked = false;
                LayKick.IsChecked = false;
            }
        }

        private void RefreshRunHint()
        {
            // OnHintTextChanged has no _suppress check, so this can run while controls are still
            // being created. It returns early then.
            if (RunHint == null) return;
            try
            {
                var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                var pending = doc == null ? null : TalnevelLastRunStore.LoadJob(doc);
                if (pending == null)
                {
                    RunHint.Text = "Place a balustrade first — post count uses that P1/P2.";
                    return;
                }

                // Unlike BuildPending, an invalid or too-small value falls back to the stored
                // job's value, so the preview always has numbers. For example, "abc" in centres
                // uses pending.MaxPostCentresMm. The kick offset is carried over from the job.
                pending.ApplyLive(SystemBox.SelectedItem?.ToString() ?? pending.System,
                    LayMid.IsChecked == true, LayKick.IsChecked == true,
                    LoopCreate, LoopOut.IsChecked == true,
                    LoopLh, LoopRh,
                    maxPostCentresMm: TryMm(CentresBox.Text, out var mxHint) && mxHint >= 200 ? mxHint : pending.MaxPostCentresMm,
                    endInsetMm: null,
                    railHeightAboveFflMm: TryMm(RailHBox.Text, out var rhHint) && rhHint >= 100 ? rhHint : pending.RailHeightAboveFflMm,
                    midRailHeightAboveFflMm: TryMm(MidHBox.Text, out var mhHint) && mhHint >= 50 ? mhHint : pending.MidRailHeightAboveFflMm,
                    kickHeightMm: TryMm(KickHBox.Text, out var khHint) && khHint >= 20 ? khHint : pending.KickHeightMm,
                    loopReturnMm: TryMm(LoopRetBox.Text, out var lrHint) && lrHint >= 20 ? lrHint : pending.LoopReturnMm,
                    kickOffsetMm: pending.KickOffsetMm,
                    fohUseCornerEnds: FohEndsAreCorners);
                InsetBox.Text = FormatInsets(pending);
                // The text shows the calculator preview, then each end's inset with "(loop)" added
                // where that end loops.
                RunHint.Text = $"{TalnevelCalculator.FormatLivePreview(TalnevelCalculator.Build(pending))}  " +
                               $"P1 {TalnevelCalculator.EndInsetFor(pending.LoopAtStart):0} mm{(pending.LoopAtStart ? " (loop)" : "")}" +
                               $" · P2 {TalnevelCalculator.EndInsetFor(pending.LoopAtEnd):0} mm{(pending.LoopAtEnd ? " (loop)" : "")}.";
            }
            catch
            {
                // Any failure while loading or building replaces the hint with a fixed message.
                RunHint.Text = "Max centres re-space posts on the last P1/P2.";
            }
        }

        private void ScheduleLive()
        {
            // Nothing is scheduled while suppressed, while the queue refuses, or while LiveApply
            // is off. Stop then Start restarts the full interval.
            if (_suppress || !_queue.CanSchedule) return;
            if (LiveApply?.IsChecked != true) return;
            _debounce.Stop();
            _debounce.Start();
        }

        private void OnUpdateNow(object sender, RoutedEventArgs e) => QueueUpdate();

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private void QueueUpdate()
        {
            // When the queue refuses, nothing is sent. Otherwise the debounce is stopped so no
            // second tick follows.
            if (!_queue.TryBeginPost()) return;
            _debounce.Stop();
            var doc = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                // With no document, nothing will execute, so the queue is released here.
                _queue.SetBusy(false);
                return;
            }
            Status.Text = "Updating model…";
            // The trailing space submits the command. It runs later, after this handler returns.
            doc.SendStringToExecute("APTALNEVELUPDATE ", true, false, false);
        }

        private static void FillCombo(ComboBox box, IEnumerable<string> items, string current)
        {
            // Items are added only on the first fill, so later reloads just reselect without
            // adding duplicates.
            if (box.Items.Count == 0)
                foreach (var item in items)
                    box.Items.Add(item);

            var want = (current ?? "").Trim();
            object pick = null;
            foreach (var o in box.Items)
                if (string.Equals(o.ToString(), want, StringComparison.OrdinalIgnoreCase))
                {
                    pick = o;
                    break;
                }

            // With no match, the first item is selected. For example, null becomes "" and selects
            // item 0.
            box.SelectedItem = pick ?? (box.Items.Count == 0 ? null : box.Items[0]);
        }

        private static bool TryMm(string text, out double mm)
        {
            // Commas are stripped, so "1,200" parses as 1200. Invariant culture is tried before
            // the current culture, and negative values fail.
            var t = (text ?? "").Trim().Replace(",", "", StringComparison.Ordinal);
            if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out mm) && mm >= 0) return true;
            if (double.TryParse(t, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.CurrentCulture, out mm) && mm >= 0) return true;
            return false;
        }

        private static string FormatMm(double mm)
        {
            // A value within 0.05 of a whole number prints as an integer. For example, 1099.97
            // gives "1100" and 1099.5 gives "1099.5".
            if (Math.Abs(mm - Math.Round(mm)) < 0.05)
                return Math.Round(mm).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
            return mm.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
        }

        private bool LoopCreate => !LoopIsNone;

        private bool LoopIsNone =>
            string.Equals(LoopEndsBox.SelectedItem?.ToString(), "None", StringComparison.OrdinalIgnoreCase);

        private bool LoopLh
        {
            get
            {
                string s = LoopEndsBox.SelectedItem?.ToString() ?? "";
                return s.StartsWith("LH", StringComparison.OrdinalIgnoreCase) ||
                       s.Equals("Both", StringComparison.OrdinalIgnoreCase);
            }
        }

        private bool LoopRh
        {
            get
            {
                string s = LoopEndsBox.SelectedItem?.ToString() ?? "";
                return s.StartsWith("RH", StringComparison.OrdinalIgnoreCase) ||
                       s.Equals("Both", StringComparison.OrdinalIgnoreCase);
            }
        }

        private bool FohEndsAreCorners =>
            (FohEndsBox.SelectedItem?.ToString() ?? "").StartsWith("Corner", StringComparison.OrdinalIgnoreCase);

        private static string LoopChoiceFrom(TalnevelInput input)
        {
            input.NormalizeLoopFlags();
            // After normalization, a looped input with neither side flagged still maps to "Both".
            if (!input.CreateLoopEnds) return "None";
            if (input.LoopLh && input.LoopRh) return "Both";
            if (input.LoopLh) return "LH (P1)";
            if (input.LoopRh) return "RH (P2)";
            return "Both";
        }

        private static string FormatInsets(TalnevelInput input)
        {
            input.NormalizeLoopFlags();
            return FormatInsets(input.LoopAtStart, input.LoopAtEnd);
        }

        private static string FormatInsets(bool loopStart, bool loopEnd)
        {
            double i1 = TalnevelCalculator.EndInsetFor(loopStart);
            double i2 = TalnevelCalculator.EndInsetFor(loopEnd);
            // Equal insets show as one number. Different insets show as "first / second", for the
            // P1 and P2 ends.
            if (!i1.Equals(i2))
                return $"{FormatMm(i1)} / {FormatMm(i2)}";
            return FormatMm(i1);
        }
    }
}
