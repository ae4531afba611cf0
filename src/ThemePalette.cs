/*
 * Holds nine named colors and converts them to and from a dictionary of "#RRGGBB" strings keyed by
 * the entries in Keys. It can also correct colors until they reach a 4.5 contrast ratio against
 * the surfaces they are drawn on. FromValues starts from Defaults, overlays every entry that
 * parses, then runs EnsureAccessible. EnsureAccessible moves a failing color toward black or white
 * only as far as needed, using relative-luminance contrast. Keys, Names and EnglishNames are
 * parallel arrays, and Get and Set map each key onto a property.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace ElvoNo {
    public sealed class ThemePalette {
        /// <summary>
        /// The order must match Names and EnglishNames, because SetIfChanged looks up a key's
        /// position here and DisplayName uses that position in the other two arrays.
        /// </summary>
        public static readonly string[] Keys = { "background", "header", "panel", "secondary_surface", "text", "muted", "accent", "button_text", "error" };
        public static readonly string[] Names = { "Haupthintergrund", "Kopfbereich", "Karten / Flächen", "Sekundäre Flächen", "Primäre Schrift", "Sekundäre Schrift", "Akzent / Buttons", "Button-Schrift", "Fehlerfarbe" };
        public static readonly string[] EnglishNames = { "Main background", "Header", "Cards / surfaces", "Secondary surfaces", "Primary text", "Secondary text", "Accent / buttons", "Button text", "Error color" };
        public static string DisplayName(int index) { return L.IsEnglish ? EnglishNames[index] : Names[index]; }
        public Color Background { get; set; }
        public Color Header { get; set; }
        public Color Panel { get; set; }
        public Color SecondarySurface { get; set; }
        public Color Text { get; set; }
        public Color Muted { get; set; }
        public Color Accent { get; set; }
        public Color ButtonText { get; set; }
        public Color Error { get; set; }

        public static ThemePalette Defaults() {
            return new ThemePalette {
                Background = Color.FromArgb(24, 28, 30), Header = Color.FromArgb(34, 40, 43), Panel = Color.FromArgb(34, 40, 43),
                SecondarySurface = Color.FromArgb(43, 50, 53), Text = Color.FromArgb(235, 239, 239), Muted = Color.FromArgb(161, 173, 174),
                Accent = Color.FromArgb(57, 165, 158), ButtonText = Color.White, Error = Color.FromArgb(224, 111, 111)
            };
        }

        public ThemePalette Clone() {
            return new ThemePalette {
                Background = Background, Header = Header, Panel = Panel, SecondarySurface = SecondarySurface,
                Text = Text, Muted = Muted, Accent = Accent, ButtonText = ButtonText, Error = Error
            };
        }

        /// <summary>
        /// Unknown keys read as black and are ignored by Set, so a mistyped key never throws.
        /// </summary>
        public Color Get(string key) {
            switch (key) {
                case "background": return Background;
                case "header": return Header;
                case "panel": return Panel;
                case "secondary_surface": return SecondarySurface;
                case "text": return Text;
                case "muted": return Muted;
                case "accent": return Accent;
                case "button_text": return ButtonText;
                case "error": return Error;
                default: return Color.Black;
            }
        }

        public void Set(string key, Color value) {
            switch (key) {
                case "background": Background = value; break;
                case "header": Header = value; break;
                case "panel": Panel = value; break;
                case "secondary_surface": SecondarySurface = value; break;
                case "text": Text = value; break;
                case "muted": Muted = value; break;
                case "accent": Accent = value; break;
                case "button_text": ButtonText = value; break;
                case "error": Error = value; break;
            }
        }

        /// <summary>
        /// Every key is written, so the result always has all nine entries, and the alpha channel
        /// is dropped.
        /// </summary>
        public Dictionary<string, string> ToValues() {
            var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string key in Keys) values[key] = ToHex(Get(key));
            return values;
        }

        /// <summary>
        /// An entry that is missing or fails to parse keeps its default. The flag returned by
        /// EnsureAccessible is discarded here, so corrections happen silently.
        /// </summary>
        public static ThemePalette FromValues(Dictionary<string, string> values) {
            var palette = Defaults();
            if (values == null) return palette;
            foreach (string key in Keys) {
                string raw;
                Color color;
                if (values.TryGetValue(key, out raw) && TryParseHex(raw, out color)) palette.Set(key, color);
            }
            List<string> corrected;
            palette.EnsureAccessible(out corrected);
            return palette;
        }

        /// <summary>
        /// The order of the steps matters. Muted and error are checked against surfaces that may
        /// already have been changed. Button text is checked against the accent after the accent
        /// itself has been corrected. The method returns true only when nothing changed, and
        /// corrected receives display names, not keys.
        /// </summary>
        public bool EnsureAccessible(out List<string> corrected) {
            corrected = new List<string>();
            string[] backgrounds = { "background", "header", "panel", "secondary_surface" };
            Color result;
            // One readable primary text is mandatory for every surface.
            if (TryFindForeground(Text, backgrounds.Select(Get).ToArray(), 4.5, out result)) {
                SetIfChanged("text", result, corrected);
            } else {
                // No blend of the text color reaches 4.5 on all four surfaces at once. So
                // whichever of black or white has the better worst-case contrast becomes the text
                // color, and each surface is then adjusted against it instead.
                Color chosen = WorstContrast(Color.Black, backgrounds.Select(Get).ToArray()) >= WorstContrast(Color.White, backgrounds.Select(Get).ToArray()) ? Color.Black : Color.White;
                SetIfChanged("text", chosen, corrected);
                foreach (string key in backgrounds) {
                    // The success flag is ignored because result always holds either the nearest
                    // passing blend or the black/white fallback.
                    TryFindForeground(Get(key), new[] { Text }, 4.5, out result);
                    SetIfChanged(key, result, corrected);
                }
            }
            TryFindForeground(Muted, backgrounds.Select(Get).ToArray(), 4.5, out result);
            SetIfChanged("muted", result, corrected);
            // Accent can be used as text over window backgrounds and as button fill.
            TryFindForeground(Accent, new[] { Background, Header }, 4.5, out result);
            SetIfChanged("accent", result, corrected);
            TryFindForeground(ButtonText, new[] { Accent }, 4.5, out result);
            SetIfChanged("button_text", result, corrected);
            TryFindForeground(Error, new[] { Background, Header, Panel, SecondarySurface }, 4.5, out result);
            SetIfChanged("error", result, corrected);
            return corrected.Count == 0;
        }

        /// <summary>
        /// The ratio does not depend on argument order and runs from 1 (equal luminance) to 21:
        /// black against white gives (1 + 0.05) / (0 + 0.05) = 21.
        /// </summary>
        public static double Contrast(Color first, Color second) {
            double a = Luminance(first), b = Luminance(second);
            return (Math.Max(a, b) + 0.05) / (Math.Min(a, b) + 0.05);
        }

        /// <summary>
        /// On a tie, black is chosen.
        /// </summary>
        public static Color BestText(Color background) {
            return Contrast(Color.Black, background) >= Contrast(Color.White, background) ? Color.Black : Color.White;
        }

        private void SetIfChanged(string key, Color value, List<string> corrected) {
            // ToArgb is compared because Color equality also takes the color's name into account,
            // and Color.Black is not == to FromArgb(0,0,0).
            if (Get(key).ToArgb() == value.ToArgb()) return;
            Set(key, value);
            int index = Array.IndexOf(Keys, key);
            corrected.Add(index >= 0 ? DisplayName(index) : key);
        }

        // Keeps the original hue/brightness as much as possible: white and black
        // are the target, but mixed directly instead of selecting an unrelated fixed text color.
        private static bool TryFindForeground(Color desired, Color[] backgrounds, double minimum, out Color result) {
            if (backgrounds.All(b => Contrast(desired, b) >= minimum)) { result = desired; return true; }
            Color best = desired;
            double bestDistance = double.MaxValue;
            bool found = false;
            // For each target the walk stops at the first step that passes, which is the smallest
            // move in that direction. Between the black and white results, the one nearer to the
            // desired color wins. Mid-gray on a dark surface, for example, fails toward black but
            // passes at some step toward white.
            foreach (Color target in new[] { Color.Black, Color.White }) {
                for (int step = 1; step <= 1000; step++) {
                    Color candidate = Blend(desired, target, step / 1000.0);
                    if (backgrounds.All(b => Contrast(candidate, b) >= minimum)) {
                        double distance = ColorDistance(desired, candidate);
                        if (distance < bestDistance) { best = candidate; bestDistance = distance; found = true; }
                        break;
                    }
                }
            }
            // Step 1000 is the pure target color, so this branch is reached only when neither
            // black nor white passes; the method then returns false.
            if (!found) best = WorstContrast(Color.Black, backgrounds) >= WorstContrast(Color.White, backgrounds) ? Color.Black : Color.White;
            result = best;
            return found;
        }

        private static double WorstContrast(Color foreground, Color[] backgrounds) {
            return backgrounds.Min(b => Contrast(foreground, b));
        }

        private static double Luminance(Color color) {
            double r = Channel(color.R / 255.0), g = Channel(color.G / 255.0), b = Channel(color.B / 255.0);
            // The weights favor green: pure green has luminance 0.7152, pure blue only 0.0722.
            return 0.2126 * r + 0.7152 * g + 0.0722 * b;
        }

        private static double Channel(double value) {
            // Converts a 0..1 channel value to linear light: small values are divided by 12.92,
            // larger ones use the 2.4 power curve, and 1.0 maps to 1.0.
            return value <= 0.03928 ? value / 12.92 : Math.Pow((value + 0.055) / 1.055, 2.4);
        }

        /// <summary>
        /// This is the squared distance without the square root, which is enough because it is only
        /// used for comparison.
        /// </summary>
        private static double ColorDistance(Color a, Color b) {
            return Math.Pow(a.R - b.R, 2) + Math.Pow(a.G - b.G, 2) + Math.Pow(a.B - b.B, 2);
        }

        /// <summary>
        /// An amount of 0 returns from and 1 returns to. Each channel is rounded, and the result is
        /// opaque.
        /// </summary>
        private static Color Blend(Color from, Color to, double amount) {
            return Color.FromArgb((int)Math.Round(from.R + (to.R - from.R) * amount), (int)Math.Round(from.G + (to.G - from.G) * amount), (int)Math.Round(from.B + (to.B - from.B) * amount));
        }

        private static string ToHex(Color color) {
            return "#" + color.R.ToString("X2") + color.G.ToString("X2") + color.B.ToString("X2");
        }

        private static bool TryParseHex(string raw, out Color color) {
            color = Color.Black;
            string value = (raw ?? string.Empty).Trim().TrimStart('#');
            int rgb;
            // Exactly six hex digits must remain after trimming whitespace and every leading '#'.
            // Short forms like "#0f0" are rejected, and six digits cannot overflow an int.
            if (value.Length != 6 || !int.TryParse(value, NumberStyles.HexNumber, null, out rgb)) return false;
            // For example, 0x39A59E splits into R 57, G 165 and B 158.
            color = Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255);
            return true;
        }
    }
}
