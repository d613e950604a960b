/*
 * Hosts a WPF grid that lists Advance Steel parts from the active AutoCAD drawing and links grid
 * actions back to the model. Parts are read into _parts, grouped and sorted into _rows by
 * RebuildRows, and filtered through a collection view, so VisibleRows and SelectedRows hold the
 * rows every model action works on. Selecting rows selects, and can paint, the matching model
 * objects. Apply, reset and numbering do not change the model directly: the click handler stores a
 * queued request and starts an AutoCAD command by name, and the matching RunQueued method or
 * static request carries out the work later. Several suppress flags stop handlers from reacting to
 * changes this class makes itself.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.ApplicationServices.Core;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using NorbeZa.AdvanceSteel;
using NorbeZa.Commands;
using NorbeZa.Support;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace NorbeZa.UI;

/// <summary>AP Model Browser — Advance Steel.</summary>
public partial class ModelBrowserWindow : Window
{
    /// <summary>
    /// Set by the constructor. On Closed it is cleared only if it still points at this window, so
    /// closing an older window does not unregister a newer one.
    /// </summary>
    internal static ModelBrowserWindow? ActiveInstance { get; private set; }

    /// <summary>
    /// Grid source: group headers and data rows mixed in display order. It is refilled by
    /// RebuildRows and shown through _view so filtering never removes items from it.
    /// </summary>
    private readonly ObservableCollection<IModelBrowserGridItem> _rows = [];
    /// <summary>
    /// Raw parts from the last model read or sync. Rows are rebuilt from this list, and reset,
    /// health and merge also read it.
    /// </summary>
    private List<ModelBrowserPart> _parts = [];
    private ICollectionView? _view;
    /// <summary>
    /// While true, OnOptionsChanged skips its rebuild; it is set during RebuildRows.
    /// </summary>
    private bool _suppressRefresh;
    /// <summary>
    /// While true, OnFilterChanged ignores events raised by code that changes the filter controls
    /// and then calls ApplyViewFilter itself.
    /// </summary>
    private bool _suppressFilter;
    /// <summary>
    /// While true, SyncModelSelection returns at once, so grid changes made by code do not reselect
    /// or repaint model objects.
    /// </summary>
    private bool _suppressSelectionSync;
    /// <summary>
    /// Set by OnApplyClick before it starts the apply command; RunQueuedApply acts only when it is
    /// set.
    /// </summary>
    private bool _applyQueued;
    /// <summary>
    /// Reset options picked in the dialog, kept until RunQueuedReset takes them or the command
    /// fails to start.
    /// </summary>
    private ModelBrowserResetOptions? _resetQueued;

    /// <summary>
    /// Sort combo entry. ToString returns the label so the combo shows text, and RebuildRows reads
    /// Key.
    /// </summary>
    private sealed record SortOption(string Label, ModelBrowserSort Key)
    {
        public override string ToString() => Label;
    }

    public ModelBrowserWindow()
    {
        InitializeComponent();
        // Registered before any event can fire, so outside code can find the open browser through
        // ActiveInstance.
        ActiveInstance = this;
        Loaded += OnLoaded;
        Closed += (_, _) =>
        {
            if (ReferenceEquals(ActiveInstance, this))
                ActiveInstance = null;
            // Model paint is removed when the window closes, so no colours from this session stay
            // on objects.
            ClearModelHighlight();
            _rows.Clear();
        };
        QuickFilterCombo.ItemsSource = ModelBrowserFilter.QuickPresets;
        QuickFilterCombo.SelectedIndex = 0;

        SortCombo.ItemsSource = new[]
        {
            new SortOption("Workflow (P → C → S → …)",     ModelBrowserSort.Workflow),
            new SortOption("Single part",                    ModelBrowserSort.SinglePart),
            new SortOption("Assembly",                       ModelBrowserSort.Assembly),
            new SortOption("Section",                        ModelBrowserSort.Section),
            new SortOption("Role",                           ModelBrowserSort.Role),
            new SortOption("Quantity",                       ModelBrowserSort.Quantity),
        };
        // Index 2 is the Assembly entry in the array above. If nothing is selected, RebuildRows
        // falls back to Workflow.
        SortCombo.SelectedIndex = 2;// Assembly

        // Filters are set on the default view, which keeps _rows intact; PartsGrid binds to the
        // view so it shows only rows that pass.
        _view = CollectionViewSource.GetDefaultView(_rows);
        PartsGrid.ItemsSource = _view;
        // Sets the edit columns' read-only state from the checkbox's starting value before any
        // rows exist.
        UpdateEditMode();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Called once now and again at Loaded priority, so the second call runs after AutoCAD has
        // finished placing the window.
        BringOntoScreen();
        // AutoCAD can park the window off-screen after Show() — re-center on the next UI tick too.
        Dispatcher.BeginInvoke(new Action(BringOntoScreen),
            System.Windows.Threading.DispatcherPriority.Loaded);
        if (KitVersionText is not null)
            KitVersionText.Text = "Kit v0.22.50";
        // The first model read is deferred to the dispatcher so the window can draw before parts
        // are collected. It is silent, so the status line shows the row summary from RebuildRows.
        Dispatcher.BeginInvoke(() => RefreshModel(silent: true));
    }

    /// <summary>Fix off-screen / zero-size placement (common when opened from AutoCAD command prompt).</summary>
    internal void BringOntoScreen()
    {
        // Placement errors are ignored so a failed fix never stops the window from opening.
        try
        {
            ShowInTaskbar = true;
            WpfWindowPlacement.EnsureOnScreen(this);
            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;
        }
        catch { }
    }

    // ── Toolbar options ──

    private void OnOptionsChanged(object sender, RoutedEventArgs e)
    {
        // Ignored before Loaded, because the controls fire change events while XAML sets their
        // start values, and ignored while rows are rebuilt.
        if (_suppressRefresh || !IsLoaded) return;
        RebuildRows();
    }

    private void OnEditMarksChanged(object sender, RoutedEventArgs e) => UpdateEditMode();

    /// <summary>
    /// Editable columns are found by header text, so renaming a header in XAML takes that column
    /// out of edit mode. Mark, section and role columns all follow the same checkbox.
    /// </summary>
    private void UpdateEditMode()
    {
        // Can run before InitializeComponent has created the grid, in which case it does nothing.
        if (PartsGrid is null) return;
        bool editable = EditMarksCheck.IsChecked == true;
        foreach (var col in PartsGrid.Columns)
        {
            if (col.Header is not string h) continue;
            if (h is "Single part" or "Assembly")
                col.IsReadOnly = !editable;
            else if (h is "Section" or "Role")
                col.IsReadOnly = !editable;
        }
    }

    private void OnGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Group headers cannot be selected. UnselectAll raises this event again with an empty
        // selection, and that second pass clears the detail panel and the model selection.
        if (PartsGrid.SelectedItem is ModelBrowserGroupHeader)
        {
            try { PartsGrid.UnselectAll(); } catch { }
            return;
        }
        UpdateDetailPanel();
        SyncModelSelection();
    }

    private void OnHighlightOptionChanged(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Turning the option on paints the current selection at once; turning it off removes the
        // paint.
        if (HighlightOnSelectCheck.IsChecked == true)
            SyncModelSelection();
        else
            ClearModelHighlight();
    }

    private void OnClearFilterClick(object sender, RoutedEventArgs e)
    {
        // Both controls are reset under the flag so their change events do not apply the filter
        // twice, then the filter is applied once.
        _suppressFilter = true;
        FilterBox.Text = "";
        if (QuickFilterCombo.Items.Count > 0)
            QuickFilterCombo.SelectedIndex = 0;
        _suppressFilter = false;
        ApplyViewFilter();
        StatusText.Text = "Filter cleared — showing all rows.";
    }

    /// <summary>
    /// The first argument is the AutoCAD Color Index value for the named colour; cyan keeps
    /// select-to-highlight on.
    /// </summary>
    private void OnCyanPaintClick(object sender, RoutedEventArgs e)    => PaintCurrentRows(4,      "cyan");
    private void OnMagentaPaintClick(object sender, RoutedEventArgs e)
    {
        // Highlight-on-select is turned off so later row selections pass paint=false and do not
        // repaint cyan over this colour. The flag is held while the checkbox changes.
        _suppressSelectionSync = true;
        HighlightOnSelectCheck.IsChecked = false;
        _suppressSelectionSync = false;
        PaintCurrentRows(6,      "magenta");
    }
    private void OnRedPaintClick(object sender, RoutedEventArgs e)
    {
        _suppressSelectionSync = true;
        HighlightOnSelectCheck.IsChecked = false;
        _suppressSelectionSync = false;
        PaintCurrentRows(1,  "red");
    }
    private void OnClearPaintClick(object sender, RoutedEventArgs e)
    {
        ClearModelHighlight();
        StatusText.Text = "Cleared paint colour — original colours restored.";
    }

    /// <summary>
    /// Paints the selected rows, or every visible row when none is selected. The message compares
    /// objects painted with parts listed: 3 selected rows holding 10 parts with 8 painted gives
    /// "Painted 8 object(s) cyan (selected 3 row(s), 10 listed).", while 10 painted drops the
    /// "listed" part.
    /// </summary>
    private void PaintCurrentRows(short aci, string colourName)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            StatusText.Text = "No active drawing.";
            return;
        }

        var rows = SelectedRows();
        string scope = "selected";
        // The filtered set is used only when nothing is selected, so a selection always narrows
        // the paint.
        if (rows.Length == 0)
        {
            rows = VisibleRows().ToArray();
            scope = "filtered";
        }

        if (rows.Length == 0)
        {
            StatusText.Text = "Select a row, or set a Show/search filter, then Cyan / Magenta / Red.";
            return;
        }

        try
        {
            // A count of 0 means no model object was found for the rows, which shows the shared
            // reload hint instead.
            int painted = AsModelBrowserVisual.PaintRows(doc, rows, aci, false);
            int listed = rows.Sum(r => r.Parts.Count);
            StatusText.Text = painted > 0
                ? $"Painted {painted} object(s) {colourName} ({scope} {rows.Length} row(s){(listed == painted ? ")." : $", {listed} listed).")}"
                : ResolveFailMessage();
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Paint {colourName} failed: {ex.Message}";
        }
    }

    private void OnFilterChanged(object sender, RoutedEventArgs e)
    {
        if (_view is null || _suppressFilter) return;
        ApplyViewFilter();
    }

    /// <summary>
    /// With no search text and the preset "All" or blank, the filter is removed and headers and
    /// rows all show. Otherwise headers and rows are tested separately, and any other item type is
    /// hidden.
    /// </summary>
    private void ApplyViewFilter()
    {
        if (_view is null) return;

        // A null combo selection counts as "All".
        string preset = QuickFilterCombo.SelectedItem as string ?? "All";
        string textQuery = (FilterBox.Text ?? "").Trim();

        if (string.IsNullOrWhiteSpace(textQuery)
            && (string.IsNullOrWhiteSpace(preset)
                || preset.Equals("All", System.StringComparison.OrdinalIgnoreCase)))
        {
            _view.Filter = null;
        }
        else
        {
            _view.Filter = obj => obj switch
            {
                ModelBrowserGroupHeader header => HeaderVisible(header, preset, textQuery),
                ModelBrowserRow row => ModelBrowserFilter.Matches(row.ToFilterInput(), preset, textQuery),
                _ => false,
            };
        }
        UpdateFilterSummary();
    }

    /// <summary>
    /// A header shows only when there is no search text and the preset matches its group, so text
    /// searches list bare data rows.
    /// </summary>
    private static bool HeaderVisible(ModelBrowserGroupHeader header, string preset, string textQuery)
    {
        // Free-text search must select data rows only; headers stay visual anchors.
        if (!string.IsNullOrWhiteSpace(textQuery))
            return false;
        return ModelBrowserFilter.PresetMatchesGroup(preset, header.Group);
    }

    /// <summary>
    /// Counts only data rows; group headers are left out of both numbers. Example: 40 rows with 12
    /// passing gives "Showing 12 of 40 row(s) …".
    /// </summary>
    private void UpdateFilterSummary()
    {
        if (FilterSummaryText is null) return;
        int total = DataRows(_rows).Count();
        int shown = VisibleRows().Count();
        FilterSummaryText.Text = shown == total
            ? $"Showing all {total} row(s)"
            : $"Showing {shown} of {total} row(s) — Only filtered hides everything else in the model";
    }

    /// <summary>
    /// Enumerating the view applies its current filter and sort. Before the view exists, every data
    /// row is returned.
    /// </summary>
    private IEnumerable<ModelBrowserRow> VisibleRows()
    {
        if (_view is null) return DataRows(_rows);
        return _view.Cast<object>().OfType<ModelBrowserRow>();
    }

    /// <summary>Grid → model: select the members under the selected rows.</summary>
    private void SyncModelSelection()
    {
        // Runs on every grid selection change; the suppress flag is the only thing that stops it
        // during code-driven changes.
        if (_suppressSelectionSync) return;

        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;

        var rows = SelectedRows();
        // An empty grid selection clears the model selection; failures there are ignored.
        if (rows.Length == 0)
        {
            try { AsModelBrowserService.ClearModelSelection(doc); } catch { }
            return;
        }

        try
        {
            // Painting follows the checkbox, so the same call either only selects or selects and
            // paints cyan.
            bool paint = HighlightOnSelectCheck.IsChecked == true;
            int picked = AsModelBrowserService.SyncGridSelectionToModel(doc, rows, paint);
            if (picked == 0)
            {
                StatusText.Text = ResolveFailMessage();
                return;
            }

            // Compares objects found with parts listed. Example: 2 rows holding 5 parts with 4
            // found gives "4 of 5 object(s)".
            int expectedParts = rows.Sum(r => r.Parts.Count);
            bool full = expectedParts == picked;
            StatusText.Text = full
                ? $"Selected {rows.Length} row(s) — {picked} object(s) in model (MOVE · COPY · LAYER …)."
                  + (paint ? " Painted cyan." : "")
                : $"Selected {rows.Length} row(s) — {picked} of {expectedParts} object(s) in model (MOVE · COPY · LAYER …)."
                  + (paint ? " Painted cyan." : "");
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Model selection failed: {ex.Message}";
        }
    }

    private void ClearModelHighlight()
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is not null)
        {
            try { AsModelBrowserVisual.ClearHighlight(doc); } catch { }
        }
    }

    /// <summary>
    /// Merges model-picked parts into _parts and rebuilds rows, keeping the current sort and
    /// grouping. An empty pick set leaves _parts unchanged.
    /// </summary>
    internal void MergeSyncedParts(IReadOnlyList<ModelBrowserPart> incoming)
    {
        if (incoming.Count == 0)
        {
            StatusText.Text = "Sync: no Advance Steel beams/plates in pick set.";
            return;
        }

        // The merge result supplies the new part list plus the updated and added counts used in
        // the message.
        var merge = AsModelBrowserService.MergeParts(_parts, incoming);
        _parts = merge.Parts;
        RebuildRows();
        StatusText.Text = $"Synced {incoming.Count} part(s) from model ({merge.Updated} updated, {merge.Added} new).";
    }

    // ── Numbering reset (P / C / S marks) ──

    private void OnResetClick(object sender, RoutedEventArgs e)
    {
        // Checked first because the reset runs as a command on the active drawing.
        if (Application.DocumentManager.MdiActiveDocument is null)
        {
            StatusText.Text = "No active drawing.";
            return;
        }

        // Part counts for each scope are passed to the options dialog so it can show how many
        // parts each choice touches.
        int selectedParts = SelectedRows().Sum(r => r.Parts.Count);
        int filteredParts = VisibleRows().Sum(r => r.Parts.Count);
        int allParts = _parts.Count;

        var options = new ModelBrowserResetWindow(this, selectedParts, filteredParts, allParts);
        // Nothing is queued if the dialog is cancelled, returns no result, or has no action
        // chosen.
        if (options.ShowDialog() != true || options.Result is null || !options.Result.AnyAction)
            return;

        _resetQueued = options.Result;
        StatusText.Text = "Clearing / ungrouping…";
        // The work runs inside the started command through RunQueuedReset. If the command cannot
        // start, the queue is cleared so a later call cannot run stale options.
        if (!AcadCommandRunner.TryRun("APMODELBROWSERRESET", out string failure))
        {
            _resetQueued = null;
            StatusText.Text = $"Clear / ungroup failed: {failure}";
        }
    }

    /// <summary>
    /// Takes and clears the queued options first, so each queued reset runs at most once even if
    /// this is called again.
    /// </summary>
    internal void RunQueuedReset(Editor? ed)
    {
        var opts = _resetQueued;
        _resetQueued = null;
        if (opts is null)
            return;

        // The target list is built from the grid as it is now, so the selection or filter at
        // command time decides the scope.
        var targets = ResolveResetParts(opts);
        if (targets.Count == 0)
        {
            StatusText.Text = "No Advance Steel parts in that scope.";
            ed?.WriteMessage("\nAP Model Browser: no parts to clear or ungroup.\n");
            return;
        }

        try
        {
            var result = AsNumberingReset.Apply(targets, opts);
            var doc = Application.DocumentManager.MdiActiveDocument;
            int erased = 0;
            if (doc is not null)
            {
                try
                {
                    // Erase the stale mark labels, but keep those for marks still issued on
                    // Existing (excluded) parts that are outside the reset.
                    var keptMarkHandles = _parts
                        .Where(p => p.ExcludedFromFabrication
                                    && targets.All(t => !string.Equals(t.Handle, p.Handle, StringComparison.OrdinalIgnoreCase)))
                        .SelectMany(p => new[] { p.SingleMark, p.AssemblyMark, p.PreliminaryMark })
                        .Where(AsNumberingRules.HasIssuedMark)
                        .Distinct(StringComparer.OrdinalIgnoreCase)
                        .ToArray();
                    erased = keptMarkHandles.Length == 0
                        ? AsMemberLabeling.EraseLabels(doc)
                        : AsMemberLabeling.EraseLabels(doc, keptMarkHandles);
                }
                catch { }
                AsModelBrowserService.FlushDrawingView(doc);
            }

            // The erase count is copied into the result record so the message can report it.
            result = result with { LabelsErased = erased };
            // Reloads parts so the grid shows the marks as they are after the reset, before the
            // message is built.
            RefreshModel(silent: true);
            string msg = ModelBrowserResetMessages.Format(result, opts);
            StatusText.Text = msg;
            UpdateDetailPanel();
            ed?.WriteMessage($"\nAP Model Browser: {msg}\n");
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Clear / ungroup failed: {ex.Message}";
            ed?.WriteMessage($"\nAP Model Browser clear/ungroup failed: {ex.Message}\n");
        }
    }

    /// <summary>
    /// Scope picks the source: selected rows, visible rows, or all of _parts for any other scope.
    /// Excluded parts are dropped unless the scope is EntireDatabase. Parts are then deduplicated
    /// by handle, ignoring case, keeping the first one, so "1A" and "1a" count as one part.
    /// </summary>
    private List<ModelBrowserPart> ResolveResetParts(ModelBrowserResetOptions opts)
    {
        IEnumerable<ModelBrowserPart> source = opts.Scope switch
        {
            ModelBrowserResetScope.SelectedRows => SelectedRows().SelectMany(r => r.Parts),
            ModelBrowserResetScope.VisibleRows => VisibleRows().SelectMany(r => r.Parts),
            _ => _parts,
        };

        return source
            .Where(p => opts.Scope == ModelBrowserResetScope.EntireDatabase || !p.ExcludedFromFabrication)
            .GroupBy(p => p.Handle, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.First())
            .ToList();
    }

    // ── Numbering — number selected members ──

    private void OnNumberSelectedClick(object sender, RoutedEventArgs e)
    {
        var selected = SelectedRows();
        if (selected.Length == 0)
        {
            StatusText.Text = "Select rows to number.";
            return;
        }

        // Case-insensitive set, so a handle listed in several rows is counted and sent once; blank
        // handles are skipped.
        var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in selected)
            foreach (var p in row.Parts)
                if (!string.IsNullOrWhiteSpace(p.Handle))
                    handles.Add(p.Handle);

        if (handles.Count == 0)
        {
            StatusText.Text = "Selected rows have no Advance Steel handles.";
            return;
        }

        // The dialog is told how many browser rows are selected and that none come from the model.
        var dialog = new NumberingWindow(forceDryRun: false, forceFullRenumber: false,
            browserSelectionCount: selected.Length, modelSelectionCount: 0) { Owner = this };
        if (dialog.ShowDialog() != true || dialog.Result is null)
            return;

        // Handles are attached only when the user limits numbering to the browser selection;
        // otherwise the request covers the whole model.
        if (dialog.LimitToBrowserSelection)
            dialog.Result.SelectedHandles = handles;

        // The request is handed over through a static property read by the started command, and
        // cleared again if the command cannot start.
        AsNumberingCommands.BrowserRequest = dialog.Result;
        StatusText.Text = dialog.LimitToBrowserSelection
            ? $"Numbering {handles.Count} selected part(s) in the locked order…"
            : "Numbering the whole model in the locked order…";
        if (!AcadCommandRunner.TryRun("APASNUMBER3DBROWSER", out string failure))
        {
            AsNumberingCommands.BrowserRequest = null;
            StatusText.Text = $"Number selected failed: {failure}";
        }
    }

    private void OnHealthClick(object sender, RoutedEventArgs e)
    {
        // Reloads first so the audit checks marks as they are in the model now, not stale grid
        // data.
        RefreshModel(silent: true);
        // Each part is mapped to a health item; any part that is not a beam is treated as a plate.
        var items = _parts.Select(p => new NumberingHealthItem
        {
            Handle = p.Handle,
            Role = p.Role,
            Section = p.Section,
            SingleMark = p.SingleMark,
            AssemblyMark = p.AssemblyMark,
            PreliminaryMark = p.PreliminaryMark,
            Mode = p.NumberingMode,
            IsMainPart = p.IsMainPart,
            IsPlate = !p.IsBeam,
        }).ToList();

        var findings = AsNumberingHealth.Audit(items);
        int errors = findings.Count(f => f.Severity == NumberingHealthSeverity.Error);
        int warnings = findings.Count(f => f.Severity == NumberingHealthSeverity.Warning);
        // Any error gives ERROR, else any warning gives WARNING, else PASS.
        string verdict = errors > 0 ? "ERROR" : warnings > 0 ? "WARNING" : "PASS";
        // Only a finding that names a handle is shown and located; without one the status gives
        // just the counts.
        var first = findings.FirstOrDefault(f => !string.IsNullOrWhiteSpace(f.Handle));

        StatusText.Text = first is null
            ? $"Numbering health: {verdict} — {errors} error(s), {warnings} warning(s). AP and AS marks agree."
            : $"Numbering health: {verdict} — {first.Code}: {first.Message}";

        if (first is not null)
        {
            // Finds the first data row containing the flagged part, then selects it and scrolls it
            // into view, which also runs the selection sync.
            var row = DataRows(_rows).FirstOrDefault(r =>
                r.Parts.Any(p => string.Equals(p.Handle, first.Handle, StringComparison.OrdinalIgnoreCase)));
            if (row is not null)
            {
                PartsGrid.SelectedItem = row;
                PartsGrid.ScrollIntoView(row);
            }
        }
    }
    private void OnSyncSelectionClick(object sender, RoutedEventArgs e)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            StatusText.Text = "No active drawing.";
            return;
        }

        StatusText.Text = "Pick Advance Steel beams/plates in the model (Esc to cancel)…";
        // The window is hidden so the user can pick in the drawing. The finally block shows and
        // focuses it again whether picking succeeds, fails or is cancelled.
        Hide();
        try
        {
            List<ModelBrowserPart> incoming;
            // The document is locked while objects are read from the pick set, because the read
            // comes from a window rather than a command.
            using (doc.LockDocument())
                incoming = AsModelBrowserService.CollectFromAcadSelection(doc, useImpliedFirst: false);
            MergeSyncedParts(incoming);
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Pick from model failed: {ex.Message}";
        }
        finally
        {
            Show();
            BringOntoScreen();
            Activate();
            Focus();
        }
    }
    /// <summary>
    /// Commits the open cell edit and then the row edit, so values typed but not yet committed
    /// reach the row objects before they are read. Commit errors are ignored.
    /// </summary>
    private void CommitGridEdits()
    {
        try
        {
            PartsGrid.CommitEdit(DataGridEditingUnit.Cell, exitEditingMode: true);
            PartsGrid.CommitEdit(DataGridEditingUnit.Row, exitEditingMode: true);
        }
        catch { }
    }

    /// <summary>
    /// Replaces _parts with a fresh read of the model and rebuilds the grid, dropping any unsaved
    /// row edits. discardMessage is placed before the load count when given.
    /// </summary>
    private void RefreshModel(bool silent, string? discardMessage = null)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            StatusText.Text = "No active drawing.";
            return;
        }

        try
        {
            // The document lock covers only the read; RebuildRows runs after it is released.
            using (doc.LockDocument())
                _parts = AsModelBrowserService.CollectParts();
            RebuildRows();
            if (!silent)
            {
                StatusText.Text = discardMessage is null
                    ? $"Loaded {_parts.Count} part(s) from the model."
                    : $"{discardMessage} Loaded {_parts.Count} part(s) from the model.";
            }
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Refresh failed: {ex.Message}";
        }
    }

    /// <summary>
    /// Builds grid entries from _parts with the chosen sort and grouping, refills _rows, writes a
    /// summary, reapplies the filter and refreshes the detail panel.
    /// </summary>
    private void RebuildRows()
    {
        var sort = SortCombo.SelectedItem as SortOption ?? new SortOption("Workflow (P → C → S → …)", ModelBrowserSort.Workflow);
        // An indeterminate checkbox counts as checked, so grouping is on unless the box is plainly
        // unchecked.
        bool group      = GroupEqualCheck.IsChecked != false;
        var entries = AsModelBrowserService.BuildGridEntries(_parts, group, sort.Key, workflowSeparators: true);

        // Both flags cover the refill, so clearing and adding rows does not trigger a rebuild or
        // change model selection or paint.
        _suppressRefresh = true;
        _suppressSelectionSync = true;// do not change highlight while rebuilding
        _rows.Clear();
        foreach (var r in entries) _rows.Add(r);
        _suppressRefresh = false;
        _suppressSelectionSync = false;

        int rowCount = entries.Count(i => !i.IsGroupHeader);
        // partCount is the number of Existing parts excluded from fabrication; partFab is the
        // rest. Example: 12 parts with 2 excluded gives partFab 10; if the non-excluded row
        // quantities also sum to 10, the status reads "… · 10 fabrication part(s) · 2 Existing —
        // Excluded (not in quantities)".
        int partCount = _parts.Count(p => p.ExcludedFromFabrication);
        int partFab = _parts.Count - partCount;
        int qty = DataRows(entries).Where(r => !r.ExcludedFromFabrication).Sum(r => r.Quantity);
        // Fabrication part count (excludes Existing reference rows); a quantity that differs
        // from the part count is reported so grouping problems show up.
        StatusText.Text = partCount == 0
            ? qty == partFab
                ? $"{rowCount} row(s) · {partFab} part(s) in model"
                : $"{rowCount} row(s) · {qty} of {partFab} part(s) grouped — click Reload if qty looks wrong"
            : $"{rowCount} row(s) · {partFab} fabrication part(s)" +
              (qty == partFab ? "" : $" · qty {qty}") +
              $" · {partCount} Existing — Excluded (not in quantities)";

        // The filter is reapplied because the new rows replace the old ones; the flag makes
        // OnFilterChanged ignore events during the call.
        _suppressFilter = true;
        ApplyViewFilter();
        _suppressFilter = false;
        UpdateDetailPanel();
    }

    /// <summary>
    /// Drops group headers, leaving only data rows.
    /// </summary>
    private static IEnumerable<ModelBrowserRow> DataRows(IEnumerable<IModelBrowserGridItem> items)
        => items.OfType<ModelBrowserRow>();

    /// <summary>
    /// Uses the grid's selection, so only data rows count and headers are ignored.
    /// </summary>
    private ModelBrowserRow[] SelectedRows()
        => PartsGrid.SelectedItems.OfType<ModelBrowserRow>().ToArray();

    /// <summary>
    /// Shows the first selected row's values in the detail panel, showing the edit values for
    /// marks, section and role. The quantity line changes to a row count when several rows are
    /// selected. The last line counts unsaved edits by kind across all selected rows; for example,
    /// 2 mark and 1 role edits give "2 mark · 1 role edit(s) unsaved — click Apply Changes.".
    /// </summary>
    private void UpdateDetailPanel()
    {
        var rows = SelectedRows();
        if (rows.Length == 0)
        {
            DetailSingle.Text   = "Single part: —";
            DetailAssembly.Text = "Main part: —";
            DetailPreliminary.Text = "Preliminary: —";
            DetailSection.Text  = "Section: —";
            DetailRole.Text     = "Role: —";
            DetailMaterial.Text = "Material: —";
            DetailCoating.Text  = "Coating: —";
            DetailSize.Text     = "Size / weight: —";
            DetailQty.Text      = "Quantity: —";
            DetailDirty.Text    = "";
            return;
        }

        var first = rows[0];
        DetailSingle.Text   = "Single part: " + first.EditSingleMark;
        DetailAssembly.Text = "Main part: " + first.EditAssemblyMark;
        DetailPreliminary.Text = "Preliminary: " + (string.IsNullOrWhiteSpace(first.EditPreliminaryMark)
            ? "—" : first.EditPreliminaryMark);
        // Plates cannot take a section edit, so the loaded section is shown with a note instead of
        // the edit value.
        DetailSection.Text  = first.CanEditSection
            ? "Section: " + first.EditSection
            : $"Section: {first.Section} (plate — section not editable; role/marks OK)";
        DetailRole.Text = $"Role: {first.RoleDisplay} ({first.EditRole})";
        DetailMaterial.Text = "Material: " + first.Material;
        DetailCoating.Text  = "Coating: "  + first.Coating;
        DetailSize.Text     = $"Length: {first.LengthMm:0.#} mm · Weight: {first.WeightKg:0.#} kg";
        // An excluded row always shows quantity 0, even when several rows are selected.
        DetailQty.Text      = first.ExcludedFromFabrication
            ? "Quantity: 0 — Existing reference, excluded from fabrication"
            : rows.Length == 1
                ? $"Quantity: {first.Quantity} part(s) in row"
                : $"{rows.Length} rows selected";

        int markDirty = rows.Count(r => r.IsMarkDirty);
        int sectionDirty = rows.Count(r => r.IsSectionDirty);
        int roleDirty = rows.Count(r => r.IsRoleDirty);
        if (markDirty == 0 && sectionDirty == 0 && roleDirty == 0)
        {
            DetailDirty.Text = "";
            return;
        }

        var parts = new List<string>();
        if (markDirty > 0) parts.Add($"{markDirty} mark");
        if (sectionDirty > 0) parts.Add($"{sectionDirty} section");
        if (roleDirty > 0) parts.Add($"{roleDirty} role");
        DetailDirty.Text = $"{string.Join(" · ", parts)} edit(s) unsaved — click Apply Changes.";
    }

    // ── Refresh / Apply ──

    private void OnRefreshClick(object sender, RoutedEventArgs e)
    {
        // Edits are counted before the reload so the status can say how many were dropped.
        int dirtyCount = DataRows(_rows).Count(r => r.IsDirty);
        CommitGridEdits();
        RefreshModel(silent: false, discardMessage: dirtyCount > 0 ? $"Discarded {dirtyCount} unsaved edit(s) — reloaded from model." : null);
    }

    private void OnCellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
    {
        // Deferred to the dispatcher because the DataGrid raises this event before the edited
        // value is committed to the row.
        Dispatcher.BeginInvoke(new Action(UpdateDetailPanel));
    }

    private void OnGridDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Clicks on a cell's picker button are ignored here because the button opens its own
        // picker.
        if (IsGridPickerClick(e.OriginalSource))
            return;// Section / Role ▾ cell button handles its own click

        if (PartsGrid.SelectedItem is ModelBrowserGroupHeader)
            return;

        var selectedRows = SelectedRows();
        if (selectedRows.Length == 0) return;
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        try
        {
            // Same zoom-and-paint call as the Go to button; the status says painted cyan whenever
            // any object was found.
            int focused = AsModelBrowserService.GoToRows(doc, selectedRows, true, true);
            StatusText.Text = focused > 0
                ? $"Go to row: {focused} object(s) from {selectedRows.Length} row(s). Painted cyan."
                : ResolveFailMessage();
        }
        catch (System.Exception ex) { StatusText.Text = $"Go to row failed: {ex.Message}"; }
    }

    private void OnGoToClick(object sender, RoutedEventArgs e)
    {
        var rows = SelectedRows();
        if (rows.Length == 0)
        {
            StatusText.Text = "Select one or more rows, then Go to row.";
            return;
        }

        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            StatusText.Text = "No active drawing.";
            return;
        }

        try
        {
            int focused = AsModelBrowserService.GoToRows(doc, rows, true, true);
            StatusText.Text = focused > 0
                ? $"Go to row: {focused} object(s) from {rows.Length} row(s). Painted cyan."
                : ResolveFailMessage();
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Go to row failed: {ex.Message}";
        }
    }

    private void OnFocusFilteredClick(object sender, RoutedEventArgs e)
    {
        var rows = VisibleRows().ToArray();
        if (rows.Length == 0)
        {
            StatusText.Text = "No rows match the current filter.";
            return;
        }

        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
            return;

        try
        {
            // Isolates the visible rows' objects in the model; the status tells the user to click
            // Show all to undo it.
            int focused = AsModelBrowserService.IsolateRows(doc, rows);
            StatusText.Text = focused > 0
                ? $"Only filtered: showing {focused} object(s) from {rows.Length} row(s). Click Show all when done."
                : ResolveFailMessage();
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Only filtered failed: {ex.Message}";
        }
    }

    private void OnShowAllClick(object sender, RoutedEventArgs e)
    {
        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null) return;
        try
        {
            // After everything is shown again, the grid selection is resent to the model so the
            // picked objects stay selected.
            AsModelBrowserService.ShowAll(doc, false);
            SyncModelSelection();
            StatusText.Text = "Show all — full model visible again.";
        }
        catch (System.Exception ex) { StatusText.Text = $"Show all failed: {ex.Message}"; }
    }

    /// <summary>
    /// Shared message for every action that found no model objects for its rows, which points to
    /// stale handles and suggests a reload.
    /// </summary>
    private static string ResolveFailMessage() =>
        "Could not find model objects for those rows — click Reload, then try again.";

    private void OnApplyClick(object sender, RoutedEventArgs e)
    {
        if (Application.DocumentManager.MdiActiveDocument is null)
        {
            StatusText.Text = "No active drawing.";
            return;
        }

        CommitGridEdits();
        // Rows are checked here only to decide whether to start the command; RunQueuedApply
        // gathers them again when the command runs.
        var dirty = DataRows(_rows).Where(r => r.IsDirty).ToList();
        // Selected rows whose plan label can be refreshed are applied too, even if no mark changed.
        var refreshSelected = SelectedRows().Where(AsModelBrowserService.CanRefreshPlanLabel).ToList();
        // Nothing is queued when there are no edits and no selected row whose plan label can be
        // refreshed.
        if (dirty.Count == 0 && refreshSelected.Count == 0)
        {
            StatusText.Text = "No mark, section, or role changes — select a P/C row and Apply to refresh its plan label.";
            return;
        }

        _applyQueued = true;
        StatusText.Text = "Applying…";
        // If the command cannot start, the flag is cleared so a later call to RunQueuedApply does
        // nothing.
        if (!AcadCommandRunner.TryRun("APMODELBROWSERAPPLY", out string failure))
        {
            _applyQueued = false;
            StatusText.Text = $"Apply failed: {failure}";
        }
    }

    /// <summary>
    /// Clears the flag before any work, so one queued apply runs at most once. Edits are committed
    /// and dirty rows gathered again, because the grid may have changed since the click.
    /// </summary>
    internal void RunQueuedApply(Editor? ed)
    {
        if (!_applyQueued)
            return;
        _applyQueued = false;

        var doc = Application.DocumentManager.MdiActiveDocument;
        if (doc is null)
        {
            StatusText.Text = "No active drawing.";
            return;
        }

        CommitGridEdits();
        var dirty = DataRows(_rows).Where(r => r.IsDirty).ToList();
        var refreshSelected = SelectedRows().Where(AsModelBrowserService.CanRefreshPlanLabel).ToList();

        try
        {
            var result = AsModelBrowserService.ApplyAllChanges(_parts, dirty, doc, refreshSelected);
            // Reloads after writing so the grid shows what the model now holds and the edited rows
            // are no longer dirty.
            RefreshModel(silent: true);
            AsModelBrowserService.FlushDrawingView(doc);
            string msg = AsModelBrowserService.FormatApplyMessage(result);
            StatusText.Text = msg;
            UpdateDetailPanel();
            ed?.WriteMessage($"\nAP Model Browser: {msg}\n");
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Apply failed: {ex.Message}";
            ed?.WriteMessage($"\nAP Model Browser apply failed: {ex.Message}\n");
        }
    }

    private void OnPickSectionClick(object sender, RoutedEventArgs e)
    {
        var rows = SelectedRows();
        if (rows.Length != 1)
        {
            StatusText.Text = "Select exactly one beam/column row to pick a section.";
            return;
        }

        PickSectionForRow(rows[0]);
    }

    private void OnGridPickSectionClick(object sender, RoutedEventArgs e)
    {
        // The clicked button's DataContext is the row; the row is selected first so the detail
        // panel and later actions show it.
        if (sender is not Button { DataContext: ModelBrowserRow row })
            return;

        PartsGrid.SelectedItem = row;
        PickSectionForRow(row);
    }

    private void PickSectionForRow(ModelBrowserRow row)
    {
        // Pickers only work in edit mode, matching the read-only state set by UpdateEditMode.
        if (EditMarksCheck.IsChecked != true)
        {
            StatusText.Text = "Enable “Edit marks, sections & roles in grid” first.";
            return;
        }
        if (!row.CanEditSection)
        {
            StatusText.Text = "Section picker applies to beams/columns only (not plates).";
            return;
        }

        try
        {
            // The picker is told whether the member is a column or a beam.
            var firstBeam = row.Parts.First(p => p.IsBeam);
            bool columnMember = ModelBrowserRoleCatalog.ResolveRoleKey(row.EditRole)
                .Equals("Column", StringComparison.OrdinalIgnoreCase)
                || firstBeam.Role.Contains("Column", StringComparison.OrdinalIgnoreCase);
            var picker = new SectionPickerWindow(this, row.EditSingleMark, row.Role,
                row.EditSection,
                columnMember);
            if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedDesignation))
                return;

            // Only the edit value changes here; the model is not touched until Apply Changes runs.
            row.EditSection = picker.SelectedDesignation.Trim();
            // The grid is redrawn so the new value shows in its cell.
            PartsGrid.Items.Refresh();
            UpdateDetailPanel();
            StatusText.Text = $"Section set to {row.EditSection} — click Apply Changes to write to the model.";
        }
        catch (System.Exception ex)
        {
            StatusText.Text = $"Section picker failed: {ex.Message}";
            MessageBox.Show(this, $"Could not open the section library.\n\n{ex.Message}", "AP Model Browser",
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void OnPickRoleClick(object sender, RoutedEventArgs e)
    {
        var rows = SelectedRows();
        if (rows.Length != 1)
        {
            StatusText.Text = "Select exactly one row to pick a model role.";
            return;
        }

        PickRoleForRow(rows[0]);
    }

    private void OnGridPickRoleClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { DataContext: ModelBrowserRow row })
            return;

        PartsGrid.SelectedItem = row;
        PickRoleForRow(row);
    }

    private void PickRoleForRow(ModelBrowserRow row)
    {
        if (EditMarksCheck.IsChecked != true)
        {
            StatusText.Text = "Enable “Edit marks, sections & roles in grid” first.";
            return;
        }

        // Role editing works for plates as well as beams, so only edit mode is checked.
        var picker = new RolePickerWindow(this, row.EditSingleMark, row.EditRole);
        if (picker.ShowDialog() != true || string.IsNullOrWhiteSpace(picker.SelectedRoleKey))
            return;

        // The trimmed role key is stored; its display name is looked up for the message.
        row.EditRole = picker.SelectedRoleKey.Trim();
        PartsGrid.Items.Refresh();
        UpdateDetailPanel();
        StatusText.Text = $"Role set to {ModelBrowserRoleCatalog.DisplayFor(row.EditRole)} — click Apply Changes to write to the model.";
    }

    /// <summary>True when the click target is inside a grid Section ▾ / Role ▾ cell button.</summary>
    private static bool IsGridPickerClick(object? source)
    {
        // Walks up the visual tree from the clicked element; any Button ancestor counts, not only
        // the picker buttons.
        for (var d = source as System.Windows.DependencyObject; d is not null; d = System.Windows.Media.VisualTreeHelper.GetParent(d))
        {
            if (d is Button)
                return true;
        }
        return false;
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        // Paint is cleared before closing; the Closed handler clears it again, which has no
        // further effect.
        ClearModelHighlight();
        Close();
    }
}
