/*
 * Downloads a zip package from the URL given as the first argument and saves it beside this
 * executable. It then extracts the package over the files in that folder and deletes the zip. When
 * extraction finishes, it launches TextImageClicker.exe from the same folder. All console text
 * comes from GetMsg, which returns English when the second argument is "en" and Turkish otherwise.
 * Any exception prints the error, deletes the zip if it exists, and waits for Enter.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading.Tasks;
using System.Diagnostics;
using System.Text;

namespace TIC_Updater
{
    class Program
    {
        /// <summary>
        /// Set once in Main before the first GetMsg call, so every message uses the same language.
        /// </summary>
        private static bool _isEnglish = false;

        static async Task Main(string[] args)
        {
            Console.OutputEncoding = Encoding.UTF8;
            
            // With no URL the updater exits silently, printing nothing.
            if (args.Length < 1) return;

            string downloadUrl = args[0];
            
            // Kontrol: Eğer ikinci parametre "en" ise İngilizce mod
            if (args.Length > 1 && args[1] == "en")
                _isEnglish = true;

            // The updater's own folder serves as both the download location and the extraction
            // root.
            string rootPath = AppDomain.CurrentDomain.BaseDirectory;
            string tempZipPath = Path.Combine(rootPath, "update_package.zip");
            
            // TIC Uygulamamızın adı
            string mainAppName = "TextImageClicker.exe"; 
            string mainAppPath = Path.Combine(rootPath, mainAppName);

            Console.WriteLine(GetMsg("Downloading"));

            try
            {
                using HttpClient client = new HttpClient();
                
                // İndir
                byte[] fileBytes = await client.GetByteArrayAsync(downloadUrl);
                await File.WriteAllBytesAsync(tempZipPath, fileBytes);

                Console.WriteLine(GetMsg("Refreshing"));
                await Task.Delay(2000);

                // The root is normalized so the prefix check below compares it with fully resolved
                // destination paths.
                string fullRootPath = Path.GetFullPath(rootPath);

                // Zip Aç
                using (ZipArchive archive = ZipFile.OpenRead(tempZipPath))
                {
                    foreach (var entry in archive.Entries)
                    {
                        // Updater kendini güncellese bile ezme
                        if (entry.FullName.Contains("TIC_Updater")) continue;

                        // GetFullPath resolves ".." segments, so an entry "../x.dll" resolves to
                        // the parent folder and fails the root-prefix check, skipping it.
                        string destinationPath = Path.GetFullPath(Path.Combine(rootPath, entry.FullName));
                        if (!destinationPath.StartsWith(fullRootPath, StringComparison.OrdinalIgnoreCase)) continue;

                        // Directory entries have an empty Name, since nothing follows the final
                        // slash, for example "lib/".
                        if (string.IsNullOrEmpty(entry.Name))
                        {
                            Directory.CreateDirectory(destinationPath);
                            continue;
                        }

                        // Creates the parent folder when the archive has no explicit entry for it,
                        // for example "lib/a.dll" without "lib/".
                        string? directoryName = Path.GetDirectoryName(destinationPath);
                        if (!string.IsNullOrEmpty(directoryName) && !Directory.Exists(directoryName)) 
                            Directory.CreateDirectory(directoryName);

                        // The existing file is deleted first, and extraction is also told to
                        // overwrite.
                        if (File.Exists(destinationPath)) File.Delete(destinationPath);
                        entry.ExtractToFile(destinationPath, true);
                    }
                }

                // Temizlik
                if (File.Exists(tempZipPath))
                {
                    File.Delete(tempZipPath);
                    Console.WriteLine(GetMsg("Cleaned"));
                }

                Console.WriteLine(GetMsg("Success"));
                
                // BAŞARIYLA BİTTİ -> ANA PROGRAMI AÇ
                if (File.Exists(mainAppPath))
                {
                    // Shell execute starts the app as a separate process, and the updater then
                    // returns from Main.
                    Process.Start(new ProcessStartInfo(mainAppPath) { UseShellExecute = true });
                }
                else
                {
                    Console.WriteLine($"{GetMsg("ExeNotFound")}: {mainAppName}");
                    // Blocks until Enter so the message stays visible.
                    Console.ReadLine();
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine($"{GetMsg("Error")}: {ex.Message}");
                // Only the zip is removed here; any files already extracted stay in place.
                if (File.Exists(tempZipPath)) File.Delete(tempZipPath);
                Console.WriteLine(GetMsg("PressKey"));
                Console.ReadLine();
            }
        }

        /// <summary>
        /// Maps a message key to display text, and an unknown key is returned unchanged.
        /// </summary>
        static string GetMsg(string key)
        {
            if (_isEnglish)
            {
                return key switch
                {
                    "Downloading" => "Downloading update...",
                    "Refreshing" => "Refreshing files...",
                    "Cleaned" => "Temporary files cleaned.",
                    "Success" => "Update successful! Starting application...",
                    "Error" => "ERROR",
                    "PressKey" => "Press any key to exit...",
                    "ExeNotFound" => "Main application not found",
                    _ => key
                };
            }
            else
            {
                return key switch
                {
                    "Downloading" => "Güncelleme indiriliyor...",
                    "Refreshing" => "Dosyalar yenileniyor...",
                    "Cleaned" => "Geçici dosyalar temizlendi.",
                    "Success" => "Güncelleme başarılı! Başlatılıyor...",
                    "Error" => "HATA",
                    "PressKey" => "Çıkmak için bir tuşa basın...",
                    "ExeNotFound" => "Ana uygulama bulunamadı",
                    _ => key
                };
            }
        }
    }
}
