using System.Diagnostics;
using Xunit;

namespace BrisaNex.Updater.Tests;

public class UpdaterExitTests
{
    [Fact]
    public void RefusesMissingOptionMissingInstallerAndUnsafeAppFolderWithTheirLogLines()
    {
        var folder = Directory.CreateTempSubdirectory("brisanex-updater-").FullName;
        var installer = Path.Combine(folder, "BrisaNexSetup.exe");
        File.WriteAllText(installer, "installer");

        var (code, log) = RunUpdater(folder, "--app", "/opt/BrisaNex/BrisaNex.exe");
        Assert.Equal(1, code);
        Assert.Contains("missing required argument --installer", log);

        (code, log) = RunUpdater(folder, "--installer", Path.Combine(folder, "gone.exe"), "--app", "/opt/BrisaNex/BrisaNex.exe");
        Assert.Equal(2, code);
        Assert.Contains("installer not found", log);

        (code, log) = RunUpdater(folder, "--installer", installer, "--app", "/opt/BrisaNex/BrisaNex.exe", "--version", "1.0.54",
            "--manifest", Path.Combine(folder, "update.json"), "--parent-pid", "0", "--backend-pid", "0");
        Assert.Equal(6, code);
        Assert.Contains("unsafe app directory: /opt/BrisaNex", log);
        Assert.True(File.Exists(installer));
    }

    private static (int Code, string Log) RunUpdater(string folder, params string[] args)
    {
        var log = Path.Combine(folder, Guid.NewGuid().ToString("N") + ".log");
        var startInfo = new ProcessStartInfo("dotnet") { UseShellExecute = false };
        startInfo.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "BrisaNexUpdater.dll"));
        foreach (var arg in args.Concat(new[] { "--log", log })) startInfo.ArgumentList.Add(arg);
        using var process = Process.Start(startInfo)!;
        process.WaitForExit();
        return (process.ExitCode, File.ReadAllText(log));
    }
}
