// Stand-in for the Tamir.SharpSsh library, which no registry serves: only the command runner and
// the file copier that SSHConnect calls, handing the work on to SSH.NET.
using System.IO;
using Renci.SshNet;

namespace Tamir.SharpSsh
{
    public class SshExec
    {
        private SshClient client;

        public SshExec(string host, string user, string password)
        {
            client = new SshClient(host, user, password);
        }

        public void Connect() { client.Connect(); }

        public void Close() { client.Dispose(); }

        /// <summary>
        /// Runs the command and returns its exit status.
        /// </summary>
        public int RunCommand(string command, ref string stdout, ref string stderr)
        {
            using (SshCommand cmd = client.RunCommand(command))
            {
                stdout = cmd.Result;
                stderr = cmd.Error;
                return cmd.ExitStatus ?? -1;
            }
        }
    }

    public class Scp
    {
        private ScpClient client;

        public Scp(string host, string user, string password)
        {
            client = new ScpClient(host, user, password);
        }

        public void Connect() { client.Connect(); }

        public void Close() { client.Dispose(); }

        /// <summary>
        /// Copies a remote file, or with recursive the content of a remote folder, to localPath.
        /// </summary>
        public void From(string remotePath, string localPath, bool recursive)
        {
            if (recursive)
                client.Download(remotePath, Directory.CreateDirectory(localPath));
            else
                using (Stream file = File.Create(localPath))
                    client.Download(remotePath, file);
        }

        /// <summary>
        /// Copies a local file, or with recursive the content of a local folder, to remotePath.
        /// </summary>
        public void To(string localPath, string remotePath, bool recursive)
        {
            if (recursive)
                client.Upload(new DirectoryInfo(localPath), remotePath);
            else
                client.Upload(new FileInfo(localPath), remotePath);
        }
    }
}
