/*
 * Keeps three files in a local install folder in line with copies on a web server, then restarts
 * the machine. CheckUpdate first starts taskkill on the running program and compares each file's
 * MD5 with a hex hash the server publishes beside it. It then waits a random delay and downloads
 * each file whose hash differed. updateFile keeps a .bak copy and moves a downloaded file into
 * place only if its hash matches, setting the shared exitCode. The local folder and server base
 * come from environment variables, with built-in defaults.
 */
using System;
using System.Net;
using System.Security.Cryptography;
using System.IO;
using System.Diagnostics;
using System.Text;

namespace update
{
    public static class Update
    {
        /// <summary>
        /// Paths are joined by plain concatenation, so this value must end with a separator, as the
        /// default does.
        /// </summary>
        private static readonly string runpos = Environment.GetEnvironmentVariable("RUNPOS") ?? @"C:\runpos\";
        /// <summary>
        /// File names and ".md5" are appended directly, so this base needs a trailing slash.
        /// </summary>
        private static readonly string webSrc = Environment.GetEnvironmentVariable("WEBSRC") ?? @"http://203.0.113.10/pos/update/";
        /// <summary>
        /// Main returns this value. It stays 0 unless some verified download is moved into place,
        /// which sets it to 2.
        /// </summary>
        public static int exitCode = 0;

        public static void CheckUpdate()
        {
            bool runposChanged = false;
            bool configChanged = false;
            bool localserverChanged = false;
            // taskkill is started without waiting for it to finish.
            stopPos();

            if (!checkMD5file("runpos.exe", getMD5Server("runpos.exe")))
            {
                runposChanged = true;
            }

            if (!checkMD5file("localserver.exe", getMD5Server("localserver.exe")))
            {
                localserverChanged = true;
            }

            if (!checkMD5file("config.ini", getMD5Server("config.ini")))
            {
                configChanged = true;
            }

            // random time wait
            int currentTime = 0;
            Random generator = new Random();
            // The upper bound of Next is exclusive, so the wait is 60 to 299 seconds. The message
            // uses integer division, so 299 seconds prints "4 min".
            int waitValue = generator.Next(60, 300);
            Console.WriteLine("Wait " + (waitValue/60).ToString() +" min to start process");
            do {
                Console.Write(". ");
                System.Threading.Thread.Sleep(1000);
                currentTime++;
            } while (currentTime < waitValue);

            if (runposChanged)
            {
                updateFile("runpos.exe");
            }

            if (localserverChanged)
            {
                updateFile("localserver.exe");
            }

            if (configChanged)
            {
                updateFile("config.ini");
            }

            // The reboot is scheduled whether or not any file changed.
            rebootPos();
        }

        static string getMD5Server(string f)
        {
            using(WebClient webClient = new WebClient())
            {
                // Trailing "\n" and then "\r" are removed, so "abc\r\n" compares as "abc".
                return webClient.DownloadString(webSrc + f + ".md5").TrimEnd('\n').TrimEnd('\r');
            }
        }

        static bool checkMD5file(string f, string rMD5)
        {
            Console.Write("md5 for " + f +": ");
            // A missing file leaves this array empty, which gives an empty hex string that cannot
            // match a non-empty server hash.
            byte[] retVal = new byte[0];

            if (File.Exists(runpos + f))
                using(MD5 md5 = MD5.Create())
                {
                    using (FileStream stream = File.OpenRead(runpos + f))
                    {
                        retVal = md5.ComputeHash(stream);
                    }
                }

            // Each byte becomes two lowercase hex digits, for example 0x0A becomes "0a", so a
            // 16-byte MD5 gives 32 characters.
            var lMD5 = ToHex(retVal, false);
            Console.Write("remote (" + rMD5 +"), source (" + lMD5 + ") ");

            // Exact, case-sensitive string comparison.
            if (rMD5 == lMD5)
            {
                Console.ForegroundColor = ConsoleColor.Green;
                Console.WriteLine("OK");
                Console.ResetColor();
                return true;
            }
            else
            {
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Fail");
                Console.ResetColor();
                return false;
            }
        }

        static string ToHex(this byte[] bytes, bool upperCase)
        {
            StringBuilder result = new StringBuilder(bytes.Length * 2);

            for (int i = 0; i < bytes.Length; i++)
                result.Append(bytes[i].ToString(upperCase ? "X2" : "x2"));

            return result.ToString();
        }

        static void updateFile(string f)
        {
            Console.ForegroundColor = ConsoleColor.Green;
            Console.WriteLine("     Download new " + f);
            Console.ResetColor();
            // Any earlier .bak copy is overwritten.
            if (File.Exists(runpos + f))
                File.Copy(runpos + f, runpos + f + ".bak", true);

            using(WebClient wclient = new WebClient())
            {
                // The download goes to a .new file, so the current file stays in place until it is
                // verified.
                wclient.DownloadFile(webSrc + f, runpos + f + ".new");
            }

            // The server hash is fetched again. On a mismatch the .new file is left in the folder
            // and the original is kept.
            if (checkMD5file(f + ".new", getMD5Server(f)))
            {
                File.Move(runpos + f + ".new", runpos + f, true);
                exitCode = 2;
            }
        }

        static void stopPos()
        {
            Console.WriteLine("Kill runpos");
            System.Diagnostics.Process.Start("taskkill", "/F /IM runpos.exe");
        }

        static void rebootPos()
        {
            Console.WriteLine("Reboot cash PC");

            var psi = new System.Diagnostics.ProcessStartInfo();
            psi.FileName = "cmd";
            psi.WindowStyle = ProcessWindowStyle.Hidden;
            // Forces a restart after 30 seconds, run through a hidden cmd window.
            psi.Arguments = "/C shutdown -r -f -t 30";
            System.Diagnostics.Process.Start(psi);
        }
    }
}
