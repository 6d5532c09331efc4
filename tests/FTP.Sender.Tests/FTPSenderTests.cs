/*
 * Integration tests that run the FTP.Sender executable as a child process, each run in its own
 * work folder, and check both its console output and the summary file ftpuploadinfo.txt it writes
 * there. The constructor seeds a local folder with two top-level files and one nested file. Most
 * tests start a Python FTP server with Server, build the XML settings with Settings, and call Run,
 * which then checks the summary header. Every child process goes through Exec, which fails the
 * test on a timeout or an unexpected exit code. Dispose kills the servers and then deletes the
 * temp root.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace FTP.Sender.Tests
{
    /// <summary>
    /// Runs the FTP.Sender executable in a fresh folder against a pyftpdlib server on 127.0.0.1.
    /// </summary>
    public class FTPSenderTests : IDisposable
    {
        /// <summary>
        /// The first four summary lines the sender must write, with separators of 53 '='
        /// characters; Run and the settings-error test compare the summary's opening lines against
        /// this.
        /// </summary>
        private static readonly string[] Header =
        {
            "FTP.Sender resume", new string('=', 53), "FTP Result|File", new string('=', 53)
        };

        /// <summary>
        /// xUnit builds a new instance for each test case, so each case gets its own temp root and
        /// its own seeded files.
        /// </summary>
        private readonly string vRoot = Directory.CreateTempSubdirectory("ftpsender").FullName;
        /// <summary>
        /// Every server started by Server is kept here so Dispose can kill it.
        /// </summary>
        private readonly List<Process> vServers = new List<Process>();
        private readonly string vLocal, vA, vB;

        public FTPSenderTests()
        {
            vLocal = Folder("local");
            vA = Path.Combine(vLocal, "a.bin");
            vB = Path.Combine(vLocal, "b.txt");
            // 25000 bytes of a varying pattern (i * 7 truncated to a byte), so a byte-for-byte
            // compare catches shifted or partial uploads; 25000 also gives the progress steps
            // 10240, 20480 and then 25000 for the last 4760 bytes.
            File.WriteAllBytes(vA, Enumerable.Range(0, 25000).Select(i => (byte)(i * 7)).ToArray());
            File.WriteAllText(vB, "hello");
            // AssertSent expects only a.bin and b.txt on the server, so this nested file checks
            // that subfolders are not sent.
            Directory.CreateDirectory(Path.Combine(vLocal, "sub"));
            File.WriteAllText(Path.Combine(vLocal, "sub", "c.txt"), "not sent");
        }

        [Fact]
        public void PlainUpload_SendsTopLevelFilesToFolder_WithProgressAndSummary()
        {
            string home = Folder("home");
            Directory.CreateDirectory(Path.Combine(home, "in"));

            var (console, rows) = Run(Settings(Server(home), "in"));

            AssertSent(Path.Combine(home, "in"), rows);
            Assert.Contains("Uploading file a.bin. Progress: 10240 bytes...\nUploading file a.bin. Progress: 20480 bytes...\n" +
                            "Uploading file a.bin. Progress: 25000 bytes...\nFile a.bin uploaded.", console);
        }

        /// <summary>
        /// With null, Settings omits the FTPFolderName element entirely; with "" it writes an empty
        /// element. Both must upload to the server's home folder.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData(null)]
        public void EmptyOrAbsentFolder_UploadsToRoot(string folder)
        {
            string home = Folder("home");

            var (_, rows) = Run(Settings(Server(home), folder));

            AssertSent(home, rows);
        }

        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void Ftps_UploadsOnlyWhenCertificateIsTrusted(bool trusted)
        {
            string home = Folder("home");
            string key = Path.Combine(vRoot, "key.pem"), cert = Path.Combine(vRoot, "cert.pem"), pem = Path.Combine(vRoot, "server.pem");
            // A self-signed certificate for one day, with an IP subject alternative name so that
            // it can match the address 127.0.0.1.
            Exec("openssl", "req", "-x509", "-newkey", "rsa:2048", "-nodes", "-days", "1", "-keyout", key, "-out", cert,
                 "-subj", "/CN=127.0.0.1", "-addext", "subjectAltName=IP:127.0.0.1");
            // The server gets the key and the certificate as one combined file.
            File.WriteAllText(pem, File.ReadAllText(key) + File.ReadAllText(cert));

            // Only the trusted case hands the certificate to the sender through SSL_CERT_FILE;
            // without it both files must fail.
            var (_, rows) = Run(Settings(Server(home, pem), null, ssl: true), trusted ? cert : null);

            if (trusted) AssertSent(home, rows);
            else AssertFailed(rows);
        }

        [Theory]
        [InlineData("wrong", "in")]
        [InlineData("password", "missing")]
        public void RefusedFile_GetsErrorAndFailedRow_AndRunGoesOn(string password, string folder)
        {
            string home = Folder("home");
            Directory.CreateDirectory(Path.Combine(home, "in"));

            var (_, rows) = Run(Settings(Server(home), folder, password));

            AssertFailed(rows);
            // The search covers subfolders, so the empty "in" folder passes but a file uploaded
            // anywhere fails the test.
            Assert.Empty(Directory.GetFiles(home, "*", SearchOption.AllDirectories));
        }

        [Theory]
        [InlineData(null, false)]
        [InlineData("<FTPFile><LocalFolderName>", true)]
        [InlineData("<FTPFile><LocalFolderName>missing</LocalFolderName></FTPFile>", false)]
        public void MissingOrMalformedSettingsOrFolder_ReportErrorAndExit1(string xml, bool malformed)
        {
            string work = Folder("work");
            // A stale summary is written first; the header check and the single error row then
            // show that the sender replaces the file rather than appending to it.
            File.WriteAllText(Path.Combine(work, "ftpuploadinfo.txt"), "older summary");

            string console = RunIn(work, xml, null, 1);

            string[] summary = File.ReadAllLines(Path.Combine(work, "ftpuploadinfo.txt"));
            Assert.Equal(Header, summary.Take(4));
            Assert.StartsWith($"Error processing file {Path.Combine(work, "ftpfile.xml")}. Error: ", Assert.Single(summary.Skip(4)));
            // Only the truncated XML case must print the deserializing message; a missing settings
            // file or a missing local folder must not.
            Assert.Equal(malformed, console.Contains(
                $"Error on desserializing file {Path.Combine(work, "ftpfile.xml")}.\nCheck the file format.\n"));
        }

        // The server holds both top-level files, byte for byte, and each has its Sucess row.
        private void AssertSent(string folder, string[] rows)
        {
            // Sorted because the upload order is not fixed; "Sucess" and the padding to ten
            // characters before '|' match the sender's own output.
            Assert.Equal(new[] { "Sucess    |" + vA, "Sucess    |" + vB }, rows.Order());
            Assert.Equal(new[] { "a.bin", "b.txt" }, Directory.GetFiles(folder).Select(Path.GetFileName).Order());
            foreach (var file in new[] { vA, vB })
                Assert.Equal(File.ReadAllBytes(file), File.ReadAllBytes(Path.Combine(folder, Path.GetFileName(file))));
        }

        // Each file's error line stands right before its Failed row.
        private void AssertFailed(string[] rows)
        {
            // Two rows per file: an error line followed by a Failed row.
            Assert.Equal(4, rows.Length);
            foreach (var file in new[] { vA, vB })
            {
                int i = Array.IndexOf(rows, "Failed    |" + file);
                // The check is i > 0 rather than i >= 0 so that rows[i - 1] exists; on failure the
                // message shows all rows.
                Assert.True(i > 0, string.Join("\n", rows));
                Assert.StartsWith($"Error processing file {file}. Error: ", rows[i - 1]);
            }
        }

        /// <summary>
        /// The password "password" is what the passing tests use; the refused-file test passes
        /// "wrong" to force a login failure.
        /// </summary>
        private string Settings(int port, string folder, string password = "password", bool ssl = false)
        {
            return $"<FTPFile><LocalFolderName>{vLocal}</LocalFolderName><FTPUser>user</FTPUser>" +
                   $"<FTPPassword>{password}</FTPPassword><FTPServer>ftp://127.0.0.1:{port}</FTPServer>" +
                   (folder == null ? "" : $"<FTPFolderName>{folder}</FTPFolderName>") +
                   $"<EnableSSL>{(ssl ? "true" : "false")}</EnableSSL></FTPFile>";
        }

        // Returns the console output and the summary rows below the header.
        private (string, string[]) Run(string xml, string trustedCertFile = null)
        {
            string work = Folder("work");
            string console = RunIn(work, xml, trustedCertFile);
            string[] summary = File.ReadAllLines(Path.Combine(work, "ftpuploadinfo.txt"));
            Assert.Equal(Header, summary.Take(4));
            return (console, summary.Skip(4).ToArray());
        }

        private static string RunIn(string work, string xml, string trustedCertFile, int exitCode = 0)
        {
            // With a null xml no ftpfile.xml is written, which is the case the missing-settings
            // test needs.
            if (xml != null) File.WriteAllText(Path.Combine(work, "ftpfile.xml"), xml);
            var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "FTP.Sender"))
            {
                WorkingDirectory = work,
                RedirectStandardOutput = true
            };
            // The inherited SSL_CERT_FILE is cleared first, so a value from the runner's
            // environment cannot make the untrusted case trust the certificate.
            start.Environment.Remove("SSL_CERT_FILE");
            if (trustedCertFile != null) start.Environment["SSL_CERT_FILE"] = trustedCertFile;
            return Exec(start, exitCode);
        }

        private int Server(string home, string pem = null)
        {
            var start = new ProcessStartInfo("/usr/bin/python3") { RedirectStandardOutput = true };
            // The null pem is dropped, so a plain FTP server gets only the script and the home
            // folder as arguments.
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "ftpserver.py"), home, pem }.Where(a => a != null))
                start.ArgumentList.Add(arg);
            var server = Process.Start(start);
            vServers.Add(server);
            // This blocks until the server prints its port, so the sender is never started before
            // there is a port to connect to.
            return int.Parse(server.StandardOutput.ReadLine());
        }

        private static string Exec(string file, params string[] args)
        {
            var start = new ProcessStartInfo(file) { RedirectStandardOutput = true };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            return Exec(start);
        }

        private static string Exec(ProcessStartInfo start, int exitCode = 0)
        {
            using var process = Process.Start(start);
            // Output is read asynchronously before waiting, so a full stdout pipe cannot stall the
            // child while the test waits on it.
            var output = process.StandardOutput.ReadToEndAsync();
            // After 60 seconds the whole process tree is killed and Assert.Fail throws, so the
            // exit-code check below is skipped.
            if (!process.WaitForExit(60000))
            {
                process.Kill(true);
                Assert.Fail($"{start.FileName} did not finish: {output.Result}");
            }
            Assert.True(process.ExitCode == exitCode, $"{start.FileName} exited {process.ExitCode}");
            return output.Result;
        }

        private string Folder(string name)
        {
            return Directory.CreateDirectory(Path.Combine(vRoot, name)).FullName;
        }

        public void Dispose()
        {
            // Servers are killed with their child processes before the temp tree is removed.
            foreach (var server in vServers) server.Kill(true);
            Directory.Delete(vRoot, true);
        }
    }
}
