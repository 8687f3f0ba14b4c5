/*
 * Replaces the files in its own folder with the contents of a zip archive named by the first
 * argument, then starts the main executable. It waits three seconds, then for every process with
 * the main application's name to exit, deletes the folder's top-level files except the archive,
 * and extracts the archive over the folder. It then deletes the archive and launches the
 * executable if it exists. Failures after the wait are printed rather than thrown.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Threading;
using System.Diagnostics;

namespace Updater
{
    class Program
    {
        static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("No update file provided.");
                Thread.Sleep(3000);
                return;
            }

            string updateFilePath = args[0];
            string outputDir = AppDomain.CurrentDomain.BaseDirectory;

            Console.WriteLine("Waiting for main application to close...");
            Thread.Sleep(3000);
            // Blocks with no timeout until each matching process has exited.
            foreach (var process in Process.GetProcessesByName("windowsServerApp")) process.WaitForExit();

            try
            {
                Console.WriteLine("Installing update...");
                // Delete old application files except the update file and those in use.
                if (Directory.Exists(outputDir))
                {
                    string updateFullPath = Path.GetFullPath(updateFilePath);
                    foreach (var file in Directory.GetFiles(outputDir))
                    {
                        // Full paths are compared case-insensitively so a relative argument still
                        // matches the archive's own entry, keeping it from being deleted before
                        // extraction.
                        if (string.Equals(Path.GetFullPath(file), updateFullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        // Files that can't be deleted, such as ones still open, are skipped so the
                        // rest of the cleanup proceeds.
                        try { File.Delete(file); } catch (IOException) { } catch (UnauthorizedAccessException) { }
                    }
                }
                // Extract update files.
                ZipFile.ExtractToDirectory(updateFilePath, outputDir, true);
                Console.WriteLine("Update installed successfully!");

                // Delete the update file.
                File.Delete(updateFilePath);

                Console.WriteLine("Launching main application...");
                string mainAppPath = Path.Combine(outputDir, "windowsServerApp.exe");
                if (File.Exists(mainAppPath))
                {
                    Process.Start(mainAppPath);
                }
                else
                {
                    Console.WriteLine("Main application not found after update.");
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error installing update: " + ex.Message);
            }
            // Runs on success and on failure, keeping the last message on screen for three
            // seconds.
            Thread.Sleep(3000);
        }
    }
}
