/*
 * Shows a caller-supplied list of CustomButtonDef entries in a details list with a rendered icon,
 * name, mode and description, and lets the user create, edit, duplicate or delete them. Each
 * action changes the shared _buttons list in place, persists through DynamicButtonService, and
 * then calls RefreshList to rebuild the view. New and Duplicate persist with SaveAll, as does a
 * confirmed Edit, while Delete calls the service's Delete. Creating and editing open
 * BlueprintEditorForm modally, owned by the host window handle. Only a newly created button is
 * added to the ribbon straight away; after a delete the user is told a restart is needed.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using FentaRel.Models;
using FentaRel.Helpers;
using FentaRel.Services;
using Newtonsoft.Json;

namespace FentaRel.UI.Blueprint;

/// <summary>Manages the list of user-created custom buttons: New / Edit / Duplicate / Delete.</summary>
public class CustomButtonManagerForm : System.Windows.Forms.Form
{
    /// <summary>
    /// This is the caller's own list instance, so adds, replacements and removals made here are
    /// visible to the caller after the dialog closes.
    /// </summary>
    private readonly List<CustomButtonDef>  _buttons;
    private readonly DynamicButtonService   _service;
    /// <summary>
    /// Wrapped in RevitWindowHandle when passed to ShowDialog, so the editor dialogs open owned by
    /// that native window.
    /// </summary>
    private readonly IntPtr                 _revitHandle;

    private System.Windows.Forms.ListView lvButtons    = null!;
    private System.Windows.Forms.Button   btnNew       = null!;
    private System.Windows.Forms.Button   btnEdit      = null!;
    private System.Windows.Forms.Button   btnDuplicate = null!;
    private System.Windows.Forms.Button   btnDelete    = null!;
    private System.Windows.Forms.Button   btnClose     = null!;
    private System.Windows.Forms.Label    lblCount     = null!;

    public CustomButtonManagerForm(List<CustomButtonDef> buttons, DynamicButtonService service, IntPtr revitHandle)
    {
        _buttons     = buttons;
        _service     = service;
        _revitHandle = revitHandle;
        // BuildUI has to run first, because RefreshList reads lvButtons and its SmallImageList,
        // and both are null until BuildUI creates them.
        BuildUI();
        RefreshList();
    }

    private void BuildUI()
    {
        Text            = "My Buttons – Manager";
        Size            = new System.Drawing.Size(720, 500);
        MinimumSize     = new System.Drawing.Size(720, 480);
        FormBorderStyle = System.Windows.Forms.FormBorderStyle.Sizable;
        StartPosition   = System.Windows.Forms.FormStartPosition.CenterScreen;
        BackColor       = System.Drawing.Color.FromArgb(28, 28, 40);
        ForeColor       = System.Drawing.Color.FromArgb(220, 220, 240);

        var font = new System.Drawing.Font("Segoe UI", 9f);

        // ── List header ───────────────────────────────────────────────────────
        lblCount = new System.Windows.Forms.Label {
            Location = new System.Drawing.Point(12, 10), Size = new System.Drawing.Size(580, 18),
            Font = new System.Drawing.Font("Segoe UI Semibold", 9f), ForeColor = System.Drawing.Color.FromArgb(180,180,210) };

        // ── Button list ───────────────────────────────────────────────────────
        lvButtons = new System.Windows.Forms.ListView {
            Location = new System.Drawing.Point(12, 34), Size = new System.Drawing.Size(684, 370),
            Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right,
            View = System.Windows.Forms.View.Details, FullRowSelect = true, GridLines = false,
            BackColor = System.Drawing.Color.FromArgb(22, 22, 36), ForeColor = System.Drawing.Color.FromArgb(200, 200, 220),
            Font = font, BorderStyle = System.Windows.Forms.BorderStyle.None };
        lvButtons.Columns.Add("Icon",        48);
        lvButtons.Columns.Add("Name",        160);
        lvButtons.Columns.Add("Mode",        80);
        lvButtons.Columns.Add("Description", 380);
        lvButtons.DoubleClick += (s, e) => EditSelected();

        // A single ImageList serves both views. RefreshList refills it with images keyed by button
        // Id, which lets each ListViewItem find its icon through ImageKey.
        var iconList = new System.Windows.Forms.ImageList {
            ImageSize = new System.Drawing.Size(32, 32),
            ColorDepth = System.Windows.Forms.ColorDepth.Depth32Bit };
        lvButtons.SmallImageList = iconList;
        lvButtons.LargeImageList = iconList;

        // ── Footer ────────────────────────────────────────────────────────────
        int fy = 416;
        btnNew = FooterBtn("+ New Blueprint", 12, fy, System.Drawing.Color.FromArgb(0, 100, 200), font);
        btnNew.Click += (s, e) => {
            // Passing null opens the editor for a brand-new definition rather than an existing
            // one.
            using var ed = new BlueprintEditorForm(null);
            if (ed.ShowDialog(new FentaRel.Helpers.RevitWindowHandle(_revitHandle)) != System.Windows.Forms.DialogResult.OK) return;
            _buttons.Add(ed.ResultButton);
            _service.SaveAll(_buttons);
            // When the ribbon panel is null the new button is still saved, but it is not placed on
            // the ribbon now.
            if (App.MyButtonsPanel != null) _service.AddToRibbon(App.MyButtonsPanel, ed.ResultButton);
            RefreshList();
        };

        btnEdit = FooterBtn("✏ Edit", 196, fy, System.Drawing.Color.FromArgb(50, 80, 150), font);
        btnEdit.Click += (s, e) => EditSelected();

        btnDuplicate = FooterBtn("⎘ Duplicate", 290, fy, System.Drawing.Color.FromArgb(50, 100, 80), font);
        btnDuplicate.Click += (s, e) => {
            var sel = SelectedButton(); if (sel == null) return;
            // The JSON round trip builds a separate object graph, so later edits to the copy do
            // not touch the original. A fresh "N"-format GUID (32 hex digits, no hyphens) gives
            // the copy its own icon key and its own identity for delete.
            var copy         = JsonConvert.DeserializeObject<CustomButtonDef>(JsonConvert.SerializeObject(sel))!;
            copy.Id          = Guid.NewGuid().ToString("N");
            copy.Name        = sel.Name + " (copy)";
            _buttons.Add(copy);
            _service.SaveAll(_buttons);
            RefreshList();
        };

        btnDelete = FooterBtn("🗑 Delete", 400, fy, System.Drawing.Color.FromArgb(140, 40, 40), font);
        btnDelete.Click += (s, e) => {
            var sel = SelectedButton(); if (sel == null) return;
            if (System.Windows.Forms.MessageBox.Show($"Delete \"{sel.Name}\"?", "Confirm",
                    System.Windows.Forms.MessageBoxButtons.YesNo, System.Windows.Forms.MessageBoxIcon.Warning)
                != System.Windows.Forms.DialogResult.Yes) return;
            // Persistence is removed before the in-memory entry. The ribbon button remains until
            // the add-in reloads, as the message below explains.
            _service.Delete(sel);
            _buttons.Remove(sel);
            RefreshList();
            System.Windows.Forms.MessageBox.Show("Button deleted.\nRestart Revit (or reload the add-in) to remove it from the ribbon.", "Deleted",
                System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Information);
        };

        btnClose = FooterBtn("Close", 590, fy, System.Drawing.Color.FromArgb(60, 60, 80), font);
        btnClose.Click += (s, e) => Close();

        Controls.AddRange(new System.Windows.Forms.Control[] { lblCount, lvButtons, btnNew, btnEdit, btnDuplicate, btnDelete, btnClose });
        // Assigning CancelButton makes the Esc key close the form, the same as clicking Close.
        CancelButton = btnClose;
    }

    /// <summary>
    /// Rebuilds from scratch on every call. Clearing the images as well stops icons of deleted or
    /// replaced buttons from lingering under stale keys.
    /// </summary>
    private void RefreshList()
    {
        lvButtons.Items.Clear();
        var imgList = lvButtons.SmallImageList!;
        imgList.Images.Clear();

        foreach (var btn in _buttons)
        {
            var bmpSrc = IconFactory.CustomIcon(btn.IconLabel, btn.IconColor, 32);
            var bmp    = BitmapSourceToBitmap(bmpSrc);
            // If icon conversion fails, no image is added under this Id, and the item shows no
            // icon.
            if (bmp != null) imgList.Images.Add(btn.Id, bmp);

            // The first column shows only the image, so its Text is empty. Tag carries the
            // definition so SelectedButton can recover it.
            var item = new System.Windows.Forms.ListViewItem {
                Text      = "",
                ImageKey  = btn.Id,
                ForeColor = System.Drawing.Color.FromArgb(200, 200, 220),
                BackColor = System.Drawing.Color.FromArgb(22, 22, 36),
                Tag       = btn
            };
            item.SubItems.Add(btn.Name);
            item.SubItems.Add(btn.Mode.ToString());
            item.SubItems.Add(btn.Description);
            lvButtons.Items.Add(item);
        }
        lblCount.Text = $"{_buttons.Count} custom button(s) saved";
    }

    private void EditSelected()
    {
        var sel = SelectedButton(); if (sel == null) return;
        using var ed = new BlueprintEditorForm(sel);
        if (ed.ShowDialog(new FentaRel.Helpers.RevitWindowHandle(_revitHandle)) != System.Windows.Forms.DialogResult.OK) return;
        // Puts the editor's result at the original entry's position, so list order stays the same
        // after an edit.
        var idx = _buttons.IndexOf(sel);
        _buttons[idx] = ed.ResultButton;
        _service.SaveAll(_buttons);
        RefreshList();
    }

    /// <summary>
    /// Gives the first selected row's definition, or null when nothing is selected. Every caller
    /// returns early on null.
    /// </summary>
    private CustomButtonDef? SelectedButton() =>
        lvButtons.SelectedItems.Count > 0 ? lvButtons.SelectedItems[0].Tag as CustomButtonDef : null;

    private static System.Windows.Forms.Button FooterBtn(string text, int x, int y, System.Drawing.Color bg, System.Drawing.Font font) =>
        new System.Windows.Forms.Button {
            Text      = text, Location = new System.Drawing.Point(x, y), Size = new System.Drawing.Size(100, 30),
            BackColor = bg, ForeColor = System.Drawing.Color.White, FlatStyle = System.Windows.Forms.FlatStyle.Flat,
            Font      = font };

    /// <summary>
    /// Converts a WPF BitmapSource to a GDI+ Bitmap by encoding it as PNG into memory and decoding
    /// it again. A GDI+ Bitmap built from a stream needs that stream for its whole lifetime, so the
    /// copy made from tmp detaches the image and lets both be disposed. Any failure gives null.
    /// </summary>
    private static System.Drawing.Bitmap? BitmapSourceToBitmap(System.Windows.Media.Imaging.BitmapSource? src)
    {
        if (src == null) return null;
        try {
            using var stream  = new MemoryStream();
            var encoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
            encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(src));
            encoder.Save(stream);
            stream.Seek(0, SeekOrigin.Begin);
            using var tmp = new System.Drawing.Bitmap(stream);
            return new System.Drawing.Bitmap(tmp);
        } catch { return null; }
    }
}
