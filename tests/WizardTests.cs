/*
 * Exercises the installer wizard end to end by starting its form on a separate STA thread,
 * clicking its buttons and setting its combo box through private fields read by reflection, and
 * answering its modal dialogs from timers. Each test gets a fresh game folder under a random temp
 * folder, holding a marker exe and four original files, and the registry install-folder value
 * points at that folder. Tests check the results by reading the folder afterwards: patched files
 * against the resource files, backups under the backup folder, or an unchanged snapshot. Tests
 * share the registry value and PATH, so the assembly turns off parallel runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FiFa12DemoHA.Tests
{
    /// <summary>
    /// Drives the wizard as Program starts it, on a game folder made in a temp folder and an
    /// install folder value in a registry store of the tests' own. Run with MONO_IOMAP=all.
    /// </summary>
    public class WizardTests : IDisposable
    {
        /// <summary>
        /// The finish test expects xdg-open to receive this address, and the recorded text must
        /// equal it plus a newline.
        /// </summary>
        const string Url = "http://www.chenxing.example/translate";
        /// <summary>
        /// Resolves four folders above the test output folder; AssertPatched reads src/Resources
        /// from here and the finish test puts stubs/ on PATH from here.
        /// </summary>
        static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../.."));
        /// <summary>
        /// Originals and Backups are parallel arrays: Backups[i] is the backup file name of
        /// Originals[i], with slashes and the dot turned into underscores, so game/data0.bh becomes
        /// game_data0_bh.
        /// </summary>
        static readonly string[] Originals = { "game/data0.bh", "game/data0.big", "game/data/loc/locale.big", "game/fifasetup/fifaconfig.exe" };
        static readonly string[] Backups = { "game_data0_bh", "game_data0_big", "game_data_loc_locale_big", "game_fifasetup_fifaconfig_exe" };
        /// <summary>
        /// These two are not among the originals: an install writes them, and a restore is expected
        /// to delete them rather than put anything back.
        /// </summary>
        static readonly string[] Databases = { "game/data/db/fifa_ng_db-meta.xml", "game/data/db/fifa_ng_db.db" };
        // The six game files an install writes, each with the placeholder it must equal.
        static readonly string[][] Patched = {
            new[] { "game/data0.bh", "FIFA12_data0.bh" }, new[] { "game/data0.big", "FIFA12_data0.big" },
            new[] { "game/data/loc/locale.big", "FIFA12_locale.big" }, new[] { "game/fifasetup/fifaconfig.exe", "FIFA12_fifaconfig.exe" },
            new[] { Databases[0], "FIFA12_fifa_ng_db-meta.xml" }, new[] { Databases[1], "FIFA12_fifa_ng_db.db" } };

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own random tree.
        /// </summary>
        readonly string temp = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        readonly string game;

        static WizardTests()
        {
            // Mono keeps HKEY_LOCAL_MACHINE in this folder; it is read once, before the first use.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "registry"));
        }

        public WizardTests()
        {
            // The game folder sits one level below temp, so temp is an existing folder without the
            // game files; the prompt and browse tests use it as the wrong folder.
            game = Path.Combine(temp, "FIFA 12");
            // Each original holds text naming its own path, so game/data0.bh contains "original
            // game/data0.bh", and backups and restores can be checked by content.
            Write("game/fifa.exe", "fifa.exe");
            foreach (string original in Originals)
                Write(original, "original " + original);
            // Every test starts with the value pointing at the game folder; tests that need
            // another value overwrite it.
            SetInstallDir(game);
        }

        public void Dispose()
        {
            Directory.Delete(temp, true);
        }

        void Write(string file, string text)
        {
            // Parent folders are created first so that nested paths such as
            // game/data/loc/locale.big can be written.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(game, file)));
            File.WriteAllText(Path.Combine(game, file), text);
        }

        string Read(string file)
        {
            return File.ReadAllText(Path.Combine(game, file));
        }

        // The six files equal the patch data, and the marker exe is in place.
        void AssertPatched()
        {
            // Bytes are compared rather than text, because the patch data includes an exe and a
            // database.
            foreach (string[] file in Patched)
                Assert.Equal(File.ReadAllBytes(Path.Combine(Root, "src/Resources", file[1])), File.ReadAllBytes(Path.Combine(game, file[0])));
            Assert.True(File.Exists(Path.Combine(game, "晨星汉化/晨星汉化.exe")));
        }

        // Holds a game file open with no sharing, as the running game would.
        FileStream Lock(string file)
        {
            // While this stream lives, the wizard's own open or copy of the file fails; callers
            // wrap it in using so the lock ends before the next step.
            return new FileStream(Path.Combine(game, file), FileMode.Open, FileAccess.Read, FileShare.None);
        }

        static void SetInstallDir(string folder)
        {
            // CreateSubKey opens the key or creates it, so the very first test against a fresh
            // registry folder works too.
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\EA SPORTS\\EA SPORTS FIFA 12"))
            {
                // A null folder deletes the value, and false means a missing value is not an
                // error.
                if (folder == null)
                    key.DeleteValue("Install Dir", false);
                else
                    key.SetValue("Install Dir", folder);
            }
        }

        // Every file under the game folder with its content, to see that nothing changed.
        string Snapshot()
        {
            // Sorting by path makes two snapshots of the same tree compare equal whatever order
            // the listing returns.
            return string.Join("\n", Directory.GetFiles(game, "*", SearchOption.AllDirectories).OrderBy(f => f)
                .Select(f => f + "=" + File.ReadAllText(f)));
        }

        static T Get<T>(FiFaHAInstall form, string name)
        {
            // GetField returns null for an unknown name, so a mistyped field name makes GetValue
            // throw NullReferenceException, while a wrong T throws InvalidCastException.
            return (T)typeof(FiFaHAInstall).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        static void Click(FiFaHAInstall form, string button)
        {
            // The click handler runs synchronously, so a modal dialog it opens blocks this call
            // until an Answer timer closes that dialog.
            Get<Button>(form, button).PerformClick();
        }

        /// <summary>
        /// Runs the wizard on a thread of its own as Program does, and the steps on it once the
        /// window shows. Returns true when the steps ended the program; otherwise closes it.
        /// </summary>
        static bool Run(Action<FiFaHAInstall> steps)
        {
            // Both are written on the wizard thread and read only after Join returns, which orders
            // the writes before the reads.
            Exception error = null;
            bool ended = false;
            var thread = new Thread(() =>
            {
                var form = new FiFaHAInstall();
                // Steps run inside Shown, so the form's handles exist and the message loop is
                // already pumping, which lets Answer's timers tick inside nested dialogs.
                form.Shown += delegate
                {
                    try { steps(form); }
                    catch (Exception e) { error = e; }
                    // If a step's handler already closed and disposed the form, Run reports that;
                    // otherwise closing the form here ends Application.Run so the thread can
                    // finish.
                    ended = form.IsDisposed;
                    if (!ended) form.Close();
                };
                Application.Run(form);
            });
            // WinForms and the folder dialog need a single-threaded apartment, the same one that
            // [STAThread] gives Main.
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // A dialog nobody answers leaves the thread blocked forever; the 60-second join turns
            // that into a test failure instead.
            Assert.True(thread.Join(60000), "the wizard hung");
            if (error != null)
                throw new Exception("a step failed", error);
            return ended;
        }

        /// <summary>
        /// Answers the next modal dialog (a confirmation or the folder dialog) as a user would,
        /// from a timer that ticks while the dialog waits.
        /// </summary>
        static void Answer(Action<Form> answer)
        {
            // A WinForms timer ticks on the UI thread, including inside a dialog's nested message
            // loop, so it can reach the dialog while PerformClick is blocked.
            var timer = new System.Windows.Forms.Timer { Interval = 100 };
            timer.Tick += delegate
            {
                // Until the dialog opens, no form is modal and the tick does nothing.
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                if (dialog == null)
                    return;
                // Stopping first means one timer answers one dialog; an answer that leads to
                // another dialog arms a new Answer, as the locked-backup test does.
                timer.Stop();
                answer(dialog);
            };
            timer.Start();
        }

        static void Answer(DialogResult result)
        {
            // Setting DialogResult on a modal form closes it, and ShowDialog returns that value.
            Answer(dialog => dialog.DialogResult = result);
        }

        // Picks a folder in the folder dialog's tree, from My Computer down, and presses OK.
        static void Pick(string folder)
        {
            Answer(dialog =>
            {
                TreeView tree = dialog.Controls.OfType<TreeView>().Single();
                TreeNode node = tree.Nodes[0].Nodes.Cast<TreeNode>().Single(n => (string)n.Tag == "MyComputer://");
                while ((string)node.Tag != folder)
                {
                    node.Expand();
                    node = node.Nodes.Cast<TreeNode>().Single(n => (string)n.Tag == "/"
                        || folder.StartsWith((string)n.Tag + "/") || (string)n.Tag == folder);
                }
                tree.SelectedNode = node;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "OK").PerformClick();
            });
        }

        // The path page's 确认, then the action page with the given action and 确认, answered Yes.
        static void Install(FiFaHAInstall form, string action)
        {
            // The timer is armed before the click, because bth_HA's handler blocks in its
            // confirmation until the timer answers it.
            Click(form, "con_Dir");
            Get<ComboBox>(form, "comboBox1").SelectedItem = action;
            Answer(DialogResult.Yes);
            Click(form, "bth_HA");
        }

        [Fact]
        public void StartShowsTheRegistryFolderWithoutItsTrailingBackslash()
        {
            // A trailing backslash is appended to the registry value, and the box must show the
            // folder without it.
            SetInstallDir(game + "\\");
            Run(form =>
            {
                Assert.Equal(game, Get<TextBox>(form, "txt_Dir").Text);
                Assert.True(Get<Button>(form, "con_Dir").Enabled);
            });
        }

        [Fact]
        public void StartWithoutAGameFolderInTheRegistryShowsThePrompt()
        {
            // Both a missing value and an existing folder with no game files must give the prompt
            // and leave con_Dir disabled.
            foreach (string folder in new[] { null, temp })
            {
                SetInstallDir(folder);
                Run(form =>
                {
                    Assert.Equal("请选择FIFA12的安装目录！", Get<TextBox>(form, "txt_Dir").Text);
                    Assert.False(Get<Button>(form, "con_Dir").Enabled);
                });
            }
        }

        [Fact]
        public void BrowseFillsTheBoxWithAPickedGameFolder()
        {
            SetInstallDir(null);
            Run(form =>
            {
                // Pick is armed before btn_Dir, whose folder dialog blocks the click until the
                // pick presses OK.
                Pick(game);
                Click(form, "btn_Dir");
                Assert.Equal(game, Get<TextBox>(form, "txt_Dir").Text);
                Assert.True(Get<Button>(form, "con_Dir").Enabled);
            });
        }

        [Fact]
        public void BrowseToAnotherFolderOrCancelShowsNotInstalled()
        {
            Run(form =>
            {
                // Picking temp, which exists but lacks the game files, and cancelling the dialog
                // must both give the not-installed text.
                Pick(temp);
                Click(form, "btn_Dir");
                Assert.Equal("你没有正确安装FIFA12！", Get<TextBox>(form, "txt_Dir").Text);
                Assert.False(Get<Button>(form, "con_Dir").Enabled);
            });
            Run(form =>
            {
                Answer(DialogResult.Cancel);
                Click(form, "btn_Dir");
                Assert.Equal("你没有正确安装FIFA12！", Get<TextBox>(form, "txt_Dir").Text);
                Assert.False(Get<Button>(form, "con_Dir").Enabled);
            });
        }

        [Fact]
        public void ConfirmOffersTheTwoInstallActions()
        {
            Run(form =>
            {
                Click(form, "con_Dir");
                ComboBox actions = Get<ComboBox>(form, "comboBox1");
                Assert.True(Get<Panel>(form, "FIFA12SeP").Visible);
                // Before any backup exists, exactly two actions are offered, and the first is
                // selected.
                Assert.Equal(new object[] { "汉化并备份", "汉化不备份" }, actions.Items.Cast<object>());
                Assert.Equal("汉化并备份", actions.Text);
            });
        }

        [Fact]
        public void InstallWithBackupKeepsTheOriginalsAndWritesThePatch()
        {
            // A backup that fails (the game holds a file open) ends the program before any game
            // file is written.
            using (Lock(Originals[1]))
            {
                Assert.True(Run(form =>
                {
                    Click(form, "con_Dir");
                    // The first answer says Yes to the confirmation and arms a second answer,
                    // which closes the dialog the failing backup opens with OK.
                    Answer(dialog => { dialog.DialogResult = DialogResult.Yes; Answer(DialogResult.OK); });
                    Click(form, "bth_HA");
                }));
            }
            foreach (string original in Originals)
                Assert.Equal("original " + original, Read(original));
            Run(form =>
            {
                Install(form, "汉化并备份");
                Assert.True(Get<Panel>(form, "FIFA12FiP").Visible);
                // The finish page leaves the progress bar at 80.
                Assert.Equal(80, Get<ProgressBar>(form, "pb_In").Value);
            });
            for (int i = 0; i < Originals.Length; i++)
                Assert.Equal("original " + Originals[i], Read("晨星汉化/备份/" + Backups[i]));
            AssertPatched();
        }

        [Fact]
        public void InstallWithoutBackupLeavesOnlyTheInstallActions()
        {
            // An install without backup must leave no backup folder, so the next run still offers
            // only the two install actions and no restore.
            Run(form => Install(form, "汉化不备份"));
            AssertPatched();
            Assert.False(Directory.Exists(Path.Combine(game, "晨星汉化/备份")));
            Run(form =>
            {
                Click(form, "con_Dir");
                Assert.Equal(new object[] { "汉化并备份", "汉化不备份" }, Get<ComboBox>(form, "comboBox1").Items.Cast<object>());
            });
        }

        [Fact]
        public void RestoreAfterABackupPutsTheOriginalsBack()
        {
            // A second install with backup keeps the first one's originals.
            Run(form => Install(form, "汉化并备份"));
            Run(form => Install(form, "汉化并备份"));
            // A restore that can't write a game file (the game holds it open) keeps its backup.
            using (Lock(Originals[1]))
                Run(form => Install(form, "还原原文件"));
            // Index 1 pairs data0.big with game_data0_big, which still holds the original text
            // after the failed restore.
            Assert.Equal("original " + Originals[1], Read("晨星汉化/备份/" + Backups[1]));
            Run(form =>
            {
                Click(form, "con_Dir");
                ComboBox actions = Get<ComboBox>(form, "comboBox1");
                // With a backup present, the list gains the restore action and selects it by
                // default; this unlocked restore then succeeds.
                Assert.Equal(new object[] { "汉化并备份", "汉化不备份", "还原原文件" }, actions.Items.Cast<object>());
                Assert.Equal("还原原文件", actions.Text);
                Answer(DialogResult.Yes);
                Click(form, "bth_HA");
                Assert.True(Get<Panel>(form, "FIFA12FiP").Visible);
            });
            // A restore puts each original back, deletes the two database files an install adds,
            // and removes the backup folder.
            foreach (string original in Originals)
                Assert.Equal("original " + original, Read(original));
            Assert.False(File.Exists(Path.Combine(game, Databases[0])) || File.Exists(Path.Combine(game, Databases[1])));
            Assert.False(Directory.Exists(Path.Combine(game, "晨星汉化/备份")));
        }

        [Fact]
        public void BackupPassesOverAMissingOriginal()
        {
            // With locale.big gone, only three originals remain; the backup must skip the missing
            // one rather than fail, and the restore still removes the backup folder.
            File.Delete(Path.Combine(game, Originals[2]));
            Run(form => Install(form, "汉化并备份"));
            Assert.Equal(Backups.Length - 1, Directory.GetFiles(Path.Combine(game, "晨星汉化/备份")).Length);
            Assert.False(File.Exists(Path.Combine(game, "晨星汉化/备份", Backups[2])));
            Run(form => Install(form, "还原原文件"));
            Assert.Equal("original " + Originals[0], Read(Originals[0]));
            Assert.False(Directory.Exists(Path.Combine(game, "晨星汉化/备份")));
        }

        [Fact]
        public void CancelOnThePathPageEndsTheProgram()
        {
            // The snapshot includes file contents, so it shows that cancel on the first page
            // writes nothing at all.
            string before = Snapshot();
            Assert.True(Run(form => Click(form, "Can_Dir")));
            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public void CancelOnTheActionPageOrNoToAConfirmationEndsTheProgram()
        {
            // An install runs first so that the restore action is offered to the later runs.
            Run(form => Install(form, "汉化并备份"));
            string before = Snapshot();
            Assert.True(Run(form => { Click(form, "con_Dir"); Click(form, "btn_Can"); }));
            // Answering No to the confirmation for both a backup install and a restore must end
            // the program and leave the tree equal to the snapshot.
            foreach (string action in new[] { "汉化并备份", "还原原文件" })
            {
                Assert.True(Run(form =>
                {
                    Click(form, "con_Dir");
                    Get<ComboBox>(form, "comboBox1").SelectedItem = action;
                    Answer(DialogResult.No);
                    Click(form, "bth_HA");
                }));
            }
            Assert.Equal(before, Snapshot());
        }

        [Fact]
        public void FinishOpensThePageInTheBrowserAndEnds()
        {
            // An xdg-open that records the address it gets, ahead of the stand-ins in stubs/.
            string record = Path.Combine(temp, "opened");
            // The script writes its arguments to the record file, and echo adds the newline that
            // the final assert expects.
            File.WriteAllText(Path.Combine(temp, "xdg-open"), "#!/bin/sh\necho \"$@\" > \"" + record + "\"\n");
            Process.Start("chmod", "+x \"" + Path.Combine(temp, "xdg-open") + "\"").WaitForExit();
            string path = Environment.GetEnvironmentVariable("PATH");
            // Putting temp first on PATH means this xdg-open is found before any other; the colon
            // separator is the Unix form.
            Environment.SetEnvironmentVariable("PATH", temp + ":" + Path.Combine(Root, "stubs") + ":" + path);
            try
            {
                Assert.True(Run(form => { Install(form, "汉化不备份"); Click(form, "btn_Fi"); }));
                // The browser is started as a separate process that may finish after Run returns,
                // so this polls for up to about ten seconds, and the extra 200 ms lets the write
                // complete.
                for (int i = 0; i < 100 && !File.Exists(record); i++)
                    Thread.Sleep(100);
                Thread.Sleep(200);
                Assert.Equal(Url + "\n", File.ReadAllText(record));
            }
            finally
            {
                // PATH is process-wide, so it is restored in finally, or later tests would still
                // find the script.
                Environment.SetEnvironmentVariable("PATH", path);
            }
        }
    }
}
