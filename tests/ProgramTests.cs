/*
 * Integration tests that start two console programs, an uninstaller and a launcher updater, as
 * separate dotnet processes and check the files and processes they leave behind. Each test
 * instance works in its own temporary directory, which Dispose deletes recursively. Launchers are
 * small shell scripts made executable by Write, and the new one creates a "started" marker that
 * Started polls for.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Threading;
using Xunit;

[UnsupportedOSPlatform("windows")]
public class ProgramTests : IDisposable
{
    /// <summary>
    /// NewLauncher touches "started" in its working directory, which shows that the updater
    /// actually ran it.
    /// </summary>
    private const string OldLauncher = "#!/bin/sh\n", NewLauncher = "#!/bin/sh\ntouch started\n";
    private readonly string dir = Directory.CreateTempSubdirectory().FullName;

    public void Dispose() => Directory.Delete(dir, true);

    private string Run(string dll, params string[] args)
    {
        var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        info.ArgumentList.Add(dll);
        foreach (var arg in args) info.ArgumentList.Add(arg);
        using var process = Process.Start(info);
        var output = process.StandardOutput.ReadToEndAsync();
        // Standard error is drained and discarded so a full pipe cannot stall the child.
        process.StandardError.ReadToEndAsync();
        // The test fails if the child has not exited within 30 seconds.
        Assert.True(process.WaitForExit(30000));
        return output.Result;
    }

    /// <summary>
    /// The uninstaller runs straight from the test output directory, while Update copies the
    /// updater next to the files it swaps.
    /// </summary>
    private string Uninstall(params string[] args) => Run(Path.Combine(AppContext.BaseDirectory, "GameUninstaller.dll"), args);

    private string Update(params string[] args)
    {
        foreach (var name in new[] { "LauncherUpdater.dll", "LauncherUpdater.runtimeconfig.json" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, name), Path.Combine(dir, name));
        return Run(Path.Combine(dir, "LauncherUpdater.dll"), args);
    }

    private void Write(string name, string content)
    {
        var path = Path.Combine(dir, name);
        File.WriteAllText(path, content);
        // The mode bits 111_101_101 are rwxr-xr-x (0755), so the script can be executed.
        File.SetUnixFileMode(path, (UnixFileMode)0b111_101_101);
    }

    private string Read(string name) => File.ReadAllText(Path.Combine(dir, name));

    private bool Started()
    {
        // Polls up to 100 times at 100 ms, about ten seconds in total.
        for (int i = 0; i < 100 && !File.Exists(Path.Combine(dir, "started")); i++) Thread.Sleep(100);
        return File.Exists(Path.Combine(dir, "started"));
    }

    [Fact]
    public void UninstallerDeletesGameAndDataFolders()
    {
        // The game folder holds a nested subfolder, so the test checks recursive deletion.
        var game = Directory.CreateDirectory(Path.Combine(dir, "game", "sub")).Parent.FullName;
        var data = Directory.CreateDirectory(Path.Combine(dir, "data")).FullName;
        Write("game/sub/file", "x");
        Uninstall("--gamePath", game, "--gameDataPath", data);
        Assert.False(Directory.Exists(game));
        Assert.False(Directory.Exists(data));
    }

    [Fact]
    public void UninstallerDeletesNothingWithFewerThanFourArguments()
    {
        var game = Directory.CreateDirectory(Path.Combine(dir, "game")).FullName;
        Uninstall("--gamePath", game);
        Assert.True(Directory.Exists(game));
    }

    [Fact]
    public void UpdaterEndsLauncherSwapsFilesAndStartsNewOne()
    {
        // The launcher's parent reaps it only after two seconds, so it lingers after the kill.
        using var parent = Process.Start(new ProcessStartInfo("sh", "-c \"sleep 60 & echo $!; exec sleep 2\"") { RedirectStandardOutput = true });
        // The shell prints the PID of the backgrounded sleep 60, which plays the running launcher.
        var launcherId = parent.StandardOutput.ReadLine();
        Write("launcher", OldLauncher);
        Write("new", NewLauncher);
        Update(launcherId, "launcher", "new");
        // A missing /proc entry means the launcher was killed and reaped.
        Assert.False(Directory.Exists("/proc/" + launcherId));
        Assert.Equal(NewLauncher, Read("launcher"));
        // The old launcher's contents survive under the backup name.
        Assert.Equal(OldLauncher, Read("LauncherBackup.exe"));
        Assert.False(File.Exists(Path.Combine(dir, "new")));
        Assert.True(Started());
    }

    [Fact]
    public void UpdaterMovesNewFileIntoPlaceOnFirstInstall()
    {
        Write("new", NewLauncher);
        // No launcher file exists yet, so the updater must simply move the new file into place.
        Update("999999999", "launcher", "new");
        Assert.Equal(NewLauncher, Read("launcher"));
        Assert.False(File.Exists(Path.Combine(dir, "new")));
        Assert.True(Started());
    }

    /// <summary>
    /// Each case pairs an expected output fragment with bad arguments: too few arguments, a
    /// non-numeric id, and a missing new file.
    /// </summary>
    [Theory]
    [InlineData("args 2", "1", "launcher")]
    [InlineData("int x", "x", "launcher", "new")]
    [InlineData("!File.Exists(newFile)", "999999999", "launcher", "missing")]
    public void UpdaterRejectsBadArgumentsWithoutTouchingFiles(string message, params string[] args)
    {
        Write("launcher", OldLauncher);
        Write("new", NewLauncher);
        var output = Update(args);
        Assert.Contains(message, output);
        // The usage text is expected alongside each specific error.
        Assert.Contains("Please specify parent process id, and two files", output);
        Assert.Equal(OldLauncher, Read("launcher"));
        Assert.Equal(NewLauncher, Read("new"));
        Assert.False(File.Exists(Path.Combine(dir, "LauncherBackup.exe")));
    }
}
