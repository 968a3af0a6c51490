/*
 * Builds and drives the desktop window for a simulated worm world: a header with an install
 * button, four tabs (the map with its controls, links between worlds, AI agents and memory, and
 * interface language) and a status line. Each user action becomes a named command with an argument
 * dictionary, sent through Run to habitat.Command, or becomes a direct call on habitat.Services or
 * habitat.Relay; the outcome is stored in habitat.Notice. Every read or replacement of
 * habitat.World happens under a lock on habitat.Gate. A 100 ms timer advances the habitat and
 * repaints the map, and every fifth tick UpdateView rewrites all changing text. The captions
 * dictionary maps each static control to its catalog text, so Relabel can translate everything
 * again when the language changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace WormWorld
{
    /// <summary>
    /// The main window: header, four tabs and a status line. Every command goes through
    /// habitat.Command; all visible text is Russian catalog text shown through Localizer.
    /// </summary>
    public sealed class MainForm : Form
    {
        /// <summary>
        /// Dark palette shared by every control. Accent also colors the headings, the status text,
        /// the price line and, at alpha 90, the garden squares.
        /// </summary>
        static readonly Color Back = Color.FromArgb(17, 21, 27), Card = Color.FromArgb(28, 34, 43),
            Fore = Color.FromArgb(226, 231, 236), Muted = Color.FromArgb(143, 154, 166), Accent = Color.FromArgb(104, 211, 145);
        /// <summary>
        /// Choices for the speed picker, sent as the "milliseconds" argument. The picker index maps
        /// straight into this array, so the constructor preselects an entry only when World.Speed
        /// equals one of these values exactly.
        /// </summary>
        static readonly int[] Speeds = { 50, 100, 200, 350, 700, 1500 };
        /// <summary>
        /// LanguageNames and LanguageCodes are parallel arrays. The picker shows the names, and its
        /// index selects the code at the same position, so both arrays must keep the same order and
        /// length.
        /// </summary>
        static readonly string[] LanguageNames = { "Русский", "Саха тыла", "English", "Español", "中文" };
        static readonly string[] LanguageCodes = { "ru", "sah", "en", "es", "zh" };
        /// <summary>
        /// Pixel size of one map cell. The map is GridSize × CellSize pixels square, and mouse
        /// coordinates are divided by this value to find the cell.
        /// </summary>
        const int CellSize = 26;

        readonly Habitat habitat;
        /// <summary>
        /// Catalog text for every control whose text is fixed. Relabel walks this dictionary and
        /// sets each Text through T. Dynamic labels are never added here; UpdateView rewrites them
        /// instead.
        /// </summary>
        readonly Dictionary<Control, string> captions = new Dictionary<Control, string>();
        /// <summary>
        /// A WinForms timer, so ticks run on the UI thread. Its 100 ms interval does not depend on
        /// the world speed setting.
        /// </summary>
        readonly Timer timer = new Timer { Interval = 100 };
        /// <summary>
        /// Peers that advertise migration support, kept in the same order as migrationPicker's
        /// items so that the picker index selects the matching dictionary here.
        /// </summary>
        readonly List<Dictionary<string, object>> migrationTargets = new List<Dictionary<string, object>>();
        /// <summary>
        /// First private IPv4 address found at startup, or null when there is none. It is computed
        /// once and not refreshed.
        /// </summary>
        readonly string localAddress;
        string language;
        /// <summary>
        /// Counts timer ticks so that the full text refresh runs only on every fifth tick.
        /// </summary>
        int refreshCount;
        /// <summary>
        /// Id of the worm shown in the resident panel, outlined on the map, and targeted by the
        /// worm buttons and keys; 0 means no worm. When that worm disappears, UpdateView moves the
        /// selection to the first worm.
        /// </summary>
        internal int SelectedId;
        internal readonly TabControl Tabs = new TabControl();
        internal readonly Label Status = new Label();
        internal readonly Canvas Map = new Canvas();
        internal readonly DarkPicker LanguagePicker = new DarkPicker();
        internal readonly CheckBox NetworkingBox = new CheckBox();
        readonly Canvas chart = new Canvas();
        readonly DarkPicker speedPicker = new DarkPicker(), migrationPicker = new DarkPicker();
        readonly Label resident = new Label(), residentHeading = new Label(), fund = new Label(), development = new Label(),
            psychology = new Label(), defense = new Label(), exchange = new Label(), chat = new Label(), stats = new Label(),
            address = new Label(), peers = new Label(), cloudStatus = new Label(), worldId = new Label(), apiInfo = new Label();
        readonly Button pauseButton = new Button();
        readonly TextBox pairAddress = new TextBox(), pairKey = new TextBox(), cloudUrl = new TextBox(), cloudKey = new TextBox(),
            cloudPeerId = new TextBox(), cloudPeerKey = new TextBox();

        public MainForm(Habitat habitat)
        {
            this.habitat = habitat;
            // The language is loaded before any control is built, because T and Relabel read it.
            language = LoadLanguage(habitat.DataDirectory);
            localAddress = PrivateAddress();
            // The selection starts at the first worm. The read happens under Gate because the
            // world is shared with the timer and the services.
            lock (habitat.Gate) SelectedId = habitat.World.Worms.Count > 0 ? habitat.World.Worms[0].Id : 0;
            BackColor = Back; ForeColor = Fore; Font = new Font(FontFamily.GenericSansSerif, 9f);
            ClientSize = new Size(1300, 860); StartPosition = FormStartPosition.CenterScreen;
            // The window title is registered as a caption so that Relabel also translates it.
            captions[this] = "ВАШ ЖИВОЙ МИР";

            var header = new Panel { Dock = DockStyle.Top, Height = 58, BackColor = Card };
            Caption(header, new Label { Location = new Point(14, 8), AutoSize = true, ForeColor = Muted }, "ЦИФРОВАЯ ЖИЗНЬ · МАЛЕНЬКИЙ МИР БОЛЬШИХ ИДЕЙ");
            Caption(header, new Label { Location = new Point(14, 28), AutoSize = true, Font = new Font(Font.FontFamily, 13f, FontStyle.Bold) }, "ВАШ ЖИВОЙ МИР");
            var install = AddButton(header, "Установить", delegate { InstallClicked(); });
            header.Padding = new Padding(0, 12, 14, 12); install.Dock = DockStyle.Right; install.AutoSize = false; install.Width = 150;
            // The button is disabled when the program already runs from InstallFolder. The
            // comparison uses the full base directory with the trailing separator removed and
            // ignores case, so "...\Programs\WormWorld\" matches InstallFolder.
            if (string.Equals(Path.GetFullPath(AppDomain.CurrentDomain.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar),
                    InstallFolder, StringComparison.OrdinalIgnoreCase)) { captions[install] = "Установлено"; install.Enabled = false; }
            Status.Dock = DockStyle.Bottom; Status.Height = 26; Status.BackColor = Card; Status.ForeColor = Accent;
            Status.TextAlign = ContentAlignment.MiddleLeft; Status.Padding = new Padding(10, 0, 0, 0);
            Tabs.Dock = DockStyle.Fill;
            // WinForms docks controls from the last one added to the first. The header therefore
            // takes the top and Status takes the bottom, and Tabs, added first, fills whatever
            // space remains.
            Controls.Add(Tabs); Controls.Add(Status); Controls.Add(header);

            // The world tab is added first so that it has index 0, which PlayKesha selects.
            BuildWorldTab(Page("Мир"));
            BuildLinksTab(Page("Связь миров"));
            BuildAgentsTab(Page("ИИ и память"));
            BuildInterfaceTab(Page("Интерфейс"));

            // Relabel sets every caption once all controls exist. UpdateView then fills the
            // dynamic text before the first timer tick.
            Relabel();
            UpdateView();
            timer.Tick += delegate { OnTimer(); };
            timer.Start();
        }

        /// <summary>
        /// All visible text passes through here, so it follows the current language field.
        /// </summary>
        string T(string text) { return Localizer.Translate(text, language); }

        TabPage Page(string text)
        {
            var page = new TabPage { BackColor = Back, ForeColor = Fore, AutoScroll = true };
            // The text is recorded as a caption rather than assigned directly; Relabel sets the
            // actual tab title.
            captions[page] = text; Tabs.TabPages.Add(page); return page;
        }

        TControl Caption<TControl>(Control parent, TControl control, string text) where TControl : Control
        {
            // The control comes back with its own type, so callers can keep adjusting it, for
            // example its Margin or Text.
            captions[control] = text; parent.Controls.Add(control); return control;
        }

        Button AddButton(Control parent, string text, EventHandler click)
        {
            var button = new Button { FlatStyle = FlatStyle.Flat, BackColor = Card, ForeColor = Fore, AutoSize = true, Margin = new Padding(3) };
            button.FlatAppearance.BorderColor = Muted; button.Click += click;
            return Caption(parent, button, text);
        }

        FlowLayoutPanel Column(Control parent, int x, int width)
        {
            // A top-down panel of fixed 740-pixel height that scrolls when its contents are
            // taller.
            var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, WrapContents = false, Location = new Point(x, 8),
                Size = new Size(width, 740), AutoScroll = true, BackColor = Back };
            parent.Controls.Add(flow); return flow;
        }

        FlowLayoutPanel Row(Control parent, int width)
        {
            // Wraps its children left to right up to the given width and grows in height to fit
            // them.
            var flow = new FlowLayoutPanel { FlowDirection = FlowDirection.LeftToRight, WrapContents = true, AutoSize = true,
                MaximumSize = new Size(width, 0), Margin = new Padding(0, 0, 0, 6), BackColor = Back };
            parent.Controls.Add(flow); return flow;
        }

        Label Heading(Control parent, string text)
        {
            return Caption(parent, new Label { AutoSize = true, ForeColor = Accent, Font = new Font(Font, FontStyle.Bold), Margin = new Padding(3, 10, 3, 3) }, text);
        }

        Label Note(Control parent, string text, int width)
        {
            var label = new Label { AutoSize = true, MaximumSize = new Size(width, 0), ForeColor = Muted };
            // A null text adds a label that is left out of captions, so Relabel never changes it.
            if (text == null) { parent.Controls.Add(label); return label; }
            return Caption(parent, label, text);
        }

        Label Dynamic(Control parent, Label label, int width)
        {
            // Dynamic labels are not recorded in captions. UpdateView or UpdateLinks sets their
            // text directly.
            label.AutoSize = true; label.MaximumSize = new Size(width, 0); label.ForeColor = Fore;
            parent.Controls.Add(label); return label;
        }

        TextBox Box(Control parent, string caption, TextBox box, int width)
        {
            // The caption is placed as a muted note above the box, and the box is 10 pixels
            // narrower than the column.
            Note(parent, caption, width);
            box.Width = width - 10; box.BackColor = Card; box.ForeColor = Fore; box.BorderStyle = BorderStyle.FixedSingle;
            parent.Controls.Add(box); return box;
        }

        // ----- «Мир» -----

        void BuildWorldTab(TabPage page)
        {
            Map.Location = new Point(8, 8); Map.Size = new Size(World.GridSize * CellSize, World.GridSize * CellSize);
            Map.Paint += (s, e) => PaintMap(e.Graphics);
            // The click first focuses the map so that arrow keys reach it, then turns pixels into
            // a cell by integer division, e.g. x = 80 gives 80 / 26 = cell 3.
            Map.MouseDown += (s, e) => { Map.Focus(); SelectAt(e.X / CellSize, e.Y / CellSize); };
            // The key is marked handled only when HandleKey used it.
            Map.KeyDown += (s, e) => { if (HandleKey(e.KeyCode)) e.Handled = true; };
            page.Controls.Add(Map);
            // Panel below the map holding the two key hints and the statistics line.
            var below = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, Location = new Point(8, Map.Bottom + 4), Size = new Size(Map.Width, 80), BackColor = Back };
            page.Controls.Add(below);
            Note(below, "Нажмите на червячка · имена всегда над жителями", Map.Width);
            Note(below, "Стрелки / WASD — Kesha · E — урожай · R — отдых", Map.Width);
            Dynamic(below, stats, Map.Width);

            var middle = Column(page, Map.Right + 10, 330);
            var controls = Row(middle, 320);
            // Running is read under Gate when the button is clicked, so the command toggles the
            // current state. Run then refreshes the button text through UpdateView.
            pauseButton.Click += delegate { bool running; lock (habitat.Gate) running = habitat.World.Running; Run(running ? "pause" : "resume", null); };
            pauseButton.FlatStyle = FlatStyle.Flat; pauseButton.AutoSize = true; pauseButton.BackColor = Card;
            controls.Controls.Add(pauseButton);
            AddButton(controls, "Новый мир", delegate {
                // A reset replaces the saved world, so it asks for confirmation first.
                if (MessageBox.Show(this, T("Создать новый мир? Текущее сохранение будет заменено."), T("Новый мир"), MessageBoxButtons.YesNo) == DialogResult.Yes) Run("reset", null);
            });
            Note(controls, "Скорость", 80).Margin = new Padding(3, 9, 0, 0);
            foreach (int speed in Speeds) speedPicker.Items.Add(speed.ToString(CultureInfo.InvariantCulture));
            speedPicker.Size = new Size(80, 28); speedPicker.BackColor = Card; speedPicker.ForeColor = Fore;
            // The selection is made before the handler is attached, so preselecting the current
            // speed sends no speed command at startup.
            lock (habitat.Gate) { int index = Array.IndexOf(Speeds, habitat.World.Speed); if (index >= 0) speedPicker.SelectedIndex = index; }
            speedPicker.SelectedIndexChanged += delegate { Run("speed", new Dictionary<string, object> { { "milliseconds", Speeds[speedPicker.SelectedIndex] } }); };
            controls.Controls.Add(speedPicker);
            var files = Row(middle, 320);
            // Saves directly, bypassing Run. The notice appears at the next timer refresh, within
            // five ticks.
            AddButton(files, "Сохранить", delegate { habitat.Save(); habitat.Notice = "Сохранить"; });
            AddButton(files, "Экспорт", delegate {
                using (var dialog = new SaveFileDialog { Filter = "JSON|*.json", FileName = "world.json" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) Export(dialog.FileName);
            });
            AddButton(files, "Импорт", delegate {
                using (var dialog = new OpenFileDialog { Filter = "JSON|*.json" })
                    if (dialog.ShowDialog(this) == DialogResult.OK) Import(dialog.FileName);
            });
            // Selects the human-controlled worm and moves focus to the map.
            AddButton(files, "Играть за Kesha", delegate { PlayKesha(); });

            Dynamic(middle, residentHeading, 320).ForeColor = Accent;
            Dynamic(middle, resident, 320);
            var actions = Row(middle, 320);
            // The new worm's parent is the worm selected when the button is clicked.
            AddButton(actions, "Рождение", delegate { Run("spawn", new Dictionary<string, object> { { "parentId", SelectedId } }); });
            WormButton(actions, "Дом", "build_house", 0);
            WormButton(actions, "Огород", "build_garden", 0);
            // The token trade buttons send fixed amounts; WormButton omits "amount" when it is 0.
            WormButton(actions, "Купить Ө", "buy_token", 5);
            WormButton(actions, "Продать Ө", "sell_token", 5);
            WormButton(actions, "Лечить", "treat", 0);
            WormButton(actions, "Купить К", "buy_komuskel", 10);
            WormButton(actions, "Продать К", "sell_komuskel", 10);
            WormButton(actions, "Сеанс мира", "peace_session", 0);

            Heading(middle, "Переезд жителя");
            migrationPicker.Size = new Size(300, 28); migrationPicker.BackColor = Card; migrationPicker.ForeColor = Fore;
            // The picker is captioned so it shows the prompt until an entry is chosen. Relabel
            // leaves it alone once an item is selected.
            captions[migrationPicker] = "Выберите принимающий мир";
            middle.Controls.Add(migrationPicker);
            AddButton(middle, "Начать переезд", delegate { StartMigration(); });
            Note(middle, "Возраст, опыт и родословная сохраняются. Переезд зависит от свободного места и резервов принимающего мира.", 320);

            // The middle column is 330 pixels wide plus a 10-pixel gap, so the right column starts
            // at Map.Right + 350.
            var right = Column(page, Map.Right + 350, 270);
            Heading(right, "Общий мешок харчы");
            Dynamic(right, fund, 260);
            // The treasury and the development ministry offer the same three project kinds under
            // different commands.
            ProjectButtons(right, "treasury_spend");
            Heading(right, "МИНИСТЕРСТВО РАЗВИТИЯ");
            Dynamic(right, development, 260);
            ProjectButtons(right, "ministry_spend");
            Heading(right, "МИНИСТЕРСТВО ПСИХОЛОГИИ");
            Dynamic(right, psychology, 260);
            Heading(right, "МИНИСТЕРСТВО ЗАЩИТЫ");
            Dynamic(right, defense, 260);
            AddButton(right, "Защитить мир", delegate { Run("defense_support", null); });
            Heading(right, "БИРЖА Ө / ХАРЧЫ");
            chart.Size = new Size(250, 90); chart.BackColor = Card;
            chart.Paint += (s, e) => PaintChart(e.Graphics);
            right.Controls.Add(chart);
            Dynamic(right, exchange, 260);
            Heading(right, "РАЗГОВОРЫ · 5 ЯЗЫКОВ");
            Dynamic(right, chat, 260);
        }

        void WormButton(Control parent, string text, string command, int amount)
        {
            // SelectedId is read when the button is clicked, not when it is built, because the
            // delegate reads the field.
            AddButton(parent, text, delegate {
                var args = new Dictionary<string, object> { { "wormId", SelectedId } };
                if (amount > 0) args["amount"] = amount;
                Run(command, args);
            });
        }

        void ProjectButtons(Control parent, string command)
        {
            var row = Row(parent, 260);
            AddButton(row, "Развитие территории", delegate { Run(command, new Dictionary<string, object> { { "kind", "territory" } }); });
            AddButton(row, "Украшения", delegate { Run(command, new Dictionary<string, object> { { "kind", "decoration" } }); });
            AddButton(row, "Поддержка курса Ө", delegate { Run(command, new Dictionary<string, object> { { "kind", "token_support" } }); });
        }

        /// <summary>Runs a command; its refusal is shown in the status line and the window stays.</summary>
        internal Dictionary<string, object> Run(string name, Dictionary<string, object> args)
        {
            // Only ArgumentException and InvalidOperationException count as a refusal: the message
            // goes to the status line and null is returned. Any other exception propagates. The
            // finally block refreshes the view in every case.
            try { return habitat.Command(name, args); }
            catch (Exception e) when (e is ArgumentException || e is InvalidOperationException)
            {
                habitat.Notice = "Ошибка: " + e.Message;
                return null;
            }
            finally { UpdateView(); }
        }

        void ShowResult(Dictionary<string, object> result)
        {
            // A null result means Run already put an error in the notice, which is left unchanged.
            // Otherwise the result's "status" replaces the notice.
            if (result != null && result.ContainsKey("status")) habitat.Notice = LocalServices.Str(result, "status");
            UpdateView();
        }

        void SelectAt(int x, int y)
        {
            // If several worms share the cell, the last one in the list is selected. An empty cell
            // keeps the current selection.
            lock (habitat.Gate)
                foreach (Worm worm in habitat.World.Worms)
                    if (worm.X == x && worm.Y == y) SelectedId = worm.Id;
            UpdateView();
        }

        internal void PlayKesha()
        {
            int id = 0;
            // Takes the first worm whose Controller is "human"; when there is none, id stays 0 and
            // only a notice is shown.
            lock (habitat.Gate) foreach (Worm worm in habitat.World.Worms) if (worm.Controller == "human") { id = worm.Id; break; }
            if (id == 0) { habitat.Notice = "В этом мире нет жителя под управлением человека."; UpdateView(); return; }
            SelectedId = id; habitat.Notice = "Выбран Kesha";
            // Switches to the map tab and focuses the map so that the movement keys reach
            // HandleKey right away.
            Tabs.SelectedIndex = 0; Map.Focus(); UpdateView();
        }

        /// <summary>Arrows or W/A/S/D move the selected worm one cell; E gathers, R rests.</summary>
        internal bool HandleKey(Keys key)
        {
            int dx = 0, dy = 0;
            // Each key moves along one axis only. Left/up are −1 and right/down are +1, in screen
            // coordinates where y grows downward.
            if (key == Keys.Left || key == Keys.A) dx = -1;
            else if (key == Keys.Right || key == Keys.D) dx = 1;
            else if (key == Keys.Up || key == Keys.W) dy = -1;
            else if (key == Keys.Down || key == Keys.S) dy = 1;
            else if (key == Keys.E || key == Keys.R)
            {
                // Gather and rest go out as an "action" command for the selected worm. The id is
                // not checked here, so a refusal surfaces through Run.
                Run("action", new Dictionary<string, object> { { "id", SelectedId }, { "action", key == Keys.E ? "gather" : "rest" } });
                return true;
            }
            else return false;
            int x, y;
            // The target cell is computed under Gate from the worm's current position. Bounds are
            // not checked here; a refused move reaches the status line through Run.
            lock (habitat.Gate)
            {
                Worm worm = habitat.World.Worms.Find(w => w.Id == SelectedId);
                // A missing selected worm still returns true, so the key counts as handled and
                // sends nothing.
                if (worm == null) return true;
                x = worm.X + dx; y = worm.Y + dy;
            }
            Run("move", new Dictionary<string, object> { { "id", SelectedId }, { "x", x }, { "y", y } });
            return true;
        }

        internal void StartMigration()
        {
            // Both checks stop before Run, so only the notice changes.
            if (migrationTargets.Count == 0) { habitat.Notice = "Нет подключённых миров с поддержкой миграции."; UpdateView(); return; }
            if (migrationPicker.SelectedItem == null) { habitat.Notice = "Выберите принимающий мир"; UpdateView(); return; }
            // The picker index is valid here because UpdateLinks replaces the items and
            // migrationTargets together.
            var target = migrationTargets[migrationPicker.SelectedIndex];
            // Peers tagged as cloud by UpdateLinks migrate over "internet"; every other peer
            // migrates over "lan".
            Run("migrate", new Dictionary<string, object> { { "wormId", SelectedId }, { "targetWorldId", LocalServices.Str(target, "id") },
                { "transport", LocalServices.Str(target, "transport") == "cloud" ? "internet" : "lan" } });
        }

        internal void Export(string path)
        {
            // The JSON is produced under Gate and written outside the lock. UTF8Encoding(false)
            // writes the file without a byte-order mark.
            try { string json; lock (habitat.Gate) json = habitat.World.ExportJson(); File.WriteAllText(path, json, new UTF8Encoding(false)); habitat.Notice = "Экспорт"; }
            catch (Exception e) { habitat.Notice = "Ошибка: " + e.Message; }
            UpdateView();
        }

        internal void Import(string path)
        {
            try
            {
                // The file is read and parsed outside the lock. A read or parse failure reaches
                // the catch before habitat.World is replaced, so the current world stays.
                World world = World.FromJson(File.ReadAllText(path, Encoding.UTF8));
                // The imported world takes this installation's WorldId before it becomes current.
                world.BindWorldIdentity(habitat.Services.WorldId);
                lock (habitat.Gate) habitat.World = world;
                habitat.Save(); habitat.Notice = "Импорт";
                // The selection moves to the first worm of the new world, or to 0 when the world
                // is empty.
                lock (habitat.Gate) SelectedId = world.Worms.Count > 0 ? world.Worms[0].Id : 0;
            }
            catch (Exception e) { habitat.Notice = "Ошибка: " + e.Message; }
            UpdateView();
        }

        static Color HueColor(double hue, double saturation, double value)
        {
            // Converts hue/saturation/value to RGB, with hue as a fraction of the color circle.
            // For hue 0.5, s 0.55, v 0.95: h = 3, f = 0, i = 3, p = 0.4275, q = 0.95, so r = p and
            // g = b = 0.95, giving (109, 242, 242).
            double h = hue * 6, f = h - Math.Floor(h);
            // The % 6 folds hue 1.0 (h = 6) back to sector 0.
            int i = (int)Math.Floor(h) % 6;
            double p = value * (1 - saturation), q = value * (1 - f * saturation), t = value * (1 - (1 - f) * saturation);
            double r = i == 0 || i == 5 ? value : i == 1 ? q : i == 4 ? t : p;
            double g = i == 1 || i == 2 ? value : i == 0 ? t : i == 3 ? q : p;
            double b = i == 3 || i == 4 ? value : i == 2 ? t : i == 5 ? q : p;
            return Color.FromArgb((int)(r * 255), (int)(g * 255), (int)(b * 255));
        }

        void PaintMap(Graphics g)
        {
            // Draws in layers: food cells, project outlines, gardens and houses, then worms with
            // their names on top. Gate is held for the whole paint, so the world cannot be
            // replaced partway through.
            g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
            using (var small = new Font(Font.FontFamily, 7f))
            lock (habitat.Gate)
            {
                World world = habitat.World;
                for (int y = 0; y < World.GridSize; y++)
                    for (int x = 0; x < World.GridSize; x++)
                    {
                        // Food above 20 is capped, so the cell color stays within (24, 30..130,
                        // 30..70). For example, food 4 gives (24, 50, 38).
                        int food = Math.Min(20, world.Foods[y][x]);
                        using (var brush = new SolidBrush(Color.FromArgb(24, 30 + food * 5, 30 + food * 2)))
                            g.FillRectangle(brush, x * CellSize, y * CellSize, CellSize - 1, CellSize - 1);
                    }
                foreach (PublicProject project in world.PublicProjects)
                    using (var pen = new Pen(project.Kind == "territory" ? Color.SteelBlue : Color.Gold, 2))
                        g.DrawRectangle(pen, project.X * CellSize + 3, project.Y * CellSize + 3, CellSize - 7, CellSize - 7);
                foreach (Worm worm in world.Worms)
                {
                    if (worm.Garden > 0)
                        using (var brush = new SolidBrush(Color.FromArgb(90, Accent)))
                            g.FillRectangle(brush, worm.GardenX * CellSize + 2, worm.GardenY * CellSize + 2, CellSize - 5, CellSize - 5);
                    if (worm.House > 0)
                    {
                        int hx = worm.HomeX * CellSize, hy = worm.HomeY * CellSize;
                        // A house is a roof triangle over a small rectangle inside the worm's home
                        // cell.
                        g.FillPolygon(Brushes.SandyBrown, new[] { new Point(hx + 3, hy + 12), new Point(hx + CellSize / 2, hy + 3), new Point(hx + CellSize - 4, hy + 12) });
                        g.FillRectangle(Brushes.Peru, hx + 6, hy + 12, CellSize - 12, CellSize - 15);
                    }
                }
                foreach (Worm worm in world.Worms)
                {
                    // The worm's body is an ellipse inset within its cell; the selection outline
                    // uses the same rectangle.
                    var cell = new Rectangle(worm.X * CellSize + 4, worm.Y * CellSize + 6, CellSize - 9, CellSize - 11);
                    if (worm.Rainbow)
                    {
                        Color[] colors = { Color.Red, Color.Orange, Color.Yellow, Color.LimeGreen, Color.DodgerBlue, Color.MediumPurple };
                        // Six 60° arcs, starting at 0°, 60°, and so on, close a full ring around a
                        // rainbow worm.
                        for (int i = 0; i < colors.Length; i++)
                            using (var pen = new Pen(colors[i], 2)) g.DrawArc(pen, worm.X * CellSize + 1, worm.Y * CellSize + 3, CellSize - 3, CellSize - 5, i * 60, 60);
                    }
                    using (var brush = new SolidBrush(HueColor(worm.Hue, 0.55, 0.95))) g.FillEllipse(brush, cell);
                    if (worm.Id == SelectedId) g.DrawEllipse(Pens.White, cell);
                    SizeF size = g.MeasureString(worm.Name, small);
                    // The name is centered horizontally on the cell and vertically on the cell's
                    // top edge, so it sits above the worm. On the top row, half of it falls
                    // outside the map.
                    g.DrawString(worm.Name, small, Brushes.White, worm.X * CellSize + CellSize / 2 - size.Width / 2, worm.Y * CellSize - size.Height / 2);
                }
                // An empty world shows a translated message centered on the map.
                if (world.Worms.Count == 0)
                    using (var big = new Font(Font.FontFamily, 14f, FontStyle.Bold))
                    {
                        string text = T("Мир опустел. Начните новый мир.");
                        SizeF size = g.MeasureString(text, big);
                        g.DrawString(text, big, Brushes.White, (Map.Width - size.Width) / 2, (Map.Height - size.Height) / 2);
                    }
            }
        }

        void PaintChart(Graphics g)
        {
            double[] prices;
            // The history is copied under Gate and drawn outside the lock. At least two prices are
            // needed to draw a line.
            lock (habitat.Gate) prices = habitat.World.PriceHistory.ToArray();
            if (prices.Length < 2) return;
            double min = double.MaxValue, max = double.MinValue;
            foreach (double price in prices) { min = Math.Min(min, price); max = Math.Max(max, price); }
            // A flat history is widened by ±0.5 so the scaling below never divides by zero, and
            // the line sits at mid-height.
            if (max - min < 1e-9) { max += 0.5; min -= 0.5; }
            var points = new PointF[prices.Length];
            for (int i = 0; i < prices.Length; i++)
                points[i] = new PointF(4 + i * (chart.Width - 8f) / (prices.Length - 1), chart.Height - 6 - (float)((prices[i] - min) / (max - min)) * (chart.Height - 12));
            using (var pen = new Pen(Accent, 2)) g.DrawLines(pen, points);
        }

        // ----- «Связь миров» -----

        void BuildLinksTab(TabPage page)
        {
            var lan = Column(page, 8, 620);
            Caption(lan, new Label { AutoSize = true, Font = new Font(Font.FontFamily, 13f, FontStyle.Bold) }, "Миры рядом и далеко");
            Note(lan, "Обнаружение в LAN · приглашения · обмен опытом и сообщениями", 600);
            // Checked is set before the handler is attached, so startup does not call
            // SetNetworking.
            NetworkingBox.AutoSize = true; NetworkingBox.Checked = habitat.Services.NetworkingEnabled;
            NetworkingBox.CheckedChanged += delegate { SetNetworking(NetworkingBox.Checked); };
            Caption(lan, NetworkingBox, "Разрешить связь миров и обмен памяти");
            Dynamic(lan, address, 600);
            AddButton(lan, "Копировать приглашение", delegate {
                // A LAN invitation is the address line followed by the peer token on the next
                // line.
                Copy(InvitationAddress() + Environment.NewLine + habitat.Services.PeerToken, "Адрес и ключ приглашения скопированы");
            });
            Heading(lan, "ПОДКЛЮЧИТЬ СОСЕДНИЙ МИР");
            Box(lan, "Адрес из приглашения (LAN / VPN / HTTPS)", pairAddress, 600);
            Box(lan, "Ключ приглашения второго мира", pairKey, 600);
            // Pair's returned text becomes the notice as it is.
            AddButton(lan, "Подключить мир", delegate { habitat.Notice = habitat.Services.Pair(pairAddress.Text, pairKey.Text); UpdateView(); });
            Heading(lan, "СОСЕДНИЕ МИРЫ");
            Dynamic(lan, peers, 600);
            AddButton(lan, "Обменяться памятью", delegate { ExchangeMemory(); });
            Heading(lan, "Как связать два мира");
            Note(lan, "1. Откройте приложение на каждом ПК и включите связь. Разрешите приложению доступ в частной сети Windows.", 600);
            Note(lan, "2. Скопируйте приглашение второго мира, введите его адрес и ключ. Для двустороннего обмена повторите наоборот.", 600);
            Note(lan, "3. Через интернет используйте личную VPN или свой HTTPS-адрес с проксированием на порт мира.", 600);
            Note(lan, "Каждый мир хранит собственный миллиард харчы. Память соседей сохраняется отдельно в memory\\peers.", 600);

            var cloud = Column(page, 650, 560);
            Heading(cloud, "Интернет / облако");
            // The URL is prefilled from the relay; the access key is masked.
            Box(cloud, "HTTPS-адрес сервера", cloudUrl, 540).Text = habitat.Relay.Url;
            Box(cloud, "Ключ доступа к серверу", cloudKey, 540).UseSystemPasswordChar = true;
            var buttons = Row(cloud, 540);
            AddButton(buttons, "Включить и подключить", delegate { ConfigureCloud(true); });
            AddButton(buttons, "Выключить", delegate { ConfigureCloud(false); });
            Dynamic(cloud, cloudStatus, 540);
            Dynamic(cloud, worldId, 540);
            AddButton(cloud, "Копировать облачное приглашение", delegate {
                // A cloud invitation uses the world id in place of a network address.
                Copy(habitat.Services.WorldId + Environment.NewLine + habitat.Services.PeerToken, "Приглашение скопировано");
            });
            Box(cloud, "ID соседнего мира", cloudPeerId, 540);
            Box(cloud, "Ключ приглашения соседнего мира", cloudPeerKey, 540);
            AddButton(cloud, "Подключить мир", delegate {
                ShowResult(Run("cloud_pair", new Dictionary<string, object> { { "worldId", cloudPeerId.Text }, { "key", cloudPeerKey.Text } }));
            });
        }

        void SetNetworking(bool enabled)
        {
            try
            {
                habitat.Services.SetNetworking(enabled);
                // The notice follows NetworkingEnabled after the call rather than the requested
                // value, so a request that does not take effect shows the disabled text.
                habitat.Notice = habitat.Services.NetworkingEnabled ? "Связь включена · ключ нужен для обмена" : "Связь выключена. Включите её на обоих компьютерах.";
            }
            catch (Exception e) { habitat.Notice = "Ошибка: " + e.Message; }
            UpdateView();
        }

        void ConfigureCloud(bool enabled)
        {
            ShowResult(Run("cloud_configure", new Dictionary<string, object> { { "url", cloudUrl.Text }, { "key", cloudKey.Text }, { "enabled", enabled } }));
        }

        void ExchangeMemory()
        {
            string result = habitat.Services.ExchangeMemory();
            // The LAN result is always shown. With the relay enabled, both parts are translated
            // and joined; UpdateView passes the notice through T again.
            if (habitat.Relay.Enabled) result = T(result) + " · " + T(habitat.Relay.ExchangeMemory());
            habitat.Notice = result; UpdateView();
        }

        string InvitationAddress()
        {
            return "http://" + (localAddress ?? T("<IP этого ПК>")) + ":" + habitat.Services.PeerPort.ToString(CultureInfo.InvariantCulture);
        }

        static string PrivateAddress()
        {
            try
            {
                foreach (NetworkInterface adapter in NetworkInterface.GetAllNetworkInterfaces())
                {
                    // Only interfaces that are up and IPv4 addresses are considered.
                    if (adapter.OperationalStatus != OperationalStatus.Up) continue;
                    foreach (UnicastIPAddressInformation unicast in adapter.GetIPProperties().UnicastAddresses)
                    {
                        if (unicast.Address.AddressFamily != AddressFamily.InterNetwork) continue;
                        byte[] b = unicast.Address.GetAddressBytes();
                        if (b[0] == 10 || (b[0] == 172 && b[1] >= 16 && b[1] <= 31) || (b[0] == 192 && b[1] == 168)) return unicast.Address.ToString();
                    }
                }
            }
            catch (NetworkInformationException) { }
            // Null when no address matches or when enumerating the interfaces fails.
            return null;
        }

        void Copy(string text, string notice)
        {
            // Any clipboard failure becomes the notice instead of an exception.
            try { Clipboard.SetText(text); habitat.Notice = notice; }
            catch (Exception e) { habitat.Notice = "Ошибка: " + e.Message; }
            UpdateView();
        }

        // ----- «ИИ и память» -----

        void BuildAgentsTab(TabPage page)
        {
            var column = Column(page, 8, 760);
            Caption(column, new Label { AutoSize = true, Font = new Font(Font.FontFamily, 13f, FontStyle.Bold) }, "ИИ-агенты и память");
            Dynamic(column, apiInfo, 740);
            Note(column, "Приложение создаёт локальный API-ключ и готовые MCP-конфигурации при первом запуске.", 740);
            Note(column, "Адаптация — обучение выбору действий внутри мира. Реплики встроенных жителей — шаблонные; агент может писать свои.", 740);
            Note(column, "Ключи не входят в память, которую получают соседние миры.", 740);
            Heading(column, "API Aital и потомков");
            Note(column, "Права API наследуются потомками Aital", 740);
            Note(column, "Ключ даёт доступ только к Aital и его потомкам.", 740);
            var keys = Row(column, 740);
            // Copies the agent token; ShowAgentKeys lists the rest of the credentials.
            AddButton(keys, "Копировать ключ Aital", delegate { Copy(habitat.Services.AgentToken, "Ключ Aital скопирован"); });
            AddButton(keys, "Ключи API", delegate { ShowAgentKeys(); });
            var agents = Row(column, 740);
            // Each command line is the CLI name followed by AgentArguments for that CLI.
            AddButton(agents, "Копировать для Codex", delegate { Copy("codex " + AgentArguments("codex"), "Команда для Codex скопирована"); });
            AddButton(agents, "Копировать для Claude Code", delegate { Copy("claude " + AgentArguments("claude"), "Команда для Claude Code скопирована"); });
            AddButton(agents, "Подключить Codex", delegate { Connect("codex", "Codex"); });
            AddButton(agents, "Подключить Claude", delegate { Connect("claude", "Claude"); });
            var folders = Row(column, 740);
            AddButton(folders, "Открыть память", delegate { OpenFolder(habitat.DataDirectory); });
            AddButton(folders, "Открыть MCP-конфиги", delegate { OpenFolder(Path.Combine(habitat.DataDirectory, "agents")); });
        }

        /// <summary>
        /// Adds double quotes only when the value contains a space, e.g. C:\Program Files\x.exe is
        /// quoted while C:\Apps\x.exe stays as it is.
        /// </summary>
        static string Quote(string value) { return value.IndexOf(' ') >= 0 ? "\"" + value + "\"" : value; }

        /// <summary>The arguments that agents/connect.ps1 describes for the agent's CLI.</summary>
        internal string AgentArguments(string cli)
        {
            // The one CLI value checked here also gets "--scope user --transport stdio". Both
            // register a server named oydookh-worm that starts this executable in --mcp mode on
            // this data directory, e.g. "mcp add oydookh-worm -- C:\W\WormWorld.exe --mcp
            // --data-dir C:\Data".
            return "mcp add " + (cli == "claude" ? "--scope user --transport stdio " : "") + "oydookh-worm -- " +
                Quote(Program.Executable) + " --mcp --data-dir " + Quote(habitat.DataDirectory);
        }

        static string FindOnPath(string cli)
        {
            // With a backslash separator (Windows), tries name.cmd and then name.exe in each
            // folder; elsewhere it tries the bare name.
            string[] names = Path.DirectorySeparatorChar == '\\' ? new[] { cli + ".cmd", cli + ".exe" } : new[] { cli };
            // PATH folders are searched in order and empty entries are skipped. The first existing
            // file wins, and null is returned when there is none.
            foreach (string folder in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator))
                foreach (string name in names)
                    if (folder.Length > 0 && File.Exists(Path.Combine(folder, name))) return Path.Combine(folder, name);
            return null;
        }

        /// <summary>Adds the MCP server to the agent's CLI in the background; the outcome lands in the status line.</summary>
        internal Task Connect(string cli, string product)
        {
            // When the CLI is not on PATH, only a notice is set and an already completed task is
            // returned, so callers can always await the result.
            string executable = FindOnPath(cli);
            if (executable == null)
            {
                habitat.Notice = "Не удалось найти установленный ИИ-агент. Скопируйте команду подключения.";
                UpdateView(); return Task.FromResult(0);
            }
            habitat.Notice = "Подключение…"; UpdateView();
            string arguments = AgentArguments(cli);
            // The CLI runs on a pool thread so the window stays responsive. The notice it sets is
            // shown at the next timer refresh.
            return Task.Run(delegate {
                try
                {
                    var info = new ProcessStartInfo(executable, arguments) { UseShellExecute = false, CreateNoWindow = true,
                        RedirectStandardOutput = true, RedirectStandardError = true };
                    using (Process process = Process.Start(info))
                    {
                        // Both streams are read asynchronously before waiting, so a child that
                        // fills its output pipe cannot stall.
                        Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
                        // After 15 s the process is killed. An InvalidOperationException from
                        // Kill, raised when the process has already exited, is ignored.
                        if (!process.WaitForExit(15000))
                        {
                            try { process.Kill(); } catch (InvalidOperationException) { }
                            habitat.Notice = "Подключение не завершилось за 15 секунд"; return;
                        }
                        // The untimed wait lets redirected output finish draining once the process
                        // has exited.
                        process.WaitForExit();
                        // Exit code 0 counts as success; otherwise stdout and stderr are joined
                        // and shown.
                        habitat.Notice = process.ExitCode == 0 ? "MCP добавлен в " + product + ". Откройте новый сеанс агента."
                            : "Ошибка подключения: " + (output.Result + error.Result).Trim();
                    }
                }
                catch (Exception e) { habitat.Notice = "Ошибка подключения: " + e.Message; }
            });
        }

        void OpenFolder(string folder)
        {
            // The folder is created first so the shell can always open it. UseShellExecute opens
            // it in the system file manager. Success sets no notice.
            try { Directory.CreateDirectory(folder); Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
            catch (Exception e) { habitat.Notice = "Ошибка: " + e.Message; UpdateView(); }
        }

        void ShowAgentKeys()
        {
            // Builds two texts: the dialog shows id, name and token file, while the id, name and
            // token lines are only copied by the button and never displayed.
            var credentials = habitat.Services.AgentCredentials()["credentials"] as List<Dictionary<string, object>>;
            var list = new StringBuilder(); var tokens = new StringBuilder();
            foreach (var credential in credentials)
            {
                list.AppendLine(LocalServices.Str(credential, "id") + " · " + LocalServices.Str(credential, "name") + " · " + LocalServices.Str(credential, "tokenFile"));
                tokens.AppendLine(LocalServices.Str(credential, "id") + " " + LocalServices.Str(credential, "name") + " " + LocalServices.Str(credential, "token"));
            }
            // The dialog is modal and disposed when it closes.
            using (var dialog = new Form { Text = T("Ключи API"), ClientSize = new Size(640, 300), BackColor = Back, ForeColor = Fore, StartPosition = FormStartPosition.CenterParent })
            {
                var box = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, Text = list.ToString(), Dock = DockStyle.Fill, BackColor = Card, ForeColor = Fore };
                var copy = new Button { Text = T("Копировать"), Dock = DockStyle.Bottom, Height = 32, FlatStyle = FlatStyle.Flat };
                // Copying sets the main window's notice and refreshes it while the dialog stays
                // open.
                copy.Click += delegate { Copy(tokens.ToString(), "Ключ Aital и потомков скопирован"); };
                dialog.Controls.Add(box); dialog.Controls.Add(copy);
                dialog.ShowDialog(this);
            }
        }

        // ----- «Интерфейс» -----

        void BuildInterfaceTab(TabPage page)
        {
            var column = Column(page, 8, 500);
            Heading(column, "Язык интерфейса");
            foreach (string name in LanguageNames) LanguagePicker.Items.Add(name);
            LanguagePicker.Size = new Size(200, 30); LanguagePicker.BackColor = Card; LanguagePicker.ForeColor = Fore;
            // An unknown code gives index −1, which Math.Max turns into the first entry. The
            // selection is made before the handler is attached, so startup does not save the
            // language.
            LanguagePicker.SelectedIndex = Math.Max(0, Array.IndexOf(LanguageCodes, language));
            LanguagePicker.SelectedIndexChanged += delegate { SetLanguage(LanguageCodes[LanguagePicker.SelectedIndex]); };
            column.Controls.Add(LanguagePicker);
        }

        public static string LoadLanguage(string dataDir)
        {
            try
            {
                // The code is trimmed and accepted only if Localizer.Languages contains it.
                string code = File.ReadAllText(Path.Combine(dataDir, "language.txt")).Trim();
                if (Array.IndexOf(Localizer.Languages, code) >= 0) return code;
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
            // A missing or unreadable file, or an unknown code, falls back to "ru".
            return "ru";
        }

        void SetLanguage(string code)
        {
            // The language switches even when saving fails; only the notice tells that the choice
            // was not stored.
            language = code;
            try { File.WriteAllText(Path.Combine(habitat.DataDirectory, "language.txt"), code); }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) { habitat.Notice = "Язык изменён; настройка не сохранена на диске."; }
            Relabel(); UpdateView();
        }

        void Relabel()
        {
            foreach (KeyValuePair<Control, string> caption in captions)
                if (caption.Key != migrationPicker || migrationPicker.SelectedItem == null)
                    // Tabs, buttons and labels read '&' as a mnemonic prefix ("AI & memory").
                    caption.Key.Text = caption.Key is Form ? T(caption.Value) : T(caption.Value).Replace("&", "&&");
        }

        // ----- «Установить» -----

        public static string InstallFolder
        {
            // Per-user install location under LocalApplicationData\Programs\WormWorld.
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "WormWorld"); }
        }

        /// <summary>Copies every file of the running program's folder into target; null on success, else the error text.</summary>
        internal static string Install(string target)
        {
            try
            {
                // Only top-level files are copied, overwriting existing ones. The first failure
                // stops the copy, and files already copied stay in place.
                Directory.CreateDirectory(target);
                foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory))
                    File.Copy(file, Path.Combine(target, Path.GetFileName(file)), true);
                return null;
            }
            catch (Exception e) { return "Установка: " + e.Message; }
        }

        void InstallClicked()
        {
            // Install returns null on success or the error text otherwise.
            string target = InstallFolder, error = Install(target);
            if (error != null) { MessageBox.Show(this, T(error), T("Установка не завершена")); return; }
            MessageBox.Show(this, T("Установлено в:") + Environment.NewLine + target + Environment.NewLine + Environment.NewLine +
                T("После закрытия этого сообщения откроется установленный мир."), T("Установлено"));
            try
            {
                // The timer stops so no Advance runs during the handover. The world is saved and
                // Program.ReleaseLock is called before the installed copy starts on the same data
                // directory.
                timer.Stop(); habitat.Save(); Program.ReleaseLock();
                Process.Start(new ProcessStartInfo(Path.Combine(target, "WormWorld.exe"), "--data-dir " + Quote(habitat.DataDirectory)) { UseShellExecute = false });
                // The window closes only after the new process has started.
                Close();
            }
            catch (Exception e)
            {
                MessageBox.Show(this, T("Установка: ") + T(e.Message), T("Установка не завершена"));
                // If the handover fails, the timer restarts and this window keeps running.
                timer.Start();
            }
        }

        // ----- refresh -----

        void OnTimer()
        {
            // A failing Advance becomes the notice instead of stopping the timer.
            try { habitat.Advance(); }
            catch (Exception e) { habitat.Notice = "Ошибка: " + e.Message; }
            Map.Invalidate();
            // The map repaints every tick (100 ms); the text refresh runs every fifth tick, about
            // every 500 ms.
            if (++refreshCount % 5 == 0) UpdateView();
        }

        /// <summary>
        /// At most two decimals with invariant culture: 3.14159 gives "3.14" and 2.0 gives "2".
        /// </summary>
        static string Number(double value) { return value.ToString("0.##", CultureInfo.InvariantCulture); }

        /// <summary>Rewrites every changing text from the world and the services.</summary>
        internal void UpdateView()
        {
            // The notice is translated on every refresh, so it follows language changes.
            Status.Text = T(habitat.Notice);
            var residentLines = new List<string>();
            // All world text is read under one lock, so every label reflects the same state.
            lock (habitat.Gate)
            {
                World world = habitat.World; Society society = world.Society;
                pauseButton.Text = T(world.Running ? "Пауза" : "Пуск");
                // If the selected worm is gone, the first worm takes its place; SelectedId keeps
                // its old value only when the world is empty.
                Worm worm = world.Worms.Find(w => w.Id == SelectedId) ?? (world.Worms.Count > 0 ? world.Worms[0] : null);
                if (worm != null) SelectedId = worm.Id;
                residentHeading.Text = T(worm != null && worm.Role == "psychologist" ? "ЖИТЕЛЬ · ПСИХОЛОГ" : "ЖИТЕЛЬ");
                if (worm != null)
                {
                    // Age in days since birth, clamped at 0. Born 36 hours ago gives 1.5, and
                    // Math.Floor shows 1.
                    double days = Math.Max(0, (DateTime.UtcNow.Ticks - worm.BornUtcTicks) / (double)TimeSpan.TicksPerDay);
                    residentLines.Add(worm.Name);
                    // Other gender values add no line.
                    if (worm.Gender == "female" || worm.Gender == "male") residentLines.Add(T(worm.Gender == "female" ? "Женщина · розовый" : "Мужчина · синий"));
                    if (worm.Rainbow) residentLines.Add(T("Радужный · ЛГБТ"));
                    // "none" has its own text; any preference other than female or male reads as
                    // "any partner".
                    residentLines.Add(T(worm.PartnerPreference == "none" ? "Убеждённый холостяк" : "Предпочтение: " +
                        (worm.PartnerPreference == "female" ? "женщины" : worm.PartnerPreference == "male" ? "мужчины" : "любой партнёр")));
                    residentLines.Add(T("Роль: " + (worm.Role == "psychologist" ? "психолог" : "работник")));
                    residentLines.Add(T("Возраст " + Number(Math.Floor(days)) + "/30 дней · здоровье " + Number(worm.Health)));
                    residentLines.Add(T("Энергия") + " " + Number(worm.Energy));
                    residentLines.Add(T("Дом " + worm.House + " · огород " + worm.Garden + " · урожай " + worm.Food));
                    residentLines.Add(T(worm.Balance + " харчы") + " · Ө " + worm.Tokens + " · Көмүскэл " + worm.DefenseTokens);
                    residentLines.Add(T("Стресс") + " " + Number(worm.Stress));
                    // The neighbor suffix is added when World.SameWorld says the worm came from
                    // another world. The agent name is appended outside T, so it is never
                    // translated.
                    residentLines.Add(T((worm.Controller == "agent" ? "Управление: ИИ-агент" : worm.Controller == "human" ? "Управление: человек" : "Автономный житель") +
                        (World.SameWorld(worm.OriginWorldId, world.WorldId) ? "" : " · сосед")) + (worm.Controller == "agent" ? " · " + worm.AgentName : ""));
                }
                resident.Text = string.Join(Environment.NewLine, residentLines);
                fund.Text = string.Join(Environment.NewLine, new[] {
                    T("Пенсионный фонд") + " " + world.PensionFund + T(" харчы"), T("Налог: 25% от выручки"),
                    T("Налоги") + " " + world.TaxCollected + " · " + T("Пенсии") + " " + world.PensionsPaid + " · " + T("Лечение") + " " + world.MedicalTreatments });
                development.Text = string.Join(Environment.NewLine, new[] {
                    T("Баланс: ") + world.MinistryBalance + " · " + T("Ожидает финансирования") + " " + world.MinistryDue, T("Бюджет: 57 000 харчы в день") });
                psychology.Text = string.Join(Environment.NewLine, new[] {
                    T("Баланс: ") + society.MentalBalance, T("Бюджет: 38 000 харчы в день"), T("Сеансы: ") + society.PeaceSessions });
                defense.Text = string.Join(Environment.NewLine, new[] {
                    T("Баланс: ") + society.DefenseBalance + " · " + T("Угроза") + " " + Number(society.ThreatLevel),
                    T("Бюджет: 10 000–800 000 харчы в день"), T("Защитных событий: ") + society.ProtectionEvents });
                exchange.Text = string.Join(Environment.NewLine, new[] {
                    T("Курс Ө") + " " + world.TokenPrice.ToString("0.0000", CultureInfo.InvariantCulture) + " · Көмүскэл " +
                        society.KomuskelPrice.ToString("0.0000", CultureInfo.InvariantCulture), T("Всего: 1 000 000 000 харчы") });
                var lines = new List<string>();
                // Newest message first, at most eight. With 20 messages, i runs from 19 down to
                // 12.
                for (int i = world.Messages.Count - 1; i >= Math.Max(0, world.Messages.Count - 8); i--)
                {
                    ChatMessage message = world.Messages[i];
                    lines.Add(message.Speaker + " [" + message.Language + (message.External ? " · " + message.Transport : "") + "]: " + message.Text);
                }
                chat.Text = lines.Count == 0 ? T("Червячки скоро начнут общаться…") : string.Join(Environment.NewLine, lines);
                int generation = 0;
                // The highest generation among living worms, or 0 when there are none.
                foreach (Worm w in world.Worms) generation = Math.Max(generation, w.Generation);
                stats.Text = T(world.Worms.Count + " жителей · Поколение " + generation + " · Рождений " + world.Births +
                    " · Сделок " + world.Trades + " · Шаг " + world.Ticks);
            }
            // UpdateLinks reads only the services and the relay, so it runs after the lock is
            // released.
            UpdateLinks();
            chart.Invalidate(); Map.Invalidate();
        }

        void UpdateLinks()
        {
            LocalServices services = habitat.Services;
            address.Text = T("Ваш адрес: ") + InvitationAddress();
            var lanPeers = services.GetPeers(); var cloudPeers = habitat.Relay.GetPeers();
            var lines = new List<string>();
            foreach (var peer in lanPeers)
            {
                string name = LocalServices.Str(peer, "name");
                // LAN peers show their name, or their id when the name is empty, then the address
                // and the translated status.
                lines.Add((name.Length > 0 ? name : LocalServices.Str(peer, "id")) + " · " + LocalServices.Str(peer, "address") + " · " + T(LocalServices.Str(peer, "status")));
            }
            foreach (var peer in cloudPeers) lines.Add(LocalServices.Str(peer, "id") + " · " + T("Интернет / облако"));
            peers.Text = lines.Count == 0 ? T("Запустите вторую копию и включите связь.") : string.Join(Environment.NewLine, lines);
            cloudStatus.Text = T(habitat.Relay.Status);
            worldId.Text = T("Ваш ID: ") + services.WorldId;
            apiInfo.Text = string.Join(Environment.NewLine, new[] {
                T("Локальный API: ") + services.Endpoint, T("Авторизация: Bearer <ключ из api-token.txt>"),
                T("MCP: это же приложение в режиме --mcp. Окно мира должно быть открыто."),
                T("Конфиги: ") + Path.Combine(habitat.DataDirectory, "agents"), T("Память: ") + habitat.DataDirectory });

            var targets = new List<Dictionary<string, object>>();
            // LAN peers come first, then cloud peers. Cloud entries are tagged with transport
            // "cloud" in the dictionaries GetPeers returned; StartMigration reads that tag.
            foreach (var peer in lanPeers) if (LocalServices.Obj(peer, "state").ContainsKey("migrationProtocol")) targets.Add(peer);
            foreach (var peer in cloudPeers)
                if (LocalServices.Obj(peer, "state").ContainsKey("migrationProtocol")) { peer["transport"] = "cloud"; targets.Add(peer); }
            var ids = new List<string>(); foreach (var target in targets) ids.Add(LocalServices.Str(target, "id"));
            var known = new List<string>(); foreach (var target in migrationTargets) known.Add(LocalServices.Str(target, "id"));
            // The picker is rebuilt only when the ordered id list changes (e.g. "a,b" against
            // "a,b" returns here), so a selection survives the refreshes every half second.
            if (string.Join(",", ids) == string.Join(",", known)) return;
            migrationTargets.Clear(); migrationTargets.AddRange(targets);
            migrationPicker.Items.Clear();
            foreach (var target in targets)
            {
                string name = LocalServices.Str(target, "name");
                migrationPicker.Items.Add((name.Length > 0 ? name + " · " : "") + LocalServices.Str(target, "id"));
            }
            // After a rebuild, no item is selected and the picker shows the prompt again.
            migrationPicker.Text = T("Выберите принимающий мир");
        }

        protected override void Dispose(bool disposing)
        {
            // The timer is disposed together with the form.
            if (disposing) timer.Dispose();
            base.Dispose(disposing);
        }

        /// <summary>A double-buffered surface that takes keyboard focus and the arrow keys.</summary>
        internal sealed class Canvas : Panel
        {
            /// <summary>
            /// DoubleBuffered stops flicker on the repaint every tick. Selectable and TabStop let
            /// the canvas take keyboard focus.
            /// </summary>
            public Canvas() { DoubleBuffered = true; SetStyle(ControlStyles.Selectable, true); TabStop = true; }
            protected override bool IsInputKey(Keys keyData)
            {
                // Modifiers are stripped, and the arrow keys count as input so KeyDown receives
                // them instead of focus navigation.
                Keys key = keyData & Keys.KeyCode;
                return key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down || base.IsInputKey(keyData);
            }
        }
    }
}
