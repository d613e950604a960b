/*
 * Keeps a custom tab in the AutoCAD ribbon, with seven panels of large command buttons; when a tab
 * with the same id is already there, its panels, buttons, icons and colour tags are checked, and
 * the tab is rebuilt if any of them differ. Ensure is the entry point: if the ribbon is missing or
 * a command is running, it subscribes to ComponentManager.ItemInitialized and Application.Idle,
 * and OnIdle keeps rebuilding until the tab is seen on 120 consecutive idle passes or 900 tries
 * are spent. NoteCommandEdge updates a nesting counter and a timestamp, and RibbonMustWait reads
 * them to hold off all ribbon work during a command and just after it. Icons are loaded once into
 * static fields, tinted plates are drawn when coloured art is missing, and every button runs its
 * command through one shared handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Controls;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.Windows;

namespace NorbeZa.UI
{
    public static partial class DaldeVexRibbon
    {
        /// <summary>
        /// Every lookup compares tab ids with OrdinalIgnoreCase, so a tab whose id differs only in
        /// letter case still counts as this tab.
        /// </summary>
        public const string TabId = "GARMENIX.DALDEVEX.TAB";
        private const string TabTitle = "DaldeVex";
        /// <summary>
        /// Number of consecutive Idle passes that must find the tab present before OnIdle
        /// unsubscribes. Any pass without the tab, or any exception, resets the count to zero.
        /// </summary>
        private const int PresentStreakNeeded = 120;
        /// <summary>
        /// Upper bound on Idle passes that actually try to build. Passes skipped because
        /// RibbonMustWait is true are not counted, so a long script does not use up this budget.
        /// </summary>
        private const int MaxIdleTries = 900;
        /// <summary>
        /// Quiet period after the last command start or end during which RibbonMustWait stays true.
        /// Example: a command ends at t = 0 and Idle fires at 1.5 s, so the ribbon waits; at 2.1 s
        /// the work goes ahead.
        /// </summary>
        private const double RibbonHoldMs = 2000;

        /// <summary>
        /// True while OnIdle is subscribed to Application.Idle. It keeps HookDeferred from adding
        /// the handler twice, and OnIdle clears it when it unsubscribes.
        /// </summary>
        private static bool _idleHooked;
        /// <summary>
        /// Set once ItemInitialized is subscribed and never cleared, so that handler stays attached
        /// for the rest of the session.
        /// </summary>
        private static bool _itemHooked;
        /// <summary>
        /// Counts building passes since the last fresh Idle subscription. HookDeferred resets it
        /// only when Idle was not already hooked.
        /// </summary>
        private static int _idleTries;
        /// <summary>
        /// Consecutive Idle passes that found the tab. It is compared against PresentStreakNeeded
        /// both in OnIdle and in Ensure.
        /// </summary>
        private static int _presentStreak;
        /// <summary>
        /// Nesting depth of running commands, fed by NoteCommandEdge. It never goes below zero, so
        /// an unmatched end event cannot make it negative.
        /// </summary>
        private static int _commandDepth;
        /// <summary>
        /// UTC time of the most recent command start or end. MinValue means no command has been
        /// seen yet, and RibbonMustWait then skips the time check.
        /// </summary>
        private static DateTime _commandEdgeUtc = DateTime.MinValue;
        // Last diagnostic string, readable through LastDiag.
        private static string _lastDiag = "";

        /// <summary>
        /// Icon resources. Loaded once, then reused on every rebuild.
        /// Large = 32 px (the chunky icon you see).
        /// Image = 16 px (the small one on list rows).
        /// </summary>
        private static ImageSource _icon16;
        /// <summary>
        /// Large brand icon. It stays null when no icon folder is found or loading fails; in that
        /// case buttons get no large image and icon checks on an existing tab are skipped.
        /// </summary>
        private static ImageSource _icon32;
        private static ImageSource _icon16Hi;   // orange plate — key tools only
        private static ImageSource _icon32Hi;
        private static ImageSource _icon16Green;   // green plate — IFC
        private static ImageSource _icon32Green;
        private static ImageSource _icon16Purple;  // purple plate — Model Space (CAM→model)
        private static ImageSource _icon32Purple;
        /// <summary>
        /// Set before the load is attempted, so a missing folder or a failed load is never retried
        /// in this session.
        /// </summary>
        private static bool _iconsLoaded;

        /// <summary>
        /// Commands that get the "hi" tag and the orange icons. In Btn, purple and green membership
        /// take precedence over this set.
        /// </summary>
        private static readonly HashSet<string> HighlightCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "APASNUM3D", "APASNUMBER3D", "APMODELBROWSER", "APASBROWSER", "APASMODELBROWSER"
        };
        /// <summary>
        /// Commands tagged "green". BuildOrShow checks that APEXPORT carries this tag, and rebuilds
        /// the tab if it does not.
        /// </summary>
        private static readonly HashSet<string> GreenCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "APEXPORT", "APIFCEXPORT", "APIFC"
        };
        /// <summary>
        /// Commands tagged "purple". Btn checks this set first, so a command listed here and in
        /// another set is always purple.
        /// </summary>
        private static readonly HashSet<string> PurpleCommands = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "APCAM2MODEL", "CAM2MODELGO"
        };

        /// <summary>
        /// Text of the last status or error set by the ribbon code, so callers can report why the
        /// tab is or is not showing.
        /// </summary>
        public static string LastDiag => _lastDiag;
        /// <summary>
        /// Reading this property triggers the one-time icon load. It is true when either brand size
        /// was found, even if only the 16 px file exists.
        /// </summary>
        public static bool HasBrandIcons { get { EnsureIcons(); return _icon32 != null || _icon16 != null; } }

        /// <summary>
        /// Called on every command transition. Tracks nesting depth so ribbon
        /// rebuilds are deferred while any script / macro is still running.
        /// </summary>
        public static void NoteCommandEdge(bool starting)
        {
            // Start and end events both update the timestamp, so the hold runs for RibbonHoldMs
            // after the outermost command ends as well as after a start.
            if (starting) _commandDepth++;
            else if (_commandDepth > 0) _commandDepth--;
            // Uses UtcNow so that RibbonMustWait measures elapsed time against the same clock.
            _commandEdgeUtc = DateTime.UtcNow;
        }

        /// <summary>
        /// Builds or shows the tab. If the ribbon is not ready yet, hooks
        /// Application.Idle and ItemInitialized and keeps retrying until it sticks.
        /// </summary>
        public static void Ensure()
        {
            // Any exception is recorded in LastDiag and leads to the deferred retry path, so a
            // failure here never reaches the caller.
            try
            {
                // While commands run, nothing is built now; the Idle and ItemInitialized handlers
                // pick the work up once the hold ends.
                if (RibbonMustWait())
                {
                    NoteScriptHold();
                    HookDeferred();
                    return;
                }
                // ComponentManager.Ribbon is null until the ribbon host is created, which can
                // happen after this code first runs.
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null)
                {
                    _lastDiag = "Ribbon host not ready — auto-retrying (Idle/ItemInitialized).";
                    HookDeferred();
                    return;
                }
                // BuildOrShow creates the tab, or refreshes one that matches the expected layout.
                BuildOrShow(ribbon);
                // The streak is below the threshold unless Idle has already confirmed the tab, so
                // a normal call keeps Idle subscribed to re-add the tab if the host drops it
                // during start-up.
                if (!IsPresent() || _presentStreak < PresentStreakNeeded)
                    HookDeferred();   // keep watching a couple of seconds
            }
            catch (Exception ex)
            {
                _lastDiag = "Ensure exception: " + ex.Message;
                HookDeferred();
            }
        }

        /// <summary>True when the ribbon currently holds the DaldeVex tab.</summary>
        public static bool IsPresent()
        {
            // Returns false instead of throwing if the ribbon or its tab collection cannot be
            // read.
            try
            {
                var ribbon = ComponentManager.Ribbon;
                return ribbon != null
                    && ribbon.Tabs.Any(t => string.Equals(t.Id, TabId, StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>
        /// Safe to call repeatedly: each subscription is added at most once, and the counters reset
        /// only when the Idle handler is newly attached.
        /// </summary>
        private static void HookDeferred()
        {
            if (!_itemHooked)
            {
                // Removing before adding ensures one ItemInitialized subscription even if the flag
                // and the real subscription ever disagree.
                ComponentManager.ItemInitialized -= OnItemInitialized;
                ComponentManager.ItemInitialized += OnItemInitialized;
                _itemHooked = true;
            }
            if (_idleHooked) return;
            _idleHooked = true;
            // A fresh Idle subscription starts a new retry budget and a new presence streak.
            _idleTries = 0;
            _presentStreak = 0;
            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle += OnIdle;
        }

        /// <summary>
        /// Runs whenever the ribbon reports a new item, which gives another chance to add the tab
        /// as soon as the host comes up.
        /// </summary>
        private static void OnItemInitialized(object sender, RibbonItemEventArgs e)
        {
            try
            {
                // Honours the command hold like every other entry point, so ribbon item events
                // during a script do not rebuild the tab.
                if (RibbonMustWait()) { NoteScriptHold(); return; }
                var ribbon = ComponentManager.Ribbon;
                if (ribbon == null) return;
                BuildOrShow(ribbon);
                // If the host still has not kept the tab, the Idle loop is started (or kept) to
                // try again.
                if (!IsPresent()) HookDeferred();
            }
            catch { HookDeferred(); }
        }

        /// <summary>
        /// Makes NoteScriptHold write to the log once per hold. Only OnIdle clears it, when it gets
        /// past the hold.
        /// </summary>
        private static bool _scriptHoldNoted;

        /// <summary>
        /// Retry loop on each AutoCAD idle pass. It rebuilds the tab and counts consecutive passes
        /// where the tab is present, and it unsubscribes after PresentStreakNeeded such passes or
        /// after MaxIdleTries building passes.
        /// </summary>
        private static void OnIdle(object sender, EventArgs e)
        {
            // Returns before the try count goes up, so held passes cost no part of the retry
            // budget.
            if (RibbonMustWait())
            {
                NoteScriptHold();
                return;
            }
            // Clearing the flag here lets the next hold after this pass write one new log line.
            _scriptHoldNoted = false;
            // Example: with MaxIdleTries at 900 and PresentStreakNeeded at 120, a tab that is
            // present from the first pass stops the loop at try 120; a tab that never sticks stops
            // it at try 900.
            _idleTries++;
            try
            {
                var ribbon = ComponentManager.Ribbon;
                if (ribbon != null)
                {
                    // BuildOrShow is called on every pass. It re-adds a removed tab and makes an
                    // existing valid tab visible without making it active, so repeated calls do
                    // not switch the user's tab.
                    BuildOrShow(ribbon);
                    if (IsPresent())
                    {
                        _presentStreak++;
                        if (_presentStreak >= PresentStreakNeeded)
                        {
                            // Enough consecutive confirmations: the handler removes itself and
                            // clears the flag, so a later Ensure can hook Idle again.
                            Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                            _idleHooked = false;
                            return;
                        }
                    }
                    else _presentStreak = 0;
                }
                else _presentStreak = 0;
            }
            catch { _presentStreak = 0; }

            // Budget spent: the loop stops whether or not the tab is there. LastDiag is changed
            // only when the tab is absent.
            if (_idleTries >= MaxIdleTries)
            {
                Autodesk.AutoCAD.ApplicationServices.Core.Application.Idle -= OnIdle;
                _idleHooked = false;
                if (!IsPresent())
                    _lastDiag = "Idle retries exhausted; ribbon host never kept the DaldeVex tab.";
            }
        }

        /// <summary>
        /// True while a command is running or just finished — ribbon builds
        /// and Idle retries are deferred so AP scripts keep the command line.
        /// </summary>
        private static bool RibbonMustWait()
        {
            // Any command still running forces a wait, regardless of the timestamp.
            if (_commandDepth > 0) return true;
            // Before the first command edge there is nothing to wait for.
            if (_commandEdgeUtc == DateTime.MinValue) return false;
            // Give the next scripted step a beat to start (line already in buffer).
            return (DateTime.UtcNow - _commandEdgeUtc).TotalMilliseconds < RibbonHoldMs;
        }

        /// <summary>
        /// Updates LastDiag on every held pass but writes the log line only once per hold. A
        /// failure in the logger is swallowed so that it cannot stop the ribbon code.
        /// </summary>
        private static void NoteScriptHold()
        {
            _lastDiag = "A command just finished. Ribbon rebuild is waiting so the script can read the next line.";
            if (_scriptHoldNoted) return;
            _scriptHoldNoted = true;
            try { NorbeZa.Diagnostics.ApDiagLog.Line("RIBBON", _lastDiag, null); }
            catch { }
        }

        /// <summary>
        /// Either keeps an existing tab that passes every layout check, or removes it and builds a
        /// new tab with all seven panels.
        /// </summary>
        private static void BuildOrShow(RibbonControl ribbon)
        {
            // Checked again here because BuildOrShow is reached from three entry points.
            if (RibbonMustWait()) { NoteScriptHold(); return; }
            // Icons must be loaded before any button is built, because Btn reads the static icon
            // fields.
            EnsureIcons();

            // Any failing check below removes the tab. The icon check applies only when a large
            // brand icon is loaded, and the material list button may be either APASMATERIALBOM or
            // APSBOM.
            var existing = ribbon.Tabs.FirstOrDefault(t =>
                string.Equals(t.Id, TabId, StringComparison.OrdinalIgnoreCase));
            // If panels/icons are missing or out of date on an existing tab,
            // remove and recreate it.
            if (existing != null
                && ((_icon32 != null && !TabHasIcons(existing))
                    || !TabMatchesWorkflowLayout(existing)
                    || !TabHasHighlightKeyTools(existing)
                    || !TabHasPanel(existing, "GARMENIX.P.3DTOOLS")
                    || !TabHasPanel(existing, "GARMENIX.P.2DTOOLS")
                    || !TabHasPanel(existing, "GARMENIX.P.MACROKEYS")
                    || !TabHasButton(existing, "APMACROKEYS")
                    || !TabHasButton(existing, "APLABEL3D")
                    || !TabHasButton(existing, "APSDRAWINGS")
                    || !TabHasButton(existing, "APMODELBROWSER")
                    || !TabHasButton(existing, "APMEZZ3DLIVEGO")
                    || !TabHasButton(existing, "APTALNEVELLIVEGO")
                    || (!TabHasButton(existing, "APASMATERIALBOM") && !TabHasButton(existing, "APSBOM"))
                    || !TabHasButton(existing, "APEXPORT")
                    || !TabHasButtonTag(existing, "APEXPORT", "green")
                    || !TabHasButton(existing, "APCAM2MODEL")
                    || !TabHasButtonTag(existing, "APCAM2MODEL", "purple")))
            {
                // The tab is removed and rebuilt from scratch rather than patched, so every panel,
                // order, tag and icon comes from the code below.
                ribbon.Tabs.Remove(existing);
                existing = null;
            }
            if (existing != null)
            {
                // An existing valid tab gets its title reset and is shown, but is not made active,
                // so repeated Idle calls do not take focus from the tab the user is on.
                existing.Title = TabTitle;
                existing.IsVisible = true;
                _lastDiag = $"Tab present ({ribbon.Tabs.Count} tabs) {(_icon32 != null ? "with" : "without")} icons. '{TabTitle}' visible (not forced active).";
                return;
            }

            // Only a newly built tab is made active.
            var tab = new RibbonTab { Title = TabTitle, Id = TabId, IsVisible = true, IsActive = true };

            // The panel order here must stay in line with the id list in TabMatchesWorkflowLayout,
            // and the first buttons of the first four panels with the button checks there;
            // otherwise every call would remove and rebuild this tab.
            tab.Panels.Add(MakePanel("Programs", "GARMENIX.P.PROG",
                Btn("Slab\nChecker", "APSSLAB"),
                Btn("Designer", "APSDESIGNER"),
                Btn("Costing", "APSCOSTING")));
            // APASNUM3D must stay first and the next five buttons must keep this order. APEXPORT
            // and APCAM2MODEL must stay present with their colour tags, or the tab fails its
            // checks.
            tab.Panels.Add(MakePanel("3D Tools", "GARMENIX.P.3DTOOLS",
                Btn("AS Number\n3D", "APASNUM3D"),
                Btn("Topology\nExport", "APASTOPOLOGY"),
                Btn("AS Label\n3D", "APLABEL3D"),
                Btn("Material\nList", "APASMATERIALBOM"),
                Btn("Drawings", "APSDRAWINGS"),
                Btn("Model\nBrowser", "APMODELBROWSER"),
                Btn("Apply\nSections", "APAPPLYSECTIONS"),
                Btn("Topology\nAudit", "APTOPOLOGYAUDIT"),
                Btn("Export", "APEXPORT"),
                Btn("Model\nSpace", "APCAM2MODEL")));   // AS 2D camera → 3D model space, 1:1
            // Only APMEZZ3D being first in this panel is checked; APMEZZ3DLIVEGO must also be
            // present somewhere on the tab.
            tab.Panels.Add(MakePanel("3D Generators", "GARMENIX.P.3D",
                Btn("Mezz\n3D Frame", "APMEZZ3D"),
                Btn("Mezz\n3D Live", "APMEZZ3DLIVEGO"),
                Btn("Mezz Balustrade\n3D", "APTALNEVEL"),
                Btn("Mezz Balustrade\nLive", "APTALNEVELLIVEGO"),
                Btn("Special\nPart", "APSSPARTGO"),
                Btn("Straight\nStair 3D", "GARNEFENGO"),
                Btn("L-shape\nStair 3D", "GARNEFENLGO"),
                Btn("U-shape\nStair 3D", "GARNEFENUGO"),
                Btn("Stair\nLive", "GARNEFENLIVEGO")));
            // APLOADS must be first in this panel. Its panel id is also checked directly through
            // TabHasPanel.
            tab.Panels.Add(MakePanel("2D Tools", "GARMENIX.P.2DTOOLS",
                Btn("AP\nLoads", "APLOADS"),
                Btn("Copy\nSteel", "APCOPYSTEEL"),
                Btn("Auto\nNumber", "APAUTONUMBER"),
                Btn("AP\nTag", "APTAG"),
                Btn("AP\nDims", "APDIM"),
                Btn("Arch\nClean", "APARCHCLEAN"),
                Btn("Numbering\nList", "APNUMBERINGLIST")));
            // Panel ids must be unique, because the layout check matches panels by their source id
            // and position.
            tab.Panels.Add(MakePanel("2D Generators", "GARMENIX.P.2D",
                Btn("Mezz\n2D Frame", "APGRID"),
                Btn("Stair Plan\n2D", "APSTAIRPLAN"),
                Btn("Stair Elev\n2D", "APSTAIRELEV"),
                Btn("Column", "APCOLUMN"),
                Btn("Primary\nBeam", "APBEAM"),
                Btn("Secondary\nPurlin", "APPURLIN"),
                Btn("Brace", "APBRACE")));
            // The APMACROKEYS button and this panel id are both checked, so removing either one
            // would cause a rebuild on every pass.
            tab.Panels.Add(MakePanel("Macros", "GARMENIX.P.MACROKEYS",
                Btn("Macro\nKeys", "APMACROKEYS"),
                Btn("Quick\nTools", "APSTOOLBAR")));
            tab.Panels.Add(MakePanel("Kit", "GARMENIX.P.KIT",
                Btn("Load\nKit", "APSRELOAD"),
                Btn("Unload\nKit", "APSUNLOAD"),
                Btn("Audit\nKit", "APSAUDIT"),
                Btn("License", "APLICENSE"),
                Btn("Help", "APSHELP")));

            // After this the tab is in the ribbon's collection, and IsPresent and the Tabs lookups
            // can find it.
            ribbon.Tabs.Add(tab);

            // Visible and active are set again after Add, in addition to the values given when the
            // tab was created.
            tab.IsVisible = true;
            tab.IsActive = true;
            // The message reports whether the large brand icon was loaded.
            _lastDiag = _icon32 == null
                ? "Created 'DaldeVex' WITHOUT icons (PNG not found)."
                : $"Created '{TabTitle}' with brand icons (now {ribbon.Tabs.Count} tabs).";
        }

        /// <summary>
        /// One ICommand shared by every button. CanExecute always returns true and
        /// CanExecuteChanged has an empty add and remove, so buttons are never disabled through
        /// this handler.
        /// </summary>
        private sealed class AdskCommandHandler : ICommand
        {
            /// <summary>
            /// Always returns true.
            /// </summary>
            public bool CanExecute(object parameter) => true;
            public event EventHandler CanExecuteChanged { add { } remove { } }
            /// <summary>
            /// Accepts either the clicked RibbonButton, whose CommandParameter holds the command
            /// name, or the command name as a string. Anything else leaves cmd null.
            /// </summary>
            public void Execute(object parameter)
            {
                string cmd = null;
                if (parameter is RibbonButton rb)
                    cmd = rb.CommandParameter as string;
                else if (parameter is string s)
                    cmd = s;
                // Blank, null or whitespace command names do nothing.
                if (string.IsNullOrWhiteSpace(cmd)) return;
                string error;
                // The error from AcadCommandRunner.TryRun is not read here, so a failed run leaves
                // no trace in this class.
                NorbeZa.Support.AcadCommandRunner.TryRun(cmd, out error);
            }
        }

        /// <summary>
        /// Created once and assigned to every button in Btn.
        /// </summary>
        private static readonly AdskCommandHandler Handler = new AdskCommandHandler();

        /// <summary>
        /// Matches on the panel source id, which MakePanel builds as the given id plus ".SRC"; the
        /// same suffix is added here before comparing. Any exception counts as missing.
        /// </summary>
        private static bool TabHasPanel(RibbonTab tab, string panelId)
        {
            try
            {
                return tab.Panels.Any(p =>
                    p.Source != null &&
                    string.Equals(p.Source.Id, panelId + ".SRC", StringComparison.OrdinalIgnoreCase));
            }
            catch { return false; }
        }

        /// <summary>User workflow panel order (GO buttons are separate).</summary>
        private static bool TabMatchesWorkflowLayout(RibbonTab tab)
        {
            // Returns false on any exception, and BuildOrShow then rebuilds the tab.
            try
            {
                // The first seven panels must have exactly these source ids in this order. Extra
                // panels after the seventh are allowed.
                var panelIds = new[]
                {
                    "GARMENIX.P.PROG.SRC", "GARMENIX.P.3DTOOLS.SRC", "GARMENIX.P.3D.SRC",
                    "GARMENIX.P.2DTOOLS.SRC", "GARMENIX.P.2D.SRC", "GARMENIX.P.MACROKEYS.SRC", "GARMENIX.P.KIT.SRC"
                };
                // A tab with fewer than seven panels fails at once, so the loop below never
                // indexes past the end.
                if (tab.Panels.Count < panelIds.Length)
                    return false;
                for (int i = 0; i < panelIds.Length; i++)
                {
                    var src = tab.Panels[i].Source;
                    if (src == null || !string.Equals(src.Id, panelIds[i], StringComparison.OrdinalIgnoreCase))
                        return false;
                }
                // Example: for the first panel, FirstButtonIs needs APSSLAB at item 0, and
                // ButtonOrderStartsWith then needs APSDESIGNER at item 1 and APSCOSTING at item 2.
                if (!FirstButtonIs(tab.Panels[0], "APSSLAB")) return false;
                if (!ButtonOrderStartsWith(tab.Panels[0], "APSDESIGNER", "APSCOSTING")) return false;
                // 3D Tools — workflow order
                if (!FirstButtonIs(tab.Panels[1], "APASNUM3D")) return false;
                // Items 1 to 5 of the second panel must be these five buttons in this order.
                // Buttons after item 5 are not checked.
                if (!ButtonOrderStartsWith(tab.Panels[1], "APASTOPOLOGY", "APLABEL3D", "APASMATERIALBOM", "APSDRAWINGS", "APMODELBROWSER")) return false;
                // For the third and fourth panels only the first button is checked.
                if (!FirstButtonIs(tab.Panels[2], "APMEZZ3D")) return false;
                if (!FirstButtonIs(tab.Panels[3], "APLOADS")) return false;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Item 0 must be a RibbonButton whose id is "GARMENIX.BTN." plus the command, matching the
        /// prefix Btn uses. An empty or missing source returns false.
        /// </summary>
        private static bool FirstButtonIs(RibbonPanel panel, string command)
        {
            if (panel.Source == null || panel.Source.Items.Count == 0) return false;
            if (panel.Source.Items[0] is not RibbonButton rb) return false;
            return string.Equals(rb.Id, "GARMENIX.BTN." + command, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>First button already matches command[0]; check the rest after that slot.</summary>
        private static bool ButtonOrderStartsWith(RibbonPanel panel, params string[] commandsAfterFirst)
        {
            var items = panel.Source?.Items;
            if (items == null || items.Count < commandsAfterFirst.Length + 1)
                return false;
            for (int i = 0; i < commandsAfterFirst.Length; i++)
            {
                if (items[i + 1] is not RibbonButton rb)
                    return false;
                if (!string.Equals(rb.Id, "GARMENIX.BTN." + commandsAfterFirst[i], StringComparison.OrdinalIgnoreCase))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// True as soon as any button on the tab has a large image. A panel with a null source
        /// throws inside the loop, and the catch turns that into false.
        /// </summary>
        private static bool TabHasIcons(RibbonTab tab)
        {
            try
            {
                foreach (var panel in tab.Panels)
                    foreach (var item in panel.Source.Items)
                        if (item is RibbonButton rb && rb.LargeImage != null)
                            return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Searches every panel for a button id of "GARMENIX.BTN." plus the command, ignoring case.
        /// Any exception while searching counts as not found.
        /// </summary>
        private static bool TabHasButton(RibbonTab tab, string command)
        {
            try
            {
                string id = "GARMENIX.BTN." + command;
                foreach (var panel in tab.Panels)
                    foreach (var item in panel.Source.Items)
                        if (item is RibbonButton rb
                            && string.Equals(rb.Id, id, StringComparison.OrdinalIgnoreCase))
                            return true;
            }
            catch { }
            return false;
        }

        /// <summary>True when the button for the command carries the given colour tag.</summary>
        private static bool TabHasButtonTag(RibbonTab tab, string command, string tag)
        {
            try
            {
                string id = "GARMENIX.BTN." + command;
                foreach (var panel in tab.Panels)
                    foreach (var item in panel.Source.Items)
                        if (item is RibbonButton rb
                            && string.Equals(rb.Id, id, StringComparison.OrdinalIgnoreCase)
                            && string.Equals(rb.Tag as string, tag, StringComparison.Ordinal))
                            return true;
            }
            catch { }
            return false;
        }

        /// <summary>True when AS Number 3D uses the orange plate icon (not the plain brand logo).</summary>
        private static bool TabHasHighlightKeyTools(RibbonTab tab)
        {
            try
            {
                foreach (var panel in tab.Panels)
                    foreach (var item in panel.Source.Items)
                        if (item is RibbonButton rb
                            && string.Equals(rb.Id, "GARMENIX.BTN.APASNUM3D", StringComparison.OrdinalIgnoreCase)
                            && string.Equals(rb.Tag as string, "hi", StringComparison.Ordinal))
                            return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Priority order: DaldeVexBrand_16 / _32 (or _64) brand mark,
        /// optional DaldeVexBrand_16_hi / _32_hi (synthetic fallback).
        /// </summary>
        private static void EnsureIcons()
        {
            // Later calls return at once, even if the first load found nothing or failed.
            if (_iconsLoaded) return;
            _iconsLoaded = true;

            try
            {
                string dir = ResolveIconDir();
                // With no icon folder every icon field stays null, and buttons are built without
                // images.
                if (dir == null) return;

                var raw16 = LoadBitmap(Path.Combine(dir, "DaldeVexBrand_16.png"));
                // The 64 px file is tried only when the 32 px load gives nothing, since
                // ResolveIconDir accepts a folder only when the 32 px file exists.
                var raw32 = LoadBitmap(Path.Combine(dir, "DaldeVexBrand_32.png"))
                         ?? LoadBitmap(Path.Combine(dir, "DaldeVexBrand_64.png"));
                // With no 16 px file the 32 px image is also used for small images.
                _icon16 = raw16 ?? raw32;
                _icon32 = raw32;

                // Accent: real orange-plate art if you add *_hi.png; else synthetic plate.
                _icon16Hi = LoadBitmap(Path.Combine(dir, "DaldeVexBrand_16_hi.png"))
                         ?? MakePlateIcon(_icon16, 16, "#E87722", "#C45A10");
                // The large orange icon tries the 32 px and 64 px art files first, and only then a
                // plate drawn in the orange colours.
                _icon32Hi = LoadBitmap(Path.Combine(dir, "DaldeVexBrand_32_hi.png"))
                         ?? LoadBitmap(Path.Combine(dir, "DaldeVexBrand_64_hi.png"))
                         ?? MakePlateIcon(_icon32, 32, "#E87722", "#C45A10");
                // Fills the small orange slot from the large one when the small one ended up null.
                _icon16Hi ??= _icon32Hi;
                // Green plate for IFC export.
                _icon16Green = MakePlateIcon(_icon16 ?? _icon32, 16, "#1F8A4C", "#146636");
                _icon32Green = MakePlateIcon(_icon32 ?? _icon16, 32, "#1F8A4C", "#146636");
                _icon16Green ??= _icon32Green;
                // Purple Model Space (CAM→model) / APCAM2MODEL.
                _icon16Purple = MakeSolidPlate(_icon16 ?? _icon32, 16, "#6D28D9", "#4C1D95");
                _icon32Purple = MakeSolidPlate(_icon32 ?? _icon16, 32, "#6D28D9", "#4C1D95");
                _icon16Purple ??= _icon32Purple;
            }
            catch
            {
                // A failure anywhere clears every icon slot, so a half-loaded set is never used,
                // and the loaded flag stops a retry.
                _icon16 = _icon32 = _icon16Hi = _icon32Hi = _icon16Green = _icon32Green = null;
                _icon16Purple = _icon32Purple = null;
            }
        }

        /// <summary>
        /// Returns the first existing folder from a fixed list of candidates: a fixed absolute
        /// folder, two folders under the application base directory, and one reached by going four
        /// levels up from it.
        /// </summary>
        private static string ResolveIconDir()
        {
            // Dev folder first, then bundle, then exe-relative.
            foreach (var d in new[]
            {
                @"D:\Projects\NorbeZa\scripts\ribbon\icons",
                Path.Combine(AppContext.BaseDirectory, "Assets", "Ribbon"),
                Path.Combine(AppContext.BaseDirectory, "icons"),
                Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", "scripts", "ribbon", "icons")),
            })
            {
                // A folder qualifies only when it holds DaldeVexBrand_32.png. A folder with just
                // the 64 px file is skipped.
                if (Directory.Exists(d) &&
                    File.Exists(Path.Combine(d, "DaldeVexBrand_32.png")))
                    return d;
            }
            // Null means no candidate holds the 32 px file, and EnsureIcons then loads no icons.
            return null;
        }

        /// <summary>
        /// Square plate: solid fill + edge tint, brand art inset.
        /// </summary>
        private static ImageSource MakePlateIcon(ImageSource source, int size, string fillHex, string edgeHex)
        {
            // Sizes below 8 return null; the icon load passes only 16 and 32.
            if (size < 8) return null;
            try
            {
                var v = new DrawingVisual();
                using (var dc = v.RenderOpen())
                {
                    // ColorConverter throws on text it cannot parse, and the catch below then
                    // returns the source image unchanged.
                    var edge = (Color)ColorConverter.ConvertFromString(edgeHex);
                    var fill = (Color)ColorConverter.ConvertFromString(fillHex);
                    dc.DrawRectangle(new SolidColorBrush(edge), null,
                        new Rect(0, 0, size, size));
                    dc.DrawRectangle(new SolidColorBrush(fill), null,
                        new Rect(1.5, 1.5, size - 3, size - 3));
                    // With a null source only the two coloured squares are drawn.
                    if (source != null)
                        dc.DrawImage(source, new Rect(1, 1, size - 2, size - 2));
                }
                // At 96 DPI one device-independent unit equals one pixel, so the bitmap is exactly
                // size by size pixels.
                var bmp = new RenderTargetBitmap(size, size, 96, 96, PixelFormats.Pbgra32);
                bmp.Render(v);
                // A frozen bitmap cannot be changed after this, and the same object is then used
                // for every button that gets this icon.
                bmp.Freeze();
                return bmp;
            }
            catch { return source; }
        }

        /// <summary>
        /// The source id gets the ".SRC" suffix that TabHasPanel and TabMatchesWorkflowLayout
        /// expect. Buttons are added in argument order, which is the order the layout checks test.
        /// </summary>
        private static RibbonPanel MakePanel(string title, string id, params RibbonButton[] buttons)
        {
            var src = new RibbonPanelSource { Title = title, Id = id + ".SRC" };
            foreach (var b in buttons)
                src.Items.Add(b);
            return new RibbonPanel { Source = src };
        }

        private static RibbonButton Btn(string text, string command)
        {
            // The same tooltip body is used for both the tooltip and the button Description.
            var (title, body, more) = TooltipFor(command);
            var tip = new RibbonToolTip { Title = title, Content = body, ExpandedContent = more, Command = command, IsHelpEnabled = false };
            // Colour precedence is purple, then green, then orange. Example: APCAM2MODEL is in
            // PurpleCommands and gets tag "purple", APEXPORT gets "green", APASNUM3D gets "hi",
            // and other commands get a null tag.
            bool purpleButton = PurpleCommands.Contains(command);
            bool greenButton = !purpleButton && GreenCommands.Contains(command);
            bool keyTool = !purpleButton && !greenButton && HighlightCommands.Contains(command);

            // Key tools (AS Number 3D / Model Browser) use the dedicated orange pair.
            var btn = new RibbonButton
            {
                Text = text,
                ShowText = true,
                ShowImage = true,
                Size = RibbonItemSize.Large,   // chunky icon, not tiny list thumb
                Orientation = Orientation.Vertical,
                Id = "GARMENIX.BTN." + command,
                CommandHandler = Handler,
                CommandParameter = command,
                Description = body,
                ToolTip = tip,
                Tag = purpleButton ? "purple" : (greenButton ? "green" : (keyTool ? "hi" : null))
            };
            // Each coloured branch falls back to the plain brand icon of the same size when its
            // coloured version is null, and leaves the image unset when both are null.
            if (purpleButton)
            {
                if (_icon32Purple != null) btn.LargeImage = _icon32Purple;
                else if (_icon32 != null) btn.LargeImage = _icon32;
                if (_icon16Purple != null) btn.Image = _icon16Purple;
                else if (_icon16 != null) btn.Image = _icon16;
            }
            else if (greenButton)
            {
                if (_icon32Green != null) btn.LargeImage = _icon32Green;
                else if (_icon32 != null) btn.LargeImage = _icon32;
                if (_icon16Green != null) btn.Image = _icon16Green;
                else if (_icon16 != null) btn.Image = _icon16;
            }
            else if (keyTool)
            {
                if (_icon32Hi != null) btn.LargeImage = _icon32Hi;
                else if (_icon32 != null) btn.LargeImage = _icon32;
                if (_icon16Hi != null) btn.Image = _icon16Hi;
                else if (_icon16 != null) btn.Image = _icon16;
            }
            else
            {
                // Plain buttons take the brand icons as they are, or no image if none loaded.
                if (_icon32 != null) btn.LargeImage = _icon32;
                if (_icon16 != null) btn.Image = _icon16;
            }
            return btn;
        }

        /// <summary>
        /// Tooltip title, body and expanded text for a command name.
        /// </summary>
        private static (string title, string body, string more) TooltipFor(string command)
        {
            // Null becomes empty, and the name is trimmed and upper-cased before matching.
            // Example: " apexport " becomes "APEXPORT" and gets the Export tooltip.
            string c = (command ?? "").Trim().ToUpperInvariant();
            switch (c)
            {
                case "GARNEFENGO": return (
                    "Straight Stair 3D",
                    "Creates a straight 3D stair in the model (NORLATRA: Test then Create).",
                    "Independent of L-shape and U-shape macros. Opens its own dialog.");
                case "GARNEFENLGO": return (
                    "L-shape Stair 3D",
                    "Creates an L-shape (quarter-turn) 3D stair at the platform.",
                    "Left or right hand. Same Part M / Part K rules as the straight stair.");
                case "GARNEFENUGO": return (
                    "U-shape Stair 3D",
                    "Creates a U-shape (switchback) 3D stair at the platform.",
                    "Left or right hand. Same Part M / Part K rules as the straight stair.");
                case "GARNEFENLIVEGO": return (
                    "Stair Live",
                    "Linked editor for the last 3D stair in this drawing.",
                    "Change FFL, landing after riser, or LH/RH handrail to rebuild that stair. Place with Test → Create first.");
                // Stacked cases let alias command names share one tooltip.
                case "APMEZZ3DGO":
                case "APMEZZ3D": return (
                    "Mezz 3D Frame",
                    "Builds a 3D mezzanine frame with Advance Steel sections.",
                    "Dialog → wall corners → rotation (Enter = 0° / along +Y for main beams in Y).");
                case "APMEZZ3DLIVEGO":
                case "APMEZZ3DLIVE": return (
                    "Mezz 3D Live",
                    "Linked editor for the last 3D mezz in this drawing.",
                    "Change FFL, spans, ticks, or sections to rebuild that frame. Place with Mezz 3D Frame first. Erase-first so frames do not stack.");
                case "APTALNEVEL":
                case "APTALNEVELGO": return (
                    "Mezz Balustrade 3D",
                    "Places 3D balustrade along a beam centreline.",
                    "NORLATRA Brundle Talnevel or FOH Fastec stainless + glass. Site screws are Advance Steel UK library (SET / ISO 10642). Dialog then pick P1/P2.");
                case "APTALNEVELLIVE":
                case "APTALNEVELLIVEGO": return (
                    "Mezz Balustrade Live",
                    "Linked editor for the last 3D balustrade in this drawing.",
                    "Change centres, mid/kick, loops or NORLATRA/FOH to rebuild that run. Place with Mezz Balustrade 3D first. Erase-first so rails do not stack. P1/P2 stay put.");
                case "APSSPARTGO": return (
                    "Special Part",
                    "Insert a manufacturer or own-drawn DWG from Master Data.",
                    "Brundle, Fastec stainless/glass, Kingspan, mezz library. Type SKU (16149B, 25SPI, 34.1620.486.S) then pick a point.");
                case "APGRID": return (
                    "Mezz 2D Frame",
                    "Draws a 2D mezzanine frame plan from wall corners.",
                    "Same as Mezz 3D: wall corners then rotation (Enter = 0° / along +Y for main beams in Y).");
                case "APSTAIRPLAN": return (
                    "Stair Plan 2D",
                    "Draws a 2D stair plan with treads, notes and dimensions.",
                    "Dialog (FFL / going / width / landing / Part M|K) then pick start point.");
                case "APSTAIRELEV": return (
                    "Stair Elev 2D",
                    "Draws a 2D stair side elevation (NORLATRA).",
                    "Risers, goings, landings and notes. Alias: STAIRMACRO.");
                case "APCOLUMN": return (
                    "Column",
                    "Places a 2D SHS column on plan.",
                    "Centre = insert point. Settings remembered between uses.");
                case "APBEAM": return (
                    "Primary Beam",
                    "Places a 2D primary beam (UB/UC) on plan / front / side.",
                    "Settings remembered between uses.");
                case "APPURLIN": return (
                    "Secondary Purlin",
                    "Places a 2D secondary / purlin on plan.",
                    "Cold-rolled style members for mezz plans.");
                case "APBRACE": return (
                    "Brace",
                    "Places a 2D brace on plan.",
                    "Diagonal bracing for mezz / frame drawings.");
                case "APSSLAB": return (
                    "Slab Checker",
                    "Opens the slab checker program.",
                    "Standalone tool for floor / slab checks.");
                case "APSDESIGNER": return (
                    "Designer",
                    "Opens the main steel Designer workspace.",
                    "Primary + Secondary (Kingspan Sigma). Also covers former Purlin Selector.");
                case "APSCOSTING": return (
                    "Costing",
                    "Prices jobs from Designer CSV or Advance Steel BOM.",
                    "Uses Master Data rates. Also available as a desktop app.");
                case "APMACROKEYS": return (
                    "Macro Keys",
                    "Opens the AP Macro Keys pad — programmable buttons that send commands to Advance Steel.",
                    "Stays on top without stealing drawing focus. Profile: %LOCALAPPDATA%\\DaldeVex\\APMacroKeys\\profile.json");
                // Both names used for AS Number 3D share this text, and both are in
                // HighlightCommands.
                case "APASNUMBER3D":
                case "APASNUM3D": return (
                    "AS Number 3D",
                    "Numbers in a locked order: columns, primary beams, other steel, secondaries, ties, bracing, plates, then fixings. Top-left to right inside each group.",
                    "Select members in the drawing first, or Model Browser → Number selected. Nothing selected numbers the whole model. No new CAD window. Existing steel gets an Existing + section label and no number.");
                case "APSLABEL3D":
                case "LABEL3D":
                case "APLABEL3D": return (
                    "AS Label 3D",
                    "Places orange MTEXT beam/column labels from existing Advance Steel marks (no renumber).",
                    "Beams: P1 = 254x102UB22 (aligned). Columns: C1 = 120x120SHS5 (45°). Run AS Number 3D first if marks are empty.");
                case "APASMATERIALBOM":
                case "APMATERIALBOM": return (
                    "Material List",
                    "Builds a material list (HTML + CSV + TOPO) named after the drawing, e.g. HHHHHHHHHHHHH_BOM_….csv.",
                    "Opens the BOM folder. Drop the *_BOM_*.csv into Designer (HTML is print-only). Topology is written automatically — do not press Topology Export as well.");
                case "APSDRAWINGS": return (
                    "Drawings",
                    "Choose a detailed GA set or a fabrication set, then start the matching Advance Steel drawing process.",
                    "GA: A1 or A3 cameras, or stair cameras. Fabrication: assemblies, single parts, or plates, each with a BOM. Number the model first. PDFs go in the project PDF GA Drawing or PDF Fabrication folder.");
                case "APTOPOLOGY":
                case "APASTOPOLOGY": return (
                    "Topology Export",
                    "Exports member ends + column supports for Designer. Only needed if Material List was not run, or you want a fresh TOPO without a new BOM.",
                    "Material List already writes the same TOPO files. Same drawing name + stamp as the BOM CSV.");
                case "APTOPOLOGYAUDIT":
                case "APSTRUCTAUDIT": return (
                    "Topology Audit",
                    "Prints a structural-seat audit: ColumnTop, hot-rolled BeamSeat, ambiguous supports. Does not change the model.",
                    "S* purlins stay tributary. Ambiguous seats are listed, not guessed. Engineering review required.");
                // Both names in PurpleCommands share this tooltip.
                case "CAM2MODELGO":
                case "APCAM2MODEL": return (
                    "Model Space",
                    "Purple button. Select the cameras, then this writes each sheet into model space at 1:1.",
                    "A style already on a camera is kept. Otherwise AP Model Space is used. A 6 m member measures 6000. Issued sheets are not overwritten.");
                // All three names in GreenCommands share the Export tooltip.
                case "APIFCEXPORT":
                case "APEXPORT":
                case "APIFC": return (
                    "Export",
                    "One dialog for IFC, a DWG copy, and the Advance Steel Output formats (CIS/2, SDNF, KISS, PSS, STD, SMLX, Navisworks, 3D DWF, SFR, model to solids, PML).",
                    "IFC is the DaldeVex mesh: real solids, so webs stay visible. It does not change the drawing. The other ticks open the same Advance Steel export as the Output tab.");
                case "APAPPLYSIZES":
                case "APSAPPLYSECTIONS":
                case "APAPPLYSECTIONS": return (
                    "Apply Sections",
                    "Push Designer *_ApplySections.csv sizes into Advance Steel by Naming mark (P/C).",
                    "Skips S* purlins. Pick CSV from export pack. Run APASNUM3D first if marks are empty.");
                // The three Model Browser names share this text; APMODELBROWSER is the name the
                // ribbon button uses and the tab check looks for.
                case "APASBROWSER":
                case "APMODELBROWSER":
                case "APASMODELBROWSER": return (
                    "Model Browser",
                    "Reads live Advance Steel parts — Single (lower), Main/assembly (UPPER), Preliminary, section, qty.",
                    "Clear / ungroup… wipes chosen numbers, resets identical-part groups, and erases orange plan labels. Layers stay unlocked. Reopening always brings the window on screen.");
                case "APCOPYSTEEL": return (
                    "Copy Steel",
                    "Copies section text from one label into another.",
                    "Keeps the destination mark prefix (e.g. P / C).");
                case "APLOADS": return (
                    "AP Loads",
                    "Calculates live/dead load over a picked rectangle.",
                    "Optionally place MTEXT in model space with inputs and total load (layer AP_LOADS).");
                case "APAUTONUMBER": return (
                    "Auto Number",
                    "Numbers C! / P! placeholders in selected 2D MTEXT.",
                    "For drawing labels that still use placeholder marks.");
                case "APNUMBERINGLIST": return (
                    "AP Numbering List",
                    "Builds sorted COLUMN / BEAM schedules from C# / P# labels.",
                    "Use on 2D GA drawings after labels are placed.");
                case "APARCHCLEAN": return (
                    "Arch Clean",
                    "Cleans architect geometry for mezz drawings.",
                    "Run on a COPY of the architect drawing.");
                case "APDIM": return (
                    "AP Dims",
                    "Dimensions the grid from MEZZ_COLUMNS circles.",
                    "Quick GA dimensioning for mezz plans.");
                case "APTAG": return (
                    "AP Tag",
                    "Places grid letters/numbers and C / P / S tags.",
                    "2D tagging for mezz plans.");
                case "APSRELOAD": return (
                    "Load Kit",
                    "Reloads all DaldeVex LISP tools and syncs the DLL stamp.",
                    "Shows on-disk vs in-memory version. Fully quit AS to replace .NET.");
                case "APSUNLOAD": return (
                    "Unload Kit",
                    "Stubs kit tools for this session.",
                    ".NET DLL stays loaded until you fully quit Advance Steel.");
                case "APSTOOLBAR": return (
                    "Quick Tools",
                    "Opens the Quick Tools modal launcher.",
                    "Same tools as the ribbon, in a floating panel.");
                case "APSAUDIT": return (
                    "Audit Kit",
                    "Audits kit commands and on-disk vs in-memory version.",
                    "Checks Label 3D, Material List, AS Number, Mezz and stair paths.");
                case "APLICENSE": return (
                    "License",
                    "Opens branded DaldeVex license sign-in.",
                    "Manage subscription / trial for DaldeVex Design.");
                case "APSHELP": return (
                    "Help",
                    "Opens the DaldeVex Help Centre.",
                    "Searchable manuals for every tool.");
                // Any command not listed gets a generic title and a body built from the normalised
                // name. Example: "apfoo" gives "Runs APFOO.".
                default: return (
                    "DaldeVex Design",
                    "Runs " + c + ".",
                    "DaldeVex Design command.");
            }
        }
    }
}
