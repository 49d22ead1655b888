/*
 * End-to-end tests for an update program: each builds temporary client and server folders, serves
 * the server folder through a stub update server on a free loopback port, and runs the program's
 * assembly with the stubs directory first on PATH. They then check the files left in the client
 * folder, the exit code and the captured output. Runner.Folder supplies the folder paths that
 * Runner.Run takes.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace update.tests
{
    static class Runner
    {
        /// <summary>
        /// Four levels up from the test binaries' directory; stubs/ is resolved under it.
        /// </summary>
        static readonly string root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../"));

        // A folder holding runpos.exe, localserver.exe and config.ini with the given contents
        public static string Folder(params string[] contents)
        {
            // The trailing slash lets callers build file paths by plain concatenation.
            string dir = Directory.CreateTempSubdirectory().FullName + "/";
            // contents maps to these names by position, so at least three values are needed.
            string[] names = { "runpos.exe", "localserver.exe", "config.ini" };
            for (int i = 0; i < names.Length; i++)
                File.WriteAllText(dir + names[i], contents[i]);
            return dir;
        }

        // Serves server with stubs/update-server and runs the program on runpos, as the README does
        public static async Task<(int, string)> Run(string runpos, string server)
        {
            // Port 0 makes the OS pick a free port; the listener is stopped so the stub can bind
            // it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            string webSrc = "http://127.0.0.1:" + port + "/";
            using var web = Process.Start(root + "stubs/update-server", new[] { server, port.ToString() });
            try
            {
                using var http = new HttpClient();
                // Polls up to 100 times, 100 ms apart (about 10 s); any HTTP response, whatever
                // its status, ends the wait.
                for (int i = 0; i < 100; i++)
                {
                    try { await http.GetAsync(webSrc); break; }
                    catch (HttpRequestException) { await Task.Delay(100); }
                }
                var psi = new ProcessStartInfo("dotnet", typeof(Update).Assembly.Location) { RedirectStandardOutput = true };
                psi.Environment["PATH"] = root + "stubs:" + psi.Environment["PATH"];
                psi.Environment["RUNPOS"] = runpos;
                psi.Environment["WEBSRC"] = webSrc;
                using var program = Process.Start(psi)!;
                // Stdout is drained before waiting for exit so a full pipe cannot block the child.
                string output = await program.StandardOutput.ReadToEndAsync();
                await program.WaitForExitAsync();
                return (program.ExitCode, output);
            }
            finally
            {
                // Kills the stub server even when starting or reading the program throws.
                web.Kill();
            }
        }
    }

    // Each class runs beside the other, so the program's 1 to 5 minute wait is paid once
    public class UpdateJobTests
    {
        [Fact]
        public async Task DownloadsChangedOrMissingFilesThatMatchTheirHashKeepsBackupAndAsksReboot()
        {
            // The client lacks localserver.exe, and its runpos.exe and config.ini differ from the
            // server's.
            string runpos = Runner.Folder("old pos", "server", "ini");
            File.Delete(runpos + "localserver.exe");
            string server = Runner.Folder("new pos", "server", "new ini");
            var run = Runner.Run(runpos, server);
            // config.ini changes on the server after its .md5 is written (the stub writes runpos.exe.md5 last)
            while (!File.Exists(server + "runpos.exe.md5"))
                await Task.Delay(100);
            // The corrupted config.ini no longer matches its hash, so the client copy must stay
            // "ini".
            File.WriteAllText(server + "config.ini", "corrupt ini");
            var (code, output) = await run;
            Assert.Equal("new pos", File.ReadAllText(runpos + "runpos.exe"));
            Assert.Equal("old pos", File.ReadAllText(runpos + "runpos.exe.bak"));
            Assert.Equal("server", File.ReadAllText(runpos + "localserver.exe"));
            // A file that was missing gets no backup.
            Assert.False(File.Exists(runpos + "localserver.exe.bak"));
            Assert.Equal("ini", File.ReadAllText(runpos + "config.ini"));
            Assert.Equal(2, code);
            Assert.Contains("taskkill /F /IM runpos.exe", output);
            Assert.Contains("cmd /C shutdown -r -f -t 30", output);
        }
    }

    public class ExitCodeTests
    {
        [Fact]
        public async Task AllFilesCurrentExitsZeroWithoutBackup()
        {
            // Client and server contents are identical, so nothing should be replaced or backed
            // up.
            string runpos = Runner.Folder("pos", "server", "ini");
            var (code, _) = await Runner.Run(runpos, Runner.Folder("pos", "server", "ini"));
            Assert.Equal(0, code);
            Assert.Empty(Directory.GetFiles(runpos, "*.bak"));
        }
    }
}
