/*
 * Runs a single modeless editor, tied to the last stair run stored in the active AutoCAD drawing,
 * that rebuilds that stair as its fields change. ShowFor either reloads and activates the shared
 * window or creates one, and LoadFrom copies the job's input into the text boxes and handrail
 * combos. Edits restart a 450 ms debounce timer; when it fires, or when the user presses Update
 * Now, QueueUpdate validates the fields and sends the GARNEFENUPDATE command to the document.
 * BuildPending clones the stored job and applies the current field values to the clone. SetBusy
 * and the _suppress flag keep programmatic changes and busy periods from scheduling further
 * updates.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using NorbeZa.AdvanceSteel;
using NorbeZa.Calculations;
using NorbeZa.Models;
using NorbeZa.Support;

namespace NorbeZa.UI
{
    public partial class StairLiveWindow : Window
    {
        /// <summary>
        /// The one shared window. It is cleared on Closed only while it still points at this
        /// window, so the next ShowFor creates a fresh one.
        /// </summary>
        private static StairLiveWindow _instance;
        /// <summary>
        /// ScheduleLive restarts this timer on each edit, so a burst of edits produces a single
        /// update 450 ms after the last one.
        /// </summary>
        private readonly DispatcherTimer _debounce = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(450)
        };
        /// <summary>
        /// Gate shared by ScheduleLive, QueueUpdate, BuildPending and SetBusy. Once TryBeginPost
        /// succeeds, QueueUpdate releases it with SetBusy(false) on every validation exit.
        /// </summary>
        private readonly LiveUpdateQueue _queue = new LiveUpdateQueue();
        /// <summary>
        /// Starts true so that events raised by InitializeComponent and by filling the combos
        /// schedule nothing. The constructor clears it as its last step.
        /// </summary>
        private bool _suppress = true;
        /// <summary>
        /// Fallback preset used when a job has none. RefreshHint passes it to the flight-split
        /// calculation.
        /// </summary>
        private string _regulationPreset = "Part M";
        private StairRunKind _runKind;

        public StairLiveWindow()
        {
            // The timer fires once: it stops itself and checks Live Apply again at the moment of
            // firing.
            _debounce.Tick += delegate
            {
                _debounce.Stop();
                if (LiveApply != null && LiveApply.IsChecked == true)
                {
                    QueueUpdate();
                }
            };
            Closed += delegate
            {
                if (ReferenceEquals(_instance, this))
                {
                    _instance = null;
                }
            };

            // Handlers may run during InitializeComponent, before every named element exists,
            // which is why RefreshHint checks FlightHint for null.
            InitializeComponent();
            FillHandrailCombo(HandrailLeftCombo);
            FillHandrailCombo(HandrailRightCombo);
            _suppress = false;
        }

        public static StairLiveWindow ActiveInstance
        {
            get { return _instance; }
        }

        /// <summary>
        /// An already loaded window is reloaded with the new job, shown again if hidden, and
        /// activated. Once a window is closed it no longer counts as loaded, so a new one is
        /// created instead.
        /// </summary>
        public static void ShowFor(StairLastRunJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            if (_instance != null && _instance.IsLoaded)
            {
                _instance.LoadFrom(job);
                if (!_instance.IsVisible)
                {
                    _instance.Show();
                }

                _instance.Activate();
                return;
            }

            StairLiveWindow window = new StairLiveWindow();
            // Assigned before LoadFrom, so ActiveInstance already returns this window while its
            // fields are filled.
            _instance = window;
            window.LoadFrom(job);
            AcadModelessUi.Show(window);
        }

        /// <summary>
        /// Returns null when there is no active document or the drawing has no stored job. Editor
        /// values are applied to a clone, not to the stored job.
        /// </summary>
        public StairLastRunJob BuildPending()
        {
            Autodesk.AutoCAD.ApplicationServices.Document document =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return null;
            }

            StairLastRunJob stored = StairLastRunStore.LoadJob(document);
            if (stored == null)
            {
                return null;
            }

            StairLastRunJob pending = stored.Clone();
            double ffl;
            double width;
            double going;
            double maxRiser;
            double landingLength;
            // A box that fails TryMm (blank, non-numeric, zero or negative) is passed as null. The
            // landing-after text and the handrail selections are passed as they stand.
            string applyNote = pending.ApplyLiveFromEditor(
                TryMm(FflMmBox.Text, out ffl) ? ffl : null,
                TryMm(WidthMmBox.Text, out width) ? width : null,
                TryMm(GoingMmBox.Text, out going) ? going : null,
                TryMm(MaxRiserMmBox.Text, out maxRiser) ? maxRiser : null,
                TryMm(LandingLenMmBox.Text, out landingLength) ? landingLength : null,
                LandingAfterBox.Text,
                ReadHandrail(HandrailLeftCombo),
                ReadHandrail(HandrailRightCombo));

            // The note from applying the values is shown only while no update is in progress, so
            // it does not overwrite the progress status.
            if (!string.IsNullOrWhiteSpace(applyNote) && !_queue.Busy)
            {
                Status.Text = applyNote;
            }

            return pending;
        }

        /// <summary>
        /// While busy, the whole window is disabled. On release, _suppress stays true until the
        /// dispatcher reaches Background priority, so events raised while controls re-enable are
        /// ignored and do not trigger another rebuild.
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
                Dispatcher.BeginInvoke(new Func<bool>(delegate { return _suppress = false; }), DispatcherPriority.Background);
            }

            if (!string.IsNullOrWhiteSpace(status))
            {
                Status.Text = status;
            }
        }

        /// <summary>
        /// The finally block clears _suppress even if filling a field throws. The preset and run
        /// kind are set first because RefreshHint reads them.
        /// </summary>
        public void LoadFrom(StairLastRunJob job)
        {
            if (job == null)
            {
                throw new ArgumentNullException("job");
            }

            _suppress = true;
            try
            {
                StairInput input = job.Input;
                _regulationPreset = string.IsNullOrWhiteSpace(input.RegulationPreset)
                    ? "Part M"
                    : input.RegulationPreset;
                _runKind = input.RunKind;

                FflMmBox.Text = FormatMm(input.FloorToFloorHeightMm);
                WidthMmBox.Text = FormatMm(input.StairWidthMm);
                GoingMmBox.Text = FormatMm(input.PreferredGoingMm);
                MaxRiserMmBox.Text = FormatMm(input.MaximumRiserMm);
                LandingLenMmBox.Text = FormatMm(input.LandingLengthMm);
                // A null or non-positive riser number shows as blank, meaning auto; 7 shows as
                // "7".
                LandingAfterBox.Text = input.LandingAfterRiser.HasValue && input.LandingAfterRiser.Value > 0
                    ? input.LandingAfterRiser.Value.ToString(CultureInfo.InvariantCulture)
                    : "";

                SelectHandrail(HandrailLeftCombo, input.HandrailLeft);
                SelectHandrail(HandrailRightCombo, input.HandrailRight);

                RefreshHint();
                Status.Text = "Linked (" + FormatRunKind(input.RunKind) + "). Change FFL, landing after riser, or LH/RH handrail to rebuild the last stair.";
            }
            finally
            {
                _suppress = false;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            WpfWindowPlacement.EnsureOnScreen(this);
        }

        private void OnLiveCombo(object sender, SelectionChangedEventArgs e)
        {
            ScheduleLive();
        }

        private void OnLiveTextCommit(object sender, RoutedEventArgs e)
        {
            ScheduleLive();
        }

        /// <summary>
        /// Only Return is handled. Marking it handled and moving focus to the next control commits
        /// the box, then the debounce is restarted.
        /// </summary>
        private void OnLiveTextKey(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
            {
                return;
            }

            e.Handled = true;
            TextBox box = sender as TextBox;
            if (box != null)
            {
                box.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
            }

            ScheduleLive();
        }

        private void OnHintTextChanged(object sender, TextChangedEventArgs e)
        {
            RefreshHint();
        }

        /// <summary>
        /// Builds a StairInput from the boxes, using defaults of 1000, 250, 170 and 1000 mm for
        /// unparseable values, then computes the riser count and flight plan. Landing-after text
        /// that fails to parse leaves the override unset, so the preview shows the auto split. Any
        /// exception leaves the fallback text in the hint.
        /// </summary>
        private void RefreshHint()
        {
            if (FlightHint == null)
            {
                return;
            }

            try
            {
                double ffl;
                if (!TryMm(FflMmBox.Text, out ffl) || ffl <= 0.0)
                {
                    FlightHint.Text = "Enter FFL (floor-to-floor height, mm). Insertion Z stays the picked lower floor.";
                    return;
                }

                double width;
                double going;
                double maxRiser;
                double landingLen;

                StairInput input = new StairInput
                {
                    FloorToFloorHeightMm = ffl,
                    StairWidthMm = TryMm(WidthMmBox.Text, out width) ? width : 1000.0,
                    PreferredGoingMm = TryMm(GoingMmBox.Text, out going) ? going : 250.0,
                    MaximumRiserMm = TryMm(MaxRiserMmBox.Text, out maxRiser) ? maxRiser : 170.0,
                    LandingLengthMm = TryMm(LandingLenMmBox.Text, out landingLen) ? landingLen : 1000.0,
                    RegulationPreset = _regulationPreset,
                    RunKind = _runKind
                };

                int? landingAfter;
                bool blank;
                string error;
                if (StairLastRunJob.TryParseLandingAfter(LandingAfterBox.Text, out landingAfter, out blank, out error))
                {
                    input.LandingAfterRiser = blank ? null : landingAfter;
                }

                StairGeometry geom = StairCalculator.Calculate(input);
                int maxPerFlight = FlightSplitCalculator.GetMaxRisersPerFlight(input.RegulationPreset);
                FlightPlan plan = FlightSplitCalculator.Resolve(input, geom.NumberOfRisers, maxPerFlight);

                string landingNote;
                // A landing note is given only for exactly two flights. It is labelled override
                // when a positive riser number was entered.
                if (plan.FlightCount != 2)
                {
                    landingNote = "no intermediate landing (single flight or 3+ flights)";
                }
                else
                {
                    landingNote = input.LandingAfterRiser.HasValue && input.LandingAfterRiser.Value > 0
                        ? "landing after riser " + plan.LandingAfterRiser + " (override)"
                        : "landing after riser " + plan.LandingAfterRiser + " (auto)";
                }

                // Risers are formatted with "0.#" in the current culture, so 2700 mm over 16
                // risers shows 168.8 mm.
                FlightHint.Text = geom.NumberOfRisers + " risers × " + geom.ActualRiserHeightMm.ToString("0.#") + " mm  ·  flights " + plan.Summary + "  ·  " + landingNote + ".";
            }
            catch
            {
                FlightHint.Text = "Blank landing after = auto balanced flights.";
            }
        }

        /// <summary>
        /// Turning Live Apply on schedules an update from the current values; turning it off stops
        /// any pending tick.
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

        /// <summary>
        /// Nothing is scheduled during suppression, while the queue refuses, or with Live Apply
        /// off. Stop followed by Start restarts the full interval.
        /// </summary>
        private void ScheduleLive()
        {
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

        private void OnUpdateNow(object sender, RoutedEventArgs e)
        {
            QueueUpdate();
        }

        private void OnClose(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// The gate is claimed first, and the debounce is stopped so a pending tick cannot post a
        /// second update. FFL, landing-after text and handrails are checked in that order.
        /// </summary>
        private void QueueUpdate()
        {
            if (!_queue.TryBeginPost())
            {
                return;
            }

            _debounce.Stop();

            double ffl;
            if (!TryMm(FflMmBox.Text, out ffl))
            {
                _queue.SetBusy(false);
                Status.Text = "FFL must be a number greater than zero.";
                return;
            }

            string landingError;
            int? landingAfter;
            bool landingBlank;
            if (!StairLastRunJob.TryParseLandingAfter(LandingAfterBox.Text, out landingAfter, out landingBlank, out landingError))
            {
                _queue.SetBusy(false);
                Status.Text = landingError;
                return;
            }

            HandrailMountKind? left = ReadHandrail(HandrailLeftCombo);
            HandrailMountKind? right = ReadHandrail(HandrailRightCombo);
            // A null selection is compared as the enum's default value. The check fails only when
            // both sides read as None.
            if (left.GetValueOrDefault() == HandrailMountKind.None && right.GetValueOrDefault() == HandrailMountKind.None)
            {
                _queue.SetBusy(false);
                Status.Text = "At least one handrail side must be selected (LH or RH).";
                return;
            }

            Autodesk.AutoCAD.ApplicationServices.Document document =
                Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            // With no active document, the gate is released and no message is shown.
            if (document == null)
            {
                _queue.SetBusy(false);
                return;
            }

            Status.Text = "Updating model…";
            // The trailing space ends the command on the AutoCAD command line, the same as
            // pressing Enter.
            document.SendStringToExecute("GARNEFENUPDATE ", true, false, false);
        }

        /// <summary>
        /// Item order sets the default: index 0 selects side mount.
        /// </summary>
        private static void FillHandrailCombo(ComboBox box)
        {
            box.Items.Clear();
            box.Items.Add(new ComboBoxItem { Content = "Side mount (posts + rail inboard)", Tag = HandrailMountKind.SideMount });
            box.Items.Add(new ComboBoxItem { Content = "Top mount (posts + rail on posts)", Tag = HandrailMountKind.TopMount });
            box.Items.Add(new ComboBoxItem { Content = "Wall mount (brackets)", Tag = HandrailMountKind.WallMount });
            box.Items.Add(new ComboBoxItem { Content = "None", Tag = HandrailMountKind.None });
            box.SelectedIndex = 0;
        }

        /// <summary>
        /// An unmatched kind falls back to index 0, side mount.
        /// </summary>
        private static void SelectHandrail(ComboBox box, HandrailMountKind kind)
        {
            for (int i = 0; i < box.Items.Count; i++)
            {
                ComboBoxItem item = box.Items[i] as ComboBoxItem;
                if (item != null && item.Tag is HandrailMountKind && (HandrailMountKind)item.Tag == kind)
                {
                    box.SelectedIndex = i;
                    return;
                }
            }

            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Null when nothing is selected or the item's tag is not a HandrailMountKind.
        /// </summary>
        private static HandrailMountKind? ReadHandrail(ComboBox box)
        {
            ComboBoxItem item = box.SelectedItem as ComboBoxItem;
            return item != null && item.Tag is HandrailMountKind ? (HandrailMountKind?)item.Tag : null;
        }

        /// <summary>
        /// Commas are stripped as thousands separators before parsing, so " 2,700 " parses to 2700.
        /// The invariant culture is tried first, then the current culture, and both attempts
        /// require a result greater than zero.
        /// </summary>
        private static bool TryMm(string text, out double mm)
        {
            string value = (text ?? "").Trim().Replace(",", "");
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out mm) && mm > 0.0
                || double.TryParse(value, NumberStyles.Float, CultureInfo.CurrentCulture, out mm) && mm > 0.0;
        }

        /// <summary>
        /// Values within 0.05 of a whole number are rounded, so 2699.97 gives "2700". Others keep
        /// up to two decimals, so 1234.567 gives "1234.57".
        /// </summary>
        private static string FormatMm(double mm)
        {
            if (Math.Abs(mm - Math.Round(mm)) < 0.05)
            {
                return Math.Round(mm).ToString("0", CultureInfo.InvariantCulture);
            }

            return mm.ToString("0.##", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only L and U shapes have labels; any other kind reads as straight.
        /// </summary>
        private static string FormatRunKind(StairRunKind kind)
        {
            switch (kind)
            {
                case StairRunKind.LShape:
                    return "L-shape";
                case StairRunKind.UShape:
                    return "U-shape";
                default:
                    return "straight";
            }
        }
    }
}
