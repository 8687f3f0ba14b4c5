/*
 * Tests an updater by running its built Updater.dll as a separate dotnet process inside a fresh
 * temporary directory and checking its printed output and the files it leaves behind. NewAppDir
 * prepares that directory, MakeZip builds an update archive in it, and Run executes the updater
 * there and returns what it printed.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading;
using Xunit;

public class UpdaterTests
{
    static string NewAppDir()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (var name in new[] { "Updater.dll", "Updater.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(dir, name));
        return dir;
    }

    static string Run(string dir, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true };
        start.ArgumentList.Add("Updater.dll");
        foreach (var arg in args) start.ArgumentList.Add(arg);
        using var process = Process.Start(start);
        // Standard output is read to the end before WaitForExit so a full output pipe cannot block
        // the child while the test waits on it.
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return output;
    }

    static void MakeZip(string path, string app)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        using (var writer = new StreamWriter(zip.CreateEntry("docs/readme.txt").Open())) writer.Write("new");
        // A null app gives an archive without the executable, which the last PrintsMessage case
        // relies on.
        if (app == null) return;
        var entry = zip.CreateEntry("windowsServerApp.exe");
        // The high 16 bits carry the Unix mode; octal 755 is 493, meaning rwxr-xr-x.
        entry.ExternalAttributes = Convert.ToInt32("755", 8) << 16;
        using var appWriter = new StreamWriter(entry.Open());
        appWriter.Write(app);
    }

    [Fact]
    public void InstallsUpdateAndStartsApp()
    {
        string dir = NewAppDir();
        File.Copy("/bin/sh", Path.Combine(dir, "windowsServerApp"));
        // The old app writes old.txt only after sleeping 5 seconds, so the check below expects it
        // not to have run that long.
        Process.Start(Path.Combine(dir, "windowsServerApp"), $"-c \"sleep 5; echo > {dir}/old.txt\"");
        File.WriteAllText(Directory.CreateDirectory(Path.Combine(dir, "docs")).FullName + "/readme.txt", "old");
        MakeZip(Path.Combine(dir, "update.zip"), "#!/bin/sh\ntouch \"$(dirname \"$0\")/started\"\n");
        Assert.Contains("Update installed successfully!", Run(dir, "update.zip"));
        Assert.False(File.Exists(Path.Combine(dir, "old.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "update.zip")));
        Assert.Equal("new", File.ReadAllText(Path.Combine(dir, "docs", "readme.txt")));
        string marker = Path.Combine(dir, "started");
        // Polls up to 50 times at 100 ms, about 5 seconds, for the new app's marker.
        for (int i = 0; i < 50 && !File.Exists(marker); i++) Thread.Sleep(100);
        Assert.True(File.Exists(marker));
    }

    [Theory]
    [InlineData(null, "No update file provided.")]
    [InlineData("missing.zip", "Error installing update: ")]
    [InlineData("update.zip", "Main application not found after update.")]
    public void PrintsMessage(string zip, string message)
    {
        string dir = NewAppDir();
        if (zip == "update.zip") MakeZip(Path.Combine(dir, zip), null);
        // A null zip runs the updater with no arguments.
        Assert.Contains(message, zip == null ? Run(dir) : Run(dir, zip));
    }
}
