/*
 * Drives SettingsForm through its private controls, read by reflection with Ui.Field, and checks
 * what it writes to PortableStorage. The later tests cover the palette's contrast repair and the
 * life cycle of the preset store. Each form test first calls AppFiles.Reset, which clears the
 * files beside the test binary, switches to German and installs a forms synchronization context,
 * so asynchronous button handlers can finish while the test pumps messages.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace ElvoNo.Tests
{
    public class SettingsTests
    {
        /// <summary>
        /// Builds the dialog with a fresh client and the given session key, then shows it, since
        /// PerformClick has no effect on a button that is not visible.
        /// </summary>
        private static SettingsForm Open(PortableStorage storage, string key)
        {
            var form = new SettingsForm(storage, new MusicLinkClient(10000), key, false);
            form.Show();
            return form;
        }

        [Fact]
        public void ApplyWritesKeyPlanStartupAndThemeOrRemovesTheKeyWithoutRemember()
        {
            var storage = AppFiles.Reset();
            using (var form = Open(storage, null))
            {
                // The key is typed with surrounding spaces, which must be gone from both the
                // stored key and SessionApiKey.
                Ui.Field<TextBox>(form, "_key").Text = " my-key ";
                Ui.Field<CheckBox>(form, "_remember").Checked = true;
                // Plan index 1 is stored as hobby, which spaces MusicLink requests at least 1100
                // ms apart.
                Ui.Field<ComboBox>(form, "_apiPlan").SelectedIndex = 1;
                Ui.Field<RadioButton>(form, "_startLast").Checked = true;
                Ui.Field<CheckBox>(form, "_showStartupInfo").Checked = false;
                Ui.Field<Button>(form, "_save").PerformClick();
                Assert.Equal(DialogResult.OK, form.DialogResult);
                Assert.Equal("my-key", form.SessionApiKey);
            }
            Assert.Equal("my-key", storage.LoadApiKey());
            Assert.Equal("hobby", storage.LoadMusicLinkPlan());
            Assert.Equal(1100, MusicLinkPacing.MinimumIntervalMilliseconds(storage.LoadMusicLinkPlan()));
            Assert.True(storage.LoadStartWithLastSearch());
            Assert.False(storage.LoadShowStartupInfo());
            // Saving writes a value for every palette key.
            Assert.Equal(ThemePalette.Keys.Length, storage.LoadThemeValues().Count);

            using (var form = Open(storage, storage.LoadApiKey()))
            {
                // A stored key opens the dialog with Remember ticked and the saved plan selected.
                Assert.True(Ui.Field<CheckBox>(form, "_remember").Checked);
                Assert.Equal(1, Ui.Field<ComboBox>(form, "_apiPlan").SelectedIndex);
                // Unticking Remember and saving removes the key from config.ini entirely, while
                // the session still keeps it.
                Ui.Field<CheckBox>(form, "_remember").Checked = false;
                Ui.Field<Button>(form, "_save").PerformClick();
                Assert.Equal("my-key", form.SessionApiKey);
            }
            Assert.Null(storage.LoadApiKey());
            Assert.DoesNotContain("my-key", File.ReadAllText(storage.ConfigPath));

            // The file is captured before the next dialog, so it can be compared after Escape.
            string config = File.ReadAllText(storage.ConfigPath);
            using (var form = Open(storage, null))
            {
                Ui.Field<TextBox>(form, "_key").Text = "escaped-key";
                Ui.Field<CheckBox>(form, "_remember").Checked = true;
                // ProcessDialogKey is protected, so it is invoked by reflection. Escape is
                // handled, the dialog closes as Cancel, and the typed key is never written.
                Assert.True((bool)typeof(Form).GetMethod("ProcessDialogKey", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(form, new object[] { Keys.Escape }));
                Assert.Equal(DialogResult.Cancel, form.DialogResult);
            }
            Assert.Equal(config, File.ReadAllText(storage.ConfigPath));
            // Plan names map to intervals regardless of case: enterprise gives 6500 ms and PRO
            // gives 330 ms.
            Assert.Equal(6500, MusicLinkPacing.MinimumIntervalMilliseconds("enterprise"));
            Assert.Equal(330, MusicLinkPacing.MinimumIntervalMilliseconds("PRO"));
        }

        [Fact]
        public void TestApiKeySaysValidOrInvalidThroughOneRequest()
        {
            StandIn.Shared.ToString();
            var storage = AppFiles.Reset();
            using (var form = Open(storage, null))
            {
                var status = Ui.Field<Label>(form, "_status");
                // Reset left the language on German, hence the expected status texts. The invalid
                // key is tried first, then the valid one.
                foreach (var attempt in new[] { Tuple.Create("wrong-key", "API-Key ungültig."), Tuple.Create(StandIn.Key, "✓ API-Key ist gültig.") })
                {
                    Ui.Field<TextBox>(form, "_key").Text = attempt.Item1;
                    Ui.Field<Button>(form, "_test").PerformClick();
                    // The test runs asynchronously, so messages are pumped until the button is
                    // enabled again and the status no longer ends in dots.
                    Ui.PumpUntil(() => Ui.Field<Button>(form, "_test").Enabled && !status.Text.EndsWith("...", StringComparison.Ordinal));
                    Assert.Equal(attempt.Item2, status.Text);
                }
                // A key that passed the test becomes the session key.
                Assert.Equal(StandIn.Key, form.SessionApiKey);
            }
        }

        [Fact]
        public void EnsureAccessibleLiftsEveryPairAndReportsTheChangedKeys()
        {
            var palette = ThemePalette.Defaults();
            List<string> corrected;
            // The first call may repair the defaults; a second call then finds nothing to change
            // and returns true.
            palette.EnsureAccessible(out corrected);
            Assert.True(palette.EnsureAccessible(out corrected));
            Assert.Empty(corrected);

            // Dark text and button text equal to the accent break contrast, so the call returns
            // false and names the two entries it raised.
            palette.Set("text", Color.FromArgb(30, 30, 30));
            palette.Set("button_text", palette.Accent);
            Assert.False(palette.EnsureAccessible(out corrected));
            Assert.Equal(new[] { ThemePalette.DisplayName(4), ThemePalette.DisplayName(7) }, corrected.ToArray());
            // After repair, text and muted text reach 4.5 against each surface, and button text
            // reaches 4.5 against the accent.
            foreach (var surface in new[] { "background", "header", "panel", "secondary_surface" })
            {
                Assert.True(ThemePalette.Contrast(palette.Text, palette.Get(surface)) >= 4.5);
                Assert.True(ThemePalette.Contrast(palette.Muted, palette.Get(surface)) >= 4.5);
            }
            Assert.True(ThemePalette.Contrast(palette.ButtonText, palette.Accent) >= 4.5);

            // An unreadable colour falls back to the default, and a dark accent is lifted until it
            // reaches 4.5 against the background.
            var loaded = ThemePalette.FromValues(new Dictionary<string, string> { { "background", "not-a-colour" }, { "accent", "#112233" } });
            Assert.Equal(ThemePalette.Defaults().Background, loaded.Background);
            Assert.True(ThemePalette.Contrast(loaded.Accent, loaded.Background) >= 4.5);
        }

        [Fact]
        public void PresetsCreateUpdateRenameDeleteExportAndImport()
        {
            L.SetLanguage("en");
            string dir = AppFiles.TempDir();
            var store = new ThemePresetStore(Path.Combine(dir, "theme-presets.json"));
            // null means there is no earlier theme to migrate.
            store.Load(null);
            int builtIns = store.All().Count;
            List<string> standardCorrections;
            Assert.True(store.Find(ThemePresetStore.StandardId).Palette.EnsureAccessible(out standardCorrections));
            // A new preset becomes the active one.
            var mine = store.Create("Mine", ThemePalette.Defaults());
            Assert.Equal(mine.Id, store.ActivePresetId);
            var red = ThemePalette.Defaults(); red.Set("error", Color.Red);
            store.Update(mine.Id, red);
            store.Rename(mine.Id, "Renamed");
            // Names are compared trimmed and without regard to case, so renamed clashes with
            // Renamed.
            Assert.Throws<ThemePresetException>(() => store.Create(" renamed ", red));

            // A second store on the same file sees the rename and the active id, so each change
            // reaches the file without an explicit save.
            var reloaded = new ThemePresetStore(Path.Combine(dir, "theme-presets.json"));
            reloaded.Load(null);
            Assert.Equal("Renamed", reloaded.Find(mine.Id).Name);
            Assert.Equal(mine.Id, reloaded.ActivePresetId);

            string exported = Path.Combine(dir, "export.json");
            reloaded.Export(mine.Id, exported);
            // Importing gives a new id and a different name but the same colours.
            var imported = reloaded.Import(exported);
            Assert.NotEqual(mine.Id, imported.Id);
            Assert.NotEqual("Renamed", imported.Name);
            Assert.Equal(reloaded.Find(mine.Id).Palette.Error, imported.Palette.Error);

            reloaded.Delete(mine.Id);
            // Only the imported copy remains beside the built-ins.
            Assert.Equal(builtIns + 1, reloaded.All().Count);
            Assert.Throws<ThemePresetException>(() => reloaded.Delete(ThemePresetStore.StandardId));
            Assert.Throws<ThemePresetException>(() => reloaded.Rename(ThemePresetStore.StandardId, "x"));

            // A 50-character name imported twice keeps the limit, and the file still loads.
            var longName = reloaded.Create(new string('L', 50), red);
            reloaded.Export(longName.Id, exported);
            // A 50-character name is cut so the suffix fits: 41 letters plus the 9 characters of "
            // (Import)" make 50, and 39 letters plus the 11 of " (Import 2)" also make 50.
            Assert.Equal(new string('L', 41) + " (Import)", reloaded.Import(exported).Name);
            Assert.Equal(new string('L', 39) + " (Import 2)", reloaded.Import(exported).Name);
            var again = new ThemePresetStore(Path.Combine(dir, "theme-presets.json"));
            again.Load(null);
            Assert.Null(again.LoadWarning);
            // Four user presets remain: the earlier import, the long one and its two imports.
            Assert.Equal(builtIns + 4, again.All().Count);
        }

        [Fact]
        public void BrokenPresetFileLoadsWithWarningAndAnOldThemeIsMigrated()
        {
            string dir = AppFiles.TempDir();
            File.WriteAllText(Path.Combine(dir, "broken.json"), "{ not json");
            // A corrupt file loads with a warning and leaves only the built-ins.
            var broken = new ThemePresetStore(Path.Combine(dir, "broken.json"));
            broken.Load(null);
            Assert.NotNull(broken.LoadWarning);
            Assert.True(broken.All().All(preset => preset.IsBuiltIn));

            var oldTheme = ThemePalette.Defaults().ToValues();
            oldTheme["accent"] = "#C0392B";
            var migrated = new ThemePresetStore(Path.Combine(dir, "new.json"));
            // An old single theme passed to Load becomes an active user preset, and the new file
            // is created.
            migrated.Load(oldTheme);
            var preset = migrated.Find(migrated.ActivePresetId);
            Assert.False(preset.IsBuiltIn);
            Assert.True(File.Exists(Path.Combine(dir, "new.json")));
        }
    }
}
