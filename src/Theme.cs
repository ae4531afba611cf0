/*
 * Supplies the app-wide colors and factory methods that build WinForms controls already styled
 * with them. Each color property reads the static Current palette when it is accessed. After Load
 * replaces Current, any control created from then on gets the new colors. Controls that already
 * exist keep the colors they were given until the view is rebuilt, for example after
 * ClearControls.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ElvoNo {
    internal static class Theme {
        public static ThemePalette Current = ThemePalette.Defaults();
        public static Color Background { get { return Current.Background; } }
        public static Color Header { get { return Current.Header; } }
        public static Color Panel { get { return Current.Panel; } }
        public static Color PanelLight { get { return Current.SecondarySurface; } }
        public static Color Text { get { return Current.Text; } }
        public static Color Muted { get { return Current.Muted; } }
        public static Color Accent { get { return Current.Accent; } }
        /// <summary>
        /// Each RGB channel of Accent is scaled by 0.72 and truncated, and alpha is always 255; the
        /// default accent (57,165,158) becomes (41,118,113).
        /// </summary>
        public static Color AccentDark { get { var accent = Accent; return Color.FromArgb((int)(accent.R * .72), (int)(accent.G * .72), (int)(accent.B * .72)); } }
        public static Color Error { get { return Current.Error; } }

        public static void Load(PortableStorage storage) {
            // FromValues starts from the defaults and applies contrast correction, so Current ends
            // up as a complete palette even when stored values are missing or malformed.
            Current = ThemePalette.FromValues(storage.LoadThemeValues());
        }

        /// <summary>
        /// Removes every child and disposes it, so a rebuilt view releases the handles of the old one.
        /// </summary>
        public static void ClearControls(Control parent) {
            // The children are copied out before Clear so they can still be reached for disposal
            // once the collection is empty.
            Control[] old = new Control[parent.Controls.Count];
            parent.Controls.CopyTo(old, 0);
            parent.Controls.Clear();
            foreach (Control control in old) control.Dispose();
        }

        /// <summary>
        /// The height, flat style, font and hand cursor set here are shared by SecondaryButton,
        /// which only changes the colors and border.
        /// </summary>
        public static Button Button(string text, int width) {
            return new Button {
                Text = text, Width = width, Height = 34, FlatStyle = FlatStyle.Flat,
                FlatAppearance = { BorderSize = 0 }, BackColor = Accent, ForeColor = Current.ButtonText,
                Font = new Font("Segoe UI Semibold", 9F), Cursor = Cursors.Hand
            };
        }

        public static Button SecondaryButton(string text, int width) {
            Button button = Button(text, width);
            button.BackColor = PanelLight;
            button.ForeColor = Text;
            button.FlatAppearance.BorderSize = 1;
            // This border gray is fixed and does not follow the palette.
            button.FlatAppearance.BorderColor = Color.FromArgb(67, 77, 80);
            return button;
        }

        public static TextBox TextBox(bool password) {
            return new TextBox {
                BackColor = PanelLight, ForeColor = Text, BorderStyle = BorderStyle.FixedSingle,
                Font = new Font("Segoe UI", 10F), UseSystemPasswordChar = password
            };
        }

        /// <summary>
        /// This only sets properties on the form itself; child controls take their styling from the
        /// factory methods above.
        /// </summary>
        public static void Apply(Form form) {
            form.BackColor = Background;
            form.ForeColor = Text;
            form.Font = new Font("Segoe UI", 9F);
            form.StartPosition = FormStartPosition.CenterScreen;
            form.Icon = SystemIcons.Application;
        }
    }
}
