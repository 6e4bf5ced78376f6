/*
 * Edits a caller-supplied TagFabSettings object in place through a fixed-size dialog of checkboxes
 * and numeric text boxes. The constructor must call BuildUi first, because LoadFromSettings and
 * WireEvents use the controls it creates. LoadFromSettings copies the settings into the controls.
 * The OK handler writes every control back into the same object, parses the three filter boxes
 * through ParseDouble, persists with Save and closes with OK. Cancel closes without writing
 * anything back. However, Settings is the caller's own instance, so only OK changes what the
 * caller sees.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using FentaRel.Helpers;
using FentaRel.Models;

namespace FentaRel.UI
{
    /// <summary>
    /// Settings dialog for the Tag Fab Parts tool. Lets the tagger choose which
    /// Fabrication element categories to process and basic filters (size/length).
    /// Persists via TagFabSettings.Save on OK.
    /// </summary>
    public class TagFabPartsSettingsForm : Form
    {
        private CheckBox _chkPipework;
        private CheckBox _chkDuctwork;
        private CheckBox _chkHangers;
        private CheckBox _chkContainment;
        private CheckBox _chkShopParams;
        private CheckBox _chkLeaders;
        private TextBox  _txtMinSize;
        private TextBox  _txtMaxSize;
        private TextBox  _txtMinLength;
        private CheckBox _chkSkipVertical;
        private Button   _btnOk;
        private Button   _btnCancel;

        // Result — populated and saved on OK.
        public TagFabSettings Settings { get; private set; }

        public TagFabPartsSettingsForm(TagFabSettings initial)
        {
            // A null argument gets a fresh default object. Otherwise the caller's instance is
            // edited directly.
            Settings = initial ?? new TagFabSettings();
            BuildUi();
            LoadFromSettings();
            WireEvents();
        }

        private void BuildUi()
        {
            this.Text = "Tag Fab Parts — Settings";
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new Size(380, 500);
            this.BackColor = UITheme.Background;
            this.Font = new Font("Segoe UI", 9f);

            int x = 10;
            int y = 10;
            // Leaves a 10-pixel margin on both sides of the 380-pixel client area for every group
            // and header.
            int contentWidth = this.ClientSize.Width - 20;

            // Header
            var lblHeader = new Label
            {
                Text = "Tag Fab Parts",
                Font = new Font("Segoe UI Semibold", 12f),
                ForeColor = UITheme.TextPrimary,
                Location = new Point(x, y),
                Size = new Size(contentWidth, 24)
            };
            this.Controls.Add(lblHeader);
            y += 28;

            var lblSub = new Label
            {
                Text = "Pick which categories to tag and how.",
                Font = new Font("Segoe UI", 8f),
                ForeColor = UITheme.Muted,
                Location = new Point(x, y),
                Size = new Size(contentWidth, 18)
            };
            this.Controls.Add(lblSub);
            y += 24;

            // Categories group
            var grpCats = UITheme.StyledGroupBox("Categories", x, y, contentWidth, 120);
            this.Controls.Add(grpCats);
            // Positions are relative to the group box and step down 22 pixels each. Containment is
            // placed above Hangers, unlike the field order.
            _chkPipework    = MkCheck("Fabrication Pipework",   12, 22, grpCats);
            _chkDuctwork    = MkCheck("Fabrication Ductwork",   12, 44, grpCats);
            _chkContainment = MkCheck("Fabrication Containment",12, 66, grpCats);
            _chkHangers     = MkCheck("Fabrication Hangers",    12, 88, grpCats);
            // Each group moves the cursor down by its own height plus a 10-pixel gap, so changing
            // a group's height shifts everything below it.
            y += grpCats.Height + 10;

            // Behavior group
            var grpBehavior = UITheme.StyledGroupBox("Behavior", x, y, contentWidth, 90);
            this.Controls.Add(grpBehavior);
            _chkShopParams = MkCheck("Write SHOP_Service / SHOP_ItemDesc / SHOP_ItemID", 12, 22, grpBehavior);
            // Sparse run callouts are configured in Fab-Tag Settings.
            MkLabel("For sparse run callouts, use Fab-Tag Settings → Auto.", 12, 44, grpBehavior);
            _chkLeaders = MkCheck("Add leaders when tag can't sit on the element", 12, 66, grpBehavior);
            y += grpBehavior.Height + 10;

            // Filters group
            var grpFilter = UITheme.StyledGroupBox("Filters", x, y, contentWidth, 134);
            this.Controls.Add(grpFilter);
            MkLabel("Min size (in):", 12, 24, grpFilter);
            // The boxes start empty and get their text from LoadFromSettings.
            _txtMinSize = MkNumberBox("", 112, 22, 50, grpFilter);
            MkLabel("Max size (in):", 172, 24, grpFilter);
            _txtMaxSize = MkNumberBox("", 272, 22, 50, grpFilter);
            MkLabel("Min length (ft):", 12, 54, grpFilter);
            _txtMinLength = MkNumberBox("", 112, 52, 50, grpFilter);
            _chkSkipVertical = MkCheck("Skip vertical elements in plan views", 12, 86, grpFilter);
            var lblHint = new Label
            {
                Text = "0 = no limit",
                Location = new Point(12, 108),
                AutoSize = true,
                Font = new Font("Segoe UI", 8f),
                ForeColor = UITheme.Muted,
                BackColor = Color.Transparent
            };
            grpFilter.Controls.Add(lblHint);
            // The extra 4 pixels give the buttons more room below the filters group.
            y += grpFilter.Height + 10 + 4;

            // OK / Cancel buttons
            _btnOk = UITheme.PrimaryBtn("OK", this.ClientSize.Width - 10 - 180, y, 85, 30);
            _btnCancel = UITheme.SecondaryBtn("Cancel", this.ClientSize.Width - 10 - 90, y, 85, 30);
            this.Controls.Add(_btnOk);
            this.Controls.Add(_btnCancel);
            // Enter runs the OK handler, so settings are saved, and Escape runs Cancel.
            this.AcceptButton = _btnOk;
            this.CancelButton = _btnCancel;
        }

        /// <summary>
        /// Because of AutoSize and a transparent background, the text sizes itself and the group
        /// box colour shows through.
        /// </summary>
        private static CheckBox MkCheck(string text, int x, int y, Control parent)
        {
            var chk = new CheckBox
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent
            };
            parent.Controls.Add(chk);
            return chk;
        }

        private static Label MkLabel(string text, int x, int y, Control parent)
        {
            var lbl = new Label
            {
                Text = text,
                Location = new Point(x, y),
                AutoSize = true,
                ForeColor = UITheme.TextPrimary,
                BackColor = Color.Transparent
            };
            parent.Controls.Add(lbl);
            return lbl;
        }

        /// <summary>
        /// Any text can be typed into this plain TextBox. The only validation is ParseDouble when
        /// OK is pressed.
        /// </summary>
        private static TextBox MkNumberBox(string text, int x, int y, int width, Control parent)
        {
            var tb = new TextBox
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 22),
                BackColor = UITheme.Input,
                ForeColor = UITheme.TextPrimary,
                BorderStyle = BorderStyle.FixedSingle
            };
            parent.Controls.Add(tb);
            return tb;
        }

        private void LoadFromSettings()
        {
            _chkPipework.Checked    = Settings.TagPipework;
            _chkDuctwork.Checked    = Settings.TagDuctwork;
            _chkHangers.Checked     = Settings.TagHangers;
            _chkContainment.Checked = Settings.TagContainment;
            _chkShopParams.Checked  = Settings.WriteShopParameters;
            _chkLeaders.Checked     = Settings.AddLeaders;
            // Zero or negative values show as "0", meaning no limit. The invariant "0.##" format
            // always uses '.' and at most two decimals, so 0.333 shows as "0.33" and is saved that
            // way if OK is pressed. The format matches what ParseDouble reads back.
            _txtMinSize.Text        = Settings.MinSizeInches  > 0 ? Settings.MinSizeInches.ToString("0.##", CultureInfo.InvariantCulture) : "0";
            _txtMaxSize.Text        = Settings.MaxSizeInches  > 0 ? Settings.MaxSizeInches.ToString("0.##", CultureInfo.InvariantCulture) : "0";
            _txtMinLength.Text      = Settings.MinLengthFeet  > 0 ? Settings.MinLengthFeet.ToString("0.##", CultureInfo.InvariantCulture) : "0";
            _chkSkipVertical.Checked = Settings.SkipVerticalInPlan;
        }

        private void WireEvents()
        {
            // This handler writes every control into Settings before saving, so a value not listed
            // here would revert on the next load.
            _btnOk.Click += (s, e) =>
            {
                Settings.TagPipework        = _chkPipework.Checked;
                Settings.TagDuctwork        = _chkDuctwork.Checked;
                Settings.TagHangers         = _chkHangers.Checked;
                Settings.TagContainment     = _chkContainment.Checked;
                Settings.WriteShopParameters = _chkShopParams.Checked;
                Settings.AddLeaders         = _chkLeaders.Checked;
                // Text that cannot be read becomes 0, which silently turns that filter off.
                Settings.MinSizeInches      = ParseDouble(_txtMinSize.Text);
                Settings.MaxSizeInches      = ParseDouble(_txtMaxSize.Text);
                Settings.MinLengthFeet      = ParseDouble(_txtMinLength.Text);
                Settings.SkipVerticalInPlan = _chkSkipVertical.Checked;
                // Persists before DialogResult and Close, so the stored copy matches Settings when
                // the caller resumes.
                Settings.Save(null);   // persist for next session
                DialogResult = DialogResult.OK;
                Close();
            };
            _btnCancel.Click += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };
        }

        /// <summary>
        /// Blank or unparsable text gives 0, and negative values are clamped to 0. For example,
        /// "-3" gives 0 and "1e2" gives 100, because NumberStyles.Float allows an exponent. "1,5"
        /// gives 0, because thousands separators are not allowed and the invariant culture uses
        /// '.'.
        /// </summary>
        private static double ParseDouble(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return 0;
            return double.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out double v) ? Math.Max(0, v) : 0;
        }
    }
}
