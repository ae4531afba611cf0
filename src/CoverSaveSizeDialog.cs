using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ElvoNo
{
    public sealed class CoverSaveSizeDialog : Form
    {
        private readonly ListBox _sizes;
        /// <summary>
        /// The option chosen in the list; null when none is selected.
        /// </summary>
        public CoverImageOption SelectedOption { get { return _sizes.SelectedItem as CoverImageOption; } }
        public CoverSaveSizeDialog(IEnumerable<CoverImageOption> options)
        {
            // Fixing minimum and maximum to the current size makes the dialog non-resizable.
            Text = L.T("Cover speichern", "Save cover"); ClientSize = new System.Drawing.Size(470, 300); MinimumSize = MaximumSize = Size; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; Theme.Apply(this);
            Controls.Add(new Label { Text = L.T("Covergröße zum Speichern wählen (JPEG)", "Choose the cover size to save (JPEG)"), ForeColor = Theme.Muted, AutoSize = true, Location = new System.Drawing.Point(24, 24) });
            // Largest first, so the preselected first row is the biggest cover found.
            _sizes = new ListBox { Location = new System.Drawing.Point(24, 50), Size = new System.Drawing.Size(422, 160), BackColor = Theme.PanelLight, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, Font = new System.Drawing.Font("Segoe UI", 10F), IntegralHeight = false };
            foreach (var option in (options ?? new CoverImageOption[0]).Where(option => option != null).OrderByDescending(option => option.PixelCount)) _sizes.Items.Add(option);
            if (_sizes.Items.Count > 0) _sizes.SelectedIndex = 0;
            Controls.Add(_sizes);
            var cancel = Theme.SecondaryButton(L.T("ABBRECHEN", "CANCEL"), 120); cancel.Location = new System.Drawing.Point(194, 236); cancel.DialogResult = DialogResult.Cancel;
            // Without a selection the dialog stays open instead of returning OK.
            var save = Theme.Button(L.T("SPEICHERN", "SAVE"), 120); save.Location = new System.Drawing.Point(326, 236); save.Click += (s, e) => { if (SelectedOption == null) return; DialogResult = DialogResult.OK; Close(); };
            _sizes.DoubleClick += (s, e) => save.PerformClick();
            Controls.Add(cancel); Controls.Add(save); AcceptButton = save; CancelButton = cancel;
        }

        /// <summary>
        /// Passes when the options are listed largest first with the largest selected, the
        /// selection follows a change to the smallest, and every control lies inside the client
        /// area. The first row is selected again afterwards.
        /// </summary>
        public bool RunSizeSelfTest()
        {
            PerformLayout();
            Application.DoEvents();
            var listed = _sizes.Items.Cast<CoverImageOption>().ToList();
            bool ordered = listed.Count >= 2 && listed.Zip(listed.Skip(1), (a, b) => a.PixelCount >= b.PixelCount).All(x => x);
            bool largestSelected = ordered && _sizes.SelectedIndex == 0 && ReferenceEquals(SelectedOption, listed[0]);
            if (!largestSelected) return false;
            _sizes.SelectedIndex = listed.Count - 1;
            bool follows = ReferenceEquals(SelectedOption, listed[listed.Count - 1]);
            _sizes.SelectedIndex = 0;
            return follows && Controls.Cast<Control>().All(control => control.Left >= 0 && control.Top >= 0 && control.Right <= ClientSize.Width && control.Bottom <= ClientSize.Height);
        }
    }
}
