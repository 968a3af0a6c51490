/*
 * Entry point that picks one of three modes, a self-test, the stdin/stdout MCP bridge or the
 * windowed world, all tied to one data directory. The window mode takes an exclusive file lock in
 * that directory before building the habitat, so only one window serves a directory. MCP mode
 * skips the lock and runs alongside an open window. The lock stream stays in a static field until
 * the form closes or startup fails.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace WormWorld
{
    public static class Program
    {
        /// <summary>
        /// Held open for the life of the window; disposing it releases both the share mode and the
        /// byte lock.
        /// </summary>
        private static FileStream windowLock;

        /// <summary>Full path of the running WormWorld.exe, written into the agents' MCP configs.</summary>
        public static string Executable { get { return Path.GetFullPath(typeof(Program).Assembly.Location); } }

        /// <summary>
        /// Used when --data-dir is not given; resolves per user under local application data.
        /// </summary>
        public static string DefaultDataDirectory
        {
            get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WormWorld", "memory"); }
        }

        [STAThread]
        public static int Main(string[] args)
        {
            string dataDir = DefaultDataDirectory;
            bool selfTest = false, mcp = false;
            for (int i = 0; i < args.Length; i++)
            {
                // --data-dir takes the next argument and is ignored if it comes last. Unknown
                // arguments are ignored, and a later --data-dir overrides an earlier one.
                if (args[i] == "--data-dir" && i + 1 < args.Length) dataDir = args[++i];
                else if (args[i] == "--self-test") selfTest = true;
                else if (args[i] == "--mcp") mcp = true;
            }
            // Made absolute so the lock file and the commands copied into agent configs use the
            // same full path.
            dataDir = Path.GetFullPath(dataDir);
            // Self-test ignores the data directory and exits before it is created; exit code 1
            // means it threw an exception.
            if (selfTest)
            {
                try { Console.WriteLine(World.SelfTest()); return 0; }
                catch (Exception e) { Console.WriteLine(e); return 1; }
            }
            Directory.CreateDirectory(dataDir);
            // MCP mode returns before any lock is taken.
            if (mcp) return McpServer.Run(dataDir);

            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // The language is read before the lock is taken, so the "already open" message can be
            // shown translated.
            string language = MainForm.LoadLanguage(dataDir);
            // Taken before Habitat is constructed, so a second window stops here.
            windowLock = LockDataDirectory(dataDir);
            if (windowLock == null)
            {
                MessageBox.Show(Localizer.Translate("Этот мир уже открыт. Используйте существующее окно.", language), "WormWorld");
                return 1;
            }
            Habitat habitat = null;
            try
            {
                habitat = new Habitat(dataDir);
                habitat.Start();
            }
            catch (Exception e)
            {
                MessageBox.Show(Localizer.Translate("Ошибка: ", language) + Localizer.Translate(e.Message, language), "WormWorld");
                // habitat is null only if its constructor threw. Otherwise it was built, Start
                // then failed, and it is disposed before the lock is released.
                if (habitat != null) habitat.Dispose();
                ReleaseLock();
                return 1;
            }
            try { Application.Run(new MainForm(habitat)); }
            finally { habitat.Dispose(); ReleaseLock(); }
            return 0;
        }

        /// <summary>
        /// Opens DIR/window.lock exclusively and locks its first byte, or returns null when another
        /// window holds it. The share mode refuses a second open in this process; the byte lock is
        /// what other processes see under Mono.
        /// </summary>
        public static FileStream LockDataDirectory(string dataDir)
        {
            FileStream stream = null;
            try
            {
                stream = new FileStream(Path.Combine(dataDir, "window.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                stream.Lock(0, 1);
                return stream;
            }
            catch (IOException)
            {
                // Disposing the stream when Lock fails closes the file, so it is not left held
                // without a lock.
                if (stream != null) stream.Dispose();
                return null;
            }
        }

        public static void ReleaseLock()
        {
            // Clears the field, so a second call does nothing.
            if (windowLock != null) { windowLock.Dispose(); windowLock = null; }
        }
    }
}
