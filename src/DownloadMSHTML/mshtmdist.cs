/*
 * Downloads an installer over HTTP into the temp folder, checks its MD5 against a fixed digest and
 * launches it only when they match. Main repeats request, download and check in a loop. Every
 * failure goes through WriteErrorMessage, where Retry restarts the loop and Cancel ends the
 * process with exit code 1. CheckFileHash works on the FileStream that Main opened, and closes it
 * itself on a mismatch.
 */
using Microsoft.Win32;
using System;
using System.IO;
using System.Net;
using System.Windows.Forms;
using System.Security.Cryptography;
using System.Diagnostics;

namespace DownloadMSHTML {
    class Program {
        const string URL = "http://update.example/ws_client/vs_piaredist.exe";

        /// <summary>
        /// A fresh 16-byte array, the size of an MD5 digest, is built on every read.
        /// </summary>
        static byte[] EXPECTED_HASH { get { return new Byte[] { 0xEF, 0x93, 0x78, 0xC6, 0x4F, 0xBF, 0xE4, 0x32, 0x10, 0x1B, 0x63, 0x65, 0x62, 0x6F, 0x4E, 0x85 }; } }
        class Win32Window : IWin32Window {
            public IntPtr Handle {
                get {
                    return Process.GetCurrentProcess().MainWindowHandle;
                }
            }
        }

        static void Main(string[] args) {
            Stream stream;
            string file;
            FileStream fs;
            while (true) {
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(URL);
                HttpWebResponse response = null;
                try {
                    response = (HttpWebResponse)webRequest.GetResponse();
                    // A Cancel answer exits inside WriteErrorMessage, so only Retry returns here,
                    // and the closed response is never read.
                    if (response.StatusCode != HttpStatusCode.OK) {
                        response.Close();
                        if (WriteErrorMessage(String.Format("The installer can't download {0}.\r\nThe server returned status code {1}.", URL, response.StatusCode.ToString())))
                            continue;
                    }
                }
                catch (Exception) {
                    if (WriteErrorMessage(String.Format("The installer can't download {0}.\r\nPlease make sure that you are connected to the internet and try again.", URL)))
                        continue;
                }

                // Downloading to temp dir:
                stream = response.GetResponseStream();
                file = Path.Combine(Path.GetTempPath(), "vs_piaredist.exe");
                // OpenOrCreate does not truncate, so without this delete a longer earlier file
                // would keep its old tail bytes and fail the hash.
                if (File.Exists(file))
                    File.Delete(file);
                fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.ReadWrite);
                byte[] buf = new byte[512 * 1024];
                int count = stream.Read(buf, 0, buf.Length);
                while (count > 0) {
                    fs.Write(buf, 0, count);
                    count = stream.Read(buf, 0, buf.Length);
                }
                // False means the hash matched; true means the user chose Retry after a bad hash,
                // so the loop requests the file again.
                if (!CheckFileHash(fs))
                    break; // Installer is ok.
                stream.Close();
            }

            fs.Close();
            stream.Close();
            Process installer = new Process();
            installer.StartInfo = new ProcessStartInfo(file);
            installer.Start();
        }

        static bool CheckFileHash(FileStream fs) {
            // Writing left the position at the end, and ComputeHash reads from the current
            // position, so without this rewind it would hash nothing.
            fs.Position = 0;
            MD5CryptoServiceProvider MD5 = new MD5CryptoServiceProvider();
            byte[] realHash = MD5.ComputeHash(fs);
            bool matches = true;
            byte[] oldHash = EXPECTED_HASH;
            if (realHash.Length == oldHash.Length) {
                for (int i = 0; i < realHash.Length; i++) {
                    if (realHash[i] != oldHash[i])
                        matches = false;
                }
            }
            else {
                matches = false;
            }

            if (!matches) {
                fs.Close();
                return WriteErrorMessage(String.Format("The installer can't install file from {0}.\r\nThe downloaded file seems to be corrupt.", URL));
            }
            return false;
        }

        static bool WriteErrorMessage(string message) {
            IWin32Window owner = new Win32Window();
            // Without a main window the handle is zero and the box gets no owner; any answer but
            // Retry calls Environment.Exit(1), which does not return.
            if (MessageBox.Show(owner.Handle == IntPtr.Zero ? null : owner, message, "Web Stimulus Installer", MessageBoxButtons.RetryCancel, MessageBoxIcon.Error) == DialogResult.Retry)
                return true;
            else {
                Environment.Exit(1);
                return false;
            }
        }
    }
}
