/*
 * Opens clash detection from a Revit command and carries out the clash panel's actions on Revit's
 * API thread. A caller sets Pending and the matching target properties (TargetClash, TargetOption
 * or ExportPath), then raises the external event. Revit later calls Execute, which runs that one
 * action and reports the outcome through LastSuccess, LastError and OnComplete. The navigate and
 * apply actions use the active UI document, while export reads the shared session log that apply
 * appends to. A separate dialog lets the user choose which levels to check before detection runs.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using FentaRel.Helpers;
using FentaRel.Models;
using FentaRel.Services;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using WF = System.Windows.Forms;
using WPF = System.Windows.Controls;
using Color = System.Drawing.Color;
using Point = System.Drawing.Point;
using Form = System.Windows.Forms.Form;
using UITheme = FentaRel.Helpers.UITheme;
namespace FentaRel.Commands
{
    [Transaction(TransactionMode.Manual)]
    [Regeneration(RegenerationOption.Manual)]
    public class FabClashCommand : IExternalCommand
    {
        /// <summary>
        /// All work is passed to FentaRelHubCommand.OpenClashDetect, and the message ref goes with
        /// it so the hub's error text reaches Revit.
        /// </summary>
        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
            => FentaRelHubCommand.OpenClashDetect(commandData.Application, ref message);
    }

    // =========================================================================
    //  EXTERNAL EVENT: handles resolution actions from modeless panel
    // =========================================================================
    public class FabClashActionHandler : IExternalEventHandler
    {
        public enum ActionKind { NavigateToClash, ApplyFix, ExportLog }

        private readonly Document _doc;
        private readonly UIDocument _uidoc;
        private readonly FabClashSession _session;
        private readonly FabClashService _service;

        public ActionKind Pending { get; set; }
        public FabClash TargetClash { get; set; }
        public FabResolutionOption TargetOption { get; set; }
        public string ExportPath { get; set; }
        public bool LastSuccess { get; private set; }
        public string LastError { get; private set; }

        /// <summary>
        /// Execute invokes this once from its finally block, so it fires after success, after beta
        /// expiry and after an exception alike.
        /// </summary>
        public Action<bool, string> OnComplete { get; set; }

        public FabClashActionHandler(Document doc, UIDocument uidoc, FabClashSession s, FabClashService svc)
        { _doc = doc; _uidoc = uidoc; _session = s; _service = svc; }

        public string GetName() => "Fab Clash Action";

        public void Execute(UIApplication app)
        {
            // Both results are reset first so a failed run cannot report the previous run's
            // success or message.
            LastSuccess = false;
            LastError = string.Empty;
            try
            {
                // Returning here is still inside the try block, so OnComplete receives false and
                // the expiry message.
                if (AppRuntimeService.IsBetaBuildExpired())
                {
                    LastError = "This Beta build has expired. Install the latest approved Beta.";
                    return;
                }
                switch (Pending)
                {
                    case ActionKind.NavigateToClash: ExecuteNavigate(app); break;
                    case ActionKind.ApplyFix: ExecuteApply(app); break;
                    case ActionKind.ExportLog: ExecuteExport(); break;
                }
                // This is reached only when the chosen action did not throw; a Pending value that
                // matches no case also ends here as a success.
                LastSuccess = true;
            }
            catch (Exception ex)
            {
                // Exceptions are stored as text rather than passed on to Revit, so the panel
                // learns of them only through OnComplete.
                LastError = ex.Message;
            }
            finally
            {
                OnComplete?.Invoke(LastSuccess, LastError);
            }
        }

        private void ExecuteNavigate(UIApplication app)
        {
            var uidoc = app.ActiveUIDocument;
            var doc = uidoc.Document;

            // The section box change needs an open transaction, and the transaction is committed
            // before the view is switched.
            using var t = new Transaction(doc, "FAB CLASH – Set 3D View");
            t.Start();
            var v3d = GetOrCreateNavView(doc);

            // ALWAYS set a section box around the clash bounds — no isolation
            v3d.SetSectionBox(TargetClash.ClashBounds);
            // IsSectionBoxActive must be true to see and show the crop boundary in the viewport
            if (!v3d.IsSectionBoxActive)
                v3d.IsSectionBoxActive = true;

            t.Commit();

            uidoc.ActiveView = v3d;
            try
            {
                // A failure to zoom to the fabrication part is swallowed, so navigation still
                // counts as a success once the view is shown.
                var sel = new List<ElementId> { TargetClash.FabPartId };
                uidoc.ShowElements(sel);
            }
            catch { /* best effort only */ }
        }

        /// <summary>
        /// The view is looked up or created under a fixed name, and the out value from GetOrCreate
        /// is discarded.
        /// </summary>
        private View3D GetOrCreateNavView(Document doc)
            => ClashNavigatorViews.GetOrCreate(doc, "FAB CLASH – Navigator", out _);

        /// <summary>
        /// The undo entry uses a 1-based clash number, so a clash with Index 4 appears as "#5"
        /// followed by the option's label.
        /// </summary>
        private void ExecuteApply(UIApplication app)
        {
            using var t = new Transaction(app.ActiveUIDocument.Document,
                $"FAB CLASH Fix – #{TargetClash.Index + 1} {TargetOption.Label}");
            t.Start();
            // The service makes its model changes inside the transaction that is already open, and
            // the entry it returns is kept only if the commit succeeds.
            var entry = _service.ApplyResolution(TargetClash, TargetOption);
            // Revit can roll the fix back at commit; the clash and the log are then left as they
            // were, and Execute reports the failure.
            if (t.Commit() != TransactionStatus.Committed)
                throw new InvalidOperationException("Revit rolled the fix back. Nothing was applied.");
            // Recorded even when the entry reports nothing applied; Status then becomes InReview.
            TargetClash.Applied = TargetOption;
            TargetClash.Status = entry.Applied ? FabClashStatus.Approved : FabClashStatus.InReview;
            _session.Log.Add(entry);
        }

        /// <summary>
        /// Writes one CSV row per log entry in log order, overwriting any file already at
        /// ExportPath.
        /// </summary>
        private void ExecuteExport()
        {
            using var sw = new System.IO.StreamWriter(ExportPath);
            sw.WriteLine("Timestamp,ClashIndex,ElementId,ActionType,Action,Before,After,Applied,Notes");
            foreach (var q in _session.Log)
                sw.WriteLine($"{q.Timestamp:yyyy-MM-dd HH:mm:ss},{q.ClashIndex},{q.ElemId},{q.ActionType}," +
                    $"{Quote(q.Action)},{Quote(q.Before)},{Quote(q.After)},{q.Applied},{Quote(q.Notes)}");
        }
        /// <summary>
        /// Wraps the value in quotes and doubles any embedded quotes, so a"b becomes "a""b"; a null
        /// value becomes an empty quoted field.
        /// </summary>
        private static string Quote(string s) => "\"" + s?.Replace("\"", "\"\"") + "\"";
    }

    // =========================================================================
    //  SCOPE DIALOG – pick levels before running detection
    // =========================================================================
    internal class FabClashScopeForm : Form
    {
        /// <summary>
        /// This list is filled only when Run is clicked, and the dialog's label tells the user that
        /// leaving every level unchecked scans them all.
        /// </summary>
        public List<ElementId> SelectedLevelIds { get; private set; } = new List<ElementId>();

        private readonly List<Level> _levels;
        private readonly CheckedListBox lstLevels;

        public FabClashScopeForm(List<Level> levels)
        {
            // The list items are added in the same order as this list, which lets a checked index
            // map straight back to its Level.
            _levels = levels;
            Text = "Fabrication Clash – Scope";
            Size = new Size(360, 380);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            BackColor = UITheme.Background;
            Font = UITheme.FontBody;

            var grpL = UITheme.StyledGroupBox("Select Levels to Check", 10, 8, 330, 270);
            var lblInfo = new Label
            {
                Text = "Leave all unchecked to scan every level.",
                Font = UITheme.FontSmall,
                ForeColor = UITheme.TextMuted,
                Location = new Point(10, 22),
                Size = new Size(310, 16),
                BackColor = Color.Transparent
            };
            grpL.Controls.Add(lblInfo);

            lstLevels = new CheckedListBox
            {
                Location = new Point(10, 42),
                Size = new Size(310, 216),
                CheckOnClick = true,
                Font = UITheme.FontBody,
                BackColor = UITheme.Surface,
                BorderStyle = BorderStyle.FixedSingle
            };
            foreach (var l in levels)
                lstLevels.Items.Add($"{l.Name}  ({l.Elevation * 12.0 / 12.0:F0}')");
            grpL.Controls.Add(lstLevels);
            Controls.Add(grpL);

            var btnRun = UITheme.PrimaryBtn("Run Detection  →", 120, 294, 150, 32);
            var btnCancel = UITheme.SecondaryBtn("Cancel", 278, 294, 72, 32);
            btnCancel.DialogResult = DialogResult.Cancel;

            btnRun.Click += (s, e) =>
            {
                // The list is rebuilt from the checked indices on each click, so a repeated Run
                // never adds duplicate ids.
                SelectedLevelIds.Clear();
                foreach (int idx in lstLevels.CheckedIndices)
                    SelectedLevelIds.Add(_levels[idx].Id);
                DialogResult = DialogResult.OK; Close();
            };

            Controls.AddRange(new Control[] { btnRun, btnCancel });
            AcceptButton = btnRun; CancelButton = btnCancel;
            // The theme is applied after all controls have been added, and the header is added
            // after that.
            UITheme.Apply(this);
            UITheme.AddHeader(this, "Fabrication Clash", "Select scope before detection", UITheme.Danger);
        }
    }
}
