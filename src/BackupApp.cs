/*
 * Backs up selected device files over SSH into a zipped .ipb archive, and restores them from one.
 * The constructor loads the element definitions for the configured OS version from XML into an
 * array indexed by element id. To back up, nameBackupPath creates a timestamped working folder,
 * RunCBTest(true) turns checkbox settings into the ids flags, Backup copies each chosen element
 * and records its id in info.txt, and Zipit packs the folder and moves the archive into the iPhone
 * Backup folder. To restore, UnzipAndList extracts an archive and reads info.txt into ids2,
 * GetRestoreIds keeps the ids flagged in both arrays, and Restore writes those elements back and
 * adjusts owner and mode. The methods share ids, ids2, _backPath, _resPath and _cancelled, so they
 * must be called in these orders.
 */
using Tamir.SharpSsh;
using System;
using System.IO;
using System.Xml;
using ICSharpCode.SharpZipLib.Zip;
using System.Windows.Forms;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using IBU4.Properties;

namespace IBU4
{
    class BackupApp
    {
        #region Attributes

        /// <summary>
        /// The Version setting mapped to an XML node name, e.g. "iOS 4.0" becomes "iphone5"; an
        /// unmapped setting is used unchanged as the node name. Backup writes it into info.txt.
        /// </summary>
        public string iphoneOS;//The name of the iphone os version in use
        /// <summary>
        /// 22 flags indexed by element id, where 1 means selected; RunCBTest fills them, and
        /// Backup, CalcTotalSize and GetRestoreIds read them.
        /// </summary>
        private int[] ids; //The ids of the files to be backed up
        /// <summary>
        /// 22 flags filled by UnzipAndList from an archive's info.txt, where 1 means the id was
        /// backed up.
        /// </summary>
        private int[] ids2; //The ids of the files to be restored
        private string[] names; //The names of the files
        private BackupElement[] elements; //The files to be backed up with their properties
        /// <summary>
        /// Starts with "|", and Backup appends "id|" for each element it saves, so it mirrors the
        /// id list written to info.txt.
        /// </summary>
        private string comment = "|"; //a comment to save into info.txt
        private SSHConnect SSHConnect; //Handler for the SSH connection
        public string ipbf = System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.Personal) + "\\iPhone Backup"; //iPhone Backup Folder
        public string temp = System.Environment.GetFolderPath(
        System.Environment.SpecialFolder.Personal) + "\\iPhone Backup\\TEMP"; //Working folder
        /// <summary>
        /// Set by nameBackupPath to the timestamped working folder; Backup, Zipit and SaveExtra
        /// build on it.
        /// </summary>
        public string _backPath; // Backup Path
        /// <summary>
        /// First the chosen archive path; after a successful UnzipAndList it is the extraction
        /// folder that Restore reads from.
        /// </summary>
        public string _resPath; //Path to restore from
        /// <summary>
        /// RestoreSize adds to this and does not reset it, so a new count needs it zeroed first.
        /// </summary>
        public double sizeInBytes = 0; //Calcularte the total size of the transfer
        /// <summary>
        /// Timestamp built by nameBackupPath and reused by Zipit to name the archive.
        /// </summary>
        public string dateAndTime = "";
        FileInfo fi = null;
        DirectoryInfo di = null;
        /// <summary>
        /// Set when construction or extraction fails; Restore and UnzipAndList then show no further
        /// error boxes.
        /// </summary>
        public bool _cancelled = false;
        #endregion



        #region methods

