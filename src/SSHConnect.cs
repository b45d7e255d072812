using System;
using Tamir.SharpSsh;

namespace IBU4
{
    /// <summary>
    /// Holds two separate root logins to the same host, one for commands and one for copies.
    /// </summary>
    class SSHConnect
    {
        #region Attributes

        private SshExec exec; //Runs commands on the iPhone
        private Scp scp; //Copies files to and from the iPhone
        #endregion



        #region methods

        /// <summary>
        /// Logs in to the iPhone at ip as root; throws if it cannot
        /// </summary>
        public SSHConnect(string ip, string password)
        {
            exec = new SshExec(ip, "root", password);
            scp = new Scp(ip, "root", password);
            exec.Connect();
            scp.Connect();
        }

        /// <summary>
        /// Runs a command on the iPhone and returns its output; throws if it fails
        /// </summary>
        public string Run(string command)
        {
            string output = "", error = "";
            // Any nonzero exit status throws, with the command's error output as the message.
            if (exec.RunCommand(command, ref output, ref error) != 0)
                throw new ApplicationException(error);
            return output;
        }

        public bool exists(string path)
        {
            // "; echo $?" makes the whole command exit 0. A missing path therefore gives "1"
            // rather than an exception from Run.
            return Run("test -e '" + path + "'; echo $?").Trim() == "0";
        }

        public void ChangePer(string path, string mode)
        {
            Run("chmod " + mode + " '" + path + "'");
        }

        public double Size(string path)
        {
            // du -sb prints bytes, a tab, then the path. Example: "4096\t/var/x" gives 4096.
            return Convert.ToDouble(Run("du -sb '" + path + "'").Split('\t')[0]);
        }

        public void Get(string path, string localPath, bool folder)
        {
            scp.From(path, localPath, folder);
        }

        public void Put(string localPath, string path, bool folder)
        {
            scp.To(localPath, path, folder);
        }

        public void Close()
        {
            exec.Close();
            scp.Close();
        }

        #endregion
    }
}
