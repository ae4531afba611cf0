/*
 * Builds a startup information dialog that states how many link destinations MusicLink can return,
 * lists their display names and shows a usage notice. AppInformation builds each text through L.T
 * from a German and an English variant. StartupInfoForm places these texts, a link, a checkbox and
 * an OK button at fixed positions in a window of fixed size. DoNotShowAgain exposes the checkbox
 * state, and RunInfoSelfTest checks the layout.
 */
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace ElvoNo {
    public static class AppInformation {
        /// <summary>
        /// Separates the names with a spaced middle dot; an empty name list yields an empty string.
        /// </summary>
        public static string PlatformList() { return string.Join(" · ", PlatformNames.AllDisplayNames()); }
        public static string Intro() { return L.T("MusicLink kann derzeit Links für bis zu " + PlatformNames.KnownCount + " bekannte Ziele liefern. Nicht jeder Track und nicht jedes Album ist auf jeder Plattform verfügbar; angezeigt werden ausschließlich die tatsächlich gelieferten Links.", "MusicLink can currently provide links for up to " + PlatformNames.KnownCount + " known destinations. Not every track or album is available on every platform; only links actually returned are displayed."); }
        public static string Notice() { return L.T("Verfügbarkeit und Zuordnung können je nach Track oder Album, Region und Plattform abweichen. Gefundene Links sollten vor der Veröffentlichung geprüft werden. Nur für den Privatgebrauch – keine Garantie und keine Haftung.", "Availability and matching can vary by track or album, region, and platform. Check resolved links before publishing. For personal use only – no warranty and no liability."); }
    }

    public sealed class StartupInfoForm : Form {
        private CheckBox _doNotShowAgain;
        /// <summary>
        /// Reads false while the checkbox is null, so the property never throws.
        /// </summary>
        public bool DoNotShowAgain { get { return _doNotShowAgain != null && _doNotShowAgain.Checked; } }

        public StartupInfoForm() {
            Text = L.T("Information – Universal Track Link Finder", "Information – Universal Track Link Finder");
            ClientSize = new Size(720, 475);
            // Size already reflects the 720 by 475 client area, so pinning both limits to it stops
            // the user from resizing the window.
            MinimumSize = MaximumSize = Size;
            MaximizeBox = false; MinimizeBox = false; ShowInTaskbar = false;
            Theme.Apply(this);

            Panel header = new Panel { Dock = DockStyle.Top, Height = 82, BackColor = Theme.Header };
            header.Controls.Add(new Label { Text = L.T("PLATTFORM-INFORMATION", "PLATFORM INFORMATION"), ForeColor = Theme.Accent, Font = new Font("Segoe UI Semibold", 16), AutoSize = true, Location = new Point(24, 15) });
            header.Controls.Add(new Label { Text = "Universal Track Link Finder (by Allador)", ForeColor = Theme.Text, AutoSize = true, Location = new Point(26, 50) });

            Label intro = new Label { Text = AppInformation.Intro(), ForeColor = Theme.Text, Location = new Point(26, 106), Size = new Size(665, 55) };
            Label platforms = new Label {
                Text = AppInformation.PlatformList(),
                ForeColor = Theme.Muted, Location = new Point(26, 171), Size = new Size(665, 105), BorderStyle = BorderStyle.FixedSingle, Padding = new Padding(10)
            };
            Label notice = new Label { Text = AppInformation.Notice(), ForeColor = Theme.Muted, Location = new Point(26, 291), Size = new Size(665, 58) };
            LinkLabel source = new LinkLabel {
                Text = "Powered by MusicLink", AutoSize = true, Location = new Point(26, 358),
                LinkColor = Theme.Accent, ActiveLinkColor = Theme.Text, VisitedLinkColor = Theme.Accent
            };
            // Opens the address with the system's default handler; any exception from the launch
            // is swallowed so the dialog stays open.
            source.LinkClicked += delegate { try { Process.Start("https://musiclink.one/"); } catch { } };
            _doNotShowAgain = new CheckBox {
                Text = L.T("Diese Information beim Programmstart nicht mehr anzeigen", "Do not show this information again at startup"),
                ForeColor = Theme.Text, AutoSize = true,
                Location = new Point(26, 397)
            };
            Button ok = Theme.Button("OK", 120); ok.Location = new Point(571, 391); ok.DialogResult = DialogResult.OK;
            Controls.AddRange(new Control[] { header, intro, platforms, notice, source, _doNotShowAgain, ok });
            // Enter and Escape both press the OK button, so every keyboard close returns
            // DialogResult.OK.
            AcceptButton = ok; CancelButton = ok;
        }

        public bool RunInfoSelfTest() {
            // Forces layout and pending messages first so the bounds checked below are the final
            // ones.
            PerformLayout();
            Application.DoEvents();
            // True only if the checkbox exists, exactly 20 destinations are known and each direct
            // child lies inside the client area; labels nested in the header panel are not
            // checked.
            return _doNotShowAgain != null && PlatformNames.KnownCount == 20 &&
                Controls.Cast<Control>().All(control => control.Left >= 0 && control.Top >= 0 && control.Right <= ClientSize.Width && control.Bottom <= ClientSize.Height);
        }
    }
}
