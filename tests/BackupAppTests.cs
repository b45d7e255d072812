using System;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using IBU4.Properties;
using Xunit;

namespace IBU4.Tests
{
    // Runs against the phone stand-in (stubs/phone alpine), whose files are this machine's.
    public class BackupAppTests
    {
        private const string Contacts = "/var/mobile/Library/AddressBook";
        private const string Bookmarks = "/var/mobile/Library/Safari/Bookmarks.plist";
        /// <summary>
        /// A new Guid for each instance keeps the .ipb and temp files of different tests apart.
        /// </summary>
        private string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());

        public BackupAppTests()
        {
            // The path is relative to the test's working directory, four levels up to the src
            // folder.
            Settings.Default.ElementsUrl = Path.GetFullPath("../../../../src/elements.xml");
            Settings.Default.Version = "iOS 4.0";
            // Ticks set by an earlier test would otherwise carry over, since Settings.Default is a
            // single shared object.
            for (int i = 0; i < 16; i++)
                Settings.Default["cb" + i] = false;
        }

        private BackupApp NewApp()
        {
            BackupApp app = new BackupApp();
            // Assumes temp starts with ipbf: that prefix is swapped for folder and the rest is
            // kept.
            app.temp = folder + app.temp.Substring(app.ipbf.Length); //where the program puts it
            app.ipbf = folder;
            return app;
        }

        // Contacts (cb0, a folder), Photos (cb2, backup only) and Safari bookmarks (cb14, a file)
        private BackupApp MakeBackup(SSHConnect ssh)
        {
            Directory.CreateDirectory(Contacts + "/Images");
            File.WriteAllText(Contacts + "/Images/1.jpg", "photo");
            // Photos stays empty; the folder only needs to exist.
            Directory.CreateDirectory("/var/mobile/Media/Photos");
            Directory.CreateDirectory(Path.GetDirectoryName(Bookmarks));
            File.WriteAllText(Bookmarks, "bookmarks");
            // Ticks boxes 0, 2 and 14, which firstIds maps to element ids 0, 3 and 9.
            Settings.Default.cb0 = Settings.Default.cb2 = Settings.Default.cb14 = true;
            BackupApp app = NewApp();
            app.RunCBTest(true);
            app.nameBackupPath();
            app.Backup(ssh);
            app.Zipit();
            return app;
        }

        [Fact]
        public void BackupZipsTheTickedItemsWithTheirIds()
        {
            SSHConnect ssh = new SSHConnect("127.0.0.1", "alpine");
            BackupApp app = MakeBackup(ssh);
            ssh.Close();
            // Zipit names the file from dateAndTime inside ipbf and records the result as
            // LastBackup.
            Assert.Equal(folder + "\\" + app.dateAndTime + ".ipb", Settings.Default.LastBackup);
            using (ZipFile zip = new ZipFile(Settings.Default.LastBackup))
            {
                // info.txt lists the backed-up ids 0, 3 and 9, each followed by '|'.
                Assert.Equal("version=iphone5|0|3|9|", new StreamReader(zip.GetInputStream(zip.GetEntry("info.txt"))).ReadToEnd());
                // A folder item is stored under its FileName, so AddressBook keeps the paths
                // inside it.
                Assert.NotNull(zip.GetEntry("AddressBook/Images/1.jpg"));
                Assert.NotNull(zip.GetEntry("Bookmarks.plist"));
            }
        }

        [Fact]
        public void RestoreBringsBackDeletedItemsOwnedByMobileButNoBackupOnlyItem()
        {
            SSHConnect ssh = new SSHConnect("127.0.0.1", "alpine");
            MakeBackup(ssh);
            // Both items are deleted from the phone first, so the restore has to recreate the
            // AddressBook folder.
            Directory.Delete(Contacts, true);
            File.Delete(Bookmarks);
            string ipb = Directory.GetFiles(folder, "*.ipb")[0]; //as the open-file dialog gives it
            BackupApp app = NewApp();
            app.UnzipAndList(ipb);
            app.RunCBTest(false);
            int[] ids = app.GetRestoreIds();
            // Id 3 from the backup is left out of the restore.
            Assert.Equal(new int[] { 0, 9 }, ids);
            app.Restore(ssh, ipb, ids, app._resPath);
            Assert.Equal("photo", File.ReadAllText(Contacts + "/Images/1.jpg"));
            Assert.Equal("bookmarks", File.ReadAllText(Bookmarks));
            // Checks that ownership was set to mobile on a file inside the folder, not only on the
            // folder itself.
            Assert.Equal("mobile", ssh.Run("stat -c %U " + Contacts + "/Images/1.jpg").Trim());
            ssh.Close();
        }

        [Fact]
        public void GetNamesGivesTheNameOfEachIdAndNullForIdsNotInTheList()
        {
            string[] names = NewApp().GetNames();
            Assert.Equal("Safari bookmarks", names[9]);
            // An id with no element in the list gives null.
            Assert.Null(names[10]);
        }

        [Fact]
        public void IpOKTakesOnlyFourNumbersThatAreNotAllZero()
        {
            BackupApp app = NewApp();
            Assert.True(app.ipOK("192.168.1.20"));
            Assert.False(app.ipOK("192.168.1"));
            Assert.False(app.ipOK("0.0.0.0"));
        }

        [Fact]
        public void RestoreSizeFiltersNamesAtTheTopLevelOnly()
        {
            Directory.CreateDirectory(folder + "/AddressBook/Other");
            File.WriteAllText(folder + "/AddressBook/Other/Notes", "1234");
            File.WriteAllText(folder + "/Other", "12345678");
            // Only the top-level AddressBook entry counts: its nested Other holds 4 bytes, and the
            // top-level Other file of 8 bytes is left out, so the result is 4, not 12.
            Assert.Equal(4, NewApp().RestoreSize(folder, new int[] { 0 }, true, true));
        }

        [Fact]
        public void ZipitNeverOverwritesABackup()
        {
            BackupApp app = NewApp();
            app.nameBackupPath();
            // Takes the name Zipit is about to use, so it has to pick another.
            File.WriteAllText(folder + "/" + app.dateAndTime + ".ipb", "older");
            app.Zipit();
            // The new file gets "(1)" before its extension.
            Assert.EndsWith(app.dateAndTime + "(1).ipb", Settings.Default.LastBackup);
            Assert.Equal("older", File.ReadAllText(folder + "/" + app.dateAndTime + ".ipb"));
        }
    }
}
