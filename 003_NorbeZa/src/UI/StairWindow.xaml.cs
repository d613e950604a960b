/*
 * Drives a stair sizing dialog. It reads sizing, preset, handrail, beam and turn choices from the
 * form and runs them through the stair, flight-split and regulation calculators. It then shows the
 * results, a nosing summary and a plan preview. Edits trigger a quiet live recalculation that
 * disables Create in Model and clears the regulation panel, so only the check in
 * CreateButton_Click, which announces results and shows a PASS/FAIL popup, enables it again.
 * Create in Model recalculates, applies the preset's blocking rule or asks to confirm a failing
 * Custom stair, stores the accepted results, hides the window and raises RequestCreateInModel. The
 * landing-after-riser box switches between auto mode, which the plan fills in, and manual mode,
 * which overrides the split.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using NorbeZa.Calculations;
using NorbeZa.Configuration;
using NorbeZa.Models;

namespace NorbeZa.UI
{
    public partial class StairWindow : Window
    {
        /// <summary>
        /// Loaded once in the constructor from DefaultsLoader. _defaults seeds the sizing boxes and
        /// preset. _sections seeds tread length, post centres, beam and head fixing, and gives the
        /// nosing strip width used in TryCalculate.
        /// </summary>
        private readonly StairDefaults _defaults;
        private readonly SectionDefaults _sections;
        /// <summary>
        /// Rule sets keyed by preset name. TryCalculate finds the active preset's set through
        /// DefaultsLoader.GetRegulationRuleSet and reads the "Part M" entry directly as the
        /// reference set for Custom stair checks.
        /// </summary>
        private readonly IReadOnlyDictionary<string, RegulationRuleSet> _regulationRules;
        /// <summary>
        /// Fixed for the window's life. It picks the title and hint text and whether the turn-hand
        /// picker shows, and it is copied into every StairInput.
        /// </summary>
        private readonly StairRunKind _runKind;
        /// <summary>
        /// True while code writes the landing-after-riser box, so its TextChanged handler neither
        /// switches to manual mode nor schedules a recalculation for a value the code produced
        /// itself.
        /// </summary>
        private bool _suppressLandingAfterEvents;
        /// <summary>
        /// Reentrancy guard for TryCalculate. It is set for the whole calculation and cleared in
        /// its finally block, and CreateButton_ClickCore checks it before touching the Create
        /// button.
        /// </summary>
        private bool _isCalculating;
        /// <summary>
        /// Records that the landing box changed while a calculation was running. The finally block
        /// of TryCalculate turns it into one debounced recalculation, so the edit is not dropped.
        /// </summary>
        private bool _recalcPending;
        /// <summary>
        /// One-shot debounce timer used by the landing box and by replayed edits. Each
        /// ScheduleLiveRecalc restarts it, so typing yields one calculation 280 ms after the last
        /// change.
        /// </summary>
        private readonly DispatcherTimer _liveRecalcTimer;

        /// <summary>Valid input accepted for Create in Model.</summary>
        public StairInput? AcceptedInput { get; private set; }

        /// <summary>Geometry accepted for Create in Model — used by the 3D model step.</summary>
        public StairGeometry? AcceptedGeometry { get; private set; }

        /// <summary>Regulation check result (PASS / FAIL).</summary>
        public RegulationCheckResult? AcceptedRegulation { get; private set; }

        /// <summary>Set when the user clicks Create in Model (model step runs after this dialog closes).</summary>
        public bool CreateInModelRequested { get; private set; }

        /// <summary>Raised after this dialog hides, when the user requested 3D creation.</summary>
        public event EventHandler? RequestCreateInModel;

        /// <summary>
        /// Parameterless form for a straight run; all setup happens in the run-kind constructor.
        /// </summary>
        public StairWindow()
            : this(StairRunKind.Straight)
        {
        }

        /// <summary>
        /// True when the landing-after-riser box is blank or was filled by code, meaning the flight
        /// split is chosen automatically. It becomes false once the user types a non-blank value.
        /// While it is true, TryBuildInput and TryCalculate pass null as LandingAfterRiser.
        /// </summary>
        private bool _landingAfterAuto = true;

        public StairWindow(StairRunKind runKind)
        {
            // Stored first because ApplyMacroChrome and every TryBuildInput read it.
            _runKind = runKind;
            InitializeComponent();
            _defaults = DefaultsLoader.LoadStairDefaults();
            _sections = DefaultsLoader.LoadSectionDefaults();
            _regulationRules = DefaultsLoader.LoadRegulationRules();

            _liveRecalcTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(280)
            };
            // Stopping inside the tick makes each start produce a single calculation; otherwise
            // the timer would keep firing every 280 ms.
            _liveRecalcTimer.Tick += (_, _) =>
            {
                _liveRecalcTimer.Stop();
                RunLiveCalculate();
            };

            // The form is filled before WireLiveRecalcHandlers attaches its handlers, so setting
            // boxes and combos here fires none of them. The first calculation is left to the
            // Loaded callback below.
            LoadDefaultsIntoUi();
            ApplyMacroChrome();
            WireLiveRecalcHandlers();

            // Queued at ApplicationIdle so the first live calculation runs after the window has
            // loaded and the dispatcher is idle, not inside the constructor.
            Loaded += (_, _) => Dispatcher.BeginInvoke(
                new Action(RunLiveCalculate),
                System.Windows.Threading.DispatcherPriority.ApplicationIdle);
        }

        /// <summary>
        /// Copies defaults into the form. Tread length and post centres fall back to 200 and 1400
        /// when the section defaults are zero or negative; for example, a TopTreadLengthMm of 0
        /// shows "200". The landing box starts blank, so the split begins in auto mode.
        /// </summary>
        private void LoadDefaultsIntoUi()
        {
            FloorToFloorTextBox.Text = FormatNumber(_defaults.FloorToFloorHeightMm);
            StairWidthTextBox.Text = FormatNumber(_defaults.StairWidthMm);
            PreferredGoingTextBox.Text = FormatNumber(_defaults.PreferredGoingMm);
            MaximumRiserTextBox.Text = FormatNumber(_defaults.MaximumRiserMm);
            LandingLengthTextBox.Text = FormatNumber(_defaults.LandingLengthMm);
            TopTreadLengthTextBox.Text = FormatNumber(_sections.TopTreadLengthMm > 0
                ? _sections.TopTreadLengthMm
                : 200);
            HandrailPostMaxCentresTextBox.Text = FormatNumber(_sections.HandrailPostMaxCentresMm > 0
                ? _sections.HandrailPostMaxCentresMm
                : 1400);

            _suppressLandingAfterEvents = true;
            LandingAfterRiserTextBox.Text = string.Empty;
            _suppressLandingAfterEvents = false;
            _landingAfterAuto = true;

            // The handrail hint is built after both handrail combos are filled, because it reads
            // their selections; the regulation panel then shows its placeholder until a check
            // runs.
            FillStairTypeCombo(_defaults.RegulationPreset);
            FillHandrailSideCombo(HandrailLeftComboBox, HandrailMountKind.SideMount);
            FillHandrailSideCombo(HandrailRightComboBox, HandrailMountKind.SideMount);
            FillMezzUbCombo();
            FillMezzHeadFixingCombo(_sections.MezzHeadFixing);
            FillTurnHandCombo();
            UpdateHandrailHint();
            ClearRegulationUntilTest();
        }

        /// <summary>
        /// Sets the window text for the run kind. Only L-shape and U-shape runs show the turn-hand
        /// picker. Straight and any other kind take the default arm of the switch.
        /// </summary>
        private void ApplyMacroChrome()
        {
            var showTurn = _runKind == StairRunKind.LShape || _runKind == StairRunKind.UShape;
            TurnHandLabel.Visibility = showTurn ? Visibility.Visible : Visibility.Collapsed;
            TurnHandComboBox.Visibility = showTurn ? Visibility.Visible : Visibility.Collapsed;

            var (title, product, hint, exTitle) = _runKind switch
            {
                StairRunKind.LShape => (
                    "DaldeVex Design — L-shape stair",
                    "L-shape stair",
                    "Quarter-turn NORLATRA stair. Choose LH or RH. Landing after riser sets the landing height. Press Test (regulation check), then Create in Model.",
                    "L-shape — plan (flights + landing + turn)"),
                StairRunKind.UShape => (
                    "DaldeVex Design — U-shape stair",
                    "U-shape stair",
                    "Switchback NORLATRA stair. Choose left or right at the platform. Press Test, then Create in Model (pick start + uphill direction).",
                    "U-shape — plan (flights + landings + turn)"),
                _ => (
                    "DaldeVex Design — NORLATRA spec stair",
                    "NORLATRA spec stair",
                    "Company NORLATRA spec. Press Test to check PASS/FAIL and refresh the plan (risers + landings). Create in Model: pick start, then uphill direction.",
                    "NORLATRA spec stair — plan (flights + landings)")
            };

            Title = title;
            HeaderBrand.ProductTitle = product;
            HeaderBrand.Hint = hint;
            StairExample.Title = exTitle;
        }

        /// <summary>
        /// Falls back to Left when nothing tagged is selected, which is also what FillTurnHandCombo
        /// selects first. For a straight run the combo is hidden but still filled, so Left is
        /// passed.
        /// </summary>
        private StairTurnHand ReadTurnHand()
        {
            if (TurnHandComboBox.SelectedItem is ComboBoxItem item && item.Tag is StairTurnHand hand)
                return hand;
            return StairTurnHand.Left;
        }

        /// <summary>
        /// Three presets whose tags are the keys used everywhere else: "Part M", "Part K" and
        /// "Company", the last shown to the user as Custom stair.
        /// </summary>
        private void FillStairTypeCombo(string selectedKey)
        {
            RegulationPresetComboBox.Items.Clear();
            RegulationPresetComboBox.Items.Add(new ComboBoxItem { Content = "Part M stair", Tag = "Part M" });
            RegulationPresetComboBox.Items.Add(new ComboBoxItem { Content = "Part K stair", Tag = "Part K" });
            RegulationPresetComboBox.Items.Add(new ComboBoxItem { Content = "Custom stair", Tag = "Company" });

            SelectStairType(selectedKey);
        }

        /// <summary>
        /// Maps any stored key onto one of the three tags. Blank becomes "Part M", and keys that
        /// RegulationValidator treats as a company override become "Company". Keys that start with
        /// "Part K" in any case become "Part K", and everything else becomes "Part M". For example,
        /// " part k " trims and selects the Part K item, while "Part B" selects Part M.
        /// </summary>
        private void SelectStairType(string key)
        {
            var normalized = string.IsNullOrWhiteSpace(key)
                ? "Part M"
                : key.Trim();

            if (RegulationValidator.IsCompanyOverride(normalized))
                normalized = "Company";
            else if (normalized.StartsWith("Part K", StringComparison.OrdinalIgnoreCase))
                normalized = "Part K";
            else
                normalized = "Part M";

            // Matches tags case-insensitively and skips items without a string tag. If nothing
            // matches, index 0 is selected, which is the Part M item as FillStairTypeCombo fills
            // it.
            for (var i = 0; i < RegulationPresetComboBox.Items.Count; i++)
            {
                if (RegulationPresetComboBox.Items[i] is not ComboBoxItem item
                    || item.Tag is not string tag)
                    continue;

                if (tag.Equals(normalized, StringComparison.OrdinalIgnoreCase))
                {
                    RegulationPresetComboBox.SelectedIndex = i;
                    return;
                }
            }

            RegulationPresetComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the selected tag, or "Part M" when nothing usable is selected, so TryBuildInput
        /// always gets a preset key.
        /// </summary>
        private string ReadRegulationPresetKey()
        {
            if (RegulationPresetComboBox.SelectedItem is ComboBoxItem item
                && item.Tag is string tag
                && !string.IsNullOrWhiteSpace(tag))
            {
                return tag;
            }

            return "Part M";
        }

        /// <summary>
        /// Resets the regulation panel to its placeholder in a muted colour. RunLiveCalculate calls
        /// this on every edit, so a shown result never outlives the inputs it was computed for.
        /// </summary>
        private void ClearRegulationUntilTest()
        {
            RegulationSummaryTextBlock.Text = "Press Test to check.";
            RegulationSummaryTextBlock.Foreground = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            RegulationDetailsTextBlock.Text = string.Empty;
        }

        /// <summary>
        /// Lists the catalogue options, then selects the configured designation. The catalogue's
        /// own entry for the resolved designation is preferred, so selection matches an item in the
        /// list. If nothing ends up selected, the first option is taken when any exist.
        /// </summary>
        private void FillMezzUbCombo()
        {
            MezzUbComboBox.Items.Clear();
            foreach (var option in MezzUbCatalog.Options)
                MezzUbComboBox.Items.Add(option);

            var resolved = MezzUbCatalog.Resolve(_sections.MezzUbDesignation);
            MezzUbComboBox.SelectedItem =
                MezzUbCatalog.Find(resolved.Designation) ?? resolved;
            if (MezzUbComboBox.SelectedItem == null && MezzUbComboBox.Items.Count > 0)
                MezzUbComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Adds two fixings tagged with MezzHeadFixingKind. The configured string is parsed and
        /// then selected, with index 0 (welded/bolted) as the fallback.
        /// </summary>
        private void FillMezzHeadFixingCombo(string selectedKey)
        {
            MezzHeadFixingComboBox.Items.Clear();
            MezzHeadFixingComboBox.Items.Add(new ComboBoxItem
            {
                Content = "Welded / bolted (shop weld CLT + M16 to UB)",
                Tag = MezzHeadFixingKind.WeldedBolted
            });
            MezzHeadFixingComboBox.Items.Add(new ComboBoxItem
            {
                Content = "Bolted / bolted (M16 to stringer + M16 to UB)",
                Tag = MezzHeadFixingKind.BoltedBolted
            });

            var kind = ParseMezzHeadFixing(selectedKey);
            SelectMezzHeadFixing(kind);
        }

        /// <summary>
        /// Accepts "BoltedBolted" or "Bolted / bolted" in any case. Anything else, including blank
        /// or null, gives WeldedBolted.
        /// </summary>
        private static MezzHeadFixingKind ParseMezzHeadFixing(string value)
        {
            if (string.Equals(value, "BoltedBolted", StringComparison.OrdinalIgnoreCase)
                || string.Equals(value, "Bolted / bolted", StringComparison.OrdinalIgnoreCase))
                return MezzHeadFixingKind.BoltedBolted;

            return MezzHeadFixingKind.WeldedBolted;
        }

        private void SelectMezzHeadFixing(MezzHeadFixingKind kind)
        {
            for (var i = 0; i < MezzHeadFixingComboBox.Items.Count; i++)
            {
                if (MezzHeadFixingComboBox.Items[i] is ComboBoxItem item
                    && item.Tag is MezzHeadFixingKind option
                    && option == kind)
                {
                    MezzHeadFixingComboBox.SelectedIndex = i;
                    return;
                }
            }

            MezzHeadFixingComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Defaults to WeldedBolted, matching ParseMezzHeadFixing, when no tagged item is selected.
        /// </summary>
        private MezzHeadFixingKind ReadMezzHeadFixing()
        {
            if (MezzHeadFixingComboBox.SelectedItem is ComboBoxItem item
                && item.Tag is MezzHeadFixingKind kind)
                return kind;

            return MezzHeadFixingKind.WeldedBolted;
        }

        /// <summary>
        /// Static so it can fill either side's combo. Both sides get the same four mount kinds and
        /// select the requested one, falling back to the first item.
        /// </summary>
        private static void FillHandrailSideCombo(ComboBox box, HandrailMountKind selected)
        {
            box.Items.Clear();
            box.Items.Add(new ComboBoxItem { Content = "Side mount (posts + rail inboard)", Tag = HandrailMountKind.SideMount });
            box.Items.Add(new ComboBoxItem { Content = "Top mount (posts + rail on posts)", Tag = HandrailMountKind.TopMount });
            box.Items.Add(new ComboBoxItem { Content = "Wall mount (brackets)", Tag = HandrailMountKind.WallMount });
            box.Items.Add(new ComboBoxItem { Content = "None", Tag = HandrailMountKind.None });
            SelectHandrailKind(box, selected);
        }

        private static void SelectHandrailKind(ComboBox box, HandrailMountKind kind)
        {
            for (var i = 0; i < box.Items.Count; i++)
            {
                if (box.Items[i] is ComboBoxItem item && item.Tag is HandrailMountKind option && option == kind)
                {
                    box.SelectedIndex = i;
                    return;
                }
            }

            box.SelectedIndex = 0;
        }

        /// <summary>
        /// Attaches the live-recalculation handlers. The landing box recalculates on a debounce
        /// while typing and at once on focus loss or Enter. The sizing boxes recalculate only on
        /// focus loss or Enter, and the combos on selection. Every path ends in RunLiveCalculate,
        /// which disables Create until the check runs again.
        /// </summary>
        private void WireLiveRecalcHandlers()
        {
            LandingAfterRiserTextBox.TextChanged += (_, _) =>
            {
                // Ignores writes made by the code itself (see _suppressLandingAfterEvents).
                if (_suppressLandingAfterEvents)
                    return;

                var trimmed = LandingAfterRiserTextBox.Text?.Trim() ?? string.Empty;
                // Blank text returns the split to auto. Any other text, even one that later fails
                // to parse, puts it in manual mode.
                _landingAfterAuto = string.IsNullOrEmpty(trimmed);

                // A calculation is running, so the change is only remembered; TryCalculate's
                // finally block schedules the recalculation.
                if (_isCalculating)
                {
                    _recalcPending = true;
                    return;
                }

                ScheduleLiveRecalc();
            };

            // Focus loss and Enter skip the timer and calculate at once. Enter is marked handled
            // after the calculation.
            LandingAfterRiserTextBox.LostFocus += (_, _) => RunLiveCalculate();
            LandingAfterRiserTextBox.KeyDown += (_, e) =>
            {
                if (e.Key == System.Windows.Input.Key.Enter)
                {
                    RunLiveCalculate();
                    e.Handled = true;
                }
            };

            // These boxes are not recalculated on each keystroke; the shared handlers below run on
            // focus loss or Enter.
            var sizingBoxes = new[]
            {
                FloorToFloorTextBox,
                StairWidthTextBox,
                PreferredGoingTextBox,
                LandingLengthTextBox,
                MaximumRiserTextBox,
                TopTreadLengthTextBox
            };

            foreach (var box in sizingBoxes)
            {
                box.LostFocus += OnSizingFieldChanged;
                box.KeyDown += OnSizingFieldKeyDown;
            }

            HandrailPostMaxCentresTextBox.LostFocus += OnSizingFieldChanged;
            HandrailPostMaxCentresTextBox.KeyDown += OnSizingFieldKeyDown;

            // A different preset can change the maximum risers per flight, so a typed landing
            // position is reset to auto before recalculating.
            RegulationPresetComboBox.SelectionChanged += (_, _) =>
            {
                ClearLandingAfterBoxKeepingAuto();
                RunLiveCalculate();
            };

            // The hint is updated first, so it shows the new selection even if the calculation
            // then fails.
            HandrailLeftComboBox.SelectionChanged += (_, _) =>
            {
                UpdateHandrailHint();
                RunLiveCalculate();
            };

            HandrailRightComboBox.SelectionChanged += (_, _) =>
            {
                UpdateHandrailHint();
                RunLiveCalculate();
            };

            TurnHandComboBox.SelectionChanged += (_, _) => RunLiveCalculate();
        }

        /// <summary>
        /// Builds the hint text from the current left and right mount kinds through
        /// HandrailSupport.FormatHint.
        /// </summary>
        private void UpdateHandrailHint()
        {
            HandrailHintTextBlock.Text = HandrailSupport.FormatHint(
                ReadHandrailLeft(),
                ReadHandrailRight());
        }

        /// <summary>
        /// Both side readers default to SideMount when no tagged item is selected, matching what
        /// LoadDefaultsIntoUi selects.
        /// </summary>
        private HandrailMountKind ReadHandrailLeft()
        {
            if (HandrailLeftComboBox.SelectedItem is ComboBoxItem item && item.Tag is HandrailMountKind kind)
                return kind;

            return HandrailMountKind.SideMount;
        }

        private HandrailMountKind ReadHandrailRight()
        {
            if (HandrailRightComboBox.SelectedItem is ComboBoxItem item && item.Tag is HandrailMountKind kind)
                return kind;

            return HandrailMountKind.SideMount;
        }

        /// <summary>
        /// Left is selected first, so ReadTurnHand returns Left until the user changes it.
        /// </summary>
        private void FillTurnHandCombo()
        {
            TurnHandComboBox.Items.Clear();
            TurnHandComboBox.Items.Add(new ComboBoxItem
            {
                Content = "LH stair (turn left going up)",
                Tag = StairTurnHand.Left
            });
            TurnHandComboBox.Items.Add(new ComboBoxItem
            {
                Content = "RH stair (turn right going up)",
                Tag = StairTurnHand.Right
            });
            TurnHandComboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Floor-to-floor height and maximum riser feed the riser count, so a landing position
        /// typed for the old count is cleared back to auto. Edits to the other boxes keep it.
        /// </summary>
        private void OnSizingFieldChanged(object sender, RoutedEventArgs e)
        {
            if (sender == FloorToFloorTextBox || sender == MaximumRiserTextBox)
                ClearLandingAfterBoxKeepingAuto();

            RunLiveCalculate();
        }

        /// <summary>
        /// Applies the same rule as OnSizingFieldChanged, but only for Enter; other keys pass
        /// through untouched.
        /// </summary>
        private void OnSizingFieldKeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key != System.Windows.Input.Key.Enter)
                return;

            if (sender == FloorToFloorTextBox || sender == MaximumRiserTextBox)
                ClearLandingAfterBoxKeepingAuto();

            RunLiveCalculate();
            e.Handled = true;
        }

        /// <summary>
        /// Clears the box under the suppression flag so TextChanged does nothing, then sets auto
        /// mode explicitly.
        /// </summary>
        private void ClearLandingAfterBoxKeepingAuto()
        {
            _suppressLandingAfterEvents = true;
            LandingAfterRiserTextBox.Text = string.Empty;
            _suppressLandingAfterEvents = false;
            _landingAfterAuto = true;
        }

        /// <summary>
        /// Stop then Start restarts the interval. For example, changes at 0, 150 and 300 ms produce
        /// one calculation at about 580 ms.
        /// </summary>
        private void ScheduleLiveRecalc()
        {
            _liveRecalcTimer.Stop();
            _liveRecalcTimer.Start();
        }

        /// <summary>
        /// Quiet recalculation after an edit. Create is disabled, the regulation panel reset and
        /// the plan preview cleared before TryCalculate runs without announcing. The results and
        /// nosing summary update, but no regulation text or preview is shown. The catch is a
        /// backstop for exceptions outside TryCalculate's own handling.
        /// </summary>
        private void RunLiveCalculate()
        {
            try
            {
                CreateInModelButton.IsEnabled = false;
                ClearRegulationUntilTest();
                StairExample.ClearStair();
                TryCalculate(
                    out _,
                    out _,
                    out _,
                    out _,
                    announceRegulation: false);
            }
            catch (Exception ex)
            {
                CreateInModelButton.IsEnabled = false;
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
                StatusTextBlock.Text = "Calculation failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Wraps the check so any exception disables Create and shows its message in the status
        /// line.
        /// </summary>
        private void CreateButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                CreateButton_ClickCore();
            }
            catch (Exception ex)
            {
                CreateInModelButton.IsEnabled = false;
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
                StatusTextBlock.Text = "Calculation failed: " + ex.Message;
            }
        }

        /// <summary>
        /// Runs the calculation with announcements, shows the PASS/FAIL popup, then decides whether
        /// Create in Model is enabled. If TryCalculate returns false it has already written its
        /// error, and Create stays disabled because it was turned off just before.
        /// </summary>
        private void CreateButton_ClickCore()
        {
            if (_isCalculating)
                return;

            CreateInModelButton.IsEnabled = false;

            if (!TryCalculate(
                out _,
                out var geometry,
                out var regulationCheck,
                out var flightsOk,
                announceRegulation: true))
            {
                return;
            }

            // Shown whenever the calculation finished, even when the flight split is invalid; the
            // status line below gives the reason Create is blocked.
            ShowPassFailPopup(regulationCheck);

            var preset = ReadRegulationPresetKey();
            var enforce = RegulationValidator.EnforcesBuildingRegulations(preset);
            // Create needs a valid flight split. Beyond that, Custom stair always allows Create,
            // and the Part M and Part K presets allow it only on PASS.
            var createAllowed = flightsOk && (enforce
                ? regulationCheck.Passed
                : true);

            CreateInModelButton.IsEnabled = createAllowed;

            // Status messages are tried in order: an invalid flight split, then a preset that
            // blocks on this result, then Custom stair's information-only outcome, then plain
            // success.
            if (!flightsOk)
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
                StatusTextBlock.Text =
                    "Create in Model is BLOCKED — fix Landing after riser so each flight is within max risers.";
                return;
            }

            // BlocksCreate decides from the preset and the check together. The names of the failed
            // rules are joined with "; " for the message.
            if (RegulationValidator.BlocksCreate(preset, regulationCheck))
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
                var failed = string.Join("; ", regulationCheck.FailedRules.Select(r => r.RuleName));
                StatusTextBlock.Text =
                    $"{regulationCheck.Headline}. " +
                    $"Create in Model is BLOCKED. Failed: {failed}. Tell the customer, adjust inputs until PASS, or switch to Custom stair.";
                return;
            }

            // Custom stair: Create is already enabled here, and the status only reports whether
            // the Part M reference checks passed.
            if (!enforce)
            {
                StatusTextBlock.Foreground = regulationCheck.Passed
                    ? System.Windows.Media.Brushes.DarkGreen
                    : System.Windows.Media.Brushes.DarkRed;
                StatusTextBlock.Text = regulationCheck.Passed
                    ? "Custom stair. Checks PASS (info vs Part M). Create in Model allowed."
                    : regulationCheck.Headline +
                      " (info). Create in Model allowed as Custom stair — NOT Building Regs compliant.";
                return;
            }

            StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkGreen;
            StatusTextBlock.Text =
                $"Calculation successful — {regulationCheck.Summary}. Create in Model is available.";
        }

        /// <summary>
        /// Recomputes from the current form instead of trusting the last check, so the accepted
        /// values match what is on screen. A refused calculation or an invalid flight split returns
        /// without a new message.
        /// </summary>
        private void CreateInModelButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryCalculate(
                out var input,
                out var geometry,
                out var regulationCheck,
                out var flightsOk,
                announceRegulation: false)
                || !flightsOk)
            {
                return;
            }

            // The preset's blocking rule is applied again, and Create is disabled when it blocks.
            if (RegulationValidator.BlocksCreate(input.RegulationPreset, regulationCheck))
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
                var failed = string.Join("; ", regulationCheck.FailedRules.Select(r => r.RuleName));
                StatusTextBlock.Text =
                    $"Cannot create in model — {regulationCheck.Headline}. Failed: {failed}. " +
                    "Fix the failing rules, or use Custom stair.";
                CreateInModelButton.IsEnabled = false;
                return;
            }

            // A failing Custom stair needs explicit confirmation. The dialog lists each failed
            // rule with its detail and defaults to No, and any answer other than Yes cancels.
            if (regulationCheck.IsCompanyOverride && !regulationCheck.Passed)
            {
                var failed = string.Join(
                    Environment.NewLine,
                    regulationCheck.FailedRules.Select(r => "• " + r.RuleName + ": " + r.Detail));
                var confirm = MessageBox.Show(
                    this,
                    $"This stair FAILS regulation checks (info vs Part M).{Environment.NewLine}{Environment.NewLine}" +
                    $"{failed}{Environment.NewLine}{Environment.NewLine}" +
                    "Continue as Custom stair (intentional non-conforming / not Building Regs compliant)?",
                    "Custom stair",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Warning,
                    MessageBoxResult.No);

                if (confirm != MessageBoxResult.Yes)
                {
                    StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
                    StatusTextBlock.Text = "Create cancelled — regulation FAIL under Custom stair was not confirmed.";
                    return;
                }
            }

            // Results and the flag are stored before Hide and the event, so RequestCreateInModel
            // handlers can read AcceptedInput, AcceptedGeometry and AcceptedRegulation.
            AcceptedInput = input;
            AcceptedGeometry = geometry;
            AcceptedRegulation = regulationCheck;
            CreateInModelRequested = true;

            StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkBlue;
            StatusTextBlock.Text = "Create started — this window hides while you pick the start point.";

            // Hide rather than Close keeps the window and its state alive while the start point is
            // picked.
            Hide();
            RequestCreateInModel?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Clears the request flag so a caller reading CreateInModelRequested after closing sees
        /// that no create was requested.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            CreateInModelRequested = false;
            Close();
        }

        /// <summary>
        /// Core calculation shared by live recalculation, the check and Create in Model. The outs
        /// are set to empty objects and false first, so every exit leaves defined values. It
        /// returns false when already running, when parsing or validation fails, or when the
        /// calculation throws. Otherwise it returns true, even when the flight split is invalid, so
        /// callers must also test flightsOk.
        /// </summary>
        private bool TryCalculate(
            out StairInput input,
            out StairGeometry geometry,
            out RegulationCheckResult regulationCheck,
            out bool flightsOk,
            bool announceRegulation)
        {
            input = new StairInput();
            geometry = new StairGeometry();
            regulationCheck = new RegulationCheckResult();
            flightsOk = false;

            // Reentrancy guard: a nested call returns false without touching the UI.
            if (_isCalculating)
                return false;

            _isCalculating = true;
            try
            {
            // The status is cleared at the start. The regulation panel is cleared only when this
            // run will announce a new result.
            StatusTextBlock.Text = string.Empty;
            if (announceRegulation)
                ClearRegulationUntilTest();
            NosingSummaryTextBlock.Text = "No nosing layout calculated yet.";

            if (!TryBuildInput(out input, out var parseError))
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
                StatusTextBlock.Text = parseError;
                ResultsTextBlock.Text = "Calculation not run.";
                return false;
            }

            // In auto mode, the number in the landing box is the one SyncLandingAfterBoxFromPlan
            // wrote from the previous plan, so it must not act as an override.
            if (_landingAfterAuto)
            {
                input.LandingAfterRiser = null;
            }

            // All validation errors are shown, one per line, and they stop the run before any
            // geometry is computed.
            var validationErrors = RegulationValidator.Validate(input);
            if (validationErrors.Count > 0)
            {
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
                StatusTextBlock.Text = string.Join(Environment.NewLine, validationErrors);
                ResultsTextBlock.Text = "Calculation not run.";
                return false;
            }

            try
            {
                // Max risers per flight comes from the preset's rule set. The raw geometry gives
                // the total riser count, which the flight plan splits.
                var ruleSet = DefaultsLoader.GetRegulationRuleSet(input.RegulationPreset, _regulationRules);
                var maxRisers = FlightSplitCalculator.ResolveMaxRisersPerFlight(input.RegulationPreset, ruleSet);

                var rawGeometry = StairCalculator.Calculate(input);
                var plan = FlightSplitCalculator.Resolve(input, rawGeometry.NumberOfRisers, maxRisers);
                // A manual landing position is dropped when the balanced split for this riser
                // count needs more than two flights, because the override applies only to
                // two-flight stairs. The plan is then resolved again in auto mode.
                if (plan.UsedLandingAfterOverride
                    && FlightSplitCalculator.SuggestBalancedFlights(rawGeometry.NumberOfRisers, maxRisers).Count > 2)
                {
                    _landingAfterAuto = true;
                    input.LandingAfterRiser = null;
                    plan = FlightSplitCalculator.Resolve(input, rawGeometry.NumberOfRisers, maxRisers);
                }

                // The flight plan is applied to the geometry that is shown and accepted. The
                // regulation check and nosing layout below use rawGeometry.
                geometry = StairCalculator.ApplyFlightPlan(rawGeometry, input, plan);
                var flightErrors = FlightSplitCalculator.Validate(plan);
                flightsOk = flightErrors.Count == 0;

                // In auto mode the box now shows the chosen landing position. FormatLandingLine
                // then labels the line auto or manual from the same flag.
                SyncLandingAfterBoxFromPlan(plan);

                var landingLine = FormatLandingLine(plan, _landingAfterAuto);

                // The 2R + G line uses the actual riser height with the preferred going. For
                // example, 175 mm risers and a 250 mm going give 600 mm.
                ResultsTextBlock.Text =
                    $"Number of risers      : {geometry.NumberOfRisers}{Environment.NewLine}" +
                    $"Actual riser height   : {FormatNumber(geometry.ActualRiserHeightMm)} mm{Environment.NewLine}" +
                    $"Tread goings          : {geometry.NumberOfGoings}{Environment.NewLine}" +
                    $"{landingLine}{Environment.NewLine}" +
                    "Sloping run (treads)  : " + FormatNumber(geometry.TotalHorizontalRunMm) + " mm" + Environment.NewLine +
                    "Overall length        : " + FormatNumber(geometry.OverallLengthIncludingLandingsMm) + " mm (incl. landings)" + Environment.NewLine +
                    "Step pitch (atan R/G) : " + FormatNumber(geometry.StairAngleDegrees) + " deg" + Environment.NewLine +
                    "Sloping stringer len. : " + FormatNumber(geometry.SlopingStringerLengthMm) + " mm" + Environment.NewLine +
                    "2R + G                : " + FormatNumber((2 * geometry.ActualRiserHeightMm) + input.PreferredGoingMm) + " mm" + Environment.NewLine +
                    HandrailSupport.FormatSummary(
                        input.HandrailLeft,
                        input.HandrailRight);

                // Custom stair is also compared against the "Part M" rule set, when one was
                // loaded, so those results can be shown for information.
                RegulationRuleSet? referenceRuleSet = null;
                if (RegulationValidator.IsCompanyOverride(input.RegulationPreset)
                    && _regulationRules.TryGetValue("Part M", out var partMRules))
                {
                    referenceRuleSet = partMRules;
                }

                regulationCheck = RegulationValidator.Evaluate(input, rawGeometry, ruleSet, referenceRuleSet);
                if (announceRegulation)
                    ShowRegulationResult(regulationCheck);

                // The nosing layout is built only for a valid split. The plan preview is drawn
                // only when announcing, so after live edits it stays cleared.
                if (flightsOk)
                {
                    var nosingLayout = GeometryCalculator.BuildNosingLayout(
                        insertionX: 0,
                        insertionY: 0,
                        insertionZ: 0,
                        input,
                        rawGeometry,
                        _sections.NosingStripWidthMm,
                        maxRisers);

                    ShowNosingSummary(nosingLayout, plan);

                    if (announceRegulation)
                        StairExample.SetStair(geometry, input, plan);
                }
                else
                {
                    // Any flight-split errors are listed below the notice.
                    NosingSummaryTextBlock.Text =
                        "Nosing layout not built — fix Landing after riser so each flight is within max risers." +
                        (flightErrors.Count > 0 ? Environment.NewLine + string.Join(Environment.NewLine, flightErrors) : string.Empty);
                }

                return true;
            }
            catch (Exception ex)
            {
                // Calculation exceptions are shown and counted as a refused run; the outer finally
                // block still runs.
                StatusTextBlock.Foreground = System.Windows.Media.Brushes.DarkRed;
                StatusTextBlock.Text = "Calculation failed: " + ex.Message;
                ResultsTextBlock.Text = "Calculation not run.";
                flightsOk = false;
                return false;
            }
            }
            finally
            {
                // Cleared in finally so an exception cannot leave the window refusing all later
                // calculations. A landing-box edit made during the run is replayed through the
                // debounce timer.
                _isCalculating = false;
                if (_recalcPending)
                {
                    _recalcPending = false;
                    ScheduleLiveRecalc();
                }
            }
        }

        /// <summary>
        /// Acts only in auto mode. A two-flight plan with a positive landing position writes that
        /// position into the box, and any other plan clears it. Text is rewritten only when it
        /// differs. The suppression flag, reset in finally even after the early return, stops these
        /// writes from switching to manual mode.
        /// </summary>
        private void SyncLandingAfterBoxFromPlan(FlightPlan plan)
        {
            _suppressLandingAfterEvents = true;
            try
            {
                if (!_landingAfterAuto)
                    return;

                if (plan.FlightCount == 2 && plan.LandingAfterRiser > 0)
                {
                    // Formatted with the current culture, which is the culture
                    // TryParseOptionalLandingAfterRiser tries first.
                    var text = plan.LandingAfterRiser.ToString(CultureInfo.CurrentCulture);
                    if (!string.Equals(LandingAfterRiserTextBox.Text?.Trim(), text, StringComparison.Ordinal))
                        LandingAfterRiserTextBox.Text = text;
                }
                else if (!string.IsNullOrWhiteSpace(LandingAfterRiserTextBox.Text))
                {
                    LandingAfterRiserTextBox.Text = string.Empty;
                }
            }
            finally
            {
                _suppressLandingAfterEvents = false;
            }
        }

        /// <summary>
        /// Three layouts. Fewer than two flights shows only the flight summary, and two flights
        /// show the landing position marked auto or manual. More flights add a note that the
        /// override field stays blank.
        /// </summary>
        private static string FormatLandingLine(FlightPlan plan, bool isAuto)
        {
            var mode = isAuto ? "auto" : "manual";
            if (plan.FlightCount < 2)
                return $"Flights              : {plan.Summary} (single flight, max {plan.MaxRisersPerFlight}/flight)";

            if (plan.FlightCount == 2)
            {
                return $"Landing after riser  : {plan.LandingAfterRiser} ({mode}){Environment.NewLine}" +
                       $"Flights              : {plan.Summary} (max {plan.MaxRisersPerFlight}/flight)";
            }

            return $"Flights              : {plan.Summary} ({mode}, max {plan.MaxRisersPerFlight}/flight){Environment.NewLine}" +
                   "Landing after riser  : (multi-flight — leave blank; override is for 2 flights only)";
        }

        /// <summary>
        /// Custom stair results always say Create is allowed, with a non-compliance warning on
        /// failure; other presets say Create is blocked on failure. The details start with a note
        /// on the mode and then list every rule line from the check.
        /// </summary>
        private void ShowRegulationResult(RegulationCheckResult check)
        {
            if (check.IsCompanyOverride)
            {
                RegulationSummaryTextBlock.Text = check.Passed
                    ? check.Summary + " (Create allowed — Custom stair)"
                    : check.Headline + " (Create allowed — Custom stair; NOT Building Regs compliant)";
                RegulationSummaryTextBlock.Foreground = check.Passed
                    ? System.Windows.Media.Brushes.DarkGreen
                    : System.Windows.Media.Brushes.DarkRed;
            }
            else
            {
                RegulationSummaryTextBlock.Text = check.Passed
                    ? check.Summary
                    : check.Headline + " — Create BLOCKED";
                RegulationSummaryTextBlock.Foreground = check.Passed
                    ? System.Windows.Media.Brushes.DarkGreen
                    : System.Windows.Media.Brushes.DarkRed;
            }

            var lines = new List<string>();
            if (check.IsCompanyOverride)
            {
                lines.Add("Part M stair / Part K stair: fail-closed (Create blocked on FAIL).");
                lines.Add("Custom stair: checks shown vs Part M for information; Create allowed on FAIL.");
            }
            else
            {
                lines.Add($"Rule check vs loaded ComplianceRules (England AD K/M). Not Building Control approval.");
            }

            lines.AddRange(check.FormatAllRuleLines());
            RegulationDetailsTextBlock.Text = string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// Modal popup in a pass or fail colour showing the headline and an OK button. ShowDialog
        /// holds the check until the popup is dismissed; OK is the default button, so Enter also
        /// closes it.
        /// </summary>
        private void ShowPassFailPopup(RegulationCheckResult check)
        {
            var passed = check.Passed;
            var popup = new Window
            {
                Title = passed ? "PASS" : "FAIL",
                Owner = this,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                SizeToContent = SizeToContent.WidthAndHeight,
                MinWidth = 280,
                Background = passed
                    ? new SolidColorBrush(Color.FromRgb(21, 128, 61))
                    : new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                ShowInTaskbar = false
            };

            var panel = new StackPanel
            {
                Margin = new Thickness(28, 24, 28, 20)
            };

            panel.Children.Add(new TextBlock
            {
                Text = passed ? "PASS" : "FAIL",
                FontSize = 42,
                FontWeight = FontWeights.Bold,
                Foreground = System.Windows.Media.Brushes.White,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center
            });

            panel.Children.Add(new TextBlock
            {
                Text = check.Headline,
                FontSize = 15,
                Foreground = System.Windows.Media.Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 16),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                MaxWidth = 360,
                TextAlignment = TextAlignment.Center
            });

            var okButton = new Button
            {
                Content = "OK",
                Width = 100,
                Height = 34,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                IsDefault = true,
                Background = System.Windows.Media.Brushes.White,
                Foreground = passed
                    ? new SolidColorBrush(Color.FromRgb(21, 128, 61))
                    : new SolidColorBrush(Color.FromRgb(185, 28, 28)),
                FontWeight = FontWeights.SemiBold
            };
            // Setting DialogResult on a window shown with ShowDialog closes it.
            okButton.Click += (_, _) => popup.DialogResult = true;
            panel.Children.Add(okButton);

            popup.Content = panel;
            popup.ShowDialog();
        }

        /// <summary>
        /// Summarises the nosing layout: the count, the flight split, the strip width, and the
        /// left-side first, last and top-landing positions relative to the origin TryCalculate
        /// passed in.
        /// </summary>
        private void ShowNosingSummary(NosingLayout layout, FlightPlan plan)
        {
            // Returns before LeftNosings is indexed at its first and last entries.
            if (layout.TreadNosingCount == 0)
            {
                NosingSummaryTextBlock.Text = "No tread nosings (single riser).";
                return;
            }

            var first = layout.LeftNosings[0];
            var last = layout.LeftNosings[^1];
            var flightLine = plan.FlightCount < 2
                ? "Flights               : single"
                : plan.FlightCount == 2
                    ? $"Flights               : {plan.Summary}; landing after riser {plan.LandingAfterRiser}"
                    : "Flights               : " + plan.Summary;

            // A missing top landing shows as X=0 Z=0.
            NosingSummaryTextBlock.Text =
                $"Tread nosings         : {layout.TreadNosingCount}{Environment.NewLine}" +
                flightLine + Environment.NewLine +
                "Nosing strip width    : " + FormatNumber(layout.NosingStripWidthMm) + " mm" + Environment.NewLine +
                $"First nosing (rel.)   : X={FormatNumber(first.X)}  Z={FormatNumber(first.Z)}{Environment.NewLine}" +
                $"Last nosing (rel.)    : X={FormatNumber(last.X)}  Z={FormatNumber(last.Z)}{Environment.NewLine}" +
                $"Top landing (rel.)    : X={FormatNumber(layout.TopLandingLeft?.X ?? 0)}  Z={FormatNumber(layout.TopLandingLeft?.Z ?? 0)}{Environment.NewLine}" +
                "Geometry follows the menu (flight split + landing length).";
        }

        /// <summary>
        /// Parses every box in form order and stops at the first failure, whose message becomes the
        /// status text. Fields not on the form are fixed: the heading is PlusX, and both run
        /// direction components are null. The beam falls back to "UB254x102x25" when no catalogue
        /// option is selected.
        /// </summary>
        private bool TryBuildInput(out StairInput input, out string error)
        {
            input = new StairInput();
            error = string.Empty;

            if (!TryParseNumber(FloorToFloorTextBox.Text, "Floor-to-floor height", out var floorToFloor, out error)) return false;
            if (!TryParseNumber(StairWidthTextBox.Text, "Stair width", out var stairWidth, out error)) return false;
            if (!TryParseNumber(PreferredGoingTextBox.Text, "Preferred going", out var preferredGoing, out error)) return false;
            if (!TryParseNumber(LandingLengthTextBox.Text, "Landing length", out var landingLength, out error)) return false;
            if (!TryParseNumber(MaximumRiserTextBox.Text, "Maximum riser", out var maxRiser, out error)) return false;
            if (!TryParseNumber(TopTreadLengthTextBox.Text, "Top tread length", out var topTread, out error)) return false;
            if (!TryParseNumber(HandrailPostMaxCentresTextBox.Text, "Max post centres", out var postCentres, out error)) return false;
            // Blank or 0 gives null, and the parsed value is used only in manual mode.
            if (!TryParseOptionalLandingAfterRiser(
                    LandingAfterRiserTextBox.Text,
                    out var landingAfterRiser,
                    out error)) return false;

            var preset = ReadRegulationPresetKey();

            input.FloorToFloorHeightMm = floorToFloor;
            input.StairWidthMm = stairWidth;
            input.PreferredGoingMm = preferredGoing;
            input.LandingLengthMm = landingLength;
            input.MaximumRiserMm = maxRiser;
            input.TopTreadLengthMm = topTread;
            input.HandrailPostMaxCentresMm = postCentres;
            input.LandingAfterRiser = _landingAfterAuto ? null : landingAfterRiser;
            input.RegulationPreset = preset;
            input.HandrailLeft = ReadHandrailLeft();
            input.HandrailRight = ReadHandrailRight();
            input.MezzUbDesignation = MezzUbComboBox.SelectedItem is MezzUbOption mezzUb
                ? mezzUb.Designation
                : "UB254x102x25";
            input.MezzHeadFixing = ReadMezzHeadFixing();
            input.RunKind = _runKind;
            input.TurnHand = ReadTurnHand();
            input.RunHeading = StairRunHeading.PlusX;
            input.RunDirX = null;
            input.RunDirY = null;
            return true;
        }

        /// <summary>
        /// Blank means auto and returns true with null. The current culture is tried before the
        /// invariant one. Negatives are refused and 0 becomes null, so "0" behaves like blank; for
        /// example, "12" gives 12 and "-3" gives an error.
        /// </summary>
        private static bool TryParseOptionalLandingAfterRiser(string text, out int? value, out string error)
        {
            value = null;
            error = string.Empty;

            if (string.IsNullOrWhiteSpace(text))
                return true;

            if (!int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.CurrentCulture, out var parsed)
                && !int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed))
            {
                error = "Landing after riser must be a whole number (or blank for auto).";
                return false;
            }

            if (parsed < 0)
            {
                error = "Landing after riser cannot be negative.";
                return false;
            }

            value = parsed == 0 ? null : parsed;
            return true;
        }

        /// <summary>
        /// Parses a required numeric field, where blank is an error naming the field. Parsing tries
        /// the current culture, then the invariant culture, so where commas are the decimal
        /// separator "2.5" still reads as 2.5. No range check happens here;
        /// RegulationValidator.Validate runs later in TryCalculate.
        /// </summary>
        private static bool TryParseNumber(string text, string fieldName, out double value, out string error)
        {
            value = 0;
            error = string.Empty;
            if (string.IsNullOrWhiteSpace(text))
            {
                error = fieldName + " cannot be blank.";
                return false;
            }

            if (!double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value)
                && !double.TryParse(text.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                error = fieldName + " must be a valid number (mm).";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Shows up to three decimals with trailing zeros dropped, in the current culture. For
        /// example, 2650.0 shows "2650" and 176.6666 shows "176.667".
        /// </summary>
        private static string FormatNumber(double value) => value.ToString("0.###", CultureInfo.CurrentCulture);
    }
}
