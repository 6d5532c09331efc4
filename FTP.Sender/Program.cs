/*
 * Reads upload settings from ftpfile.xml in the current directory, uploads each file in the
 * configured local folder to an FTP server one at a time, and writes a pipe-separated summary to
 * ftpuploadinfo.txt. Main drives the flow: ReadXMLFile loads the settings, and UploadFtpFile sends
 * one file and returns whether it worked. Main and UploadFtpFile both append to the same
 * StringBuilder, so a failed file's error line comes just before its Failed row. Failing to load
 * the settings or list the folder sets exit code 1, while a failed single upload does not.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Xml.Serialization;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;

namespace FTP.Sender
{
    class Program
    {
        static void Main(string[] args)
        {

            StringBuilder vSBResume = new StringBuilder();
            vSBResume.AppendLine("FTP.Sender resume");
            vSBResume.AppendLine("=====================================================");
            vSBResume.AppendLine("FTP Result|File");
            vSBResume.AppendLine("=====================================================");

            // Each row is the result padded to 10 characters, a bar, then the full local path,
            // matching the header columns.
            string vFormatString = "{0}|{1}";

            Console.WriteLine("Searching XML files on current folder....");
            Console.WriteLine("=====================================================");
            var cFTPFilePath = Path.Combine(Directory.GetCurrentDirectory(), "ftpfile.xml");
            Console.WriteLine(string.Format("Reading {0}...", cFTPFilePath));
            Console.WriteLine("=====================================================");

            try
            {
                // When ftpfile.xml does not exist ReadXMLFile returns null, and reading
                // LocalFolderName throws, which the catch below reports.
                var cFTPFile = ReadXMLFile(cFTPFilePath);

                // Directory.GetFiles lists only top-level files, so files in subfolders are not
                // sent.
                foreach (var cFilePathToUse  in Directory.GetFiles(cFTPFile.LocalFolderName))
                    if (UploadFtpFile(cFTPFile, cFilePathToUse, ref vSBResume))
                        vSBResume.AppendLine(string.Format(vFormatString, "Sucess".PadRight(10, ' '), cFilePathToUse));
                    else
                        vSBResume.AppendLine(string.Format(vFormatString, "Failed".PadRight(10, ' '), cFilePathToUse));
            }
            catch (Exception eException)
            {
                vSBResume.AppendLine(String.Format("Error processing file {0}. Error: {1}", cFTPFilePath, eException.Message));

                Console.WriteLine(eException.Message);
                Environment.ExitCode = 1;
            }

            string vFileResume = Path.Combine(Directory.GetCurrentDirectory(), "ftpuploadinfo.txt");

            if (File.Exists(vFileResume)) File.Delete(vFileResume);

            // This is written even when reading the settings or listing the folder throws. In that
            // case the summary holds the header and the error, and the exit code is 1.
            using(StreamWriter sw = new StreamWriter(vFileResume))
            {                
               sw.Write(vSBResume.ToString());
            }


        }


        /// <summary>
        /// Returns null when the file is missing instead of throwing. A parse error prints hints
        /// and is rethrown wrapped, so Main logs only the outer message.
        /// </summary>
        public static FTPFile ReadXMLFile(string pFile)
        {
            FTPFile myXML = null;

            if (File.Exists(pFile))
            {
                try
                {
                    using (StreamReader XMLStreamReader = new StreamReader(pFile, System.Text.Encoding.UTF8))
                    {
                        XmlSerializer XMLSerializer = new XmlSerializer(typeof(FTPFile));

                        myXML = (FTPFile)XMLSerializer.Deserialize(XMLStreamReader);

                        XMLStreamReader.Close();
                    }
                }
                catch (Exception eException)
                {
                    Console.WriteLine(string.Format("Error on desserializing file {0}.", pFile));
                    Console.WriteLine("Check the file format.");
                    throw new Exception("Error on Loading Configuration.", eException);
                }
              
            }
            return myXML;
        } // ReadXMLFile

        public static bool UploadFtpFile(FTPFile pFTPParameters, string pFileToUpload, ref StringBuilder vSB)
        {
            try
            {
                StringBuilder vBFTPServer = new StringBuilder();

                vBFTPServer.Append(pFTPParameters.FTPServer);

                if (!string.IsNullOrEmpty(pFTPParameters.FTPFolderName))
                    vBFTPServer.AppendFormat("/{0}", pFTPParameters.FTPFolderName);

                vBFTPServer.AppendFormat("/{0}", Path.GetFileName(pFileToUpload));

                FtpWebRequest ftpRequest = (FtpWebRequest)WebRequest.Create(vBFTPServer.ToString());
                ftpRequest.Credentials = new NetworkCredential(pFTPParameters.FTPUser, pFTPParameters.FTPPassword);
                ftpRequest.Method = WebRequestMethods.Ftp.UploadFile;
                // Passive mode, binary transfer so bytes arrive unchanged, and a connection kept
                // open for reuse by later files.
                ftpRequest.KeepAlive = true;
                ftpRequest.UsePassive = true;
                ftpRequest.UseBinary = true;
                ftpRequest.EnableSsl = pFTPParameters.EnableSSL;

                // This callback is static and applies process-wide, so it governs every SSL
                // connection made after it is set.
                ServicePointManager.ServerCertificateValidationCallback = ValidateServerCertificate;
                
                // The local file is opened before the request stream, so a missing or locked file
                // fails before the upload command is sent.
                using (Stream fileStream = File.OpenRead(pFileToUpload))
                using (Stream ftpStream = ftpRequest.GetRequestStream())
                {
                    // Copies in 10240-byte chunks; a 25000-byte file is read as 10240, 10240 and
                    // 4520 bytes, and progress shows 10240, 20480 and 25000.
                    byte[] buffer = new byte[10240];
                    int read;
                    while ((read = fileStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        ftpStream.Write(buffer, 0, read);                      
                          Console.WriteLine("Uploading file {0}. Progress: {1} bytes...", Path.GetFileName(pFileToUpload),  fileStream.Position);
                    }
                }

          
                Console.WriteLine("File {0} uploaded.", Path.GetFileName(pFileToUpload));
                Console.WriteLine("=====================================================");

                return true;
            }
            catch (Exception eException)
            {
                vSB.AppendLine(String.Format("Error processing file {0}. Error: {1}", pFileToUpload, eException.Message));

                Console.WriteLine(eException.Message);
                Console.WriteLine("File {0} uploaded failed.", Path.GetFileName(pFileToUpload));
                Console.WriteLine("=====================================================");

                return false;
            }

        } // UploadFtpFile

        /// <summary>
        /// Accepts a server certificate only when the handshake reported no policy errors, so a
        /// name mismatch or an untrusted chain makes that upload fail.
        /// </summary>
        public static bool ValidateServerCertificate( object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
            return sslPolicyErrors == SslPolicyErrors.None;
        }
    }
}
