/*
 * Contract for a client whose connect, upload, folder-clean and close operations each report their
 * outcome as a bool.
 */
namespace FtpClient.Abstract
{
    public interface IFtpClient
    {
        bool Connect();

        /// <summary>
        /// The remote path comes first and the local path second.
        /// </summary>
        bool UploadFile(string remoteFile, string localFile);

        bool Close();

        bool IsConnected { get; }

        bool CleanFolder();
    }
}
