/*
 * Uploads one local file to the SFTP server described by SftpProperties, opening a new connection
 * for each call. UploadFile builds the remote directory one level at a time and creates any level
 * that is missing. It then streams the file and decides success by comparing the remote and local
 * sizes.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Renci.SshNet;
using Serilog;

namespace HTTPProtocol.Helpers
{
    public class SftpProperties
    {
        public string Host { get; set; }
        public int Port { get; set; }
        public string Username { get; set; }
        public string Password { get; set; }
    }

    public class SftpDownloader
    {
        private readonly ILogger log = Log.ForContext(typeof(SftpDownloader));
        private readonly SftpProperties _properties;

        public SftpDownloader(SftpProperties properties)
        {
            _properties = properties;
        }

        /// <summary>
        /// Creates the missing folders of remoteDir, uploads the file and returns true only when
        /// the file arrived whole; any failure is logged and returns false.
        /// </summary>
        public async Task<bool> UploadFile(string remoteDir, string fileName, string localFile, CancellationToken token)
        {
            try
            {
                using (var client = new SftpClient(_properties.Host, _properties.Port, _properties.Username, _properties.Password))
                {
                    await client.ConnectAsync(token);
                    // A path that starts with '/' is built from the server root, and any other
                    // path from '.', the login directory. For example, "logs/a" yields "./logs"
                    // and then "./logs/a", while "/logs/a" yields "/logs" and then "/logs/a". An
                    // empty remoteDir leaves dir as ".".
                    var dir = remoteDir.StartsWith("/") ? "" : ".";
                    foreach (var part in remoteDir.Split('/', StringSplitOptions.RemoveEmptyEntries))
                    {
                        dir += "/" + part;
                        if (!client.Exists(dir))
                            client.CreateDirectory(dir);
                    }

                    var remoteFile = dir + "/" + fileName;
                    using (var stream = File.OpenRead(localFile))
                    {
                        await client.UploadFileAsync(stream, remoteFile, token);
                    }
                    // The upload counts only when the remote size equals the local length, so a
                    // partial transfer returns false without throwing.
                    return client.GetAttributes(remoteFile).Size == new FileInfo(localFile).Length;
                }
            }
            catch (Exception ex)
            {
                // Every exception lands here, including the cancellation raised through token, and
                // the method returns false instead of throwing.
                log.Error(ex, "Error uploading " + localFile + " to " + remoteDir);
                return false;
            }
        }
    }
}
