/*
 * Holds the upload settings that Program reads from ftpfile.xml with XmlSerializer: the local
 * folder to scan, the FTP server, an optional remote folder, the login and whether SSL is used.
 */
namespace FTP.Sender
{
    /// <summary>
    /// XmlSerializer fills each public read/write property from the XML element of the same name,
    /// and a property whose element is left out keeps its default, null or false.
    /// </summary>
    public class FTPFile
    {
        private string vLocalFolderName;
        private string vFTPUser;
        private string vFTPPassword;
        private string vFTPServer;
        private string vFTPFolderName;
        private bool vEnableSSL;

        public string LocalFolderName
        {
            get { return vLocalFolderName; }
            set { vLocalFolderName = value; }
        }

        public string FTPUser
        {
            get { return vFTPUser; }
            set { vFTPUser = value; }
        }

        public string FTPPassword
        {
            get { return vFTPPassword; }
            set { vFTPPassword = value; }
        }

        public string FTPServer
        {
            get { return vFTPServer; }
            set { vFTPServer = value; }
        }

        public string FTPFolderName
        {
            get { return vFTPFolderName; }
            set { vFTPFolderName = value; }
        }

        public bool EnableSSL
        {
            get { return vEnableSSL; }
            set { vEnableSSL = value; }
        }
    }
}
