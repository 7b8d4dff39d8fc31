/*
 * Runs the main window of a Windows colour-correction tool: eight sliders feed gamma, brightness,
 * contrast, temperature, RGB and saturation values into a display curve, which is previewed and
 * then applied to the screen. Build and BuildCompact tear down and recreate every control, so
 * values, status text, live mode and the loaded screenshot are kept in fields and handed back
 * after each rebuild. Slider changes go through UpdateCurve, which recomputes the curve, marks any
 * matching preset and either restarts the live debounce timer or prompts for Apply. Apply, Reset
 * and RestoreColors push the result to or take it back from the Display and Saturation objects.
 * Closing the form restores colours and the cursor before releasing them, and global hotkeys reach
 * WndProc.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace RustColor {
    /// <summary>
    /// Owns Display, Saturation, CursorSettings and CommunitySession for its whole lifetime and
    /// disposes them in FormClosing.
    /// </summary>
    sealed class MainForm : Form {
        /// <summary>
        /// Built before the constructor body runs, so the constructor's catch block can dispose it
        /// even if setup fails early.
        /// </summary>
        Display display = new Display();
        Saturation saturation = new Saturation();
        /// <summary>
        /// Rebuilt from the light flag at the start of each layout pass, so every control created
        /// afterwards picks up the current theme colours.
        /// </summary>
        Palette p;
        /// <summary>
        /// Index order is fixed everywhere: 0 gamma, 1 brightness, 2 contrast, 3 temperature, 4–6
        /// red, green and blue, 7 saturation. Presets, defaults and profile files all use this
        /// order.
        /// </summary>
        SoftSlider[] bars = new SoftSlider[8];
        Label[] vals = new Label[8];
        /// <summary>
        /// Only the full layout fills it, and only slots 0–4. Entries stay null otherwise, which
        /// UpdateCurve checks for.
        /// </summary>
        SoftButton[] presetButtons = new SoftButton[8];
        Timer liveTimer;
        SoftButton saveButton, liveButton, beforeButton;
        Label status, statusDot, activeLabel;
        CurvePreview preview;
        ImageCompare comparison;
        Label imageNote;
        string previewPath;
        CursorSettings cursorSettings = new CursorSettings();
        CommunitySession community = new CommunitySession();
        /// <summary>
        /// loading and themeBuilding stop slider ValueChanged handlers from reacting while code
        /// sets values. statusError and statusText hold the message across rebuilds.
        /// </summary>
        bool loading, light = false, live, hotkeys, before, themeBuilding, statusError, compact;
        ushort[] curve;
        string statusText = "Профиль не активен";
        /// <summary>
        /// -1 means the sliders match no preset. Otherwise it is the index of the last preset in
        /// the array whose values all equal the sliders.
        /// </summary>
        int activePreset = -1;
        /// <summary>
        /// Equal to presets[2], so after a reset the Natural preset shows as active.
        /// </summary>
        readonly int[] defaults = new[] { 100, 100, 100, 0, 100, 100, 100, 100 };
        /// <summary>
        /// Each row has eight values in slider order and lines up by index with presetNames.
        /// </summary>
        readonly int[][] presets = new[] {
            new[] {94,98,112,10,100,100,100,115}, new[] {118,105,104,0,100,100,100,112},
            new[] {100,100,100,0,100,100,100,100}, new[] {103,100,105,4,100,100,100,140},
            new[] {108,101,95,0,100,100,100,90}, new[] {110,102,90,8,100,100,100,108},
            new[] {106,100,105,-12,100,100,100,112}, new[] {104,100,103,-3,98,100,98,125}};
        readonly string[] presetNames = new[] {
            "Cinematic  ·  Кино", "Competitive  ·  PvP", "Natural  ·  Естественный",
            "Vibrant  ·  Насыщенный", "Potato  ·  Слабый ПК", "Soft  ·  Мягкие цвета",
            "Arctic  ·  Холодный", "Forest  ·  Природа"};

        /// <summary>
        /// Stored next to the profile file. It holds just "light" or "dark".
        /// </summary>
        static readonly string ThemeFile = Path.Combine(Path.GetDirectoryName(Program.Profile), "theme.txt");

        /// <summary>
        /// Win32 hotkey registration. The form handle receives WM_HOTKEY with the given id in
        /// WParam.
        /// </summary>
        [DllImport("user32.dll")] static extern bool RegisterHotKey(IntPtr hwnd, int id, uint mod, uint key);
        [DllImport("user32.dll")] static extern bool UnregisterHotKey(IntPtr hwnd, int id);

        public MainForm() {
            // Everything in this try block is covered by the catch at its end: on any failure the
            // timer, saturation and display objects are disposed and the exception is rethrown.
            // The timer is a debounce: UpdateCurve restarts it on each slider move, and Apply runs
            // only when 140 ms pass without another change and live mode is still on.
            try { saturation.Recover(); liveTimer = new Timer { Interval = 140 }; liveTimer.Tick += delegate { liveTimer.Stop(); if (live) Apply(); };
            // If a backup file exists at startup, it is handed back to the display first.
            if (File.Exists(Program.Backup)) display.RestoreBackup();
            Text = "RustColor Studio  /  Visual Engine 07"; ClientSize = new Size(940, 660);
            FormBorderStyle = FormBorderStyle.FixedSingle; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None; Font = PaintKit.Font(14, false);
            // A missing or unreadable theme file leaves the dark theme in place.
            try { light = File.Exists(ThemeFile) && (File.ReadAllText(ThemeFile).Trim() == "light"); } catch {}
            int[] start = (int[])defaults.Clone();
            // A profile is a comma-separated list of integers. Any parse error or wrong count is
            // swallowed here, and the defaults are used instead.
            if (File.Exists(Program.Profile)) { try { start = Normalize(Array.ConvertAll(File.ReadAllText(Program.Profile).Split(','), int.Parse)); } catch {} }
            Build(start);
            Shown += delegate {
                // 0x4006 combines MOD_NOREPEAT, MOD_CONTROL and MOD_SHIFT, and the keys are G, R
                // and M. All three are attempted, even if one fails, so that ids 101–103 each get
                // a try. The Shown event is used because registration needs the window handle.
                bool a = RegisterHotKey(Handle, 101, 0x4006, 0x47), b = RegisterHotKey(Handle, 102, 0x4006, 0x52), c = RegisterHotKey(Handle, 103, 0x4006, 0x4D); hotkeys = a && b && c;
                if (!hotkeys) Status("Одна из горячих клавиш занята; используйте кнопки.", true);
            };
            // The close sequence runs in order. Colours are restored first, then the cursor. A
            // failure asks the user, and answering No cancels the close with nothing released.
            // Resources are disposed only after both steps pass or are accepted.
            FormClosing += delegate(object sender, FormClosingEventArgs e) {
                try { liveTimer.Stop(); RestoreColors(); }
                catch (Exception ex) { if (MessageBox.Show(ex.Message + "\nВсё равно закрыть?", Text, MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No) { e.Cancel = true; return; } }
                try { cursorSettings.Restore(); }
                catch (Exception ex) { if (MessageBox.Show(ex.Message + "\nВсё равно закрыть? Восстановление: Reset.cmd.", Text, MessageBoxButtons.YesNo) == DialogResult.No) { e.Cancel = true; return; } }
                // Unregistering ids that failed to register is harmless here, because the result
                // is not checked.
                cursorSettings.Dispose(); UnregisterHotKey(Handle, 101); UnregisterHotKey(Handle, 102); UnregisterHotKey(Handle, 103); liveTimer.Dispose(); saturation.Dispose(); display.Dispose();
            };
            } catch { if (liveTimer != null) liveTimer.Dispose(); saturation.Dispose(); display.Dispose(); throw; }
        }

        /// <summary>
        /// Rebuilds the whole window from the given slider values. Callers pass Values() taken
        /// before the rebuild, because the old sliders are disposed here.
        /// </summary>
        void Build(int[] values) {
            if (compact) {
                // Scrolling is reset and turned off before the compact layout is built, then
                // turned back on once the final client size is known.
                AutoScrollPosition = Point.Empty; AutoScroll = false; AutoScrollMinSize = Size.Empty;
                BuildCompact(values);
                var area = Screen.FromControl(this).WorkingArea;
                // Fits the window to the screen's working area, clamped between a 320-pixel
                // minimum and the 624×880 design size. Content that does not fit is reached
                // through AutoScroll.
                ClientSize = new Size(Math.Min(624, Math.Max(320, area.Width - 40)),
                    Math.Min(880, Math.Max(320, area.Height - 80)));
                AutoScrollMinSize = new Size(624, 880); AutoScroll = true;
                return;
            }
            // themeBuilding blocks slider handlers until the build ends. Removing from index 0 and
            // disposing each control empties Controls without skipping any, and also frees the old
            // sliders and buttons.
            themeBuilding = true; SuspendLayout(); AutoScrollPosition = Point.Empty; AutoScroll = false; while (Controls.Count > 0) { Control oldControl = Controls[0]; Controls.RemoveAt(0); oldControl.Dispose(); } p = new Palette(light); BackColor = p.Bg; ForeColor = p.Text;
            var wa = Screen.FromControl(this).WorkingArea;
            // Example with a 1920×1040 working area: width = min(1200, 1880) = 1200 and height =
            // min(1080, 960) = 960. Because the minimum scroll size is 1200×1080, a vertical
            // scroll bar appears.
            ClientSize = new Size(Math.Min(1200, Math.Max(620, wa.Width - 40)), Math.Min(1080, Math.Max(420, wa.Height - 80)));
            AutoScrollMinSize = new Size(1200, 1080); AutoScroll = true;

            LabelAt(this, "◈  RustColor Studio", 24, 10, 268, 38, 22, p.Text, true);
            LabelAt(this, "Настройка графики и визуального стиля Rust", 300, 17, 600, 24, 13, p.Muted, false);

            var side = CardAt(12, 59, 228, 989);
            LabelAt(side, "РАБОЧАЯ ОБЛАСТЬ", 14, 15, 198, 20, 11, p.Muted, true);
            var graphics = NavAt(side, "Графика Rust", "monitor", 43); graphics.Selected = true;
            var colors = NavAt(side, "Цвет и RGB", "color", 89);
            LabelAt(side, "ПРОФИЛИ", 14, 151, 198, 20, 11, p.Muted, true);
            var load = NavAt(side, "Загрузить профиль", "load", 178);
            load.Click += delegate {
                // Shows an error instead of throwing when the file is missing or malformed.
                // SetValues is called with applyLive true, so a loaded profile is applied straight
                // away if live mode is on.
                try { if (!File.Exists(Program.Profile)) { Status("Сначала сохраните профиль.", true); return; } SetValues(Normalize(Array.ConvertAll(File.ReadAllText(Program.Profile).Split(','), int.Parse)), true); }
                catch (Exception ex) { Status(ex.Message, true); }
            };
            saveButton = NavAt(side, "Сохранить профиль", "save", 224);
            saveButton.Click += delegate {
                // Saves the current slider values as eight comma-separated integers, the same
                // format Normalize reads back.
                try { File.WriteAllText(Program.Profile, string.Join(",", Values())); Status("Профиль сохранён.", false); }
                catch (Exception ex) { Status(ex.Message, true); }
            };
            LabelAt(side, "ИНТЕРФЕЙС", 14, 285, 198, 20, 11, p.Muted, true);
            var theme = NavAt(side, "Светлая тема", "sun", 312);
            theme.IsToggle = true; theme.ToggleOn = light;
            // Captures the values before the rebuild, flips and persists the theme (ignoring write
            // errors), then rebuilds with the same values.
            theme.Click += delegate { var v = Values(); light = !light; try { File.WriteAllText(ThemeFile, light ? "light" : "dark"); } catch {} Build(v); };
            var pin = NavAt(side, "Поверх всех окон", "pin", 358); pin.IsToggle = true; pin.ToggleOn = TopMost;
            pin.Click += delegate { TopMost = !TopMost; pin.ToggleOn = TopMost; pin.Invalidate(); };
            var compactButton = NavAt(side, "Компактный режим", "compact", 404); compactButton.IsToggle = true;
            // Switches only one way here. The compact layout has its own button to switch back.
            compactButton.Click += delegate { var v = Values(); compact = true; Build(v); };
            var cursor = NavAt(side, "Курсор мыши", "mouse", 450); cursor.Click += delegate { OpenCursorStudio(); };
            var comm = NavAt(side, "Сообщество", "users", 496); comm.Click += delegate { OpenCommunity(); };
            LabelAt(side, "СИСТЕМА", 14, 564, 198, 20, 11, p.Muted, true);
            var sdr = NavAt(side, "Система и SDR", "monitor", 591);
            sdr.Click += delegate { MessageBox.Show(this, "Цветокоррекция применяется к экрану Windows. Для Rust рекомендуется SDR и оконный режим без рамки.\nНасыщенность: " + (saturation.Available ? "доступна" : "недоступна"), "Система и SDR", MessageBoxButtons.OK, MessageBoxIcon.Information); };
            var about = NavAt(side, "О программе", "info", 637);
            about.Click += delegate { MessageBox.Show(this, "RustColor Studio V7 / EARTH\nНастройка гаммы, RGB, насыщенности и системного курсора.\nНе меняет файлы Rust и не внедряется в игру.", "О программе"); };
            LabelAt(side, "RUSTCOLOR  /  V7.0", 14, 950, 198, 20, 11, p.Muted, false);

            var hero = new OrbScene(p) { Location = new Point(252, 59), Size = new Size(936, 334) };
            Controls.Add(hero);
            var motion = ButtonAt(this, "Пауза 3D", 1008, 72, 164, 32, false); motion.Glyph = "play";
            // Toggles only the scene's Animated flag and redraws. Whatever animation loop exists
            // lives inside OrbScene.
            motion.Click += delegate { hero.Animated = !hero.Animated; motion.Text = hero.Animated ? "Пауза 3D" : "Запустить 3D"; hero.Invalidate(); };
            motion.BringToFront();

            var qGraphics = QuickAt("Настройка графики", "Готовые цветовые пресеты", "sliders", 252);
            var qColors = QuickAt("Цвет и RGB", "Гамма и контраст", "color", 488);
            var qProfile = QuickAt("Профили", "Загрузка и публикация", "layers", 724);
            qProfile.Click += delegate {
                var menu = new ContextMenuStrip();
                menu.Items.Add("Загрузить сохранённый профиль", null, delegate { load.PerformClick(); });
                menu.Items.Add("Сохранить текущий профиль", null, delegate { saveButton.PerformClick(); });
                menu.Items.Add("Сообщество и публикация", null, delegate { OpenCommunity(); });
                // The menu is created on each click, so disposing it when it closes stops old
                // menus from piling up.
                menu.Closed += delegate { menu.Dispose(); };
                menu.Show(qProfile, new Point(0, qProfile.Height));
            };
            var qPreview = QuickAt("До / После", "Сравнение на скриншоте", "monitor", 960);

            var presetsTitle = LabelAt(this, "01   /   ГРАФИЧЕСКИЕ ПРЕСЕТЫ", 254, 481, 330, 25, 13, p.Text, true);
            var more = ButtonAt(this, "Ещё стили ▾", 588, 479, 125, 28, false);
            // Starts the menu at index 5, so it lists only the presets that have no tile of their
            // own.
            more.Click += delegate { ShowPresetMenu(more, 5); };
            activeLabel = LabelAt(this, "", 716, 481, 470, 25, 13, p.Accent, true); activeLabel.TextAlign = ContentAlignment.MiddleRight;
            // Clears references left by the previous layout before the five new tiles are stored.
            Array.Clear(presetButtons, 0, presetButtons.Length);
            var artwork = new[] { "cinema", "competitive", "natural", "vivid", "potato" };
            var tiles = new[] { "Cinematic", "Competitive", "Natural", "Vibrant", "Potato" };
            var descriptions = new[] { "Кинематографично", "Для PvP", "Естественные цвета", "Насыщенная палитра", "Для слабых ПК" };
            // Tiles are 184 px wide on a 188 px pitch. For example, tile 3 starts at x = 252 +
            // 3·188 = 816. n is copied so each click handler keeps its own index.
            for (int i = 0; i < 5; i++) { int n = i; var tile = ButtonAt(this, tiles[i], 252 + i * 188, 512, 184, 108, false); tile.Detail = descriptions[i];
                // The image is copied into a new Bitmap so the loaded one can be disposed right
                // away. If the art file is missing or unreadable, the tile simply has no artwork.
                try { using (var image = Image.FromFile(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", artwork[i] + ".jpg"))) tile.Artwork = new Bitmap(image); } catch {}
                presetButtons[i] = tile; tile.Click += delegate { ChoosePreset(n); }; }

            var right = CardAt(252, 630, 936, 418);
            LabelAt(right, "02   /   ЦВЕТОКОРРЕКЦИЯ", 18, 9, 340, 26, 15, p.Text, true);
            liveButton = ButtonAt(right, "", 655, 8, 263, 30, false);
            // Turning live mode on applies at once, without waiting for the next slider change.
            liveButton.Click += delegate { live = !live; UpdateLiveButton(); if (live) Apply(); };

            var names = new[] { "Гамма", "Яркость", "Контраст", "Температура", "Красный · R", "Зелёный · G", "Синий · B", "Насыщенность" };
            var mins = new[] { 75, 85, 85, -20, 85, 85, 85, 70 }; var maxs = new[] { 150, 115, 115, 20, 110, 110, 110, 150 };
            for (int i = 0; i < bars.Length; i++) {
                // The sliders form four rows in two columns. For example, i = 5 gives column 1 and
                // row 1, so x = 18 + 270 = 288 and y = 43 + 48 = 91.
                int column = i / 4, row = i % 4; int x = 18 + column * 270, y = 43 + row * 48;
                LabelAt(right, names[i], x, y, 145, 20, 13, p.Text, true);
                vals[i] = LabelAt(right, "", x + 146, y, 108, 20, 12, p.Accent, true); vals[i].TextAlign = ContentAlignment.MiddleRight;
                bars[i] = new SoftSlider(p, mins[i], maxs[i], defaults[i]) { Location = new Point(x, y + 20), Size = new Size(254, 25), AccessibleName = names[i] };
                if (i == 4) bars[i].Tint = Palette.Hex("E68B91"); if (i == 5) bars[i].Tint = Palette.Hex("7ACBA7"); if (i == 6) bars[i].Tint = Palette.Hex("87A8F5");
                right.Controls.Add(bars[i]);
                // When saturation is unavailable, the slider is disabled. SetValues then pins it
                // to 100, and preset matching ignores it.
                if (i == 7 && !saturation.Available) { bars[i].Enabled = false; LabelAt(right, "Недоступна", x + 143, y + 20, 111, 25, 11, p.Error, false); }
                bars[i].ValueChanged += delegate { if (!loading && !themeBuilding) UpdateCurve(true); };
            }
            LabelAt(right, "ДО / ПОСЛЕ  ·  Перетащите границу", 570, 43, 348, 21, 13, p.Text, true);
            SetupComparison(right, 570, 68, 348, 166);
            var gameSettings = ButtonAt(right, "Параметры графики Rust / FPS", 18, 251, 524, 38, false);
            gameSettings.Glyph = "sliders"; gameSettings.Click += delegate { ShowGameSettings(); };
            LabelAt(right, "Смена пресета обновляет цветовой профиль. Настройки FPS применяются в Rust вручную.", 18, 295, 524, 44, 12, p.Muted, false);
            // Shows the current curve against the display's original curve.
            preview = new CurvePreview(p) { Location = new Point(570, 296), Size = new Size(348, 66), Original = display.Original, Before = before };
            right.Controls.Add(preview);
            beforeButton = ButtonAt(right, before ? "Кривая: после" : "Кривая: до / после", 570, 367, 348, 30, false);
            beforeButton.Click += delegate { before = !before; beforeButton.Text = before ? "Кривая: после" : "Кривая: до / после"; preview.Before = before; preview.Invalidate(); };
            var apply = ButtonAt(right, "▶  Применить", 18, 351, 258, 46, true); apply.Click += delegate { Apply(); };
            var reset = ButtonAt(right, "Сбросить", 284, 351, 258, 46, false); reset.Click += delegate { Reset(); };

            // Highlights the graphics navigation item and scrolls to the 3D header. Each quick
            // tile reuses this handler and then scrolls further.
            EventHandler goGraphics = delegate { graphics.Selected = true; colors.Selected = false; graphics.Invalidate(); colors.Invalidate(); ScrollControlIntoView(hero); };
            graphics.Click += goGraphics;
            qGraphics.Click += delegate { goGraphics(qGraphics, EventArgs.Empty); ScrollControlIntoView(presetsTitle); };
            EventHandler goColors = delegate { graphics.Selected = false; colors.Selected = true; graphics.Invalidate(); colors.Invalidate(); ScrollControlIntoView(right); };
            colors.Click += goColors; qColors.Click += goColors;
            qPreview.Click += delegate { goColors(qPreview, EventArgs.Empty); comparison.Focus(); };

            statusDot = LabelAt(this, "●", 20, 1055, 18, 20, 13, p.Muted, true);
            status = LabelAt(this, statusText, 40, 1055, 660, 20, 12, p.Muted, false);
            LabelAt(this, "Ctrl+Shift+G / R / M   ·   APPLY / RESET / MENU", 706, 1055, 478, 20, 11, p.Muted, false);
            // Order matters: SetValues fills labels and the curve while themeBuilding still blocks
            // the per-slider handlers. The saved status is shown again, and only then are building
            // and layout resumed.
            SetValues(values, false); UpdateLiveButton(); Status(statusText, statusError); themeBuilding = false; ResumeLayout(true);
        }

        /// <summary>
        /// Builds the narrow single-column layout, using the same slider order and ranges as Build.
        /// It has no preset tiles, so the preset buttons stay cleared and presets are reached
        /// through a menu.
        /// </summary>
        void BuildCompact(int[] values) {
            themeBuilding = true; SuspendLayout();
            while (Controls.Count > 0) { Control oldControl = Controls[0]; Controls.RemoveAt(0); oldControl.Dispose(); }
            p = new Palette(light); BackColor = p.Bg; ForeColor = p.Text;
            ClientSize = new Size(compact ? 624 : 940, 880);
            var logo = new SoftPanel(p.Accent) { Location = new Point(24, 22), Size = new Size(48, 48) }; Controls.Add(logo); var r = LabelAt(logo, "R", 0, 0, 48, 48, 26, p.Ink, true); r.TextAlign = ContentAlignment.MiddleCenter;
            LabelAt(this, "rustcolor", 86, 20, 280, 34, 30, p.Text, true); LabelAt(this, "D I S P L A Y   S T U D I O", 88, 53, 350, 18, 11, p.Muted, false);
            var theme = ButtonAt(this, light ? "Тёмная тема" : "Светлая тема", compact ? 448 : 760, 24, 156, 42, false);
            theme.Click += delegate { var v = Values(); light = !light; try { File.WriteAllText(ThemeFile, light ? "light" : "dark"); } catch {} Build(v); };
            var cursorButton = ButtonAt(this, "Курсор", 24, 126, 104, 24, false); cursorButton.Click += delegate { OpenCursorStudio(); };
            var commButton = ButtonAt(this, "Сообщество", 136, 126, 136, 24, false); commButton.Click += delegate { OpenCommunity(); };
            LabelAt(this, compact ? "Цвет и стиль" : "Твой мир. Твои цвета.", 24, 77, compact ? 280 : 630, 40, 30, p.Text, true);
            if (compact) {
                var profiles = ButtonAt(this, "Пресеты и профили", 292, 126, 180, 24, false);
                profiles.Click += delegate {
                    var menu = new ContextMenuStrip();
                    for (int i = 0; i < presets.Length; i++) { int n = i; menu.Items.Add(presetNames[i], null, delegate { ChoosePreset(n); }); }
                    // Any error reading or parsing the profile, including a missing file, ends up
                    // in the status line.
                    menu.Items.Add("Загрузить профиль", null, delegate { try { SetValues(Normalize(Array.ConvertAll(File.ReadAllText(Program.Profile).Split(','), int.Parse)), true); } catch (Exception ex) { Status(ex.Message, true); } });
                    menu.Items.Add("Сохранить профиль", null, delegate { try { File.WriteAllText(Program.Profile, string.Join(",", Values())); Status("Профиль сохранён.", false); } catch (Exception ex) { Status(ex.Message, true); } });
                    menu.Closed += delegate { menu.Dispose(); };
                    menu.Show(profiles, new Point(0, profiles.Height));
                };
            }
            var pin = ButtonAt(this, TopMost ? "Поверх окон: да" : "Поверх окон: нет", compact ? 432 : 744, 91, 172, 40, false);
            pin.Click += delegate { TopMost = !TopMost; pin.Text = TopMost ? "Поверх окон: да" : "Поверх окон: нет"; };
            var modeButton = ButtonAt(this, compact ? "Развернуть" : "Компактно", compact ? 320 : 600, 91, 112, 40, false);
            // Flips the compact flag in either direction and rebuilds with the current values.
            modeButton.Click += delegate { var v = Values(); compact = !compact; Build(v); };
            Array.Clear(presetButtons, 0, presetButtons.Length);
            var wide = CardAt(24, 158, 576, 674);
            LabelAt(wide, "Цветокоррекция · RGB", 20, 13, 300, 28, 20, p.Text, true);
            activeLabel = LabelAt(wide, "", 20, 41, 300, 20, 13, p.Muted, false);
            var gameSettings = ButtonAt(wide, "Графика Rust / FPS", 372, 15, 184, 34, false);
            gameSettings.Click += delegate { ShowGameSettings(); };
            SetupComparison(wide, 20, 68, 536, 177);
            preview = new CurvePreview(p) { Location = new Point(20, 307), Size = new Size(374, 60), Original = display.Original, Before = before };
            wide.Controls.Add(preview);
            beforeButton = ButtonAt(wide, before ? "Кривая: после" : "Кривая: до / после", 402, 319, 154, 32, false);
            beforeButton.Click += delegate { before = !before; beforeButton.Text = before ? "Кривая: после" : "Кривая: до / после"; preview.Before = before; preview.Invalidate(); };
            var names = new[] { "Гамма", "Яркость", "Контраст", "Температура", "Красный · R", "Зелёный · G", "Синий · B", "Насыщенность" };
            int[] mins = { 75, 85, 85, -20, 85, 85, 85, 70 }, maxs = { 150, 115, 115, 20, 110, 110, 110, 150};
            // Two columns of sliders on a 49 px row pitch. For example, i = 5 gives x = 20 + 272 =
            // 292 and y = 374 + 2·49 = 472. The labels, tints, saturation check and change handler
            // match the full layout.
            for (int i = 0; i < bars.Length; i++) { int x = 20 + (i % 2) * 272, y = 374 + (i / 2) * 49; LabelAt(wide, names[i], x, y, 140, 21, 14, p.Text, true); vals[i] = LabelAt(wide, "", x + 142, y, 110, 21, 13, p.Accent, true); vals[i].TextAlign = ContentAlignment.MiddleRight; bars[i] = new SoftSlider(p, mins[i], maxs[i], defaults[i]) { Location = new Point(x, y + 20), Size = new Size(252, 26), AccessibleName = names[i] }; if (i == 4) bars[i].Tint = Palette.Hex("E68B91"); if (i == 5) bars[i].Tint = Palette.Hex("7ACBA7"); if (i == 6) bars[i].Tint = Palette.Hex("87A8F5"); wide.Controls.Add(bars[i]); if (i == 7 && !saturation.Available) { bars[i].Enabled = false; LabelAt(wide, "Недоступна", x + 140, y + 20, 112, 25, 11, p.Error, false); } bars[i].ValueChanged += delegate { if (!loading && !themeBuilding) UpdateCurve(true); }; }
            liveButton = ButtonAt(wide, "", 20, 574, 536, 34, false);
            liveButton.TextAlign = ContentAlignment.MiddleLeft;
            liveButton.Click += delegate { live = !live; UpdateLiveButton(); if (live) Apply(); };
            var apply = ButtonAt(wide, "Применить", 20, 616, 260, 42, true); apply.Click += delegate { Apply(); };
            var reset = ButtonAt(wide, "Восстановить цвета", 292, 616, 264, 42, false); reset.Click += delegate { Reset(); };
            statusDot = LabelAt(this, "●", 26, 839, 19, 21, 14, p.Muted, true); status = LabelAt(this, statusText, 48, 839, compact ? 550 : 865, 22, 14, p.Muted, false);
            LabelAt(this, "Ctrl+Shift+G: применить  ·  R: сбросить  ·  M: окно (с Ctrl+Shift)", 26, 862, compact ? 578 : 890, 19, 12, p.Muted, false);
            SetValues(values, false); UpdateLiveButton(); Status(statusText, statusError); themeBuilding = false; ResumeLayout(true);
        }

        string SampleImage { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Art", "natural.jpg"); } }
        /// <summary>
        /// Creates the before/after image control under the given parent, along with its load
        /// buttons and caption. The screenshot path is kept in previewPath, so it reloads after
        /// each rebuild.
        /// </summary>
        void SetupComparison(Control parent, int x, int y, int w, int h) {
            comparison = new ImageCompare(p) { Location = new Point(x, y), Size = new Size(w, h) };
            parent.Controls.Add(comparison);
            var choose = ButtonAt(parent, "Загрузить скриншот", x, y + h + 5, w - 110, 28, false);
            choose.Click += delegate {
                using (var d = new OpenFileDialog()) {
                    d.Title = "Выберите скриншот Rust";
                    d.Filter = "Изображения (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp";
                    d.CheckFileExists = true;
                    if (d.ShowDialog(this) != DialogResult.OK) return;
                    // previewPath is set only after LoadImage succeeds, so a failed load keeps the
                    // previous image and its path.
                    try { comparison.LoadImage(d.FileName); previewPath = d.FileName; imageNote.Text = "Ваш скриншот · имитация SDR"; }
                    catch (Exception ex) { Status("Не удалось открыть изображение: " + ex.Message, true); }
                }
            };
            var sample = ButtonAt(parent, "Пример", x + w - 104, y + h + 5, 104, 28, false);
            sample.Click += delegate {
                try { comparison.LoadImage(SampleImage); previewPath = null; imageNote.Text = "Демо-иллюстрация · имитация SDR"; }
                catch (Exception ex) { Status(ex.Message, true); }
            };
            imageNote = LabelAt(parent, "Демо-иллюстрация · имитация SDR", x, y + h + 35, w, 21, 11, p.Muted, false);
            // Tries the remembered screenshot first. If that fails, the path is dropped and the
            // sample image is used. If the sample also fails, the caption asks the user to load a
            // screenshot.
            try { comparison.LoadImage(previewPath != null ? previewPath : SampleImage);
                if (previewPath != null) imageNote.Text = "Ваш скриншот · имитация SDR"; }
            catch { previewPath = null; try { comparison.LoadImage(SampleImage); } catch { imageNote.Text = "Загрузите скриншот для сравнения."; } }
        }

        void ShowPresetMenu(Control anchor, int from) {
            var menu = new ContextMenuStrip();
            // n is copied per iteration so each menu item selects its own preset.
            for (int i = from; i < presets.Length; i++) { int n = i; menu.Items.Add(presetNames[i], null, delegate { ChoosePreset(n); }); }
            menu.Closed += delegate { menu.Dispose(); }; menu.Show(anchor, new Point(0, anchor.Height));
        }

        /// <summary>
        /// Applies the preset with live updates. Index 4 is Potato, and the FPS hint shows only
        /// when live mode is off, since live mode's Apply message would otherwise replace it.
        /// </summary>
        void ChoosePreset(int n) { SetValues(presets[n], true); if (n == 4 && !live) Status("Potato выбран. Для повышения FPS откройте «Параметры графики Rust / FPS».", false); }

        void ShowGameSettings() {
            var names = new[] { "Cinematic", "Competitive", "Natural", "Vibrant", "Potato" };
            var guides = new[] {
                "Graphics Quality: High (если хватает FPS)\r\nShadow Quality: Medium / High\r\nDraw Distance: 2000–2500\r\nRender Scale: 100%\r\nWater Quality: Medium / High",
                "Graphics Quality: Low / Medium\r\nShadow Quality: Low\r\nDraw Distance: 1500–2000\r\nRender Scale: 100%\r\nMotion Blur / Depth of Field: Off",
                "Graphics Quality: Medium\r\nShadow Quality: Medium\r\nDraw Distance: 1500–2000\r\nRender Scale: 100%\r\nWater Quality: Medium",
                "Graphics Quality: Medium / High\r\nShadow Quality: Medium\r\nDraw Distance: 1500–2000\r\nRender Scale: 100%\r\nMotion Blur: Off",
                "Graphics Quality: Low\r\nShadow Quality: Low\r\nDraw Distance: 1000–1500\r\nRender Scale: 80–90% (если упираетесь в GPU)\r\nWater Quality: Low\r\nGrass / tree detail: Low\r\nMotion Blur / Depth of Field: Off"
            };
            // A modal dialog built in code and disposed when it closes. The guides array lines up
            // by index with the first five presets.
            using (var f = new Form()) {
                f.Text = "RustColor / Параметры Rust"; f.BackColor = p.Bg; f.ForeColor = p.Text; f.Font = PaintKit.Font(14, false);
                f.ClientSize = new Size(560, 400); f.StartPosition = FormStartPosition.CenterParent; f.FormBorderStyle = FormBorderStyle.FixedDialog; f.MaximizeBox = false; f.MinimizeBox = false;
                LabelAt(f, "Графика Rust / FPS", 20, 15, 520, 33, 23, p.Text, true);
                LabelAt(f, "Рекомендации для меню Options → Graphics. Не меняют файлы игры.", 20, 53, 520, 37, 13, p.Muted, false);
                var choice = new ComboBox { Location = new Point(20, 96), Size = new Size(520, 28), DropDownStyle = ComboBoxStyle.DropDownList, Font = PaintKit.Font(14, true) };
                choice.Items.AddRange(names); f.Controls.Add(choice);
                var settings = new TextBox { Location = new Point(20, 137), Size = new Size(520, 162), Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = p.Card, ForeColor = p.Text, Font = PaintKit.Font(15, false) };
                f.Controls.Add(settings);
                choice.SelectedIndexChanged += delegate { settings.Text = guides[choice.SelectedIndex]; };
                // The handler is attached first, so setting the index also fills the text box.
                // Either the active preset's guide is preselected or, when no tile preset is
                // active, Potato's.
                choice.SelectedIndex = activePreset >= 0 && activePreset < 5 ? activePreset : 4;
                LabelAt(f, "Цветовой профиль не повышает FPS. Эффект зависит от ПК, сервера и версии Rust; подберите значения вручную.", 20, 304, 520, 42, 12, p.Muted, false);
                var copy = ButtonAt(f, "Копировать список", 20, 353, 255, 36, true);
                // Clipboard errors are shown in a message box on this dialog rather than thrown.
                copy.Click += delegate { try { Clipboard.SetText(settings.Text); copy.Text = "Скопировано"; } catch (Exception ex) { MessageBox.Show(f, ex.Message); } };
                var close = ButtonAt(f, "Закрыть", 285, 353, 255, 36, false); close.Click += delegate { f.Close(); }; f.ShowDialog(this);
            }
        }

        SoftButton NavAt(Control parent, string text, string glyph, int y) { var b = ButtonAt(parent, text, 10, y, 208, 40, false); b.Glyph = glyph; b.AccessibleName = text; return b; }
        SoftButton QuickAt(string text, string detail, string glyph, int x) { var b = ButtonAt(this, text, x, 405, 228, 66, false); b.Glyph = glyph; b.Quick = true; b.Detail = detail; return b; }
        SoftPanel CardAt(int x, int y, int w, int h) { var c = new SoftPanel(p.Card) { Location = new Point(x, y), Size = new Size(w, h) }; Controls.Add(c); return c; }
        Label LabelAt(Control parent, string s, int x, int y, int w, int h, int size, Color color, bool bold) {
            var l = new Label { Text = s, Location = new Point(x, y), Size = new Size(w, h), Font = PaintKit.Font(size, bold), ForeColor = color, BackColor = parent.BackColor, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true };
            parent.Controls.Add(l); return l; }
        SoftButton ButtonAt(Control parent, string s, int x, int y, int w, int h, bool primary) { var b = new SoftButton(p, primary) { Text = s, Location = new Point(x, y), Size = new Size(w, h), BackColor = parent.BackColor }; parent.Controls.Add(b); return b; }
        /// <summary>
        /// Accepts eight values unchanged or four values padded with defaults, and throws on any
        /// other count. Example: "110,100,100,5" becomes [110,100,100,5,100,100,100,100].
        /// </summary>
        int[] Normalize(int[] a) { if (a.Length == 8) return a; if (a.Length != 4) throw new Exception("Некорректный профиль."); int[] b = (int[])defaults.Clone(); Array.Copy(a, b, 4); return b; }
        int[] Values() { int[] r = new int[bars.Length]; for (int i = 0; i < bars.Length; i++) r[i] = bars[i].Value; return r; }

        /// <summary>
        /// loading blocks the per-slider handlers, so the curve is computed once after all eight
        /// values are set, not once per slider.
        /// </summary>
        void SetValues(int[] a, bool applyLive) {
            loading = true;
            // When saturation is unavailable, the saturation slider is always set to 100, whatever
            // the input holds.
            for (int i = 0; i < bars.Length; i++) bars[i].Value = i == 7 && !saturation.Available ? 100 : a[i];
            loading = false; UpdateCurve(applyLive);
        }

        void UpdateLiveButton() { liveButton.Text = live ? "●   Автоприменение включено" : "○   Автоприменение выключено"; liveButton.Selected = live; liveButton.Invalidate(); }

        /// <summary>
        /// Runs after any slider change. It formats the value labels, rebuilds the curve, finds the
        /// active preset, updates the preview and comparison, and then either restarts the live
        /// debounce or sets a reminder.
        /// </summary>
        void UpdateCurve(bool applyLive) {
            int[] t = Values();
            // Gamma is stored as a percentage and shown as a factor. For example, 125 is shown as
            // "1.25".
            vals[0].Text = (t[0] / 100.0).ToString("0.00");
            vals[1].Text = t[1] + "%"; vals[2].Text = t[2] + "%";
            // Temperature shows "Нейтр." at 0 and a signed number otherwise. For example, 5 shows
            // "+5" and -12 shows "-12".
            vals[3].Text = t[3] == 0 ? "Нейтр." : (t[3] > 0 ? "+" : "") + t[3];
            for (int i = 4; i < 8; i++) vals[i].Text = t[i] + "%";
            curve = display.Curve(t[0], t[1], t[2], t[3], t[4], t[5], t[6]);
            activePreset = -1;
            for (int c = 0; c < presets.Length; c++) {
                bool same = true;
                // Slot 7 is ignored when saturation is unavailable. Every preset is still checked,
                // so a later match overwrites an earlier one.
                for (int i = 0; i < bars.Length; i++) if (!(i == 7 && !saturation.Available) && presets[c][i] != t[i]) same = false;
                if (presetButtons[c] != null) { presetButtons[c].Selected = same; presetButtons[c].Invalidate(); }
                if (same) activePreset = c;
            }
            activeLabel.Text = activePreset < 0 ? "Пользовательские настройки" : presetNames[activePreset];
            preview.Current = curve; preview.Invalidate();
            if (comparison != null) comparison.SetValues(t);
            // With live mode on, each change restarts the 140 ms timer, so a run of slider moves
            // ends in a single Apply.
            if (applyLive && live) { liveTimer.Stop(); liveTimer.Start(); }
            else if (applyLive) Status("Настройки изменены — нажмите «Применить».", false);
        }

        /// <summary>
        /// Keeps the text and error flag in fields so the next rebuild can show them again. The dot
        /// is accented when no error is shown and the display reports a change.
        /// </summary>
        void Status(string s, bool err) {
            statusText = s;
            statusError = err;
            status.Text = s; status.ForeColor = err ? p.Error : p.Muted; statusDot.ForeColor = err ? p.Error : (display.Changed ? p.Accent : p.Muted);
        }

        void OpenCursorStudio() { using (var f = new CursorStudio(p, cursorSettings, community)) f.ShowDialog(this); }
        /// <summary>
        /// A config chosen in the community dialog turns live mode off and loads without applying,
        /// so the user has to check it and press Apply.
        /// </summary>
        void OpenCommunity() { using (var f = new CommunityDialog(p, community, Values(), delegate(int[] v) { live = false; liveTimer.Stop(); UpdateLiveButton(); SetValues(v, false); Status("Конфиг загружен — проверьте параметры и нажмите «Применить».", false); })) f.ShowDialog(this); }

        /// <summary>
        /// Tries both resets even if the first one throws, then rethrows the first failure.
        /// </summary>
        void RestoreColors() {
            Exception first = null;
            try { saturation.Reset(); } catch (Exception ex) { first = ex; }
            try { display.Reset(); } catch (Exception ex) { if (first == null) first = ex; }
            if (first != null) throw first;
        }

        void Apply() {
            liveTimer.Stop();
            // Stops any pending debounce so a queued tick cannot run a second Apply. Saturation
            // takes slot 7 of the current values.
            try { display.Apply(curve); saturation.Apply(Values()[7]); Status("Профиль применён к экрану Windows.", false); }
            catch (Exception ex) {
                // After a failure, live mode is turned off so later slider moves do not retry.
                // Colours are then rolled back, and if the rollback also fails, both messages are
                // joined.
                live = false; UpdateLiveButton();
                try { RestoreColors(); } catch (Exception restoreError) { Status(ex.Message + " / " + restoreError.Message, true); return; }
                Status(ex.Message, true);
            }
        }

        void Reset() {
            // Turns live mode off before restoring, then loads the defaults with applyLive false
            // so nothing is reapplied.
            try { live = false; liveTimer.Stop(); UpdateLiveButton(); RestoreColors(); SetValues(defaults, false); Status("Исходные цвета восстановлены.", false); }
            catch (Exception ex) { Status(ex.Message, true); }
        }

        protected override void WndProc(ref Message m) {
            // 0x0312 is WM_HOTKEY, and WParam carries the registered id: 101 applies, 102 resets,
            // 103 minimizes a visible window or restores and activates it otherwise.
            if (m.Msg == 0x0312) { if (m.WParam.ToInt32() == 101) Apply(); if (m.WParam.ToInt32() == 102) Reset(); if (m.WParam.ToInt32() == 103) { if (Visible && WindowState != FormWindowState.Minimized) WindowState = FormWindowState.Minimized; else { Show(); WindowState = FormWindowState.Normal; Activate(); } } }
            base.WndProc(ref m);
        }
    }
}
