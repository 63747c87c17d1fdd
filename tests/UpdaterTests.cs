/*
 * Runs the updater as a child dotnet process on a throwaway copy of its own build output and
 * checks its console text, the files it leaves and its exit code. NewAppFolder makes the app
 * folder, Package makes the zip bytes, and Run serves those bytes once over loopback HTTP, passing
 * the URL and an optional language argument on the command line. Each test uses fresh folders
 * under the temp directory, so tests share no state.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace TIC_Updater
{
    public class UpdaterTests
    {
        // Güncelleyiciyi yeni bir geçici klasöre kopyala
        private static string NewAppFolder()
        {
            // The random parent directory is where a "../outside.txt" entry would land if
            // extraction escaped "app".
            string folder = Path.Combine(Path.GetTempPath(), "tic_" + Guid.NewGuid().ToString("N"), "app");
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { "TIC_Updater.dll", "TIC_Updater.runtimeconfig.json", "TIC_Updater.deps.json" })
                File.Copy(Path.Combine(AppContext.BaseDirectory, file), Path.Combine(folder, file));
            return folder;
        }

        // Paketi bellekte kur; her girdi 0755 izinli
        private static byte[] Package(params (string Name, string Text)[] entries)
        {
            var stream = new MemoryStream();
            // leaveOpen keeps the MemoryStream usable after the archive is disposed, which is when
            // the zip directory is written, so ToArray must come after this block.
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create, true))
            {
                foreach (var (name, text) in entries)
                {
                    var entry = archive.CreateEntry(name);
                    // 0x1ED is octal 755; zip stores Unix mode bits in the upper 16 bits of the
                    // external attributes, so the shell script entry stays executable after
                    // extraction.
                    entry.ExternalAttributes = 0x1ED << 16;
                    using var writer = new StreamWriter(entry.Open());
                    writer.Write(text);
                }
            }
            return stream.ToArray();
        }

        // Gövdeyi 127.0.0.1 üzerinden sun, güncelleyiciyi çalıştır; gövde yoksa parametresiz
        private static async Task<(string Output, int ExitCode)> Run(string folder, byte[]? body, params string[] extraArgs)
        {
            var startInfo = new ProcessStartInfo("dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8
            };
            startInfo.ArgumentList.Add(Path.Combine(folder, "TIC_Updater.dll"));

            using var listener = new HttpListener();
            // With a null body no URL or extra arguments are added, so the updater starts with no
            // parameters.
            if (body != null)
            {
                // Port 0 makes the OS pick a free port, which is freed again and then used for the
                // HttpListener prefix.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                string url = $"http://127.0.0.1:{port}/";
                listener.Prefixes.Add(url);
                listener.Start();
                // Only the first request is answered, with the whole body, so the updater must
                // fetch the package in a single request.
                _ = listener.GetContextAsync().ContinueWith(task => task.Result.Response.Close(body, true));
                startInfo.ArgumentList.Add(url + "update.zip");
                foreach (string arg in extraArgs) startInfo.ArgumentList.Add(arg);
            }

            using var process = Process.Start(startInfo)!;
            // Closing stdin gives the child end of input at once, so the key-press prompt on
            // failure cannot block the test.
            process.StandardInput.Close();
            // Output is read to the end before waiting, so a full pipe cannot stall the child.
            string output = await process.StandardOutput.ReadToEndAsync();
            await process.WaitForExitAsync();
            return (output, process.ExitCode);
        }

        [Fact]
        public async Task UpdatesFolderAndStartsMainAppInTurkish()
        {
            string app = NewAppFolder();
            Directory.CreateDirectory(Path.Combine(app, "data"));
            File.WriteAllText(Path.Combine(app, "data", "settings.txt"), "old");
            var package = Package(
                ("TextImageClicker.exe", "#!/bin/sh\necho started > \"$(dirname \"$0\")/marker.txt\"\n"),
                ("data/settings.txt", "new"),
                ("TIC_Updater.dll", "broken"),
                ("../outside.txt", "outside"));

            var (output, _) = await Run(app, package);

            Assert.Equal("Güncelleme indiriliyor...\nDosyalar yenileniyor...\nGeçici dosyalar temizlendi.\nGüncelleme başarılı! Başlatılıyor...\n", output);
            Assert.Equal("new", File.ReadAllText(Path.Combine(app, "data", "settings.txt")));
            // The packaged "broken" dll must be skipped, leaving the updater byte-identical to the
            // build output.
            Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "TIC_Updater.dll")), File.ReadAllBytes(Path.Combine(app, "TIC_Updater.dll")));
            Assert.False(File.Exists(Path.Combine(app, "..", "outside.txt")));
            Assert.False(File.Exists(Path.Combine(app, "update_package.zip")));
            // The marker shows the updater started TextImageClicker.exe, here a shell script
            // writing next to itself.
            Assert.Equal("started\n", File.ReadAllText(Path.Combine(app, "marker.txt")));
        }

        [Fact]
        public async Task SaysInEnglishWhenMainAppIsMissing()
        {
            // The "en" argument selects English; the package has no TextImageClicker.exe, hence
            // the last line.
            var (output, _) = await Run(NewAppFolder(), Package(("readme.txt", "hello")), "en");

            Assert.Equal("Downloading update...\nRefreshing files...\nTemporary files cleaned.\nUpdate successful! Starting application...\nMain application not found: TextImageClicker.exe\n", output);
        }

        [Fact]
        public async Task ReportsBrokenPackageAndIsSilentWithoutArgument()
        {
            string app = NewAppFolder();
            // A non-zip body fails after the download step; the error text varies, so only its
            // prefix and suffix are checked.
            var (output, _) = await Run(app, Encoding.UTF8.GetBytes("not a zip"));

            Assert.StartsWith("Güncelleme indiriliyor...\nDosyalar yenileniyor...\nHATA: ", output);
            Assert.EndsWith("\nÇıkmak için bir tuşa basın...\n", output);
            Assert.False(File.Exists(Path.Combine(app, "update_package.zip")));

            var (silent, exitCode) = await Run(NewAppFolder(), null);
            Assert.Equal("", silent);
            Assert.Equal(0, exitCode);
        }
    }
}
