using System.Xml;

namespace IBU4
{
    class BackupElement
    {
        #region Attributes

        public string name; //The name of the item as the user reads it
        public string path; //Where the item lives on the iPhone
        public bool IsFolder; //true if the item is a folder, false if it is a file
        #endregion



        #region methods

        public BackupElement(XmlNode node)
        {
            this.name = node.SelectSingleNode("name").InnerText;
            this.path = node.SelectSingleNode("path").InnerText;
            this.IsFolder = node.SelectSingleNode("folder") != null;
        }

        /// <summary>
        /// The name of the item's file or folder inside a backup folder
        /// </summary>
        public string FileName
        {
            get { return path.Substring(path.LastIndexOf('/') + 1); }
        }

        public void Backup(string backPath, SSHConnect SSHConnect)
        {
            SSHConnect.Get(this.path, backPath + "\\" + FileName, IsFolder);
        }

        public void Restore(string resPath, SSHConnect SSHConnect)
        {
            if (IsFolder) //the folder may be gone from the iPhone
                SSHConnect.Run("mkdir -p '" + this.path + "'");
            SSHConnect.Put(resPath + "\\" + FileName, this.path, IsFolder);
        }

        /// <summary>
        /// Bytes of the item on the iPhone, 0 if it is not there
        /// </summary>
        public double Size(SSHConnect SSHConnect)
        {
            return SSHConnect.exists(this.path) ? SSHConnect.Size(this.path) : 0;
        }

        /// <summary>
        /// Sets owner mobile:mobile and/or mode 0755 on the item itself
        /// </summary>
        public void SetOwnerMode(SSHConnect SSHConnect, bool owner, bool mode)
        {
            if (owner) SSHConnect.Run("chown mobile:mobile '" + this.path + "'");
            if (mode) SSHConnect.ChangePer(this.path, "0755");
        }

        /// <summary>
        /// Sets owner mobile:mobile and/or mode 0755 on everything under path
        /// </summary>
        public void SetOwnerModeRecursive(string path, SSHConnect SSHConnect, bool owner, bool mode)
        {
            if (owner) SSHConnect.Run("chown -R mobile:mobile '" + path + "'");
            if (mode) SSHConnect.Run("chmod -R 0755 '" + path + "'");
        }

        #endregion
    }
}
