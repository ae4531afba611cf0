/*
 * Modal form that asks for a theme preset name, prefilled with the current name, and returns it
 * trimmed through PresetName. SAVE closes it with OK only when the trimmed name is not empty;
 * CANCEL or Escape closes it with Cancel.
 */
using System;
using System.Windows.Forms;

namespace ElvoNo
{
    public sealed class PresetNameDialog : Form
    {
        private readonly TextBox _name;
        /// <summary>
        /// Trimmed on every read, so a name of only spaces counts as empty.
        /// </summary>
        public string PresetName { get { return _name.Text.Trim(); } }
        public PresetNameDialog(string title, string currentName)
        {
            // Setting both limits to Size, which is read after ClientSize, fixes the window at
            // that size.
            Text = title; ClientSize = new System.Drawing.Size(470, 185); MinimumSize = MaximumSize = Size; MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false; Theme.Apply(this);
            Controls.Add(new Label { Text = L.T("Name des Theme-Presets", "Theme preset name"), ForeColor = Theme.Muted, AutoSize = true, Location = new System.Drawing.Point(24, 24) });
            // The 50-character cap matches the limit ThemePresetStore's ValidateName enforces.
            _name = Theme.TextBox(false); _name.Location = new System.Drawing.Point(24, 50); _name.Size = new System.Drawing.Size(422, 27); _name.MaxLength = 50; _name.Text = currentName ?? string.Empty; Controls.Add(_name);
            var cancel = Theme.SecondaryButton(L.T("ABBRECHEN", "CANCEL"), 120); cancel.Location = new System.Drawing.Point(194, 118); cancel.DialogResult = DialogResult.Cancel;
            // The button has no DialogResult of its own, so the handler decides: an empty name
            // shows a warning and the dialog stays open.
            var save = Theme.Button(L.T("SPEICHERN", "SAVE"), 120); save.Location = new System.Drawing.Point(326, 118); save.Click += (s, e) => { if (PresetName.Length == 0) MessageBox.Show(this, L.T("Bitte einen Presetnamen eingeben.", "Please enter a preset name."), Text, MessageBoxButtons.OK, MessageBoxIcon.Warning); else { DialogResult = DialogResult.OK; Close(); } };
            // Selecting all on Shown lets typing replace the prefilled name at once.
            Controls.Add(cancel); Controls.Add(save); AcceptButton = save; CancelButton = cancel; Shown += (s, e) => { _name.Focus(); _name.SelectAll(); };
        }
    }
}
