/*
 * Edits the settings of the mezzanine job last stored for the active AutoCAD drawing, in a
 * modeless WPF window, and asks AutoCAD to rebuild it. Only one window is kept in a static field:
 * ShowFor reuses it or creates one, and LoadFrom fills the combos, text boxes and checkboxes from
 * a MezzGridInput. Each edit goes through ScheduleLive, which restarts a 450 ms debounce timer
 * while Live apply is ticked. The timer's tick calls QueueUpdate, which posts APMEZZ3DUPDATE to
 * the active document, guarded by a LiveUpdateQueue. BuildPending re-reads the stored job and
 * overlays the current control values on it. The _suppress flag blocks scheduling while controls
 * are filled from code, and it is cleared only at ApplicationIdle priority.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Autodesk.AutoCAD.ApplicationServices;
using NorbeZa.Mezz3D;
using NorbeZa.Models;
using NorbeZa.Support;

using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.UI
{
    public partial class MezzLiveWindow : Window
    {
        /// <summary>
        /// The window ShowFor reuses; the Closed handler clears it only while it still refers to
        /// that window.
        /// </summary>
        private static MezzLiveWindow _instance;

        /// <summary>
        /// Every scheduled edit restarts this timer, so a burst of edits produces one rebuild, 450
        /// ms after the last edit.
        /// </summary>
        private readonly DispatcherTimer _debounce = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(450)
        };

        private readonly LiveUpdateQueue _queue = new LiveUpdateQueue();
        /// <summary>
        /// Starts true so that change events raised during InitializeComponent and the first
        /// LoadFrom do not schedule a rebuild; OnLoaded clears it.
        /// </summary>
        private bool _suppress = true;

        public MezzLiveWindow()
        {
            _debounce.Tick += (_, __) =>
            {
                // The timer is stopped on its first tick, so each restart yields a single update.
                _debounce.Stop();
                if (LiveApply?.IsChecked == true)
                {
                    QueueUpdate();
                }
            };

            Closed += (_, __) =>
            {
                // A newer window may already have replaced _instance, and it must not be cleared.
                if (ReferenceEquals(_instance, this))
                {
                    _instance = null;
                }
            };

            InitializeComponent();
        }

        public static MezzLiveWindow ActiveInstance => _instance;

        public static void ShowFor(MezzGridInput input)
        {
            if (input == null)
            {
                throw new ArgumentNullException(nameof(input));
            }

            // A window that exists but is not loaded is not reused; a new one takes its place in
            // _instance.
            if (_instance != null && _instance.IsLoaded)
            {
                _instance.LoadFrom(input);
                if (!_instance.IsVisible)
                {
                    _instance.Show();
                }
                _instance.Activate();
                return;
            }

            var window = new MezzLiveWindow();
            // Here LoadFrom runs before the window is loaded, so its finally block leaves
            // _suppress set; OnLoaded clears it.
            _instance = window;
            window.LoadFrom(input);
            AcadModelessUi.Show(window);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WpfWindowPlacement.EnsureOnScreen(this);
            // At ApplicationIdle priority the flag is cleared only after already queued dispatcher
            // work runs, so change events from the initial layout are still ignored.
            Dispatcher.BeginInvoke(new Func<bool>(() => _suppress = false), DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Returns null when there is no active document or no stored job. Otherwise it applies the
        /// current control values to the stored job. Values below a threshold are passed as null:
        /// base plate and FFL must exceed 1 and spans must be at least 500, so typing 400 in
        /// Primary max sends null. If no secondary size is selected, the job's own section is
        /// resolved through the catalog.
        /// </summary>
        public MezzGridInput BuildPending()
        {
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                return null;
            }

            var input = MezzLastRunStore.LoadJob(doc);
            if (input == null)
            {
                return null;
            }

            input.ApplyLive(
                LayColumns.IsChecked == true,
                LayPrimaries.IsChecked == true,
                LaySecondaries.IsChecked == true,
                LayBp.IsChecked == true,
                LayCaps.IsChecked == true,
                LayDeck.IsChecked == true,
                CutGap.IsChecked == true,
                LayCleats.IsChecked == true,
                LayTies.IsChecked == true,
                PrimarySec.SelectedItem?.ToString(),
                ColumnSec.SelectedItem?.ToString(),
                MezzSigmaCatalog.ResolveOrDefault(SecondarySec.SelectedItem?.ToString() ?? input.SecondarySection),
                BpSize.SelectedItem is double bpMm && bpMm > 1d ? bpMm : null,
                TryMm(FflMmBox.Text, out var fflMm) && fflMm > 1d ? fflMm : null,
                TryMm(PrimaryMaxBox.Text, out var pMax) && pMax >= 500d ? pMax : null,
                TryMm(SecondaryMaxBox.Text, out var sMax) && sMax >= 500d ? sMax : null);
            return input;
        }

        /// <summary>
        /// Busy disables the whole window. Leaving busy raises _suppress again until idle, so
        /// events fired while controls re-enable cannot start another rebuild. The status text
        /// changes only when a non-blank text is given.
        /// </summary>
        public void SetBusy(bool busy, string status = null)
        {
            _queue.SetBusy(busy);
            if (busy)
            {
                IsEnabled = false;
            }
            else
            {
                _suppress = true;
                IsEnabled = true;
                Dispatcher.BeginInvoke(new Func<bool>(() => _suppress = false), DispatcherPriority.ApplicationIdle);
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                Status.Text = status;
            }
        }

        /// <summary>
        /// The secondary combo is refilled on every call because of replace: true, while the
        /// primary and column combos are filled only once. When FflMm is not positive, FFL is
        /// derived as TopZMm plus the set-down, which defaults to 41; for example, TopZ 2959 with
        /// no set-down gives 3000.
        /// </summary>
        public void LoadFrom(MezzGridInput input)
        {
            _suppress = true;
            try
            {
                FillCombo(PrimarySec, MezzUbCatalog.Options.Select(o => o.Designation), input.PrimarySection);
                FillCombo(ColumnSec, ShsSizes, input.ColumnSection);
                FillCombo(
                    SecondarySec,
                    MezzSigmaCatalog.Sizes(),
                    MezzSigmaCatalog.ResolveOrDefault(input.SecondarySection),
                    replace: true);

                // Sizes are added as doubles, which SelectClosest and BuildPending match with "is
                // double".
                if (BpSize.Items.Count == 0)
                {
                    foreach (var s in BpSizes)
                    {
                        BpSize.Items.Add(s);
                    }
                }

                SelectClosest(BpSize, input.BasePlateSizeMm);
                var levelFfl = input.FflMm > 0 ? input.FflMm : input.TopZMm + (input.BeamSetDownMm > 0 ? input.BeamSetDownMm : 41d);
                FflMmBox.Text = FormatMm(levelFfl);
                PrimaryMaxBox.Text = FormatMm(input.PrimaryMaxMm);
                SecondaryMaxBox.Text = FormatMm(input.SecondaryMaxMm);
                RefreshTosHint();
                RefreshBayHint();

                LayColumns.IsChecked = input.PlaceColumns;
                LayPrimaries.IsChecked = input.PlacePrimaries;
                LaySecondaries.IsChecked = input.PlaceSecondaries;
                LayBp.IsChecked = input.DrawBasePlates;
                LayCaps.IsChecked = input.PlaceTopCaps;
                LayDeck.IsChecked = input.PlaceDecking;
                LayCleats.IsChecked = input.PlaceCleats;
                LayTies.IsChecked = input.PlaceTieRods;
                CutGap.IsChecked = input.CutGapBetweenBeams;
                Status.Text = "Linked. Change FFL, spans, ticks or size to rebuild the last mezz.";
            }
            finally
            {
                // Before the window loads, clearing is left to OnLoaded.
                if (IsLoaded)
                {
                    Dispatcher.BeginInvoke(new Func<bool>(() => _suppress = false), DispatcherPriority.ApplicationIdle);
                }
            }
        }

        private static readonly string[] ShsSizes =
        {
            "80x80x5.0",
            "90x90x5.0",
            "100x100x5.0",
            "100x100x6.3",
            "120x120x5.0",
            "120x120x6.3",
            "120x120x8.0",
            "140x140x5.0",
            "150x150x5.0",
            "160x160x5.0",
            "180x180x6.3",
            "200x200x6.3",
            "200x200x8.0"
        };

        /// <summary>
        /// Boxed as double when added to BpSize, which the type tests elsewhere rely on.
        /// </summary>
        private static readonly double[] BpSizes = { 250, 300, 350, 400 };

        private void OnLiveChanged(object sender, RoutedEventArgs e) => ScheduleLive();

        private void OnLiveCombo(object sender, SelectionChangedEventArgs e) => ScheduleLive();

        private void OnLiveTextCommit(object sender, RoutedEventArgs e)
        {
            RefreshBayHint();
            ScheduleLive();
        }

        /// <summary>
        /// Enter is marked handled and moves focus to the next control, which commits the value the
        /// same way leaving the box does.
        /// </summary>
        private void OnLiveTextKey(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter)
            {
                return;
            }

            e.Handled = true;
            (sender as TextBox)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            RefreshBayHint();
            ScheduleLive();
        }

        /// <summary>
        /// Typing only refreshes the hints; a rebuild waits for a commit or Enter.
        /// </summary>
        private void OnFflTextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshTosHint();
            RefreshBayHint();
        }

        /// <summary>
        /// Unticking cancels a debounce already in progress.
        /// </summary>
        private void OnLiveApplyToggled(object sender, RoutedEventArgs e)
        {
            if (_suppress)
            {
                return;
            }

            if (LiveApply.IsChecked == true)
            {
                ScheduleLive();
            }
            else
            {
                _debounce.Stop();
            }
        }

        private void RefreshTosHint()
        {
            if (TosHint == null)
            {
                return;
            }

            if (TryMm(FflMmBox.Text, out var ffl) && ffl > 1)
            {
                // 41 mm is 38 mm chipboard plus a 3 mm gap, as the hint states; FFL 3000 gives TOS
                // 2959.
                var tos = ffl - 41d;
                TosHint.Text = "Primary TOS = " + FormatMm(tos) + " mm  (FFL − 41; 38 chipboard + 3 mm gap).";
            }
            else
            {
                TosHint.Text = "Primary TOS = FFL − 41 mm (38 chipboard + 3 mm gap).";
            }
        }

        /// <summary>
        /// Previews the bay counts by applying the typed FFL and span values to the stored job and
        /// running the grid calculator, without placing anything. Typed values that are unparsable
        /// or below the thresholds fall back to the job's own values. Any exception from loading or
        /// calculating shows a generic hint in place of a preview.
        /// </summary>
        private void RefreshBayHint()
        {
            if (BayHint == null)
            {
                return;
            }

            try
            {
                var doc = AcApp.DocumentManager.MdiActiveDocument;
                var input = doc == null ? null : MezzLastRunStore.LoadJob(doc);
                if (input == null)
                {
                    BayHint.Text = "Place a mezz first — bay count uses that wall rectangle.";
                    return;
                }

                input.ApplyLive(
                    input.PlaceColumns,
                    input.PlacePrimaries,
                    input.PlaceSecondaries,
                    input.DrawBasePlates,
                    input.PlaceTopCaps,
                    input.PlaceDecking,
                    input.CutGapBetweenBeams,
                    input.PlaceCleats,
                    input.PlaceTieRods,
                    input.PrimarySection,
                    input.ColumnSection,
                    input.SecondarySection,
                    input.BasePlateSizeMm,
                    TryMm(FflMmBox.Text, out var fflMm) && fflMm > 1d ? fflMm : input.FflMm,
                    TryMm(PrimaryMaxBox.Text, out var pMax) && pMax >= 500d ? pMax : input.PrimaryMaxMm,
                    TryMm(SecondaryMaxBox.Text, out var sMax) && sMax >= 500d ? sMax : input.SecondaryMaxMm);

                var grid = MezzGridCalculator.Build(input);
                BayHint.Text = MezzGridCalculator.FormatBayPreview(grid);
            }
            catch
            {
                BayHint.Text = "Primary / secondary max re-bay the last wall rectangle.";
            }
        }

        private void ScheduleLive()
        {
            // No timer starts while the queue reports that it cannot schedule or while updates are
            // suppressed.
            if (_suppress || !_queue.CanSchedule)
            {
                return;
            }

            if (LiveApply.IsChecked != true)
            {
                return;
            }

            _debounce.Stop();
            _debounce.Start();
        }

        private void OnUpdateNow(object sender, RoutedEventArgs e) => QueueUpdate();

        private void OnClose(object sender, RoutedEventArgs e) => Close();

        private void QueueUpdate()
        {
            // When the queue refuses the post, nothing is sent and the debounce timer is left
            // alone.
            if (!_queue.TryBeginPost())
            {
                return;
            }

            _debounce.Stop();
            var doc = AcApp.DocumentManager.MdiActiveDocument;
            if (doc == null)
            {
                // Without a document nothing is posted, so the busy state is released here so that
                // later updates are not blocked.
                _queue.SetBusy(false);
                return;
            }

            Status.Text = "Updating model…";
            // The trailing space ends the command name as if Enter were pressed; the flags
            // activate the document and do not echo the command.
            doc.SendStringToExecute("APMEZZ3DUPDATE ", true, false, false);
        }

        /// <summary>
        /// Matches the current value case-insensitively after trimming. A non-empty value missing
        /// from the list is inserted at the top, so a stored section outside the catalog stays
        /// selectable. An empty value selects the first item, or nothing if the list is empty.
        /// </summary>
        private static void FillCombo(ComboBox box, IEnumerable<string> items, string current, bool replace = false)
        {
            if (replace || box.Items.Count == 0)
            {
                box.Items.Clear();
                foreach (var item in items)
                {
                    box.Items.Add(item);
                }
            }

            var target = (current ?? "").Trim();
            object match = null;
            foreach (var item in box.Items)
            {
                if (string.Equals(item.ToString(), target, StringComparison.OrdinalIgnoreCase))
                {
                    match = item;
                    break;
                }
            }

            if (target.Length > 0 && match == null)
            {
                box.Items.Insert(0, target);
                match = target;
            }

            box.SelectedItem = match ?? (box.Items.Count > 0 ? box.Items[0] : null);
        }

        /// <summary>
        /// Picks the double item nearest to value, and on ties the earlier one keeps the selection;
        /// 320 selects 300 (delta 20) over 350 (delta 30). Items that are not doubles are skipped,
        /// and with no double items index 0 is selected.
        /// </summary>
        private static void SelectClosest(ComboBox box, double value)
        {
            var best = 0;
            var bestDelta = double.MaxValue;
            for (var i = 0; i < box.Items.Count; i++)
            {
                if (!(box.Items[i] is double mm))
                {
                    continue;
                }

                var delta = Math.Abs(mm - value);
                if (delta < bestDelta)
                {
                    bestDelta = delta;
                    best = i;
                }
            }

            box.SelectedIndex = best;
        }

        private static bool TryMm(string text, out double mm)
        {
            // Commas are removed before parsing, so "1,200" reads as 1200. The invariant culture
            // is tried first, then the current culture, and zero or negative results fail both
            // tries.
            var raw = (text ?? "").Trim().Replace(",", "");
            return (double.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out mm) && mm > 0)
                || (double.TryParse(raw, NumberStyles.Float, CultureInfo.CurrentCulture, out mm) && mm > 0);
        }

        private static string FormatMm(double mm)
        {
            // Values within 0.05 of a whole number print as integers, so 2999.97 gives "3000",
            // while 2999.5 keeps up to two decimals and gives "2999.5".
            return Math.Abs(mm - Math.Round(mm)) < 0.05
                ? Math.Round(mm).ToString("0", CultureInfo.InvariantCulture)
                : mm.ToString("0.##", CultureInfo.InvariantCulture);
        }
    }
}
