/*
 * Registers AutoCAD commands that give Advance Steel beams, plates and special parts their
 * single-part, main-part and preliminary marks, and adds a scope-check report and a label
 * clean-up. Each numbering command gets its options from the dialog, the saved defaults or a
 * request left by the tool panel, then hands them to RunCore. RunCore reads the model in small
 * transactions, filters the members by category, role and selection, and builds a plan for each
 * prefix family, ordered from top-left in plan. It writes the marks in category waves and can
 * place MTEXT labels. The commands share two pieces of static state: the pending browser request
 * and a cap on popup dialogs. A failure in any batch is logged as a PROBLEM line and the run goes
 * on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using NorbeZa.AdvanceSteel;
using NorbeZa.Bom;
using NorbeZa.Support;
using NorbeZa.UI;
using Autodesk.AdvanceSteel.CADAccess;
using Autodesk.AdvanceSteel.CADLink.Database;
using Autodesk.AdvanceSteel.Connection;
using Autodesk.AdvanceSteel.ConstructionTypes;
using Autodesk.AdvanceSteel.Contours;
using Autodesk.AdvanceSteel.DocumentManagement;
using Autodesk.AdvanceSteel.Geometry;
using Autodesk.AdvanceSteel.Modelling;
using AcApp = Autodesk.AutoCAD.ApplicationServices.Core.Application;
using AcDocument = Autodesk.AutoCAD.ApplicationServices.Document;
using AcColor = Autodesk.AutoCAD.Colors.Color;
using AcColorMethod = Autodesk.AutoCAD.Colors.ColorMethod;
using AcDb = Autodesk.AutoCAD.DatabaseServices;
using AcEd = Autodesk.AutoCAD.EditorInput;
using AcRt = Autodesk.AutoCAD.Runtime;

namespace NorbeZa.Commands
{
	public sealed class AsNumberingCommands
	{
		/// <summary>
		/// CompareSpatial treats members whose Y values differ by less than this as one row,
		/// ordered by X. For example, Y 1000 and Y 1250 share a row, but Y 1000 and Y 1300 do not,
		/// so the higher one sorts first.
		/// </summary>
		const double RowTolMm = 300.0;
		/// <summary>
		/// These layer names appear in the CleanLabels summary text. The erasing itself is done by
		/// AsMemberLabeling.
		/// </summary>
		const string LabelLayerLegacy = "AP_NUMBER_ORDER";
		const string LabelLayerColumns = "AP_NUMBER_COLUMNS";
		const string LabelLayerBeams = "AP_NUMBER_BEAMS";
		const double LabelHeightMm = 150.0;
		const double ColumnLabelAngleDeg = 45.0;
		const double BeamLabelOffsetMm = 160.0;
		const short LabelColorAci = 30;
		/// <summary>
		/// Sets how many plan rows are echoed to the command line. A 55-row plan prints 40 rows and
		/// then a single "… 15 more" line.
		/// </summary>
		const int PlanListMaxLines = 40;
		/// <summary>
		/// Limits how many popups failed write batches can raise in one run. Each command resets
		/// the counter to zero before RunCore, and failures past the limit are only printed to the
		/// command line.
		/// </summary>
		const int MaxImmediateProblemDialogs = 3;
		static int _immediateProblemDialogs;

		/// <summary>
		/// The tool panel sets this before APASNUMBER3DBROWSER runs. That command reads it and
		/// clears it at once, so a request is used at most once even when the command then returns
		/// early.
		/// </summary>
		internal static NumberingOptions BrowserRequest;

		/// <summary>
		/// This is the largest plan distance at which a welded child can take the assembly mark of
		/// the nearest main member in FindNearestMainAssembly.
		/// </summary>
		const double WeldAssemblyPlanTolMm = 450.0;

		/// <summary>
		/// Runs update-mode numbering through the dialog: existing P/C marks are kept and only the
		/// rest are numbered.
		/// </summary>
		[AcRt.CommandMethod("APASNUMBER3D")]
		[AcRt.CommandMethod("APASNUM3D")]
		public void Number3D()
		{
			Run(dryRun: false, fullRenumber: false);
		}

		/// <summary>Number over existing marks with the saved defaults, without the numbering dialog.</summary>
		[AcRt.CommandMethod("APASNUMBER3DAPPLY")]
		public void Number3DApply()
		{
			var doc = AcApp.DocumentManager.MdiActiveDocument;
			var ed = doc?.Editor;
			if (doc == null || ed == null) return;

			// The drawing must be saved into a project before anything is read. If the user
			// refuses, the command stops and the outcome is recorded in the marker file.
			if (!DaldeVexProjectEnsure.TryEnsureSavedProject(
					doc, ed, out _, forceSaveAsWhenUnsaved: true))
			{
				WriteNumberingMarker(doc, "STOPPED save or project");
				return;
			}

			// The saved defaults are loaded, then forced to a real update run, so a stored dry-run
			// or full-renumber setting never applies to this command.
			var opts = NumberingOptions.LoadDefaults();
			opts.DryRun = false;
			opts.FullRenumber = false;
			_immediateProblemDialogs = 0;

			// Any exception from RunCore is caught so AutoCAD stays open. The marker file records
			// RETURNED on a normal end, or STOPPED with the exception type name.
			try
			{
				RunCore(doc, ed, opts);
				WriteNumberingMarker(doc, "RETURNED APASNUMBER3DAPPLY");
			}
			catch (System.Exception ex)
			{
				TellProblem(ed, "APASNUMBER3DAPPLY", "command", ex);
				ed.WriteMessage(
					"\nAPASNUMBER3DAPPLY stopped with an error. AutoCAD stayed open.\n"
					+ AsNumberingWaves.ProblemLine("command", 0, 0, ex));
				WriteNumberingMarker(doc, "STOPPED " + ex.GetType().Name);
			}
		}

		/// <summary>
		/// Full renumber. Run asks for an explicit Yes before it shows the dialog.
		/// </summary>
		[AcRt.CommandMethod("APASNUMBER3DFULL")]
		[AcRt.CommandMethod("APASNUM3DFULL")]
		public void Number3DFull()
		{
			Run(dryRun: false, fullRenumber: true);
		}

		/// <summary>Number only steel highlighted in Model Browser (handles passed by the tool panel).</summary>
		[AcRt.CommandMethod("APASNUMBER3DBROWSER")]
		public void Number3DBrowser()
		{
			var doc = AcApp.DocumentManager.MdiActiveDocument;
			var ed = doc?.Editor;
			// The request is taken and cleared before the null checks, so a missing document still
			// uses up the request.
			var opts = BrowserRequest;
			BrowserRequest = null;
			if (doc == null || ed == null || opts == null)
				return;

			// Unlike APASNUMBER3DAPPLY, this path writes no marker file when the project check
			// fails or the run throws.
			if (!DaldeVexProjectEnsure.TryEnsureSavedProject(
					doc, ed, out _, forceSaveAsWhenUnsaved: true))
				return;

			_immediateProblemDialogs = 0;
			try
			{
				RunCore(doc, ed, opts);
			}
			catch (System.Exception ex)
			{
				TellProblem(ed, "APASNUMBER3DBROWSER", "command", ex);
				ed.WriteMessage("\nNumber selected stopped with an error. AutoCAD stayed open.\n"
					+ AsNumberingWaves.ProblemLine("command", 0, 0, ex));
			}
		}

		/// <summary>
		/// Dry run: the plan is built and listed, but no marks or labels are written.
		/// </summary>
		[AcRt.CommandMethod("APASNUMBER3DLIST")]
		[AcRt.CommandMethod("APASNUM3DLIST")]
		public void Number3DList()
		{
			Run(dryRun: true, fullRenumber: false);
		}

		/// <summary>
		/// Simulates a small scoped numbering run and checks labels without writing any marks. The
		/// formatted report is saved as numbering-scope.txt beside the drawing and echoed to the
		/// command line.
		/// </summary>
		[AcRt.CommandMethod("APASNUMSCOPECHECK")]
		public void NumberScopeCheck()
		{
			var doc = AcApp.DocumentManager.MdiActiveDocument;
			var ed = doc?.Editor;
			if (doc == null || ed == null) return;

			string report;
			try
			{
				report = AsNumberingScopeReport.Format(BuildScopeFacts(doc, ed));
			}
			catch (System.Exception ex)
			{
				// On failure the report is still formatted, carrying only the error message, so
				// the marker file and the command line always get a result.
				report = AsNumberingScopeReport.Format(new ScopeFacts { Error = ex.Message });
			}

			WriteScopeMarker(doc, report);
			ed.WriteMessage("\nAPASNUMSCOPECHECK done\n" + report);
		}

		/// <summary>
		/// Reads the model the same way RunCore does, then numbers up to two members as a test
		/// selection while every other member is held outside it. The plan is checked for three
		/// things: it stays inside the selection, it reuses no number held outside, and it follows
		/// the locked category order. Issued C/P marks are then matched against the orange labels
		/// in the drawing.
		/// </summary>
		static ScopeFacts BuildScopeFacts(AcDocument doc, AcEd.Editor ed)
		{
			var items = new List<WorkItem>();
			var problems = new List<string>();
			var excluded = new List<ExistingHold>();
			CollectWorkItems(ed, items, problems, excluded);
			// Duplicate handles keep their first occurrence, and Existing-role items are dropped
			// because CollectWorkItems has already captured them in the excluded list.
			items = AsExistingRole.WithoutExcluded(
				items.GroupBy(i => i.Handle, StringComparer.OrdinalIgnoreCase)
					 .Select(g => g.First()),
				i => i.RoleHint).ToList();

			// This count is taken after the filter, so the report shows whether any Existing-role
			// item still got through.
			int existingLeaked = items.Count(i => AsExistingRole.IsExcluded(i.RoleHint));
			// The first two columns are preferred as the test selection. With no columns, the
			// first two items of any kind are used; with no items at all, the selection is empty.
			var selected = items.Where(i => CategoryOf(i) == NumberingCategory.Columns).Take(2).ToList();
			if (selected.Count == 0) selected = items.Take(Math.Min(2, items.Count)).ToList();
			var selectedSet = new HashSet<string>(selected.Select(i => i.Handle), StringComparer.OrdinalIgnoreCase);
			var held = items.Where(i => !selectedSet.Contains(i.Handle)).ToList();

			// The plan starts at 1 in update mode with no earlier rows, matching a plain steel
			// pass.
			var plan = BuildUniquePlan(selected, 1, fullRenumber: false,
				Array.Empty<(WorkItem, string, string)>(), held);
			bool selection = plan.All(row => selectedSet.Contains(row.ForMember.Handle));
			bool reused = PlanReusedReserved(plan, held);
			bool order = PlanFollowsLockedOrder(plan);
			string existingLabel = excluded.Count == 0
				? ""
				: AsExistingRole.ReferenceLabel(excluded[0].Section);
			// A mark is listed only when its category and first letter agree, so a column that
			// carries a P mark is left out of both lists.
			var issuedColumns = new List<string>();
			var issuedPrimaries = new List<string>();
			foreach (var item in items)
			{
				string mark = IssuedCpMark(item);
				if (mark.Length == 0) continue;
				var cat = CategoryOf(item);
				if (cat == NumberingCategory.Columns && mark[0] == 'C')
					issuedColumns.Add(mark);
				else if (cat == NumberingCategory.PrimaryBeams && mark[0] == 'P')
					issuedPrimaries.Add(mark);
			}
			var orange = new List<string>();
			var orangeTexts = new List<string>();
			// Label texts are read from the drawing and paired with the issued marks. Marks that
			// have no label end up in the missing lists of the report.
			AsMemberLabeling.ReadOrangeLabelTexts(doc, orange, orangeTexts);
			var linked = AsNumberingScopeReport.MatchOrangeLabels(
				issuedColumns, issuedPrimaries, orange, orangeTexts);

			return new ScopeFacts
			{
				OrderLocked = AsNumberingScopeReport.OrderIsLocked,
				OrderText = AsNumberingScopeReport.OrderText,
				ExistingCount = excluded.Count,
				ExistingWithMark = excluded.Count(h => h.HasApMark),
				ExistingLeaked = existingLeaked,
				ExistingLabelSample = existingLabel,
				SelectedCount = selected.Count,
				HeldCount = held.Count,
				SelectionStayedInside = selection,
				ReservedReused = reused,
				PlanOrderLocked = order,
				ColumnMarks = linked.ColumnMarks,
				PrimaryMarks = linked.PrimaryMarks,
				ColumnLabels = linked.ColumnLabels,
				PrimaryLabels = linked.PrimaryLabels,
				MissingColumnLabels = linked.MissingColumns,
				MissingPrimaryLabels = linked.MissingPrimaries,
			};
		}

		/// <summary>
		/// Prefers the assembly mark over the single mark and returns it in normalized form. The
		/// result is empty when neither is a primary C/P mark.
		/// </summary>
		static string IssuedCpMark(WorkItem item)
		{
			if (MemberLabelText.IsPrimaryCpMark(item.ExistingAssembly))
				return MemberLabelText.NormalizeCpMark(item.ExistingAssembly);
			if (MemberLabelText.IsPrimaryCpMark(item.ExistingSingle))
				return MemberLabelText.NormalizeCpMark(item.ExistingSingle);
			return "";
		}

		/// <summary>
		/// For each prefix in the fixed list, gathers the numbers held by members outside the plan.
		/// A plan row counts as reuse only when its member had no issued mark yet and its assembly
		/// mark has that prefix and a held number. For example, if C3 is held outside and a newly
		/// planned column gets C3, the result is true.
		/// </summary>
		static bool PlanReusedReserved(
			List<(WorkItem ForMember, string SingleMark, string AssemblyMark)> plan,
			List<WorkItem> outside)
		{
			foreach (var prefix in new[] { "C", "P", "S", "BR", "TIE", "BP", "EP", "CLT", "TK", "BO" })
			{
				var reserved = ReservedNumbers(outside, prefix);
				if (reserved.Count == 0) continue;
				foreach (var row in plan)
				{
					// Members that already carry an issued mark are skipped, because keeping their
					// own number is expected in update mode.
					if (AsNumberingRules.HasIssuedMark(row.ForMember.ExistingSingle)
						|| AsNumberingRules.HasIssuedMark(row.ForMember.ExistingAssembly))
						continue;
					// SplitMark splits at the trailing digits, so "TIE12" gives the prefix "TIE"
					// and the number "12".
					SplitMark(row.AssemblyMark, out var pre, out var numText);
					if (pre.Equals(prefix, StringComparison.OrdinalIgnoreCase)
						&& int.TryParse(numText, out int n) && reserved.Contains(n))
						return true;
				}
			}
			return false;
		}

		/// <summary>
		/// Walks the category groups in the order AsNumberingWaves.Group returns them. Each
		/// non-empty group's rank in LockedOrder must not fall below the previous rank. Ranks 0, 1,
		/// 3 pass; ranks 0, 2, 1 fail; a category missing from LockedOrder (rank -1) also fails.
		/// </summary>
		static bool PlanFollowsLockedOrder(
			List<(WorkItem ForMember, string SingleMark, string AssemblyMark)> plan)
		{
			int floor = -1;
			foreach (var (cat, rows) in AsNumberingWaves.Group(plan, row => CategoryOf(row.ForMember)))
			{
				if (rows.Count == 0) continue;
				int rank = Array.IndexOf(AsNumberingScopeReport.LockedOrder, cat);
				if (rank < 0 || rank < floor) return false;
				floor = rank;
			}
			return true;
		}

		/// <summary>
		/// Does nothing for an unsaved drawing, which has no filename, or when the path has no
		/// folder. Any I/O error is ignored so the report still reaches the command line.
		/// </summary>
		static void WriteScopeMarker(AcDocument doc, string report)
		{
			try
			{
				string dwg = doc.Database.Filename;
				if (string.IsNullOrWhiteSpace(dwg)) return;
				string dir = System.IO.Path.GetDirectoryName(dwg);
				if (string.IsNullOrWhiteSpace(dir)) return;
				System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "numbering-scope.txt"),
					report + Environment.NewLine);
			}
			catch { }
		}

		[AcRt.CommandMethod("APASNUMCLEANLABELS")]
		public void CleanLabels()
		{
			var doc = AcApp.DocumentManager.MdiActiveDocument;
			var ed = doc?.Editor;
			if (doc == null || ed == null) return;
			// AsMemberLabeling removes the number labels. The Existing reference layer is emptied
			// separately and counted on its own.
			int removed = AsMemberLabeling.EraseLabels(doc);
			int removedExisting = AsMemberLabeling.EraseLayer(doc, "AP_LABEL_EXISTING");
			ed.WriteMessage(
				$"\nAPASNUMCLEANLABELS: erased {removed} label(s) on {LabelLayerColumns} / {LabelLayerBeams} (and legacy {LabelLayerLegacy}), {removedExisting} Existing reference label(s).");
		}

		/// <summary>Handles of the pre-selected entities. Used only to limit numbering to that selection.</summary>
		static HashSet<string> ReadImpliedCadHandles(AcEd.Editor ed)
		{
			var handles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			try
			{
				var r = ed.SelectImplied();
				// With no pickfirst set, or an empty one, an empty set is returned. Run then
				// treats the command as covering the whole model.
				if (r.Status != AcEd.PromptStatus.OK || r.Value == null || r.Value.Count == 0)
					return handles;

				foreach (var id in r.Value.GetObjectIds())
				{
					if (id.IsNull) continue;
					// Handles are stored as text in a case-insensitive set, so they compare
					// directly with WorkItem.Handle.
					string h = id.Handle.ToString();
					if (!string.IsNullOrWhiteSpace(h))
						handles.Add(h);
				}
			}
			catch { /* ignore — numbering still runs on Advance Steel model only */ }
			return handles;
		}

		/// <summary>Marker file next to the drawing showing how the command ended.</summary>
		static void WriteNumberingMarker(AcDocument doc, string line)
		{
			// The file is overwritten on each call, so it only ever holds the last outcome line.
			try
			{
				string dwg = doc.Database.Filename;
				if (string.IsNullOrWhiteSpace(dwg)) return;
				string dir = System.IO.Path.GetDirectoryName(dwg);
				if (string.IsNullOrWhiteSpace(dir)) return;
				System.IO.File.WriteAllText(System.IO.Path.Combine(dir, "numbering-done.txt"),
					line + Environment.NewLine);
			}
			catch { }
		}

		static void Run(bool dryRun, bool fullRenumber)
		{
			var doc = AcApp.DocumentManager.MdiActiveDocument;
			var ed = doc?.Editor;
			if (doc == null || ed == null)
				return;

			// The project check comes before the full-renumber prompt and the dialog, so an
			// unsaved drawing never gets as far as the dialog.
			if (!DaldeVexProjectEnsure.TryEnsureSavedProject(
					doc, ed, out _, forceSaveAsWhenUnsaved: true))
				return;

			// The default answer is No. Anything other than an explicit Yes, including Enter or
			// Esc, cancels the command before the dialog opens.
			if (fullRenumber)
			{
				var prompt = new AcEd.PromptKeywordOptions(
					"\nFULL RENUMBER will re-sequence every P/C from top-left and can break issued drawings/CE. Continue? [Yes/No] <No>: ")
				{
					AllowNone = true
				};
				prompt.Keywords.Add("Yes");
				prompt.Keywords.Add("No");
				prompt.Keywords.Default = "No";
				var answer = ed.GetKeywords(prompt);
				if (answer.Status != AcEd.PromptStatus.OK
					|| !string.Equals(answer.StringResult, "Yes", StringComparison.OrdinalIgnoreCase))
				{
					ed.WriteMessage("\nAPASNUMBER3DFULL cancelled.");
					return;
				}
			}

			// The pre-selection is read before the dialog opens, because the dialog is given its
			// count.
			var existing = new HashSet<string>(ReadImpliedCadHandles(ed), StringComparer.OrdinalIgnoreCase);
			var win = new NumberingWindow(dryRun, fullRenumber, 0, existing.Count);
			bool? ok = win.ShowDialog();
			if (ok != true || win.Result == null)
				return;

			var opts = win.Result;
			// The run is limited to the pre-selection only when the user ticks the limit and
			// something was actually pre-selected; otherwise the whole model is numbered.
			if (win.LimitToBrowserSelection && existing.Count > 0)
			{
				opts.SelectedHandles = existing;
			}
			// The FULL command forces full renumber whatever the dialog returned.
			if (fullRenumber)
				opts.FullRenumber = true;

			// A negative start number from the dialog ends the command without a message.
			if (opts.SteelStart < 0 || opts.PlateStart < 0)
				return;

			_immediateProblemDialogs = 0;
			try
			{
				RunCore(doc, ed, opts);
			}
			catch (System.Exception ex)
			{
				TellProblem(ed, "APASNUMBER3D", "command", ex);
				ShowProblemDialog(
					"APASNUMBER3D stopped with an error. AutoCAD stayed open.\n\n"
					+ AsNumberingWaves.ProblemLine("command", 0, 0, ex)
					+ "\n\nCopy this text (or the PROBLEM line on the command line) so we can fix it.");
				ed.WriteMessage("\nAutoCAD should still be open. Copy the PROBLEM line(s) above so we can fix it.");
			}
		}

		/// <summary>
		/// The main pipeline every numbering command shares: collect, dedupe and exclude Existing,
		/// split by selection, filter by category and role, plan steel and then plates, propagate
		/// weld parents, list, write in waves, and place labels. All stages share one problems
		/// list, which is printed once at the end.
		/// </summary>
		static void RunCore(
			AcDocument doc,
			AcEd.Editor ed,
			NumberingOptions opts)
		{
			ed.WriteMessage("\nAPASNUMBER3D v0.22.50"
				+ " — single / main / preliminary (AS Naming tab)."
				+ (opts.FullRenumber ? " FULL RENUMBER." : " Update (keep existing P/C)."));
			bool scopedSelection = opts.SelectedHandles != null && opts.SelectedHandles.Count > 0;
			ed.WriteMessage("\nOrder stays locked: columns, primary beams, other steel, secondaries, ties, bracing, plates, then fixings."
				+ "\nInside each group: top-left → right, then the next row down.");
			ed.WriteMessage(scopedSelection
				? $"\nNumbering {opts.SelectedHandles.Count} selected member handle(s). Unselected marks stay. No new CAD window."
				: "\nNothing was pre-selected — numbering the whole Advance Steel model.");

			var problems = new List<string>();
			var items = new List<WorkItem>();
			var excluded = new List<ExistingHold>();
			int opened = 0;
			// A failure while reading the model stops the run here, before anything is planned or
			// written.
			try
			{
				opened = CollectWorkItems(ed, items, problems, excluded);
			}
			catch (System.Exception ex)
			{
				TellProblem(ed, problems, "read model", 0, 0, ex);
				PrintProblemSummary(ed, problems);
				return;
			}
			// Items are deduped by handle, keeping the first, and Existing-role items are removed;
			// those are already captured in the excluded list.
			items = AsExistingRole.WithoutExcluded(
				items.GroupBy(i => i.Handle, StringComparer.OrdinalIgnoreCase).Select(g => g.First()),
				i => i.RoleHint).ToList();
			// This may prompt the user and clear AP marks on Existing members. Its result later
			// decides whether those old marks still have to be protected when labels are placed.
			bool existingFlagTook = ReportExistingHolds(doc, ed, opts, excluded);
			var heldOutsideSelection = new List<WorkItem>();
			// Members outside the selection are kept as held items. Their numbers are then
			// reserved in BuildUniquePlan, and their marks are protected during label placement.
			if (opts.SelectedHandles != null && opts.SelectedHandles.Count > 0)
			{
				var wanted = new HashSet<string>(opts.SelectedHandles, StringComparer.OrdinalIgnoreCase);
				heldOutsideSelection = items.Where(i => !wanted.Contains(i.Handle)).ToList();
				items = items
					.Where(i => wanted.Contains(i.Handle))
					.ToList();
				ed.WriteMessage($"\nSelection: {items.Count} member(s) to number, {heldOutsideSelection.Count} left unchanged (their numbers are kept).");
			}

			// When nothing is left to number, the message names the most likely cause. Existing
			// reference labels are still placed before the method returns.
			if (items.Count == 0)
			{
				PrintProblemSummary(ed, problems);
				if (opts.SelectedHandles != null && opts.SelectedHandles.Count > 0)
				{
					ed.WriteMessage(
						"\nAPASNUMBER3D: that selection did not match Advance Steel members to number."
						+ "\nSelect the beams or plates themselves (not dimensions or labels), or use Model Browser → Number selected.");
				}
				else if (excluded.Count > 0)
				{
					ed.WriteMessage($"\nAPASNUMBER3D: {excluded.Count} Existing member(s) excluded from numbering. No new steel to number.");
				}
				else
				{
					ed.WriteMessage(
						$"\nAPASNUMBER3D: no Advance Steel beams/plates/fixings found (AS opened {opened})."
						+ " Tick categories in the numbering dialog. CAD lines, dims, cameras and levels are never selected.");
				}
				PlaceExistingReferenceLabels(doc, ed, opts, excluded);
				return;
			}

			// Timber decking is only numbered when its category is ticked.
			if (!opts.Categories[NumberingCategory.TimberDeck])
			{
				int before = items.Count;
				// IsTimberRole counts a role containing "Deck" unless it also mentions "Landing",
				// as well as any timber, chipboard or plywood role.
				items = items.Where(i => !IsTimberRole(i.RoleHint)).ToList();
				int skipped = before - items.Count;
				if (skipped > 0)
					ed.WriteMessage($"\nSkipped {skipped} timber/deck — enable Top caps & decking (TK) in the dialog to include.");
			}

			int beforeCats = items.Count;
			// Each remaining item is resolved to a category from its role, plate flag and
			// verticality, and is kept only when that category is ticked.
			items = items.Where(i => opts.Categories[NumberingCategoryMatcher.Resolve(i.RoleHint, i.IsPlate, i.IsVerticalBeam)]).ToList();
			int skippedCats = beforeCats - items.Count;
			if (skippedCats > 0)
				ed.WriteMessage($"\nSkipped {skippedCats} member(s) — category turned off in numbering dialog.");

			if (opts.SkipMembersWithoutRole)
			{
				int beforeRole = items.Count;
				items = items.Where(i => !AsRolePrefixMap.IsBlankRole(i.RoleHint)).ToList();
				int skippedRole = beforeRole - items.Count;
				if (skippedRole > 0)
					ed.WriteMessage($"\nSkipped {skippedRole} member(s) with no AS model role — assign role first.");
			}

			// If every item sits at 0,0, no position could be read and spatial ordering means
			// nothing, so the run stops before writing anything. If only some are at 0,0, the run
			// only warns.
			int zeroPoints = items.Count(i => NearZero(i.X) && NearZero(i.Y));
			if (items.Count > 0 && zeroPoints == items.Count)
			{
				ed.WriteMessage(
					$"\nAPASNUMBER3D v0.22.50: ERROR — all {items.Count} members still at 0,0."
					+ "\nPositions could not be read, so plan order cannot work."
					+ "\nFully QUIT Advance Steel, NETLOAD:\n  D:\\Projects\\NorbeZa\\NorbeZa\\bin\\x64\\Release\\NorbeZa.dll"
					+ "\nBanner must show this version, then re-run.");
				return;
			}
			if (zeroPoints > 0)
				ed.WriteMessage($"\nWarning: {zeroPoints}/{items.Count} members at 0,0 — those will sort poorly.");

			// Items are split into three groups. Bolt patterns never enter the plan; they are only
			// counted for the fixings message.
			var items0 = items.Where(i => !i.IsPlate && !i.IsBolt).ToList();
			var plates0 = items.Where(i => i.IsPlate).ToList();
			var bolts0 = items.Where(i => i.IsBolt).ToList();

			bool numberSteel = opts.NumberSteel;
			bool numberPlates = opts.NumberPlates;

			// Steel is planned first and passed in as alreadyPlanned when plates are planned. That
			// lets welded plates find their nearest main member among the steel rows of this run.
			var plan = new List<(WorkItem ForMember, string SingleMark, string AssemblyMark)>();
			if (numberSteel)
				plan.AddRange(BuildUniquePlan(items0, opts.SteelStart, opts.FullRenumber, plan, heldOutsideSelection));
			var plateWork = plates0;
			if (!numberPlates)
			{
				// Connection, end and base plates are numbered even when Plates is off.
				plateWork = plates0.Where(IsConnectionPlate).ToList();
				int skippedOthers = plates0.Count - plateWork.Count;
				if (skippedOthers > 0)
					ed.WriteMessage($"\nSkipped {skippedOthers} miscellaneous plate(s) — tick Plates in the numbering dialog to include.");
				if (plateWork.Count > 0)
					ed.WriteMessage($"\nNumbering {plateWork.Count} BP/EP/CLT/GU plate(s) even though Plates is off."
						+ "\n  BP/EP/FP: unique single + parent C/P after shop weld (ep1 on C1). CLT: own equal-part mark (clt1/CLT1).");
			}
			// Plates get their own start number, taken from the dialog's plate start.
			if (plateWork.Count > 0)
				plan.AddRange(BuildUniquePlan(plateWork, opts.PlateStart, opts.FullRenumber, plan, heldOutsideSelection));

			int fixings = bolts0.Count;
			if (fixings > 0)
				ed.WriteMessage($"\nFixings: {fixings} bolt pattern(s) — T&D / Fastech kit type × qty in Model Browser and BOM."
					+ "\n  AS Naming is not written on bolt patterns (that inherited C/P and closed AutoCAD).");
			// Propagation runs after both planning passes, so child rows take parent marks from
			// anywhere in the combined plan.
			if (opts.PropagateAssemblyFromMainMember)
				PropagateWeldedAssemblyMarks(plan);

			// The assembly mark is replaced with the result of FillBlankAssemblyFromSingle only
			// when that result differs, which leaves unchanged rows untouched.
			for (int k = 0; k < plan.Count; k++)
			{
				var row = plan[k];
				string single = AsNumberingRules.FillBlankAssemblyFromSingle(row.SingleMark, row.AssemblyMark);
				if (!string.Equals(single, row.AssemblyMark, StringComparison.Ordinal))
					plan[k] = (row.ForMember, row.SingleMark, single);
			}

			ed.WriteMessage($"\nAPASNUMBER3D {(opts.DryRun ? "[DRY RUN] " : "")}"
				+ "— C/P unique; S/CLT/TIE/TK equal-part; BP/EP unique singles (ep1 on C1); welded children keep single + parent main part"
				+ $"\n  Opened: {items.Count}  |  Steel: {items0.Count}  |  Plates: {plates0.Count}  |  To write: {plan.Count}"
				+ (excluded.Count > 0 ? $"\n  Existing excluded: {excluded.Count} (reference only — no number, no quantity)" : ""));

			if (plan.Count == 0)
				ed.WriteMessage("\nNothing to write. In the numbering dialog tick Columns, Primary beams, Secondaries, and Main part."
					+ "\nUnticked categories (or Steel off) skip those members.");

			int lineCap = 0;
			foreach (var x in plan)
			{
				lineCap++;
				if (lineCap > PlanListMaxLines)
				{
					ed.WriteMessage($"\n  … {plan.Count - PlanListMaxLines} more (command line capped — full list is in the model).");
					break;
				}
				string sz = string.IsNullOrWhiteSpace(x.ForMember.SectionSize) ? "" : "  [" + x.ForMember.SectionSize + "]";
				AsNumberingRules.SplitPrefixNumber(x.SingleMark, out string sp, out _);
				AsNumberingRules.SplitPrefixNumber(x.AssemblyMark, out string asp, out _);
				// The tag column shows WELD for a welded child prefix pair, EQ for an equal-part
				// assembly prefix, and blank otherwise.
				string mark = ModelBrowserGrouping.IsWeldedChildPair(sp, asp)
					? " WELD"
					: (IsEqualPartAssembly(x.AssemblyMark) ? " EQ" : "   ");
				ed.WriteMessage(
					$"\n  {lineCap,3}.{mark} sp={x.SingleMark,-8} asm={(string.IsNullOrWhiteSpace(x.AssemblyMark) ? "—" : x.AssemblyMark),-8}  {(x.ForMember.IsPlate ? "PLATE" : "STEEL")}  "
					+ $"@ {x.ForMember.X:0},{x.ForMember.Y:0}  role={x.ForMember.RoleHint}{sz}");
			}
			if (plan.Any(p => NearZero(p.ForMember.X) && NearZero(p.ForMember.Y)))
				ed.WriteMessage("\nWarning: some members still at 0,0 — sort/labels may be wrong. Zoom Extents after run.");

			// A dry run returns before any model write or label placement. It only reports how
			// many Existing reference labels would be placed.
			if (opts.DryRun)
			{
				int heldForLabels = ExistingHoldsForLabels(opts, excluded).Count;
				ed.WriteMessage("\nDry run only — nothing written. Run APASNUMBER3D to apply.");
				if (opts.PlacePlanLabels && opts.LabelExisting && heldForLabels > 0)
					ed.WriteMessage($"\n  Would place {heldForLabels} Existing reference label(s) (no number).");
				return;
			}

			ed.WriteMessage("\n[write] named groups so a failure cannot close AutoCAD:"
				+ "\n  columns → primaries → other steel → secondaries → ties → plates → cleats → fixings"
				+ "\n  (AS open 5 / write 5 / ties-caps-cleats-bolts 1 per lock).");
			// The screen is refreshed so the messages above are visible before the long write
			// begins.
			FlushEditor(ed);
			int written = WritePlanInWaves(ed, plan, opts, problems);

			int placed = 0;
			if (opts.PlacePlanLabels)
			{
				try
				{
					// These are marks that label placement must leave alone. Existing marks are
					// added only when they were not cleared, and the issued marks of members
					// outside the selection are always added.
					var heldMarks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
					if (!existingFlagTook)
						foreach (var m in HeldMarks(excluded)) heldMarks.Add(m);
					foreach (var m in HeldMarksFromItems(heldOutsideSelection)) heldMarks.Add(m);
					placed = PlaceLabels(doc, plan, heldMarks, opts);
					PlaceExistingReferenceLabels(doc, ed, opts, excluded);
				}
				catch (System.Exception ex)
				{
					// A label failure is logged as a problem. Marks already written are kept.
					TellProblem(ed, problems, "plan labels", 0, plan.Count, ex);
				}
			}

			PrintProblemSummary(ed, problems);

			ed.WriteMessage(
				$"\nAPASNUMBER3D done: {written}/{plan.Count} AS Naming marks written"
				+ (opts.PlacePlanLabels
					? $", {placed} MTEXT (columns→{LabelLayerColumns} @45°, primary beams→{LabelLayerBeams}; equal-part S/TK/CLT/TIE skip MTEXT piles)."
					: ".")
				+ (problems.Count > 0 ? $"\n  {problems.Count} PROBLEM(s) printed above — those groups were skipped; the rest kept their marks." : "")
				+ "\nAdvance Steel qty: unique P/C = 1 each (P1/p1, P2/p2). Identical purlins share S4/s4 = qty 20."
				+ "\nBP/EP keep a unique single (bp1 on C1, ep2 on C2) for DXF scribe; after shop weld the assembly becomes the parent C/P."
				+ "\nDo not run native equal-part Detect after this — it would merge unique P/C."
				+ "\nCheck AP Model Browser AND Advance Steel Model Browser (SP / MP / Preliminary switch).");
		}

		/// <summary>Welded child parts take the assembly mark of their shop parent or of the nearest main member.</summary>
		static void PropagateWeldedAssemblyMarks(
			List<(WorkItem ForMember, string SingleMark, string AssemblyMark)> plan)
		{
			var mains = plan
				.Where(p => IsMainStructuralAssemblyMark(p.AssemblyMark))
				.Select(p => (p.ForMember, Asm: p.AssemblyMark))
				.ToList();
			// With no main marks in the plan there is nothing to adopt, so no row changes.
			if (mains.Count == 0) return;

			for (int i = 0; i < plan.Count; i++)
			{
				var p = plan[i];
				// Main members are never reassigned, and only role prefixes that count as
				// shop-welded children are considered.
				if (IsMainStructuralAssemblyMark(p.AssemblyMark)) continue;
				if (!IsWeldedChildCandidate(p.ForMember)) continue;
				// A shop parent read from the model wins when it is a main structural mark.
				// Otherwise the nearest main member in plan is used, and when neither exists the
				// row is left as it is.
				string parent = PreferShopParent(p.ForMember.ShopParentAssembly)
					?? FindNearestMainAssembly(p.ForMember, mains);
				if (string.IsNullOrWhiteSpace(parent)) continue;
				plan[i] = (p.ForMember, p.SingleMark, parent);
			}
		}

		/// <summary>
		/// Returns the mark only when it is a main structural mark. Null lets a ?? fall through to
		/// the geometric search.
		/// </summary>
		static string PreferShopParent(string mark)
		{
			if (!AsNumberingAssign.IsMainStructuralMark(mark)) return null;
			return mark;
		}

		/// <summary>Connection plates and end / base plates — still numbered when Plates is off.</summary>
		static bool IsConnectionPlate(WorkItem item)
		{
			var cat = NumberingCategoryMatcher.Resolve(item.RoleHint, item.IsPlate, item.IsVerticalBeam);
			return cat == NumberingCategory.Cleats
				|| cat is NumberingCategory.EndPlates or NumberingCategory.BasePlates;
		}

		static bool IsMainStructuralAssemblyMark(string mark) =>
			AsNumberingAssign.IsMainStructuralMark(mark);

		/// <summary>
		/// Decided by the assembly prefix (Item2) that the role map gives for the member.
		/// </summary>
		static bool IsWeldedChildCandidate(WorkItem item) =>
			AsNumberingAssign.IsShopWeldedChildPrefix(AsRolePrefixMap.Resolve(item.RoleHint, item.IsPlate, item.IsVerticalBeam).Item2);

		/// <summary>
		/// Assembly mark of the nearest main member in plan, within the weld tolerance and a
		/// limited height difference; null when none is close enough.
		/// </summary>
		static string FindNearestMainAssembly(WorkItem child, List<(WorkItem ForMember, string Asm)> mains)
		{
			const double planTightMm = WeldAssemblyPlanTolMm;
			// Heights may differ by up to 6000 mm, so a child can attach to a main member on a
			// different level within that band.
			const double zTolMm = 6000.0;
			string bestAsm = null;
			double bestDist = double.MaxValue;
			foreach (var (i, asm) in mains)
			{
				// A member is never matched to itself.
				if (string.Equals(i.Handle, child.Handle, StringComparison.OrdinalIgnoreCase)) continue;
				double dx = i.X - child.X;
				double dy = i.Y - child.Y;
				double planDist = Math.Sqrt(dx * dx + dy * dy);
				// Example: a main member at (0,0) and a child at (300,300) are about 424 mm apart,
				// inside the 450 mm tolerance. A child at (400,400) is about 566 mm away and is
				// rejected.
				if (planDist > planTightMm) continue;
				if (Math.Abs(i.Z - child.Z) > zTolMm) continue;
				// Only a strictly closer member replaces the current best, so on a tie the first
				// main member in plan order wins.
				if (planDist < bestDist) { bestDist = planDist; bestAsm = asm; }
			}
			return bestAsm;
		}

		/// <summary>
		/// Works in two steps: the assembly prefix is resolved using the section size, then the
		/// category comes from the role, plate flag, verticality and that prefix. This grouping
		/// drives the write waves, the order check and label choice.
		/// </summary>
		static NumberingCategory CategoryOf(WorkItem item)
		{
			var (_, numPrefix) = AsRolePrefixMap.Resolve(
				item.RoleHint, item.IsPlate, item.IsVerticalBeam, item.SectionSize);
			return NumberingCategoryMatcher.Resolve(item.RoleHint, item.IsPlate, item.IsVerticalBeam, numPrefix);
		}

		static void TellProblem(AcEd.Editor ed, string command, string stage, Exception ex)
		{
			ed.WriteMessage("\nPROBLEM — " + command + " / " + AsNumberingWaves.ProblemLine(stage, 0, 0, ex));
		}

		/// <summary>
		/// Stores the formatted line in problems for the final summary, prints it at once, and
		/// refreshes the screen so it shows before the next batch starts.
		/// </summary>
		static void TellProblem(
			AcEd.Editor ed,
			List<string> problems,
			string stage,
			int done,
			int total,
			Exception ex)
		{
			string line = AsNumberingWaves.ProblemLine(stage, done, total, ex);
			problems.Add(line);
			ed.WriteMessage("\nPROBLEM — " + line);
			FlushEditor(ed);
		}

		static void PrintProblemSummary(AcEd.Editor ed, IReadOnlyList<string> problems)
		{
			if (problems.Count == 0) return;
			ed.WriteMessage($"\nAPASNUMBER3D: {problems.Count} PROBLEM(s). AutoCAD stayed open.");
			ed.WriteMessage("\nCopy these lines so we can fix the remaining group:");
			for (int i = 0; i < problems.Count; i++)
				ed.WriteMessage($"\n  {i + 1}. {problems[i]}");

			// The popup shows at most twelve problems. With 15 problems it shows twelve and a "… 3
			// more" note pointing to the command line.
			string popup = string.Join("\n\n", problems.Take(12));
			if (problems.Count > 12)
				popup += $"\n\n… {problems.Count - 12} more on the command line.";
			ShowProblemDialog("APASNUMBER3D reported " + problems.Count + " PROBLEM(s). AutoCAD stayed open.\n\n"
				+ popup
				+ "\n\nCopy the PROBLEM lines from the command line if this box is truncated.");
		}

		/// <summary>
		/// If the message box itself fails, the error is swallowed, so reporting never throws from
		/// inside a catch block.
		/// </summary>
		static void ShowProblemDialog(string text)
		{
			try
			{
				MessageBox.Show(text, "DaldeVex numbering", MessageBoxButton.OK, MessageBoxImage.Warning);
			}
			catch { }
		}

		static void FlushEditor(AcEd.Editor ed)
		{
			try { ed.UpdateScreen(); }
			catch { /* ignore */ }
		}

		static int CollectWorkItems(AcEd.Editor ed, List<WorkItem> items, List<string> problems, List<ExistingHold> excluded)
		{
			ed.WriteMessage("\n[read] whole Advance Steel model — no CAD window."
				+ " Opening in batches of 5.");
			// Returns only the number of parts that became work items. Existing and filtered parts
			// are not counted.
			int opened = CollectByAsScan(ed, items, problems, excluded);
			ed.WriteMessage($"\n  Advance Steel parts opened: {opened}.");
			if (excluded.Count > 0)
				ed.WriteMessage($"\n  Existing role skipped before classification: {excluded.Count}.");
			return opened;
		}

		static int CollectByAsScan(AcEd.Editor ed, List<WorkItem> items, List<string> problems, List<ExistingHold> excluded)
		{
			int n = 0;
			// Beams and plates open five per transaction. Special parts open one at a time, so one
			// bad part costs only its own transaction. The bolt pass runs only when
			// AllowNumberingBoltCollect is set.
			n += CollectKind(ed, items, problems, excluded, "beams/plates", beamsPlates: true, specials: false, bolts: false, chunkSize: 5);
			n += CollectKind(ed, items, problems, excluded, "special parts (cleats)", beamsPlates: false, specials: true, bolts: false, chunkSize: 1);
			if (AsNumberingWaves.AllowNumberingBoltCollect)
				n += CollectKind(ed, items, problems, excluded, "bolt patterns", beamsPlates: false, specials: false, bolts: true, chunkSize: 5);
			else
				ed.WriteMessage("\n[as-scan] fixings not opened — T&D / Fastech type × qty is Model Browser and Material List, not AS Naming.");
			return n;
		}

		/// <summary>
		/// First lists the matching object ids inside one transaction, then opens them in chunks,
		/// each in its own DocumentAccess and ModelTransaction. A failed listing returns 0; a
		/// failed chunk logs a problem with its position and the loop moves on to the next chunk.
		/// </summary>
		static int CollectKind(
			AcEd.Editor ed,
			List<WorkItem> items,
			List<string> problems,
			List<ExistingHold> excluded,
			string label,
			bool beamsPlates,
			bool specials,
			bool bolts,
			int chunkSize)
		{
			ed.WriteMessage("\n[as-scan] listing " + label + "...");
			ObjectId[] ids = Array.Empty<ObjectId>();
			try
			{
				using (var tx = new DocumentAccess(DocumentManager.GetCurrentDocument()))
				{
					ModelTransaction.Execute(() =>
					{
						ids = GetModelNumberableIds(beamsPlates, specials, bolts);
					});
					tx.Commit();
				}
			}
			catch (System.Exception ex)
			{
				TellProblem(ed, problems, "list " + label, 0, 0, ex);
				return 0;
			}

			ed.WriteMessage($"\n[as-scan] {ids.Length} {label} (no CAD window).");
			int openedAs = 0;
			int walked = 0;
			foreach (var chunk in AsNumberingWaves.Chunk(ids, chunkSize))
			{
				int from = walked + 1;
				int to = walked + chunk.Count;
				ed.WriteMessage($"\nopening {label} {from}–{to} of {ids.Length}…");
				try
				{
					using (var tx = new DocumentAccess(DocumentManager.GetCurrentDocument()))
					{
						ModelTransaction.Execute(() =>
						{
							foreach (ObjectId id in chunk)
							{
								if (id.IsNull()) continue;
								// A part that cannot be read is skipped without failing the rest
								// of its chunk.
								try
								{
									var fo = DatabaseManager.Open(id);
									if (fo == null) continue;
									// AddFiler may put the part into items or into excluded. Only
									// additions to items count as opened.
									if (AddFiler(fo, items, excluded))
										openedAs++;
								}
								catch { /* unreadable part — skip */ }
							}
						});
						tx.Commit();
						walked += chunk.Count;
					}
				}
				catch (System.Exception ex)
				{
					TellProblem(ed, problems, "open " + label, walked, ids.Length, ex);
				}
			}
			return openedAs;
		}

		/// <summary>
		/// Writes the plan in category waves. Each wave has its own batch size and its own rule on
		/// resetting equal-part groups, and each batch is committed in its own transaction. Per-row
		/// errors are logged without dropping the batch. A batch-level error is logged, may raise a
		/// popup (at most three per run), and the next batch follows. Returns the number of rows
		/// for which ApplyMark reported success.
		/// </summary>
		static int WritePlanInWaves(
			AcEd.Editor ed,
			List<(WorkItem ForMember, string SingleMark, string AssemblyMark)> plan,
			NumberingOptions opts,
			List<string> problems)
		{
			int wrote = 0;
			foreach (var (cat, rows) in AsNumberingWaves.Group(plan, row => CategoryOf(row.ForMember)))
			{
				string name = AsNumberingWaves.WaveName(cat);
				int waveBatch = AsNumberingWaves.WriteChunkFor(cat);
				bool reset = AsNumberingWaves.AllowEqualPartsReset(cat);
				ed.WriteMessage($"\n  [write] {name}: {rows.Count} in batches of {waveBatch}" + (reset ? " (EqualParts reset on unique)." : " (no EqualParts reset)."));
				FlushEditor(ed);

				int wroteInWave = 0;
				int walked = 0;
				foreach (var batch in AsNumberingWaves.Chunk(rows, waveBatch))
				{
					int batchOk = 0;
					var firstInBatch = batch[0];
					ed.WriteMessage($"\n    [write] {name} {walked + 1}–{walked + batch.Count} of {rows.Count} "
						+ $"role={firstInBatch.ForMember.RoleHint} handle={firstInBatch.ForMember.Handle}...");
					FlushEditor(ed);
					try
					{
						using (var t = new DocumentAccess(DocumentManager.GetCurrentDocument()))
						{
							ModelTransaction.Execute(() =>
							{
								// For rows that should not share a native equal-part group, those
								// groups are ungrouped before the new marks are written.
								if (reset)
								{
									// Steel only — fixings and special parts keep their native equal-part groups.
									AsNumberingNativeSync.UngroupNativeEqualParts(
										batch.Where(p => !p.ForMember.IsBolt && !p.ForMember.IsSpecialPart
												&& !AsNumberingAssign.ShouldShareNativeEqualPartGroup(
													p.ForMember.NumberingMode, p.SingleMark, p.AssemblyMark))
											.Select(p => p.ForMember.AsId));
								}

								foreach (var (member, singleMark, assemblyMark) in batch)
								{
									// Bolt rows are skipped even if a plan holds them, so no mark
									// is ever written to a bolt pattern here.
									if (member.IsBolt)
										continue;
									try
									{
										if (ApplyMark(member, singleMark, assemblyMark, opts, cat))
											batchOk++;
									}
									catch (System.Exception ex)
									{
										TellProblem(ed, problems, $"{name} {member.RoleHint} {member.Handle}", walked, rows.Count, ex);
									}
								}
							});
							// Success counts are added only after the commit, so a batch that
							// fails when committing adds nothing to the written totals.
							t.Commit();
							wroteInWave += batchOk;
							wrote += batchOk;
							walked += batch.Count;
						}
					}
					catch (System.Exception ex)
					{
						TellProblem(ed, problems, name, walked, rows.Count, ex);
						if (_immediateProblemDialogs < MaxImmediateProblemDialogs)
						{
							_immediateProblemDialogs++;
							ShowProblemDialog(
								$"{name} failed at {walked + 1} of {rows.Count}. AutoCAD stayed open — later groups still run.\n\n"
								+ AsNumberingWaves.ProblemLine(name, walked, rows.Count, ex)
								+ "\n\nCopy this text so we can fix this option.");
						}
						ed.WriteMessage("\n    Continuing with the next batch.");
						// The position still moves past the failed batch, so later progress lines
						// and problem lines count from the right row.
						walked += batch.Count;
					}
				}

				ed.WriteMessage($" {wroteInWave}/{rows.Count} written.");
				FlushEditor(ed);
			}
			return wrote;
		}

		/// <summary>
		/// "Timber Deck" matches and "Deck Landing" does not. "Plywood Landing" still matches
		/// because of the first test.
		/// </summary>
		static bool IsTimberRole(string role)
			=> ContainsAny(role, "Timber", "Chipboard", "Plywood")
			   || (ContainsAny(role, "Deck") && !ContainsAny(role, "Landing"));

		/// <summary>
		/// A bolt pattern with an item number is always kept. Without one, it is dropped when its
		/// snapshot says its single part is not used for the BOM.
		/// </summary>
		static bool IsHoleOnlyBolt(AtomicElement atom)
		{
			string item = "";
			try { item = atom.ItemNumber ?? ""; } catch { }
			if (item.Trim().Length > 0) return false;
			var snap = AsNumberingSnapshot.Read(atom);
			return !snap.SinglePartUsedForBom;
		}

		/// <summary>
		/// A null or blank haystack matches nothing. The comparison ignores case.
		/// </summary>
		static bool ContainsAny(string hay, params string[] needles)
		{
			if (string.IsNullOrWhiteSpace(hay)) return false;
			foreach (var n in needles)
				if (hay.Contains(n, StringComparison.OrdinalIgnoreCase)) return true;
			return false;
		}

		/// <summary>
		/// When no kind is requested, the model is not queried at all. The filter rejects every
		/// class first, then accepts only the requested base classes. A null result is turned into
		/// an empty array.
		/// </summary>
		static ObjectId[] GetModelNumberableIds(bool beamsPlates, bool specials, bool bolts)
		{
			if (!beamsPlates && !specials && !bolts)
				return Array.Empty<ObjectId>();

			using var filter = new ClassTypeFilter(false);
			filter.RejectAllFirst();
			if (beamsPlates)
			{
				filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kFilerBeamObject);
				filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kFilerPlateObject);
			}
			if (specials)
				filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kFilerSpecialObject);
			if (bolts)
				filter.AppendAcceptedBaseClass(FilerObject.eObjectType.kFilerPilotHolesFeature);

			ObjectId[] ids = Array.Empty<ObjectId>();
			DatabaseManager.GetModelObjectIds(ref ids, filter);
			return ids ?? Array.Empty<ObjectId>();
		}

		/// <summary>
		/// Captures what is needed to report an Existing member and place its reference label. The
		/// axis ends start at the sort point, and beams replace them with their plan ends when
		/// those are longer than 1 mm.
		/// </summary>
		static ExistingHold CaptureExistingHold(FilerObject fo, AtomicElement atom, bool isBeam)
		{
			var snap = AsNumberingSnapshot.Read(atom);
			var (x, y, z) = GetSortPoint(fo);
			double ax1 = x, ay1 = y, ax2 = x, ay2 = y;
			if (isBeam)
				TryBeamPlanEnds(fo, ref ax1, ref ay1, ref ax2, ref ay2);

			return new ExistingHold
			{
				AsId = fo.GetObjectId(),
				Handle = SafeHandle(fo),
				Single = snap.SinglePartMark,
				Assembly = snap.MainPartMark,
				Preliminary = snap.PreliminaryPartMark,
				Section = SafeSectionSize(fo),
				IsColumn = isBeam && IsVerticalBeam(fo),
				X = x,
				Y = y,
				Z = z,
				AxisX1 = ax1,
				AxisY1 = ay1,
				AxisX2 = ax2,
				AxisY2 = ay2,
			};
		}

		/// <summary>
		/// Decides whether a model object becomes a work item. Non-numberable, ignored and
		/// non-atomic objects are rejected, Existing roles go to excluded, and hole-only bolts are
		/// dropped. Everything else is read into a WorkItem with its position, role, section,
		/// equal-part key and current marks. Returns true only when an item was added.
		/// </summary>
		static bool AddFiler(FilerObject fo, List<WorkItem> items, List<ExistingHold> excluded)
		{
			bool isPlate = AsModelObjectKinds.IsPlateLike(fo) && fo is not SpecialPart;
			bool isBeam = AsModelObjectKinds.IsBeam(fo);
			bool isBolt = AsModelObjectKinds.IsBolt(fo);
			bool isSpecial = fo is SpecialPart;
			if (!AsModelObjectKinds.IsNumberablePart(fo)) return false;
			if (IsIgnoredFiler(fo)) return false;
			if (fo is not AtomicElement atom) return false;

			string role = SafeRole(atom);
			// The Existing role is checked before any other classification, so those members never
			// get a key, a mode or a place in items.
			if (AsExistingRole.IsExcluded(role))
			{
				excluded.Add(CaptureExistingHold(fo, atom, isBeam));
				return false;
			}
			if (isBolt && IsHoleOnlyBolt(atom)) return false;

			var (x, y, z) = GetSortPoint(fo);
			// A bolt with a blank role is given the role "Bolt" so the role map can still resolve
			// a prefix for it.
			if (isBolt && AsRolePrefixMap.IsBlankRole(role))
				role = "Bolt";

			string handle = SafeHandle(fo);
			string section = SafeSectionSize(fo);
			bool vertical = isBeam && IsVerticalBeam(fo);
			// The column flag comes from the role text alone, and plates and bolts are never
			// columns.
			bool isColumn = !isPlate && !isBolt && IsColumnMember(role, vertical);
			double ax1 = x, ay1 = y, ax2 = x, ay2 = y;
			if (isBeam)
				TryBeamPlanEnds(fo, ref ax1, ref ay1, ref ax2, ref ay2);

			string asmPrefix = AsRolePrefixMap.Resolve(role, isPlate, vertical, section).Item2;
			var mode = AsNumberingPolicy.ForRole(role, isPlate, vertical, asmPrefix);
			// Bolts always get a key. Other members get a geometric fingerprint only when their
			// numbering mode groups equal parts, which saves opening hole features for unique
			// members.
			string equalKey = "";
			if (isBolt)
				equalKey = BoltEqualKey(fo, section);
			else if (AsNumberingPolicy.NeedsEqualPartFingerprint(mode))
				equalKey = BuildEqualKey(fo, section);

			var snap = AsNumberingSnapshot.Read(atom);
			string shopParent = null;
			// The shop parent is looked up only for welded-child prefixes, and only when the
			// shop-graph lookup is allowed.
			if (AsNumberingAssign.IsShopWeldedChildPrefix(asmPrefix))
				shopParent = AsNumberingWaves.AllowShopGraphLookup
					? AsNumberingNativeSync.FindShopParentAssemblyMark(atom)
					: null;

			items.Add(new WorkItem
			{
				AsId = fo.GetObjectId(),
				AcadId = null,
				Handle = handle,
				IsPlate = isPlate,
				IsBolt = isBolt,
				IsSpecialPart = isSpecial,
				X = x,
				Y = y,
				Z = z,
				RoleHint = role,
				IsVerticalBeam = vertical,
				IsColumn = isColumn,
				AxisX1 = ax1,
				AxisY1 = ay1,
				AxisX2 = ax2,
				AxisY2 = ay2,
				SectionSize = section,
				EqualKey = equalKey,
				ExistingSingle = snap.SinglePartMark,
				ExistingAssembly = AsNumberingRules.FamilyIssuedMark(asmPrefix, new[] { snap.SinglePartMark, snap.MainPartPrefixNumber }),
				NumberingMode = mode,
				ShopParentAssembly = shopParent,
			});
			return true;
		}

		/// <summary>
		/// Runs three checks, each in its own try block, so a failure in one still lets the others
		/// run.
		/// </summary>
		static bool IsIgnoredFiler(FilerObject fo)
		{
			try
			{
				if (fo.GetType().Name.Contains("Camera", StringComparison.OrdinalIgnoreCase))
					return true;
			}
			catch { }

			if (AsNumberingCadFilter.IsIgnoredBlock(AsModelObjectKinds.ObjectName(fo)))
				return true;

			try
			{
				if (fo is SpecialPart special
					&& AsNumberingCadFilter.IsIgnoredBlock((special.BlockName ?? "").Trim()))
					return true;
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Tries, in order: the beam's mid coordinate system (translation, then origin), its
		/// endpoints, the plate's centre or its coordinate system, and a reflective fallback. A
		/// candidate counts only when its X or Y is nonzero, and (0,0,0) means no position could be
		/// read.
		/// </summary>
		static (double X, double Y, double Z) GetSortPoint(FilerObject fo)
		{
			try
			{
				if (fo is Beam beam)
				{
					if (TryMatrixTranslation(beam.SysCSMid, out var mid)
						|| TryMatrixTranslation(beam.PhysCSMid, out mid)
						|| TryMatrixOrigin(beam.SysCSMid, out mid)
						|| TryMatrixOrigin(beam.PhysCSMid, out mid))
						return mid;

					// For a beam from (0,0,0) to (6000,0,0) the start is treated as unread, so the
					// end (6000,0,0) is returned rather than the midpoint.
					Point3d a = beam.GetPointAtStart();
					Point3d b = beam.GetPointAtEnd();
					bool startOk = !NearZero(a.x) || !NearZero(a.y);
					bool endOk = !NearZero(b.x) || !NearZero(b.y);
					if (startOk && endOk)
						return (0.5 * (a.x + b.x), 0.5 * (a.y + b.y), 0.5 * (a.z + b.z));
					if (startOk)
						return (a.x, a.y, a.z);
					if (endOk)
						return (b.x, b.y, b.z);
				}
			}
			catch { }

			try
			{
				if (fo is Plate plate)
				{
					Point3d c = plate.CenterPoint;
					if (!NearZero(c.x) || !NearZero(c.y))
						return (c.x, c.y, c.z);
					if (TryMatrixTranslation(plate.CS, out var origin) || TryMatrixOrigin(plate.CS, out origin))
						return origin;
				}
			}
			catch { }

			if (TryCsOrCenter(fo, out var fallback))
				return fallback;
			return (0.0, 0.0, 0.0);
		}

		/// <summary>
		/// Uses reflection because only some FilerObject types expose GetCenterPoint or a CS
		/// property. Each lookup fails quietly.
		/// </summary>
		static bool TryCsOrCenter(FilerObject fo, out (double X, double Y, double Z) origin)
		{
			origin = (0.0, 0.0, 0.0);
			try
			{
				if (fo.GetType().GetMethod("GetCenterPoint", Type.EmptyTypes)?.Invoke(fo, null) is Point3d c
					&& (!NearZero(c.x) || !NearZero(c.y)))
				{
					origin = (c.x, c.y, c.z);
					return true;
				}
			}
			catch { }

			try
			{
				if (fo.GetType().GetProperty("CS")?.GetValue(fo) is Matrix3d cs
					&& (TryMatrixTranslation(cs, out origin) || TryMatrixOrigin(cs, out origin)))
					return true;
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Fills origin even when it returns false. The return value only says whether X or Y is
		/// nonzero, and chained callers overwrite origin on each try.
		/// </summary>
		static bool TryMatrixTranslation(Matrix3d cs, out (double X, double Y, double Z) origin)
		{
			origin = (0.0, 0.0, 0.0);
			try
			{
				Vector3d t = cs.GetTranslation();
				origin = (t.x, t.y, t.z);
				return !NearZero(t.x) || !NearZero(t.y);
			}
			catch { return false; }
		}

		static bool TryMatrixOrigin(Matrix3d cs, out (double X, double Y, double Z) origin)
		{
			origin = (0.0, 0.0, 0.0);
			try
			{
				cs.GetCoordSystem(out Point3d o, out Vector3d _, out Vector3d _, out Vector3d _);
				origin = (o.x, o.y, o.z);
				return !NearZero(o.x) || !NearZero(o.y);
			}
			catch { return false; }
		}

		/// <summary>
		/// Values below 1e-6 in magnitude count as zero. This is how unread positions are
		/// recognised throughout.
		/// </summary>
		static bool NearZero(double v) => Math.Abs(v) < 1e-6;

		/// <summary>
		/// A beam is vertical when its Z extent beats both its X and Y extents and exceeds 50 mm. A
		/// beam from (0,0,0) to (100,0,3000) is vertical; a 40 mm stub is not.
		/// </summary>
		static bool IsVerticalBeam(FilerObject fo)
		{
			try
			{
				if (fo is not Beam beam) return false;
				Point3d a = beam.GetPointAtStart();
				Point3d b = beam.GetPointAtEnd();
				double dx = Math.Abs(b.x - a.x);
				double dy = Math.Abs(b.y - a.y);
				double dz = Math.Abs(b.z - a.z);
				return dz > dx && dz > dy && dz > 50.0;
			}
			catch { return false; }
		}

		/// <summary>
		/// Bolt patterns and non-beams use the object name. Beams combine the profile type and
		/// name: type "UB" with name "305x165x40" gives "UB 305x165x40", while a name that already
		/// starts with the type is returned as it is.
		/// </summary>
		static string SafeSectionSize(FilerObject fo)
		{
			if (fo is ScrewBoltPattern bolt)
				return AsModelObjectKinds.ObjectName(bolt);

			try
			{
				if (fo is not Beam b) return AsModelObjectKinds.ObjectName(fo);
				string type = "", name = "";

				try
				{
					string t = b.ProfSectionType;
					if (!string.IsNullOrWhiteSpace(t))
						type = t.Trim();
				}
				catch { }

				try
				{
					string n = b.ProfSectionName;
					if (!string.IsNullOrWhiteSpace(n))
						name = n.Trim();
				}
				catch { }

				if (string.IsNullOrWhiteSpace(name))
				{
					try
					{
						string pn = b.ProfName;
						if (!string.IsNullOrWhiteSpace(pn))
						{
							// With no section name, the text after the last separator in ProfName
							// is used. A separator at the very end leaves the whole trimmed
							// ProfName.
							const string sep = "#@§@#";
							string raw = pn.Trim();
							int i = raw.LastIndexOf(sep, StringComparison.Ordinal);
							name = i >= 0 && i + sep.Length < raw.Length
								? raw.Substring(i + sep.Length).Trim()
								: raw;
						}
					}
					catch { }
				}

				if (!string.IsNullOrWhiteSpace(type) && !string.IsNullOrWhiteSpace(name))
				{
					if (name.StartsWith(type, StringComparison.OrdinalIgnoreCase))
						return name;
					return type + " " + name;
				}
				if (!string.IsNullOrWhiteSpace(name)) return name;
				if (!string.IsNullOrWhiteSpace(type)) return type;
			}
			catch { }

			return AsModelObjectKinds.ObjectName(fo);
		}

		/// <summary>
		/// Returns the role trimmed, or an empty string for a blank role or any read error.
		/// </summary>
		static string SafeRole(AtomicElement atom)
		{
			try
			{
				string role = atom.Role;
				return string.IsNullOrWhiteSpace(role) ? "" : role.Trim();
			}
			catch { return ""; }
		}

		/// <summary>
		/// Falls back to the old id when the handle string is blank. If reading fails, a new GUID
		/// string becomes the key; it keeps the item distinct but matches no selection handle.
		/// </summary>
		static string SafeHandle(FilerObject fo)
		{
			try
			{
				ObjectId id = fo.GetObjectId();
				string handle = id.Handle;
				return !string.IsNullOrWhiteSpace(handle) ? handle : id.AsOldId().ToString();
			}
			catch { return Guid.NewGuid().ToString("N"); }
		}

		static bool IsEqualPartPrefix(string asmPref) =>
			EqualPartMarking.IsEqualPartAssemblyPrefix(asmPref);

		static bool IsEqualPartAssembly(string assemblyMark)
		{
			SplitMark(assemblyMark, out var prefix, out _);
			return IsEqualPartPrefix(prefix);
		}

		/// <summary>
		/// Groups items into families by assembly prefix, skipping blank roles and blank prefixes,
		/// and sorts each family spatially. Equal-part families number by fingerprint key, and
		/// unique families number from their existing marks and weld parents, with held-outside
		/// numbers reserved in both. The rows are then re-sorted spatially across all families.
		/// </summary>
		static List<(WorkItem ForMember, string SingleMark, string AssemblyMark)> BuildUniquePlan(
			List<WorkItem> source,
			int start,
			bool fullRenumber,
			IReadOnlyList<(WorkItem ForMember, string SingleMark, string AssemblyMark)> alreadyPlanned,
			IReadOnlyList<WorkItem> heldOutside = null)
		{
			var families = AsExistingRole.WithoutExcluded(source, i => i.RoleHint)
				.Where(i => !AsRolePrefixMap.IsBlankRole(i.RoleHint))
				.Select(i =>
				{
					var (singlePrefix, asmPrefix) = AsRolePrefixMap.Resolve(i.RoleHint, i.IsPlate, i.IsVerticalBeam, i.SectionSize);
					var mode = AsNumberingPolicy.ForCategory(
						NumberingCategoryMatcher.Resolve(i.RoleHint, i.IsPlate, i.IsVerticalBeam, asmPrefix), asmPrefix);
					return (Item: i, SinglePrefix: singlePrefix, AsmPrefix: asmPrefix, Mode: mode);
				})
				.Where(t => !string.IsNullOrWhiteSpace(t.AsmPrefix))
				.GroupBy(t => t.AsmPrefix, StringComparer.OrdinalIgnoreCase);

			var mains = alreadyPlanned
				.Where(p => AsNumberingAssign.IsMainStructuralMark(p.AssemblyMark))
				.Select(p => (p.ForMember, Asm: p.AssemblyMark))
				.ToList();

			var plan = new List<(WorkItem ForMember, string SingleMark, string AssemblyMark)>();
			foreach (var family in families)
			{
				string asmPref = family.Key;
				// The single prefix and mode are taken from the family's first member. The numbers
				// list lines up index by index with the ordered list.
				string singlePref = family.First().SinglePrefix;
				var mode = family.First().Mode;
				var ordered = family.Select(t => t.Item).ToList();
				ordered.Sort(CompareSpatial);

				if (mode == AsNumberingMode.EqualFabricationPart || IsEqualPartPrefix(asmPref))
				{
					// An item with no fingerprint gets a key of "solo:" plus its handle, so it
					// receives its own number instead of joining another item.
					var keys = ordered
						.Select(item => string.IsNullOrWhiteSpace(item.EqualKey) ? "solo:" + item.Handle : item.EqualKey)
						.ToList();
					var reserved = ReservedNumbers(heldOutside, asmPref);
					IReadOnlyList<int> numbers = !fullRenumber
						? AssignEqualPartPreserving(ordered, keys, asmPref, start, reserved)
						: EqualPartMarking.AssignNumbers(keys, start, reserved);
					for (int n = 0; n < ordered.Count; n++)
						plan.Add(MakePlanRow(ordered[n], singlePref, asmPref, numbers[n], null));
				}
				else
				{
					var existing = new List<(string Single, string Assembly, string Parent)>(ordered.Count);
					foreach (var item in ordered)
					{
						// Weld parents are found here too. Main members planned in earlier passes
						// are searched only for shop-welded child prefixes.
						string parent = PreferShopParent(item.ShopParentAssembly)
							?? (AsNumberingAssign.IsShopWeldedChildPrefix(asmPref) ? FindNearestMainAssembly(item, mains) : null);
						existing.Add((AsNumberingAssign.SanitizeExistingSingle(item.ExistingSingle, asmPref), item.ExistingAssembly, parent));
					}
					IReadOnlyList<int> numbers = AsNumberingAssign.AssignUniqueNumbers(
						existing, asmPref, start, fullRenumber, ReservedNumbers(heldOutside, asmPref));
					for (int n = 0; n < ordered.Count; n++)
						plan.Add(MakePlanRow(ordered[n], singlePref, asmPref, numbers[n], existing[n].Parent));
				}
			}

			// The final sort mixes families, so the listing and the label placement follow one
			// top-left order.
			plan.Sort((a, b) => CompareSpatial(a.ForMember, b.ForMember));
			return plan;
		}

		/// <summary>
		/// Collects the numbers that held-outside members carry under this family prefix. A null
		/// list gives an empty set, so nothing is reserved.
		/// </summary>
		static HashSet<int> ReservedNumbers(IReadOnlyList<WorkItem> heldOutside, string familyPrefix)
		{
			var reserved = new HashSet<int>();
			if (heldOutside == null) return reserved;
			foreach (var item in heldOutside)
			{
				if (AsNumberingAssign.TryReadFamilyNumber(item.ExistingSingle, item.ExistingAssembly, familyPrefix, out int n))
					reserved.Add(n);
			}
			return reserved;
		}

		/// <summary>
		/// Works in two passes. First, the first item of each key (in spatial order) whose existing
		/// number for this prefix is still free claims that number. Then every key without a number
		/// takes the lowest free number from max(1, start). With keys A, B, A, C, B already holding
		/// 2 and 1 reserved, starting at 1 gives A=3, B=2, A=3, C=4.
		/// </summary>
		static IReadOnlyList<int> AssignEqualPartPreserving(
			List<WorkItem> ordered,
			List<string> keys,
			string asmPref,
			int start,
			IReadOnlySet<int> reserved = null)
		{
			var byKey = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
			var used = new HashSet<int>();
			if (reserved != null)
			{
				foreach (int r in reserved)
					if (r > 0) used.Add(r);
			}

			for (int i = 0; i < ordered.Count; i++)
			{
				// The "solo:" plus index fallback applies only to blank keys. The caller already
				// supplies "solo:" plus the handle in that case.
				string key = string.IsNullOrWhiteSpace(keys[i]) ? $"solo:{i}" : keys[i];
				if (byKey.ContainsKey(key)) continue;
				if ((AsNumberingRules.TryReadExistingNumber(ordered[i].ExistingAssembly, asmPref, out int existing)
						|| AsNumberingRules.TryReadExistingNumber(ordered[i].ExistingSingle, asmPref, out existing))
					&& used.Add(existing))
					byKey[key] = existing;
			}

			int next = Math.Max(1, start);
			var result = new int[ordered.Count];
			for (int i = 0; i < ordered.Count; i++)
			{
				string key = string.IsNullOrWhiteSpace(keys[i]) ? $"solo:{i}" : keys[i];
				if (!byKey.TryGetValue(key, out int number))
				{
					while (used.Contains(next)) next++;
					number = next;
					byKey[key] = number;
					used.Add(next);
					next++;
				}
				result[i] = number;
			}
			return result;
		}

		static (WorkItem ForMember, string SingleMark, string AssemblyMark) MakePlanRow(
			WorkItem item, string singlePref, string asmPref, int number, string parentAsm)
		{
			// Both marks come from AsNumberingAssign.PlanMarks for the prefix, the number and any
			// parent assembly mark.
			var (single, assembly) = AsNumberingAssign.PlanMarks(asmPref, number, parentAsm);
			return (item, single, assembly);
		}

		/// <summary>
		/// Rows run top to bottom: members in the same row (Y within RowTolMm) go left to right,
		/// then by Z. Otherwise the higher Y comes first. (1000,5000) sorts after (0,4800) in the
		/// same row, and anything at Y 3000 sorts after both.
		/// </summary>
		static int CompareSpatial(WorkItem a, WorkItem b)
		{
			if (Math.Abs(a.Y - b.Y) < RowTolMm)
			{
				int byX = a.X.CompareTo(b.X);
				if (byX != 0) return byX;
				return a.Z.CompareTo(b.Z);
			}
			return b.Y.CompareTo(a.Y);
		}

		/// <summary>
		/// An item number, upper-cased, wins. Otherwise the fastener catalog key is built from the
		/// diameter and standard. Other objects use their section, and "BOLT" is the last fallback.
		/// </summary>
		static string BoltEqualKey(FilerObject fo, string section)
		{
			if (fo is ScrewBoltPattern bolt)
			{
				string item = "";
				try { item = (bolt.ItemNumber ?? "").Trim(); } catch { }
				if (item.Length > 0)
					return item.ToUpperInvariant();

				double diameter = 0.0;
				try { diameter = bolt.ScrewDiameter; } catch { }
				string standard = "";
				try { standard = bolt.Standard ?? ""; } catch { }
				return FastenerCatalog.EqualKey(FastenerCatalog.Resolve(diameter, standard, false, false));
			}
			if (!string.IsNullOrWhiteSpace(section))
				return section.Trim().ToUpperInvariant();
			return "BOLT";
		}

		/// <summary>
		/// Builds a pipe-separated fingerprint of section, profile, material, coating, rounded
		/// length and holes for beams, or material, coating, footprint and holes for plates. Blank
		/// fields become "-". Equal keys put members into one equal-part number.
		/// </summary>
		static string BuildEqualKey(FilerObject fo, string section)
		{
			var sb = new StringBuilder();
			sb.Append(NormKey(section));
			sb.Append('|');
			try
			{
				if (fo is Beam beam)
				{
					sb.Append(NormKey(SafeProp(() => beam.ProfSectionType)));
					sb.Append('|');
					sb.Append(NormKey(SafeProp(() => beam.ProfSectionName)));
					sb.Append('|');
					sb.Append(NormKey(SafeProp(() => beam.Material)));
					sb.Append('|');
					sb.Append(NormKey(SafeProp(() => beam.MaterialDescription)));
					sb.Append('|');
					sb.Append(NormKey(SafeProp(() => beam.Coating)));
					sb.Append('|');
					sb.Append('L');
					sb.Append(Math.Round(BeamLengthMm(beam)).ToString("0"));
					sb.Append('|');
					sb.Append(HoleFingerprint(beam));
				}
				else if (fo is Plate plate)
				{
					sb.Append(NormKey(SafeProp(() => plate.Material)));
					sb.Append('|');
					sb.Append(NormKey(SafeProp(() => plate.Coating)));
					sb.Append('|');
					sb.Append(PlateFootprintKey(plate));
					sb.Append('|');
					sb.Append(HoleFingerprint(plate));
				}
			}
			catch
			{
				// An error appends "err" after whatever was already built, so a failing member can
				// still share a key with another that failed at the same point.
				sb.Append("err");
			}
			return sb.ToString();
		}

		static string NormKey(string s) =>
			!string.IsNullOrWhiteSpace(s) ? s.Trim().ToUpperInvariant() : "-";

		static string SafeProp(Func<string> get)
		{
			try { return get() ?? ""; }
			catch { return ""; }
		}

		/// <summary>
		/// Uses the endpoint distance first, then the Length-style properties and a GetLength
		/// method found by reflection. The first value above 1 mm wins, and 0 is returned when none
		/// qualifies.
		/// </summary>
		static double BeamLengthMm(Beam beam)
		{
			try
			{
				Point3d a = beam.GetPointAtStart();
				Point3d b = beam.GetPointAtEnd();
				double dx = b.x - a.x;
				double dy = b.y - a.y;
				double dz = b.z - a.z;
				double len = Math.Sqrt(dx * dx + dy * dy + dz * dz);
				if (len > 1.0) return len;
			}
			catch { }

			foreach (var propName in new[] { "Length", "SystemLength", "PhysicalLength", "ApproxLength" })
			{
				try
				{
					var prop = beam.GetType().GetProperty(propName);
					if (prop == null) continue;
					object value = prop.GetValue(beam);
					if (value is double d && d > 1.0) return d;
					if (value is float f && f > 1.0) return f;
				}
				catch { }
			}

			try
			{
				object value = beam.GetType().GetMethod("GetLength", Type.EmptyTypes)?.Invoke(beam, null);
				if (value is double d && d > 1.0) return d;
			}
			catch { }
			return 0.0;
		}

		/// <summary>
		/// Uses the Length and Width properties, falling back to the vertex extents. When both
		/// extents stay under 1 mm, only the thickness is used: 10 gives "T10" and 12.5 gives
		/// "T12.5".
		/// </summary>
		static string PlateFootprintKey(Plate plate)
		{
			double thickness = 0.0;
			try { thickness = plate.Thickness; } catch { }
			double length = TryPlateDouble(plate, "Length");
			double width = TryPlateDouble(plate, "Width");
			if (length < 1.0 || width < 1.0)
				TryPlatePlanExtents(plate, out length, out width);
			if (length < 1.0 && width < 1.0)
				return $"T{Math.Round(thickness, 3):0.###}";
			return EqualPartMarking.PlateSizeKey(length, width, thickness);
		}

		/// <summary>
		/// Reads a numeric property by reflection and returns its absolute value. A missing
		/// property or a non-numeric type gives 0.
		/// </summary>
		static double TryPlateDouble(Plate plate, string propName)
		{
			try
			{
				var prop = plate.GetType().GetProperty(propName);
				if (prop == null) return 0.0;
				object value = prop.GetValue(plate);
				if (value is double d) return Math.Abs(d);
				if (value is float f) return Math.Abs(f);
				if (value is int i) return Math.Abs(i);
			}
			catch { }
			return 0.0;
		}

		/// <summary>
		/// Measures the axis-aligned extent of the vertices in the coordinates they report. At
		/// least two points are needed. Vertices (0,0), (300,0), (300,200), (0,200) give 300 by
		/// 200.
		/// </summary>
		static void TryPlatePlanExtents(Plate plate, out double lengthMm, out double widthMm)
		{
			lengthMm = 0.0;
			widthMm = 0.0;
			try
			{
				object vertices = null;
				var prop = plate.GetType().GetProperty("Vertices") ?? plate.GetType().GetProperty("Vertexes");
				if (prop != null)
					vertices = prop.GetValue(plate);
				if (vertices == null)
				{
					foreach (var methodName in new[] { "GetVertices", "GetVertexes", "GetContourPoints" })
					{
						var method = plate.GetType().GetMethod(methodName, Type.EmptyTypes);
						if (method == null) continue;
						vertices = method.Invoke(plate, null);
						if (vertices != null) break;
					}
				}

				if (vertices is not IEnumerable points) return;

				double minX = double.MaxValue, minY = double.MaxValue;
				double maxX = double.MinValue, maxY = double.MinValue;
				int count = 0;
				foreach (object pt in points)
				{
					if (pt == null || !TryPointXy(pt, out double x, out double y)) continue;
					if (x < minX) minX = x;
					if (x > maxX) maxX = x;
					if (y < minY) minY = y;
					if (y > maxY) maxY = y;
					count++;
				}
				if (count >= 2)
				{
					lengthMm = Math.Abs(maxX - minX);
					widthMm = Math.Abs(maxY - minY);
				}
			}
			catch { }
		}

		/// <summary>
		/// Reads X and Y from lower- or upper-case fields or properties. Both must be double, or
		/// both float; otherwise it returns false.
		/// </summary>
		static bool TryPointXy(object pt, out double x, out double y)
		{
			x = 0.0;
			y = 0.0;
			try
			{
				var type = pt.GetType();
				object xv = type.GetField("x")?.GetValue(pt)
					?? type.GetProperty("x")?.GetValue(pt)
					?? type.GetField("X")?.GetValue(pt)
					?? type.GetProperty("X")?.GetValue(pt);
				object yv = type.GetField("y")?.GetValue(pt)
					?? type.GetProperty("y")?.GetValue(pt)
					?? type.GetField("Y")?.GetValue(pt)
					?? type.GetProperty("Y")?.GetValue(pt);
				if (xv is double dx && yv is double dy)
				{
					x = dx;
					y = dy;
					return true;
				}
				if (xv is float fx && yv is float fy)
				{
					x = fx;
					y = fy;
					return true;
				}
			}
			catch { }
			return false;
		}

		/// <summary>
		/// Describes a part's holes as a sorted list, so the order of the features does not matter.
		/// When feature reading is turned off, every part gets "Hskip" and holes never split equal
		/// parts. "H0" means no holes were read.
		/// </summary>
		static string HoleFingerprint(AtomicElement element)
		{
			if (!AsNumberingWaves.AllowHoleGetFeatures)
				return "Hskip";

			try
			{
				IEnumerable<ObjectId> featureIds = null;
				try { featureIds = element.GetFeatures(true); } catch { }
				if (featureIds == null) return "H0";

				if (element is Plate plate)
					return PlateHoleFingerprint(plate, featureIds);

				var parts = new List<string>();
				Point3d start = null;
				Point3d end = null;
				if (element is Beam beam)
				{
					try
					{
						start = beam.GetPointAtStart();
						end = beam.GetPointAtEnd();
					}
					catch { }
				}

				foreach (var id in featureIds)
				{
					try
					{
						if (DatabaseManager.Open(id) is not ConnectionHoleFeature hole) continue;
						double diameter = ReadHoleDiameter(hole);
						string along = "";
						if (start != null && end != null)
						{
							try
							{
								Point3d at = start;
								try
								{
									if (TryMatrixOrigin(hole.CS, out var o))
										at = new Point3d(o.X, o.Y, o.Z);
								}
								catch { }
								double dx = end.x - start.x;
								double dy = end.y - start.y;
								double dz = end.z - start.z;
								double len2 = dx * dx + dy * dy + dz * dz;
								if (len2 > 1.0)
								{
									// Projects the hole origin onto the beam axis to get its
									// distance from the start. Holes of 22 at 50 and 5950 give
									// "H2:D22@50,D22@5950".
									double t = ((at.x - start.x) * dx + (at.y - start.y) * dy + (at.z - start.z) * dz) / len2;
									along = "@" + Math.Round(t * Math.Sqrt(len2)).ToString("0");
								}
							}
							catch { }
						}
						parts.Add($"D{Math.Round(diameter):0}{along}");
					}
					catch { }
				}

				if (parts.Count == 0) return "H0";
				parts.Sort(StringComparer.Ordinal);
				return "H" + parts.Count + ":" + string.Join(",", parts);
			}
			catch
			{
				return "H?";
			}
		}

		/// <summary>
		/// Measures hole positions in the plate's own axes, relative to the lowest U and V, so
		/// moving or turning the plate leaves the key unchanged. Holes of 18 at (100,50) and
		/// (300,50) give "H2:D18@0,0,D18@200,0".
		/// </summary>
		static string PlateHoleFingerprint(Plate plate, IEnumerable<ObjectId> featureIds)
		{
			var holes = new List<(double U, double V, double Diameter)>();
			bool hasAxes = TryPlateLocalAxes(plate, out Point3d origin, out Vector3d u, out Vector3d v);
			foreach (var id in featureIds)
			{
				try
				{
					if (DatabaseManager.Open(id) is not ConnectionHoleFeature hole) continue;
					double diameter = ReadHoleDiameter(hole);
					double lu = 0.0, lv = 0.0;
					if (hasAxes)
					{
						Point3d at = origin;
						try
						{
							if (TryMatrixOrigin(hole.CS, out var o))
								at = new Point3d(o.X, o.Y, o.Z);
						}
						catch { }
						double dx = at.x - origin.x;
						double dy = at.y - origin.y;
						double dz = at.z - origin.z;
						lu = dx * u.x + dy * u.y + dz * u.z;
						lv = dx * v.x + dy * v.y + dz * v.z;
					}
					holes.Add((lu, lv, diameter));
				}
				catch { }
			}

			if (holes.Count == 0) return "H0";

			double minX = holes.Min(h => h.U);
			double minY = holes.Min(h => h.V);
			var parts = holes
				.Select(h =>
				{
					double w = Math.Round(h.U - minX);
					double x = Math.Round(h.V - minY);
					return $"D{Math.Round(h.Diameter):0}@{w:0},{x:0}";
				})
				.OrderBy(s => s, StringComparer.Ordinal)
				.ToList();
			return "H" + parts.Count + ":" + string.Join(",", parts);
		}

		/// <summary>
		/// An extended hole is checked first. A missing hole or a read error gives a diameter of 0.
		/// </summary>
		static double ReadHoleDiameter(ConnectionHoleFeature hole)
		{
			try
			{
				if (hole.Hole is ExtendedHole extended)
					return extended.Diameter;
				Hole plain = hole.Hole;
				if (plain != null)
					return plain.Diameter;
			}
			catch { }
			return 0.0;
		}

		/// <summary>
		/// Starts from the world axes. If reading the plate system fails, it returns false and the
		/// caller keeps zero offsets for every hole.
		/// </summary>
		static bool TryPlateLocalAxes(Plate plate, out Point3d origin, out Vector3d u, out Vector3d v)
		{
			origin = new Point3d(0.0, 0.0, 0.0);
			u = new Vector3d(1.0, 0.0, 0.0);
			v = new Vector3d(0.0, 1.0, 0.0);
			try
			{
				plate.CS.GetCoordSystem(out origin, out u, out v, out Vector3d _);
				return true;
			}
			catch { return false; }
		}

		/// <summary>
		/// Opens the member and writes its marks through AsNumberingWriter. An Ignored mode is
		/// replaced by the mode for the single prefix, with UniqueLocation as the default, and a
		/// welded child pair always uses ParentAssemblyChild. Bolts, special parts and fragile
		/// categories skip the main-part flags. Returns false when the object is not an atomic
		/// element.
		/// </summary>
		static bool ApplyMark(WorkItem item, string singleMark, string assemblyMark, NumberingOptions opts, NumberingCategory cat)
		{
			if (DatabaseManager.Open(item.AsId) is not AtomicElement atom)
				return false;

			string preliminary = opts.WritePreliminaryMarks ? AsNumberingRules.DesignPreliminaryMark(singleMark) : "";
			bool ownRoot = AsNumberingAssign.IsOwnAssemblyRoot(singleMark, assemblyMark);
			AsNumberingRules.SplitPrefixNumber(singleMark, out string singlePrefix, out _);
			var mode = item.NumberingMode == AsNumberingMode.Ignored
				? AsNumberingPolicy.ModeForPrefix(singlePrefix, AsNumberingMode.UniqueLocation)
				: item.NumberingMode;
			if (ModelBrowserGrouping.IsWeldedChildPair(singlePrefix, assemblyMark == null ? "" : PrefixOf(assemblyMark)))
				mode = AsNumberingMode.ParentAssemblyChild;
			bool skipMainFlags = item.IsBolt || item.IsSpecialPart || AsNumberingWaves.IsFragileWrite(cat);

			return AsNumberingWriter.Apply(atom, new AsNumberingWriter.Plan
			{
				SingleMark = singleMark,
				MainPartMark = assemblyMark ?? "",
				PreliminaryMark = preliminary,
				WriteSingle = opts.WriteSinglePartMarks,
				WriteMain = opts.WriteMainPartMarks,
				WritePreliminary = opts.WritePreliminaryMarks,
				Mode = mode,
				Handle = item.Handle,
				IsOwnAssemblyRoot = ownRoot,
				SkipMainPartFlags = skipMainFlags,
				SkipLocationIdentity = item.IsBolt || item.IsSpecialPart,
				FragileWrite = item.IsBolt || item.IsSpecialPart,
			});
		}

		static string PrefixOf(string mark)
		{
			AsNumberingRules.SplitPrefixNumber(mark, out string prefix, out _);
			return prefix;
		}

		/// <summary>
		/// Splits at the trailing digits. "BP12" gives "BP" and "12"; "C" gives "C" and "1"; "12"
		/// gives "p" and "12"; an empty mark gives "p" and "1".
		/// </summary>
		static void SplitMark(string mark, out string prefix, out string number)
		{
			mark = (mark ?? string.Empty).Trim();
			int cut = mark.Length;
			while (cut > 0 && char.IsDigit(mark[cut - 1]))
				cut--;
			prefix = cut > 0 ? mark.Substring(0, cut) : "p";
			number = cut < mark.Length ? mark.Substring(cut) : "1";
		}

		static bool TrySet(object target, string prop, object value)
		{
			try
			{
				var info = target.GetType().GetProperty(prop);
				if (info == null || !info.CanWrite) return false;

				object converted = value;
				if (info.PropertyType == typeof(string))
					converted = value?.ToString() ?? string.Empty;
				else if (info.PropertyType == typeof(int) && value is string text && int.TryParse(text, out int parsed))
					converted = parsed;

				info.SetValue(target, converted);
				return true;
			}
			catch { return false; }
		}

		static bool IsColumnMember(string role, bool isVerticalBeam)
		{
			if (AsRolePrefixMap.IsBlankRole(role)) return false;
			return ContainsAny(role, "Column", "Colonne");
		}

		/// <summary>
		/// Overwrites the ends only when the plan length exceeds 1 mm, so a column keeps both ends
		/// at its sort point.
		/// </summary>
		static void TryBeamPlanEnds(FilerObject fo, ref double x1, ref double y1, ref double x2, ref double y2)
		{
			try
			{
				if (fo is not Beam beam) return;
				Point3d a = beam.GetPointAtStart();
				Point3d b = beam.GetPointAtEnd();
				double dx = b.x - a.x;
				double dy = b.y - a.y;
				if (Math.Sqrt(dx * dx + dy * dy) > 1.0)
				{
					x1 = a.x;
					y1 = a.y;
					x2 = b.x;
					y2 = b.y;
				}
			}
			catch { }
		}

		static int EraseNumberLabels(AcDocument doc)
		{
			int erased = 0;
			var db = doc.Database;
			using (doc.LockDocument())
			using (var tr = db.TransactionManager.StartTransaction())
			{
				var space = (AcDb.BlockTableRecord)tr.GetObject(db.CurrentSpaceId, AcDb.OpenMode.ForWrite);
				foreach (AcDb.ObjectId id in space)
				{
					if (tr.GetObject(id, AcDb.OpenMode.ForRead) is not AcDb.Entity ent) continue;
					if (ent is not AcDb.MText && ent is not AcDb.DBText) continue;
					if (!IsNumberLabelLayer(ent.Layer)) continue;
					ent.UpgradeOpen();
					ent.Erase();
					erased++;
				}
				tr.Commit();
				return erased;
			}
		}

		static bool IsNumberLabelLayer(string layer) =>
			string.Equals(layer, LabelLayerColumns, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(layer, LabelLayerBeams, StringComparison.OrdinalIgnoreCase)
			|| string.Equals(layer, LabelLayerLegacy, StringComparison.OrdinalIgnoreCase);

		static void EnsureOrangeLayer(AcDb.Transaction tr, AcDb.LayerTable lt, string name)
		{
			if (!lt.Has(name))
			{
				if (!lt.IsWriteEnabled)
					lt.UpgradeOpen();
				var layer = new AcDb.LayerTableRecord
				{
					Name = name,
					Color = AcColor.FromColorIndex(AcColorMethod.ByAci, LabelColorAci),
				};
				lt.Add(layer);
				tr.AddNewlyCreatedDBObject(layer, true);
				return;
			}

			var existing = (AcDb.LayerTableRecord)tr.GetObject(lt[name], AcDb.OpenMode.ForWrite);
			existing.IsOff = false;
			existing.IsFrozen = false;
			existing.IsLocked = false;
			existing.Color = AcColor.FromColorIndex(AcColorMethod.ByAci, LabelColorAci);
		}

		static double BeamLabelAngleDeg(double x1, double y1, double x2, double y2)
		{
			double dx = x2 - x1;
			double dy = y2 - y1;
			if (Math.Abs(dx) < 1e-6 && Math.Abs(dy) < 1e-6) return 0.0;
			double deg = Math.Atan2(dy, dx) * (180.0 / Math.PI);
			if (deg > 90.0) deg -= 180.0;
			else if (deg <= -90.0) deg += 180.0;
			return deg;
		}

		static void BeamLabelPlacement(WorkItem item, out double lx, out double ly, out double rotDeg)
		{
			double x1 = item.AxisX1;
			double y1 = item.AxisY1;
			double x2 = item.AxisX2;
			double y2 = item.AxisY2;
			double dx = x2 - x1;
			double dy = y2 - y1;
			double len = Math.Sqrt(dx * dx + dy * dy);
			double cx = item.X;
			double cy = item.Y;
			if (len > 1.0)
			{
				cx = 0.5 * (x1 + x2);
				cy = 0.5 * (y1 + y2);
				double nx = -(dy / len);
				double ny = dx / len;
				if (ny < -1e-9 || (Math.Abs(ny) < 1e-9 && nx < 0.0))
				{
					nx = -nx;
					ny = -ny;
				}
				lx = cx + nx * BeamLabelOffsetMm;
				ly = cy + ny * BeamLabelOffsetMm;
				rotDeg = BeamLabelAngleDeg(x1, y1, x2, y2);
				return;
			}
			lx = cx;
			ly = cy + BeamLabelOffsetMm;
			rotDeg = 0.0;
		}

		/// <summary>
		/// Builds one label spec for each steel row whose category wants a label; plates are always
		/// skipped. The text comes from BomSectionFormat, with "mark = section" or the bare mark as
		/// the fallback. AsMemberLabeling places the labels and leaves the given marks alone.
		/// </summary>
		static int PlaceLabels(
			AcDocument doc,
			List<(WorkItem ForMember, string SingleMark, string AssemblyMark)> plan,
			IReadOnlyCollection<string> keepExistingMarks,
			NumberingOptions opts)
		{
			var specs = new List<AsMemberLabeling.Spec>();
			if (!opts.PlacePlanLabels) return 0;

			foreach (var row in plan)
			{
				var item = row.ForMember;
				string asm = row.AssemblyMark;
				if (item.IsPlate || !WantsSteelLabel(opts, item, asm)) continue;
				string contents = BomSectionFormat.OrderLabel(asm, item.SectionSize, null);
				if (string.IsNullOrWhiteSpace(contents) || contents == "—")
					contents = string.IsNullOrWhiteSpace(item.SectionSize) ? asm : asm + " = " + item.SectionSize;
				specs.Add(new AsMemberLabeling.Spec
				{
					IsColumn = item.IsColumn,
					X = item.X,
					Y = item.Y,
					Z = item.Z,
					AxisX1 = item.AxisX1,
					AxisY1 = item.AxisY1,
					AxisX2 = item.AxisX2,
					AxisY2 = item.AxisY2,
					Contents = contents,
				});
			}
			return AsMemberLabeling.Place(doc, specs, true, keepExistingMarks);
		}

		static bool WantsSteelLabel(NumberingOptions opts, WorkItem item, string assemblyMark)
		{
			// Only columns, primary beams, secondaries, bracing and ties can get labels, each
			// controlled by its own option.
			switch (CategoryOf(item))
			{
				case NumberingCategory.Columns: return opts.LabelColumns;
				case NumberingCategory.PrimaryBeams: return opts.LabelPrimaryBeams;
				case NumberingCategory.Secondaries: return opts.LabelSecondaries;
				case NumberingCategory.Bracing: return opts.LabelBracing;
				case NumberingCategory.Ties: return opts.LabelTies;
				default: return false;
			}
		}

		/// <summary>
		/// Returns nothing when Existing labels are off, every hold for a whole-model run, and only
		/// the selected holds for a scoped run.
		/// </summary>
		static List<ExistingHold> ExistingHoldsForLabels(NumberingOptions opts, List<ExistingHold> excluded)
		{
			if (!opts.LabelExisting) return new List<ExistingHold>();
			var handles = opts.SelectedHandles;
			if (handles == null || handles.Count <= 0) return excluded;
			return excluded.Where(h => handles.Contains(h.Handle)).ToList();
		}

		/// <summary>
		/// Places a label with no number for each Existing hold, on its own layer and colour index.
		/// Old labels are erased first: the whole layer for a whole-model run, or those within 1500
		/// mm of each hold for a selection. A failure is printed but not added to the problems
		/// list.
		/// </summary>
		static void PlaceExistingReferenceLabels(AcDocument doc, AcEd.Editor ed, NumberingOptions opts, List<ExistingHold> excluded)
		{
			if (!opts.PlacePlanLabels || !opts.LabelExisting) return;
			var holds = ExistingHoldsForLabels(opts, excluded);
			if (holds.Count == 0) return;
			if (opts.DryRun)
			{
				ed.WriteMessage($"\n  Would place {holds.Count} Existing reference label(s) (no number).");
				return;
			}

			var specs = new List<AsMemberLabeling.Spec>(holds.Count);
			foreach (var h in holds)
			{
				specs.Add(new AsMemberLabeling.Spec
				{
					IsColumn = h.IsColumn,
					X = h.X,
					Y = h.Y,
					Z = h.Z,
					AxisX1 = h.AxisX1,
					AxisY1 = h.AxisY1,
					AxisX2 = h.AxisX2,
					AxisY2 = h.AxisY2,
					Contents = AsExistingRole.ReferenceLabel(h.Section),
					LayerName = "AP_LABEL_EXISTING",
					ColorAci = 8,
				});
			}

			try
			{
				if (opts.SelectedHandles == null || opts.SelectedHandles.Count == 0)
					AsMemberLabeling.EraseLayer(doc, "AP_LABEL_EXISTING");
				else
					AsMemberLabeling.EraseLayerNear(doc, "AP_LABEL_EXISTING",
						holds.Select(h => (h.X, h.Y)).ToList(), 1500.0);
				int placed = AsMemberLabeling.Place(doc, specs, false, null);
				ed.WriteMessage($"\nExisting reference labels: {placed} on AP_LABEL_EXISTING (no number, not in quantities).");
			}
			catch (System.Exception ex)
			{
				ed.WriteMessage("\nExisting reference labels stopped: " + ex.Message);
			}
		}

		/// <summary>
		/// Yields each issued single and assembly mark trimmed. Duplicates can occur, and the
		/// caller's set removes them.
		/// </summary>
		static IEnumerable<string> HeldMarksFromItems(IEnumerable<WorkItem> items)
		{
			foreach (var item in items)
			{
				if (AsNumberingRules.HasIssuedMark(item.ExistingSingle))
					yield return item.ExistingSingle.Trim();
				if (AsNumberingRules.HasIssuedMark(item.ExistingAssembly))
					yield return item.ExistingAssembly.Trim();
			}
		}

		/// <summary>
		/// Lists up to 20 Existing members that still carry AP marks, then asks whether to clear
		/// them; No is the default. Returns true only when the clearing was run, which tells
		/// RunCore those marks no longer need protecting. A dry run never prompts and returns
		/// false.
		/// </summary>
		static bool ReportExistingHolds(AcDocument doc, AcEd.Editor ed, NumberingOptions opts, List<ExistingHold> excluded)
		{
			if (excluded.Count == 0) return false;
			var flagged = excluded.Where(h => h.HasApMark).ToList();
			ed.WriteMessage($"\nExisting steel: {excluded.Count} excluded before classification "
				+ "(no new number, no fabrication quantity, geometry unchanged).");
			if (flagged.Count == 0) return false;

			ed.WriteMessage($"\nREVIEW: {flagged.Count} Existing member(s) already have an AP mark. Nothing removed yet.");
			int shown = 0;
			foreach (var h in flagged)
			{
				if (shown >= 20)
				{
					ed.WriteMessage($"\n  … {flagged.Count - shown} more.");
					break;
				}
				shown++;
				ed.WriteMessage($"\n  handle={h.Handle}  sp={Blank(h.Single)}  asm={Blank(h.Assembly)}  pre={Blank(h.Preliminary)}");
			}

			if (opts.DryRun)
			{
				ed.WriteMessage("\nDry run — marks and labels left unchanged. Run APASNUMBER3D and answer Yes to clear them.");
				return false;
			}

			var prompt = new AcEd.PromptKeywordOptions(
				"\nClear AP marks on those Existing members, and matching AP number labels? [No/Yes] <No>: ")
			{
				AllowNone = true
			};
			prompt.Keywords.Add("No");
			prompt.Keywords.Add("Yes");
			prompt.Keywords.Default = "No";
			var answer = ed.GetKeywords(prompt);
			if (answer.Status != AcEd.PromptStatus.OK
				|| !string.Equals(answer.StringResult, "Yes", StringComparison.OrdinalIgnoreCase))
			{
				ed.WriteMessage("\nExisting marks and labels left unchanged.");
				return false;
			}

			int cleared = ClearExistingMarks(ed, flagged);
			int erased = 0;
			try
			{
				// Label erasing runs after the marks are cleared. If it fails, the cleared marks
				// stay cleared.
				erased = AsMemberLabeling.EraseLabelsMatching(doc, HeldMarks(flagged));
			}
			catch (System.Exception ex)
			{
				ed.WriteMessage("\nExisting label cleanup stopped: " + ex.Message + ". Marks already cleared were not restored.");
			}
			ed.WriteMessage($"\nCleared AP marks on {cleared}/{flagged.Count} Existing member(s); erased {erased} matching label(s). Role and geometry unchanged.");
			return true;
		}

		/// <summary>
		/// Clears marks five members per transaction. The role is checked again when writing, so a
		/// member that is no longer Existing is left alone. Bolt patterns and special parts pass
		/// false as the last channel argument. A failed batch is reported and later batches still
		/// run.
		/// </summary>
		static int ClearExistingMarks(AcEd.Editor ed, List<ExistingHold> flagged)
		{
			int cleared = 0;
			foreach (var batch in AsNumberingWaves.Chunk(flagged, 5))
			{
				try
				{
					using (var t = new DocumentAccess(DocumentManager.GetCurrentDocument()))
					{
						ModelTransaction.Execute(() =>
						{
							foreach (var hold in batch)
							{
								if (DatabaseManager.Open(hold.AsId) is not AtomicElement atom) continue;
								if (!AsExistingRole.IsExcluded(SafeRole(atom))) continue;
								bool fragile = atom is ScrewBoltPattern || atom is SpecialPart;
								if (AsNumberingWriter.ClearChannels(atom, true, true, true, false, !fragile))
									cleared++;
							}
						});
						t.Commit();
					}
				}
				catch (System.Exception ex)
				{
					ed.WriteMessage("\nPROBLEM — clear Existing marks: " + ex.Message + ". Later batches still run.");
				}
			}
			return cleared;
		}

		/// <summary>
		/// Collects the issued single, assembly and preliminary marks, trimmed and
		/// case-insensitively unique, for matching against label text.
		/// </summary>
		static string[] HeldMarks(IEnumerable<ExistingHold> holds)
		{
			var marks = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
			foreach (var h in holds)
			{
				if (AsNumberingRules.HasIssuedMark(h.Single)) marks.Add(h.Single.Trim());
				if (AsNumberingRules.HasIssuedMark(h.Assembly)) marks.Add(h.Assembly.Trim());
				if (AsNumberingRules.HasIssuedMark(h.Preliminary)) marks.Add(h.Preliminary.Trim());
			}
			return marks.ToArray();
		}

		static string Blank(string value) =>
			!string.IsNullOrWhiteSpace(value) ? value.Trim() : "—";

		/// <summary>
		/// A snapshot of one numberable member taken during collection: its model id, handle, type
		/// flags, sort point, plan axis ends, role, section, equal-part key, current marks and weld
		/// parent. AddFiler always sets AcadId to null.
		/// </summary>
		sealed class WorkItem
		{
			public required ObjectId AsId { get; init; }
			public System.Nullable<AcDb.ObjectId> AcadId { get; init; }
			public string Handle { get; init; } = "";
			public bool IsPlate { get; init; }
			public bool IsBolt { get; init; }
			public bool IsSpecialPart { get; init; }
			public double X { get; init; }
			public double Y { get; init; }
			public double Z { get; init; }
			public string RoleHint { get; init; } = "";
			public bool IsVerticalBeam { get; init; }
			public bool IsColumn { get; init; }
			public double AxisX1 { get; init; }
			public double AxisY1 { get; init; }
			public double AxisX2 { get; init; }
			public double AxisY2 { get; init; }
			public string SectionSize { get; init; } = "";
			public string EqualKey { get; init; } = "";
			public string ExistingSingle { get; init; } = "";
			public string ExistingAssembly { get; init; } = "";
			public AsNumberingMode NumberingMode { get; init; }
			public string ShopParentAssembly { get; init; }
		}

		/// <summary>
		/// A snapshot of an Existing-role member, kept for reporting, clearing marks and reference
		/// labels. HasApMark is recomputed from the three marks on each read.
		/// </summary>
		sealed class ExistingHold
		{
			public required ObjectId AsId { get; init; }
			public string Handle { get; init; } = "";
			public string Single { get; init; } = "";
			public string Assembly { get; init; } = "";
			public string Preliminary { get; init; } = "";
			public string Section { get; init; } = "";
			public bool IsColumn { get; init; }
			public double X { get; init; }
			public double Y { get; init; }
			public double Z { get; init; }
			public double AxisX1 { get; init; }
			public double AxisY1 { get; init; }
			public double AxisX2 { get; init; }
			public double AxisY2 { get; init; }
			public bool HasApMark => AsExistingRole.HasApMark(Single, Assembly, Preliminary);
		}
	}
}