        /// <summary>
        /// Failures are not thrown but shown in a message box and flagged in _cancelled, so a
        /// caller must check _cancelled before using the object.
        /// </summary>
        public BackupApp()
        {
            try
            {
                string iphoneOSV2 = Settings.Default.Version;
                // Turns the display text of the Version setting into the node name used in the XML
                // path below.
                if (iphoneOSV2 == "iPhone OS 1.1.3-2.2") iphoneOSV2 = "iphone2";
                if (iphoneOSV2 == "iPhone OS 3.0") iphoneOSV2 = "iphone3";
                if (iphoneOSV2 == "iPhone OS 3.1") iphoneOSV2 = "iphone4";
                if (iphoneOSV2 == "iOS 4.0") iphoneOSV2 = "iphone5";
                if (iphoneOSV2 == "iOS 5") iphoneOSV2 = "iphone6";
                this.iphoneOS = iphoneOSV2;

                String elementsUrl = Settings.Default.ElementsUrl;
                XmlDocument doc = new XmlDocument();
                // With no resolver and DTDs ignored, loading fetches no external DTDs or entities.
                doc.XmlResolver = null;
                try
                {
                    XmlReaderSettings readerSettings = new XmlReaderSettings();
                    readerSettings.DtdProcessing = DtdProcessing.Ignore;
                    readerSettings.XmlResolver = null;
                    using (XmlReader reader = XmlReader.Create(elementsUrl, readerSettings))
                    {
                        doc.Load(reader);
                    }
                }
                catch
                {
                    // Any load failure, whether the source is missing or malformed, is reported
                    // under this one code.
                    throw new ApplicationException("Error:201 Cannot locate xml file.");
                }

                // Elements are stored by their id, not in document order, so the array has count +
                // 20 slots and ids with no node leave null slots; 18 nodes give 38 slots.
                this.elements = new BackupElement[doc.SelectNodes
                ("AppleOS/" + iphoneOSV2 + "/element").Count + 20];

                foreach (XmlNode node in doc.SelectNodes("AppleOS/" + iphoneOSV2 + "/element"))
                {
                    // An id at or above count + 20 throws here, and the outer catch then shows a
                    // message and marks the object cancelled, as it is only partly built.
                    this.elements[Convert.ToInt32(node.SelectSingleNode("id").InnerText)]
                        = new BackupElement(node);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                _cancelled = true;
            }
        }

        /// <summary>
        /// Needs RunCBTest and nameBackupPath first. An element is saved and listed only if its
        /// path exists on the device; otherwise a message is shown and it is left out. With ids 1
        /// and 2 chosen, info.txt reads "version=iphone5|1|2|", so each id sits between pipes,
        /// which UnzipAndList relies on.
        /// </summary>
        public void Backup(SSHConnect SSHConnect)
        {
            this.SSHConnect = SSHConnect; //get a handler for SSH
            using (TextWriter tw = new StreamWriter(_backPath + "\\info.txt"))
            {
                tw.Write("version=" + this.iphoneOS);
                // This pipe also opens the first id, so every id, including the first, is matched
                // as "|n|" later.
                tw.Write("|");
                //backup all the files
                for (int i = 0; i < ids.Length; i++)
                {
                    if (ids[i] == 1)//if the file has been chosen to be backed up
                    {
                        if (SSHConnect.exists(this.elements[i].path))
                        {
                            this.elements[i].Backup(_backPath, SSHConnect); //call method to backup element
                            tw.Write(i.ToString() + "|");
                            comment += i.ToString() + "|";
                        }
                        else
                        {
                            string caption = "File wasn't found";
                            string message = "Cannot locate the file " + this.elements[i].name + " on the path: " + this.elements[i].path +
                                "\nso this file will NOT be backed up!\n\nPlease make sure that this file does exist and that the iPhone OS" +
                                " on the settings panel is correct.";
                            ShowMessage(caption, message);
                        }
                    }
                }
                tw.Close();
            }
        }

        /// <summary>
        /// Element ids come from the ids2 argument, which hides the field of the same name. An
        /// exception stops the loop at the failing element, and elements restored before it stay in
        /// place.
        /// </summary>
        public void Restore(SSHConnect SSHConnect, string selected, int[] ids2, string ResPath)
        {
            this._resPath = ResPath;
            try
            {
                foreach (int i in ids2) //restore only the files in the info.txt
                {
                    this.elements[i].Restore(_resPath, SSHConnect);
                    // Folders get owner and mode set on the folder itself and then through its
                    // contents.
                    if (elements[i].IsFolder)
                    {
                        elements[i].SetOwnerMode(SSHConnect, true, true);
                        elements[i].SetOwnerModeRecursive(elements[i].path, SSHConnect, true, false);
                    }
                    // Ids 19 and 4 get an extra recursive owner/mode pass with their own flag
                    // values.
                    if (i == 19)
                        elements[i].SetOwnerModeRecursive(elements[i].path, SSHConnect, true, true);
                    if (i == 4)
                    {
                        elements[i].SetOwnerModeRecursive(elements[i].path, SSHConnect, true, false);
                        try
                        {
                            // The mode change on this subpath is tried, and a failure is ignored
                            // so the restore continues.
                            SSHConnect.ChangePer(elements[i].path + "/999APPLE", "0755");
                        }
                        catch
                        {
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                if(!_cancelled)
                    ShowError("Error restoring.", "Cannot restore", "400", ex);
            }
        }

        /// <summary>
        /// Extracts the archive into temp, then marks in ids2 the ids listed in its info.txt.
        /// </summary>
        public void UnzipAndList(string selected)
        {
            this._resPath = selected;
            
            // The path is cut to its last segment with the leading separator kept, so the archive
            // is extracted to a folder under temp that has the same name.
            selected = selected.Replace(".ipb", "");
            // Example: "C:\x\backup.ipb" becomes "C:\x\backup" and then "\backup", and extraction
            // goes to temp + "\\" + "\backup".
            selected = selected.Substring(selected.LastIndexOfAny(new char[] { '\\', '/' }));
            try
            {
                ExtractArchive(_resPath, temp + "\\" + selected.Replace(".ipb", ""));
                // Sized to match ids, so GetRestoreIds can index both arrays up to 21.
                ids2 = new int[22];
                TextReader tr = new StreamReader(temp + "\\" + selected.Replace(".ipb", "") + "\\info.txt");
                string infoFromFile = tr.ReadToEnd();
                tr.Close();
                if (infoFromFile.Contains("|0|")) ids2[0] = 1;
                // "|1|" flags both ids 1 and 2, matching RunCBTest, which selects the two
                // together; "|2|" is not checked on its own.
                if (infoFromFile.Contains("|1|"))
                {
                    ids2[1] = 1;
                    ids2[2] = 1;
                }
                if (infoFromFile.Contains("|3|")) ids2[3] = 1;
                if (infoFromFile.Contains("|4|")) ids2[4] = 1;
                if (infoFromFile.Contains("|5|")) ids2[5] = 1;
                if (infoFromFile.Contains("|6|")) ids2[6] = 1;
                if (infoFromFile.Contains("|7|")) ids2[7] = 1;
                if (infoFromFile.Contains("|8|")) ids2[8] = 1;
                // The pipes on both sides keep "|1|" from matching inside "|12|" or "|21|".
                if (infoFromFile.Contains("|9|")) ids2[9] = 1;
                if (infoFromFile.Contains("|10|")) ids2[10] = 1;
                if (infoFromFile.Contains("|11|")) ids2[11] = 1;
                if (infoFromFile.Contains("|12|")) ids2[12] = 1;
                if (infoFromFile.Contains("|13|")) ids2[13] = 1;
                if (infoFromFile.Contains("|14|")) ids2[14] = 1;
                if (infoFromFile.Contains("|15|")) ids2[15] = 1;
                if (infoFromFile.Contains("|16|")) ids2[16] = 1;
                if (infoFromFile.Contains("|17|")) ids2[17] = 1;
                if (infoFromFile.Contains("|18|")) ids2[18] = 1;
                if (infoFromFile.Contains("|19|")) ids2[19] = 1;
                if (infoFromFile.Contains("|20|")) ids2[20] = 1;
                if (infoFromFile.Contains("|21|")) ids2[21] = 1;
            }
            catch
            {
                // A failed extraction, an entry that escapes the target, or a missing info.txt all
                // land here; _resPath is left as the archive path.
                if(!_cancelled)
                    ShowError("*.ipb File damaged!", "Sorry, but it seems that this*.ipb file is damaged and cannot be restored from.\nTry choosing a different file.", "430");
                _cancelled = true;
                return;
            }
            // From here on _resPath names the extracted folder used by Restore and RestoreSize.
            this._resPath = temp + "\\" + selected.Replace(".ipb", "");
             
        }

        /// <summary>
        /// Each entry is resolved against the target root, and one that would land outside throws
        /// IOException; entries written before it stay on disk. Existing files are overwritten by
        /// File.Create. The case-insensitive compare matches Windows path rules.
        /// </summary>
        private static void ExtractArchive(string archivePath, string targetDir)
        {
            // The trailing separator makes the prefix check require a real child path, so a
            // sibling folder such as "...\x2" does not pass for "...\x".
            char sep = Path.DirectorySeparatorChar;
            string root = Path.GetFullPath(targetDir).TrimEnd(sep) + sep;
            using (ZipFile zip = new ZipFile(archivePath))
            {
                foreach (ZipEntry entry in zip)
                {
                    string dest = Path.GetFullPath(Path.Combine(root, entry.Name));
                    // A directory entry may equal the root itself, so it gets the same trailing
                    // separator before the comparison.
                    string check = entry.IsDirectory ? dest.TrimEnd(sep) + sep : dest;
                    if (!check.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Invalid entry in archive: " + entry.Name);
                    if (entry.IsDirectory)
                    {
                        Directory.CreateDirectory(dest);
                        continue;
                    }
                    // Entries that are neither files nor directories are skipped.
                    if (!entry.IsFile)
                        continue;
                    // Parent folders are created because an archive may list a file without its
                    // directory entry.
                    Directory.CreateDirectory(Path.GetDirectoryName(dest));
                    using (Stream input = zip.GetInputStream(entry))
                    using (FileStream output = File.Create(dest))
                    {
                        input.CopyTo(output);
                    }
                }
            }
        }

        public string[] GetNames()
        {
            // One slot per element id, null where the XML defines no element.
            string[] names = new string[this.elements.Length];
            for (int i = 0; i < names.Length; i++)
            {
                names[i] = this.elements[i] == null ? null : this.elements[i].name;
            }
            return names;
        }

        /// <summary>
        /// The element ids ticked for a restore and listed in the backup's info.txt
        /// </summary>
        public int[] GetRestoreIds()
        {
            // Needs RunCBTest and UnzipAndList first; an id is kept only if it is both ticked and
            // present in the archive, e.g. ids[5] = 1 and ids2[5] = 1 gives 5.
            System.Collections.Generic.List<int> list = new System.Collections.Generic.List<int>();
            for (int i = 0; i < ids.Length; i++)
                if (ids[i] == 1 && ids2[i] == 1)
                    list.Add(i);
            return list.ToArray();
        }

        /// <summary>
        ///Test the checkboxes on the settings panel
        /// </summary>
        /// <param name="active">
        ///Backup if true, otherwise restore
        ///</param>
        public void RunCBTest(bool active)
        {
            
            // Checkboxes map to ids out of order, e.g. cb2 to 3 and cb5 to 4. With active false
            // only cb0, cb1, cb3, cb6, cb13 and cb14 count, giving ids 0, 1, 2, 7, 5, 13 and 9.
            // Ids 10, 14, 17, 19 and 20 are not set here.
            ids = new int[22];

            if (Settings.Default.cb0) ids[0] = 1;
            if (Settings.Default.cb1)
            {
                ids[1] = 1;
                ids[2] = 1;
            }
            if (Settings.Default.cb2 && active) ids[3] = 1;
            if (Settings.Default.cb3) ids[7] = 1;
            if (Settings.Default.cb4 && active) ids[8] = 1;
            if (Settings.Default.cb5 && active) ids[4] = 1;
            if (Settings.Default.cb6) ids[5] = 1;
            if (Settings.Default.cb7 && active) ids[6] = 1;
            if (Settings.Default.cb8 && active) ids[11] = 1;
            if (Settings.Default.cb9 && active) ids[12] = 1;
            if (Settings.Default.cb10 && active) ids[18] = 1;
            if (Settings.Default.cb11 && active) ids[15] = 1;
            if (Settings.Default.cb12 && active) ids[16] = 1;
            if (Settings.Default.cb13) ids[13] = 1;
            if (Settings.Default.cb14) ids[9] = 1;
            if (Settings.Default.cb15 && active) ids[21] = 1;
        }


        /// <summary>
        /// Sums the Size that each selected element reports over SSH; needs RunCBTest first and an
        /// element for every selected id.
        /// </summary>
        public double CalcTotalSize(SSHConnect SSHConnect)
        {
            double total = 0;
            for (int i = 0; i < ids.Length; i++)
                if (ids[i] == 1)
                    total += this.elements[i].Size(SSHConnect);
            return total;

        }

        
        /// <summary>
        /// At the first level only files and folders whose names equal the FileName of an element
        /// in items count; below that everything counts. With deep false only the top-level files
        /// are added. The result is the running sizeInBytes total.
        /// </summary>
        public double RestoreSize(string directory, int[] items, bool deep, bool firstLevel)
        {
            DirectoryInfo dirInfo = new DirectoryInfo(directory);
            //get the correct name to match with the xml file

            
            foreach (FileInfo file in dirInfo.GetFiles())
            {
                if (firstLevel && !fileNameExists(file.Name, items))
                    continue;
                
                sizeInBytes += file.Length;
            }
            if (deep)
            {
                foreach (DirectoryInfo subDirInfo in dirInfo.GetDirectories())
                {
                    if (firstLevel && !fileNameExists(subDirInfo.Name, items))
                        continue;
                    
                    RestoreSize(subDirInfo.FullName, items, deep, false);
                }
            }

            return sizeInBytes;
        }

        /// <summary>
        /// Linear scan with an exact, case-sensitive name compare; every id in items needs a
        /// non-null element.
        /// </summary>
        public bool fileNameExists(string name, int[] items)
        {
            foreach (int i in items)
            {
                if (elements[i].FileName == name)
                    return true;
            }
            return false;
        }
        

        public void Zipit()
        {
            try
            {
                // An empty archive is created first, then FastZip writes the whole working folder
                // into it recursively with no file filter.
                ZipFile file = ZipFile.Create(_backPath + ".ipb");
                file.Close();

                FastZip fz = new FastZip();
                fz.CreateZip(_backPath + ".ipb", _backPath, true, "");

                //Save to iPhone backup folder
                if (!File.Exists(ipbf + "\\" + dateAndTime + ".ipb"))
                {
                    File.Move(_backPath + ".ipb", ipbf + "\\" + dateAndTime + ".ipb");
                    // SaveExtra later copies whatever this setting names.
                    Settings.Default.LastBackup = (ipbf + "\\" + dateAndTime + ".ipb");
                }
                else
                {
                    int i;
                    // Finds the first free suffix: if "stamp.ipb" and "stamp(1).ipb" exist, the
                    // loop stops at 2 and the archive becomes "stamp(2).ipb".
                    for (i = 1; File.Exists(ipbf + "\\" + dateAndTime + "(" + i.ToString() + ").ipb"); i++) ;
                    File.Move(_backPath + ".ipb", ipbf + "\\" + dateAndTime + "(" + i.ToString() + ").ipb");
                    Settings.Default.LastBackup = (ipbf + "\\" + dateAndTime + "(" + i.ToString() + ").ipb");
                }
            }
            catch (Exception ex)
            {
                ShowError("Error creating *.ipb", "Could not create the desired *.ipb file.", "505", ex);
            }
        }

        /// <summary>
        /// Builds a zero-padded "DD-MM-YYYY_HH-mm" stamp, e.g. day 5, month 3, hour 9 and minute 7
        /// give "05-03-&lt;year&gt;_09-07". It then creates that folder under temp and makes it the
        /// backup path.
        /// </summary>
        public string nameBackupPath()
        {
            dateAndTime = "";
            if (System.DateTime.Now.Day < 10)
                dateAndTime = (dateAndTime + ("0" + (System.DateTime.Now.Day.ToString() + "-")));
            else
                dateAndTime = (dateAndTime + (System.DateTime.Now.Day.ToString() + "-"));
            if (System.DateTime.Now.Month < 10)
                dateAndTime = (dateAndTime + ("0" + (System.DateTime.Now.Month.ToString() + "-")));
            else
                dateAndTime = (dateAndTime + (System.DateTime.Now.Month.ToString() + "-"));
            dateAndTime = (dateAndTime + (System.DateTime.Now.Year.ToString() + "_"));
            if (System.DateTime.Now.Hour < 10)
                dateAndTime = (dateAndTime + ("0" + (System.DateTime.Now.Hour.ToString() + "-")));
            else
                dateAndTime = (dateAndTime + (System.DateTime.Now.Hour.ToString() + "-"));
            if (System.DateTime.Now.Minute < 10)
                dateAndTime = (dateAndTime + ("0" + System.DateTime.Now.Minute.ToString()));
            else
                dateAndTime = (dateAndTime + System.DateTime.Now.Minute);
            System.IO.Directory.CreateDirectory(temp + "\\" + dateAndTime);
            _backPath = ((temp + ("\\" + dateAndTime)));
            
            return(temp + ("\\" + dateAndTime));
        }

        public void SaveExtra()
        {
            SaveFileDialog sfdSaveToPc = new SaveFileDialog();
            sfdSaveToPc.OverwritePrompt = false;
            sfdSaveToPc.Title = "Choose a location for the extra copy";
            // Suggests the stamp, the last segment of _backPath, as the file name.
            sfdSaveToPc.FileName = _backPath.Substring(_backPath.LastIndexOf('\\') + 1) + ".ipb";
            sfdSaveToPc.Filter = "iPhone Backup Utility File (*.ipb)|*.ipb";
            if (sfdSaveToPc.ShowDialog() == DialogResult.OK)
            {
                try
                {
                    // The extra copy is read from the file Zipit saved last; File.Copy throws if
                    // the chosen target already exists, since the dialog does not ask about
                    // overwriting.
                    File.Copy(Settings.Default.LastBackup, sfdSaveToPc.FileName);
                }
                catch (Exception ex)
                {
                    ShowError("Error creating extra copy", "An error accured while creating extra copy.", "250", ex);
                }
            }
        }

        public void ShowMessage(string caption, string message)
        {
            MessageBox.Show(message, caption, MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// The message starts with the code, e.g. "Error: 505." followed by the text on the next
        /// line.
        /// </summary>
        public void ShowError(string caption, string message, string errorCode)
        {
            MessageBox.Show(
                ("Error: " + errorCode) + (".\n" + message), caption, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }

        /// <summary>
        /// Like the overload above, with the exception message appended under "Details:".
        /// </summary>
        public void ShowError(string caption, string message, string errorCode, Exception ex)
        {
            MessageBox.Show(
                ("Error: " + errorCode) + (".\n" + message + "\n\nDetails:" + ex.Message), caption, MessageBoxButtons.OK, MessageBoxIcon.Stop);
        }

        public System.Windows.Forms.DialogResult askYesNoQuestion(string caption, string message)
        {
            return MessageBox.Show(message, caption, MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }

        public bool ipOK(string ip)
        {
            Regex RegCheck = new Regex("^((25[0-5]|2[0-4][0-9]|[01]?[0-9]{1,2})[.]){3}(25[0-5]|2[0-4][0-9]|[01]?[0-9]{1,2})$");
            if (RegCheck.IsMatch(ip) && ip != "0.0.0.0")
                return true;
            return false;
        }
       


        #endregion
    }
}
