/*
 * Drives MainForm through WithMain and checks screen effects by reading the gamma ramp back with
 * ScreenRamp and comparing it with Identity or the preview curve. Tests press buttons by their
 * text, set slider values and read private fields through Kit's reflection helpers.
 * Program.Backup, Program.Profile and the marker flags in the data folder show what was applied,
 * and what closing or reset undid.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

namespace RustColor.Tests
{
    public class MainFormTests : Kit
    {
        static SoftSlider[] Bars(MainForm f) { return Get<SoftSlider[]>(f, "bars"); }
        /// <summary>
        /// Calls the private WndProc directly with a message carrying id as WParam, so a hotkey
        /// press is simulated without the system.
        /// </summary>
        static void Hotkey(MainForm f, int id) { Call(f, "WndProc", Message.Create(f.Handle, 0x0312, (IntPtr)id, IntPtr.Zero)); }

        [Fact]
        public void StartSetsBackTheBackupAndBuildsTheFullLayout()
        {
            ushort[] earlier;
            using (var d = new Display()) earlier = d.Curve(120, 100, 100, 0, 100, 100, 100);
            // Leaves a full 1536-byte backup of a non-identity curve, as if a ramp were still
            // applied when the form starts.
            byte[] bytes = new byte[1536]; Buffer.BlockCopy(earlier, 0, bytes, 0, 1536); File.WriteAllBytes(Program.Backup, bytes);
            WithMain(f =>
            {
                // On start the form applies the backup to the screen, deletes the file and keeps
                // that ramp as Original.
                Assert.False(File.Exists(Program.Backup));
                Assert.Equal(earlier, ScreenRamp());
                Assert.Equal(earlier, Get<Display>(f, "display").Original);
                Assert.Single(All(f).OfType<OrbScene>());
                Assert.Equal(8, All(f).OfType<SoftSlider>().Count());
                Assert.Equal(5, All(f).OfType<SoftButton>().Count(b => b.Artwork != null));
                Assert.NotNull(All(f).OfType<CurvePreview>().Single().Current);
                Assert.NotNull(Get<Bitmap>(All(f).OfType<ImageCompare>().Single(), "source"));
                // With Original set to Identity, closing must restore the identity ramp, which is
                // checked after WithMain.
                Get<Display>(f, "display").Original = Identity;
            });
            Assert.Equal(Identity, ScreenRamp());
        }

        [Fact]
        public void SlidersApplyAndResetChangeTheScreen()
        {
            WithMain(f =>
            {
                var preview = Get<CurvePreview>(f, "preview"); var compare = Get<ImageCompare>(f, "comparison");
                ushort[] before = preview.Current; Bitmap picture = Get<Bitmap>(compare, "adjusted");
                Bars(f)[0].Value = 120;
                // A slider value of 120 is shown as 1.20.
                Assert.Equal("1.20", Get<Label[]>(f, "vals")[0].Text);
                Assert.NotEqual(before, preview.Current);
                // The adjusted picture is a new Bitmap, not the same object redrawn.
                Assert.NotSame(picture, Get<Bitmap>(compare, "adjusted"));
                Assert.Equal("Настройки изменены — нажмите «Применить».", StatusOf(f));
                Button(f, "▶  Применить").PerformClick();
                Assert.Equal(preview.Current, ScreenRamp());
                // Apply writes a backup file; Reset below restores the identity ramp, resets the
                // slider and deletes the backup.
                Assert.True(File.Exists(Program.Backup));
                Button(f, "Сбросить").PerformClick();
                Assert.Equal(Identity, ScreenRamp());
                Assert.Equal(100, Bars(f)[0].Value);
                Assert.False(File.Exists(Program.Backup));
            });
        }

        [Fact]
        public void LiveModeAppliesAfterTheDebounceAndAFailedApplyTurnsItOff()
        {
            WithMain(f =>
            {
                Button(f, "○   Автоприменение выключено").PerformClick();
                Assert.True(Get<bool>(f, "live"));
                Bars(f)[2].Value = 110;
                // Live mode applies after a delay, so Pump waits until the screen ramp equals the
                // preview.
                Pump(() => ScreenRamp().SequenceEqual(Get<CurvePreview>(f, "preview").Current));
                // A folder where the backup goes makes the next apply fail.
                File.Delete(Program.Backup); Directory.CreateDirectory(Program.Backup);
                Bars(f)[2].Value = 112;
                // The failed apply turns live mode off, colours the status as an error and leaves
                // the identity ramp on screen.
                Pump(() => !Get<bool>(f, "live"));
                Assert.Equal(Get<Palette>(f, "p").Error, Get<Label>(f, "status").ForeColor);
                Assert.Equal(Identity, ScreenRamp());
                // Removes the folder before WithMain closes the form.
                Directory.Delete(Program.Backup);
            });
        }

        [Fact]
        public void PresetTilesChooseAndNameThePreset()
        {
            WithMain(f =>
            {
                var active = Get<Label>(f, "activeLabel");
                Assert.Equal("Natural  ·  Естественный", active.Text);
                Button(f, "Cinematic").PerformClick();
                Assert.Equal("Cinematic  ·  Кино", active.Text);
                Assert.Equal(new[] { 94, 98, 112, 10, 100, 100, 100, 115 }, Bars(f).Select(b => b.Value));
                Assert.True(Get<SoftButton[]>(f, "presetButtons")[0].Selected);
                // A manual change after a preset renames the settings as custom and deselects the
                // tile.
                Bars(f)[0].Value = 95;
                Assert.Equal("Пользовательские настройки", active.Text);
                Assert.False(Get<SoftButton[]>(f, "presetButtons")[0].Selected);
            });
        }

        [Fact]
        public void ProfilesSaveLoadWidenAndReportErrors()
        {
            WithMain(f =>
            {
                Button(f, "Загрузить профиль").PerformClick();
                Assert.Equal("Сначала сохраните профиль.", StatusOf(f));
                Bars(f)[0].Value = 110;
                Button(f, "Сохранить профиль").PerformClick();
                // The profile is saved as eight comma-separated values.
                Assert.Equal("110,100,100,0,100,100,100,100", File.ReadAllText(Program.Profile));
                // Four values fill the first four sliders, and the other four take 100.
                File.WriteAllText(Program.Profile, "120,105,95,5");
                Button(f, "Загрузить профиль").PerformClick();
                Assert.Equal(new[] { 120, 105, 95, 5, 100, 100, 100, 100 }, Bars(f).Select(b => b.Value));
                // Three values are refused with an error-coloured status.
                File.WriteAllText(Program.Profile, "1,2,3");
                Button(f, "Загрузить профиль").PerformClick();
                Assert.Equal("Некорректный профиль.", StatusOf(f));
                Assert.Equal(Get<Palette>(f, "p").Error, Get<Label>(f, "status").ForeColor);
            });
        }

        [Fact]
        public void ThemePinAndCompactModeSwitchAndTheThemeIsRemembered()
        {
            WithMain(f =>
            {
                // Set first to show that switching theme and compact mode keeps slider values.
                Bars(f)[3].Value = 7;
                Button(f, "Светлая тема").PerformClick();
                Assert.Equal(new Palette(true).Bg, f.BackColor);
                Assert.Equal(7, Bars(f)[3].Value);
                Button(f, "Поверх всех окон").PerformClick();
                Assert.True(f.TopMost);
                Button(f, "Компактный режим").PerformClick();
                Assert.True(Get<bool>(f, "compact"));
                Assert.Equal(7, Bars(f)[3].Value);
                Button(f, "Развернуть").PerformClick();
                Assert.False(Get<bool>(f, "compact"));
                // Expanding again leaves exactly one globe.
                Assert.Single(All(f).OfType<OrbScene>());
            });
            // A second MainForm opens in the light theme, so the choice was stored.
            WithMain(f => Assert.Equal(new Palette(true).Bg, f.BackColor));
        }

        [Fact]
        public void BeforeAfterSplitSampleAndCurveToggle()
        {
            WithMain(f =>
            {
                var compare = Get<ImageCompare>(f, "comparison");
                Call(compare, "OnKeyDown", new KeyEventArgs(Keys.Right));
                Assert.Equal(.54f, Get<float>(compare, "split"), 2);
                // A click at a quarter of the width moves the split to 0.25.
                Call(compare, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, compare.Width / 4, 10, 0));
                Call(compare, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, compare.Width / 4, 10, 0));
                Assert.Equal(.25f, Get<float>(compare, "split"), 2);
                string shot = Path.Combine(Folder, "shot.png");
                using (var b = new Bitmap(1920, 1080)) b.Save(shot);
                compare.LoadImage(shot);
                // A 1920×1080 picture is scaled down to 800×450, keeping its 16:9 shape.
                Assert.Equal(new Size(800, 450), Get<Bitmap>(compare, "source").Size);
                Button(f, "Пример").PerformClick();
                Assert.Equal(new Size(184, 108), Get<Bitmap>(compare, "source").Size);
                Button(f, "Кривая: до / после").PerformClick();
                Assert.True(Get<CurvePreview>(f, "preview").Before);
                Assert.Equal("Кривая: после", Get<SoftButton>(f, "beforeButton").Text);
            });
        }

        [Fact]
        public void GuideDialogCopiesAndTheMessagesOpen()
        {
            WithMain(f =>
            {
                Modal(() => Button(f, "Параметры графики Rust / FPS").PerformClick(), dialog =>
                {
                    // The guide's combo starts at index 2.
                    Assert.Equal(2, All(dialog).OfType<ComboBox>().Single().SelectedIndex);
                    var copy = Button(dialog, "Копировать список"); copy.PerformClick();
                    Assert.Equal("Скопировано", copy.Text);
                    Button(dialog, "Закрыть").PerformClick();
                });
                Modal(() => Button(f, "Система и SDR").PerformClick(), box => { Assert.Equal("Система и SDR", box.Text); box.Close(); });
                Modal(() => Button(f, "О программе").PerformClick(), box => { Assert.Equal("О программе", box.Text); box.Close(); });
            });
        }

        [Fact]
        public void HotkeysAreRegisteredAndApplyResetAndMinimise()
        {
            WithMain(f =>
            {
                // Waits until the form reports its hotkeys registered.
                Pump(() => Get<bool>(f, "hotkeys"));
                // Two spinning globes outpace DoEvents under Mono, so the first one is paused.
                Button(f, "Пауза 3D").PerformClick();
                // A second window can't take the same hotkeys and says so in its status.
                WithMain(g => Pump(() => StatusOf(g) == "Одна из горячих клавиш занята; используйте кнопки."));
                Bars(f)[0].Value = 130;
                // Id 101 applies the current preview, 102 restores identity, and 103 brings a
                // hidden window back in normal state.
                Hotkey(f, 101);
                Assert.Equal(Get<CurvePreview>(f, "preview").Current, ScreenRamp());
                Hotkey(f, 102);
                Assert.Equal(Identity, ScreenRamp());
                // Without a window manager Xvfb keeps no minimised state, so the restore branch is
                // checked from a hidden window.
                f.Hide();
                Hotkey(f, 103);
                Assert.True(f.Visible);
                Assert.Equal(FormWindowState.Normal, f.WindowState);
            });
        }

        [Fact]
        public void GlobeTurnsWhenDraggedAndPauses()
        {
            WithMain(f =>
            {
                var orb = All(f).OfType<OrbScene>().Single(); float angle = Get<float>(orb, "angle"), tilt = Get<float>(orb, "tilt");
                Call(orb, "OnMouseDown", new MouseEventArgs(MouseButtons.Left, 1, 100, 100, 0));
                Call(orb, "OnMouseMove", new MouseEventArgs(MouseButtons.Left, 0, 150, 80, 0));
                Call(orb, "OnMouseUp", new MouseEventArgs(MouseButtons.Left, 1, 150, 80, 0));
                // Dragging 50 px right and 20 px up moves angle by 0.012 per pixel (50 × 0.012 =
                // 0.6) and tilt by 0.01 per pixel of y (−20 × 0.01 = −0.2).
                Assert.Equal(angle + 0.6f, Get<float>(orb, "angle"), 3);
                Assert.Equal(tilt - 0.2f, Get<float>(orb, "tilt"), 3);
                var pause = Button(f, "Пауза 3D"); pause.PerformClick();
                Assert.False(orb.Animated);
                Assert.Equal("Запустить 3D", pause.Text);
            });
        }

        [Fact]
        public void ClosingRestoresColoursAndCursor()
        {
            // With this marker present, closing must also remove the cursor marker.
            File.WriteAllText(Path.Combine(Folder, "cursor-active.flag"), "active");
            var f = new MainForm(); f.Show(); Application.DoEvents();
            // Slider 7 at 140 makes apply write the saturation marker, and slider 1 changes the
            // ramp.
            Bars(f)[7].Value = 140; Bars(f)[1].Value = 110;
            Button(f, "▶  Применить").PerformClick();
            Assert.True(File.Exists(Path.Combine(Folder, "saturation-active.flag")));
            f.Close(); f.Dispose();
            // Closing undoes everything: identity ramp, no backup and no markers.
            Assert.Equal(Identity, ScreenRamp());
            Assert.False(File.Exists(Program.Backup));
            Assert.False(File.Exists(Path.Combine(Folder, "saturation-active.flag")));
            Assert.False(File.Exists(Path.Combine(Folder, "cursor-active.flag")));
        }
    }
}
