/*
 * Exercises the window end to end through TestWindow: each test starts a fresh world in its own
 * temp folder, acts through button captions, map and key events or Habitat commands, and then
 * checks world fields, files in the folder or the status text. Most assertions compare exact
 * Russian captions and messages, so changing interface text means changing these strings too. The
 * self-test case runs Program.Main directly and captures what it prints.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Xunit;

namespace WormWorld.Tests
{
    public class WindowTests
    {
        [Fact]
        public void SelfTestModePrintsPassAndExitsZero()
        {
            // Console.Out is shared by the whole process; the finally restores it even when Main
            // throws, so later output is not swallowed by this writer.
            TextWriter previous = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);
            try { Assert.Equal(0, Program.Main(new[] { "--self-test" })); }
            finally { Console.SetOut(previous); }
            Assert.StartsWith("PASS", output.ToString());
        }

        [Fact]
        public void StartedWindowWritesWorldConnectionAndAgentConfigs()
        {
            using (var window = new TestWindow())
            {
                Assert.True(File.Exists(Path.Combine(window.Dir, "world.json")));
                Assert.Contains(window.Habitat.Services.Endpoint, File.ReadAllText(Path.Combine(window.Dir, "connection.json")));
                // The path is stored in JSON with its backslashes escaped, so each one is doubled
                // before searching; for example C:\a becomes C:\\a.
                Assert.Contains(Program.Executable.Replace("\\", "\\\\"), File.ReadAllText(Path.Combine(window.Dir, "agents", "claude-mcp.json")));
                // ConvertAll keeps list order, so this checks the four starting worms and their
                // order.
                Assert.Equal(new[] { "Күн 1", "Миша 2", "Aital", "Kesha" }, window.Habitat.World.Worms.ConvertAll(w => w.Name));
            }
        }

        [Fact]
        public void SecondWindowOnTheSameFolderIsRefused()
        {
            string dir = TestWindow.NewDir();
            Directory.CreateDirectory(dir);
            using (var first = Program.LockDataDirectory(dir))
            {
                Assert.NotNull(first);
                // While the first lock is held, a second attempt on the same folder returns null
                // instead of a lock.
                Assert.Null(Program.LockDataDirectory(dir));
            }
            // Succeeds once the first lock has been disposed, which shows that disposing releases
            // the folder.
            using (var again = Program.LockDataDirectory(dir)) Assert.NotNull(again);
        }

        [Fact]
        public void CorruptSaveIsSetAsideAndAFreshWorldStarts()
        {
            string dir = TestWindow.NewDir();
            Directory.CreateDirectory(dir);
            // Invalid JSON is written before start; the world must move it aside into exactly one
            // world-unreadable-*.json file and start with the default four worms.
            File.WriteAllText(Path.Combine(dir, "world.json"), "{ not json");
            using (var window = new TestWindow(dir))
            {
                Assert.Single(Directory.GetFiles(dir, "world-unreadable-*.json"));
                Assert.Equal(4, window.Habitat.World.Worms.Count);
                Assert.Equal("Повреждённое сохранение сохранено отдельно", window.Habitat.Notice);
            }
        }

        [Fact]
        public void LanguageSwitchRelabelsTheWindowAndIsKept()
        {
            using (var window = new TestWindow())
            {
                // Index 2 of the picker is taken to be English; the change is saved in the data
                // folder, where LoadLanguage reads back "en".
                window.Form.LanguagePicker.SelectedIndex = 2; // English
                Assert.Equal("World", window.Form.Tabs.TabPages[0].Text);
                var cyrillic = new Regex("[А-Яа-яЁё]");
                foreach (Control control in All(window.Form))
                    if (control is ButtonBase || control is TabPage) Assert.False(cyrillic.IsMatch(control.Text), control.Text);
                Assert.Equal("en", MainForm.LoadLanguage(window.Dir));
            }
        }

        /// <summary>
        /// Yields every descendant in pre-order, each parent before its children.
        /// </summary>
        static IEnumerable<Control> All(Control parent)
        {
            foreach (Control child in parent.Controls)
            {
                yield return child;
                foreach (Control inner in All(child)) yield return inner;
            }
        }

        [Fact]
        public void MapClickSelectsTheResidentAndHouseBuildsForIt()
        {
            using (var window = new TestWindow())
            {
                Worm misha = window.Worm(2);
                // Side of one cell in pixels; aiming at X*cell + cell/2 hits the cell's centre,
                // e.g. a width of 600 with GridSize 20 gives cell 30, and X 3 is clicked at 105.
                int cell = window.Form.Map.Width / World.GridSize;
                var click = new MouseEventArgs(MouseButtons.Left, 1, misha.X * cell + cell / 2, misha.Y * cell + cell / 2, 0);
                TestWindow.Raise(window.Form.Map, "OnMouseDown", click);
                Assert.Equal(2, window.Form.SelectedId);
                // The detail label starts with the worm's name and a line break.
                Assert.Contains(All(window.Form), c => c is Label && c.Text.StartsWith("Миша 2" + Environment.NewLine));
                window.Click("Дом");
                // The house goes to the selected worm 2, and worm 1 is left without one.
                Assert.Equal(1, misha.House);
                Assert.Equal(0, window.Worm(1).House);
            }
        }

        [Fact]
        public void BirthAddsChildrenAndABachelorsRefusalStaysInTheStatus()
        {
            using (var window = new TestWindow())
            {
                window.Click("Рождение");
                Assert.True(window.Habitat.World.Births > 0);
                Assert.True(window.Habitat.World.Worms.Count > 4);
            }
            using (var window = new TestWindow())
            {
                // With worm 1 refusing partners no pair qualifies, so no birth happens and the
                // refusal stays in Status.
                window.Worm(1).PartnerPreference = "none";
                window.Click("Рождение");
                Assert.Equal(0, window.Habitat.World.Births);
                Assert.Equal("Ошибка: Нужна соседняя взрослая совместимая пара без недавних родов, энергия и свободное место.", window.Form.Status.Text);
            }
        }

        [Fact]
        public void PauseStopsTicksAndTheButtonOffersStart()
        {
            using (var window = new TestWindow())
            {
                window.Click("Пауза");
                long ticks = window.Habitat.World.Ticks;
                // Setting LastTick an hour back makes Advance see elapsed time; paused it adds
                // nothing, running it adds exactly one tick for the whole hour.
                window.Habitat.LastTick = DateTime.UtcNow.AddHours(-1);
                window.Habitat.Advance();
                Assert.Equal(ticks, window.Habitat.World.Ticks);
                window.Click("Пуск");
                window.Habitat.LastTick = DateTime.UtcNow.AddHours(-1);
                window.Habitat.Advance();
                Assert.Equal(ticks + 1, window.Habitat.World.Ticks);
            }
        }

        [Fact]
        public void RightKeyMovesKeshaOneCell()
        {
            using (var window = new TestWindow())
            {
                window.Click("Играть за Kesha");
                Worm kesha = window.Worm(window.Form.SelectedId);
                Assert.Equal("Kesha", kesha.Name);
                int x = kesha.X;
                // HandleKey returns true for a key it handled; Right raises X by one.
                Assert.True(window.Form.HandleKey(Keys.Right));
                Assert.Equal(x + 1, kesha.X);
            }
        }

        [Fact]
        public void TreasuryProjectIsRefusedWithAnEmptyFundAndBuiltWithAFundedOne()
        {
            using (var window = new TestWindow())
            {
                World world = window.Habitat.World;
                window.Click("Развитие территории");
                Assert.StartsWith("Ошибка: ", window.Form.Status.Text);
                Assert.Equal(0, world.DevelopmentLevel);
                // Moves 1000 from Bank to PensionFund under Gate, after which the same project
                // button succeeds.
                lock (window.Habitat.Gate) { world.Bank -= 1000; world.PensionFund += 1000; }
                window.Click("Развитие территории");
                Assert.Equal(1, world.DevelopmentLevel);
                Assert.Single(world.PublicProjects);
            }
        }

        [Fact]
        public void KomuskelPurchaseAndAPeaceSessionWithoutAPsychologist()
        {
            using (var window = new TestWindow())
            {
                // Kesha is a worker in every new world; worm 1's role is drawn at random.
                window.Click("Играть за Kesha");
                window.Click("Купить К");
                // The purchase is made for the selected worker, worm 4.
                Assert.Equal(10, window.Worm(4).DefenseTokens);
                window.Click("Сеанс мира");
                Assert.Equal("Ошибка: Нужен житель-психолог.", window.Form.Status.Text);
            }
        }

        [Fact]
        public void MigrationWithoutALinkedWorldSaysSo()
        {
            using (var window = new TestWindow())
            {
                window.Click("Начать переезд");
                Assert.Equal("Нет подключённых миров с поддержкой миграции.", window.Form.Status.Text);
                // The refused migration leaves all four worms in place.
                Assert.Equal(4, window.Habitat.World.Worms.Count);
            }
        }

        [Fact]
        public void ExportThenImportKeepsTheTickCount()
        {
            using (var window = new TestWindow())
            {
                // Seven ticks from a new world, so the count restored later is exactly 7.
                window.Habitat.Command("tick", new Dictionary<string, object> { { "count", 7 } });
                string file = Path.Combine(window.Dir, "export.json");
                window.Form.Export(file);
                // Paused first, so timed ticks cannot change the count between reset and the
                // check.
                window.Click("Пауза");
                window.Habitat.Command("reset", null);
                window.Form.Import(file);
                Assert.Equal(7, window.Habitat.World.Ticks);
                // After import the world carries the running services' WorldId.
                Assert.Equal(window.Habitat.Services.WorldId, window.Habitat.World.WorldId);
                Assert.Equal("Импорт", window.Form.Status.Text);
            }
        }

        [Fact]
        public void InstallCopiesTheProgramAndReportsAnUnwritableTarget()
        {
            string target = TestWindow.NewDir();
            // Install returns null on success and an "Установка: " message on failure.
            Assert.Null(MainForm.Install(target));
            Assert.True(File.Exists(Path.Combine(target, "WormWorld.exe")));
            string blocker = Path.Combine(target, "file");
            // A plain file at this path means no folder can be created beneath it, which forces
            // the failure.
            File.WriteAllText(blocker, "");
            Assert.StartsWith("Установка: ", MainForm.Install(Path.Combine(blocker, "sub")));
        }
    }
}
