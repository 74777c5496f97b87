using System.Diagnostics;
using Xunit;

namespace BrisaNex.Tests;

public class SelfCheckTests
{
    [Fact]
    public void SelfCheckPassesOnLaidOutFolderAndFailsWithoutFfprobe()
    {
        var app = Path.Combine(Path.GetTempPath(), "brisanex-app-" + Guid.NewGuid().ToString("N"));
        var output = Path.GetDirectoryName(new Uri(typeof(SelfCheckTests).Assembly.CodeBase).LocalPath)!;
        foreach (var file in Directory.GetFiles(output, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(app, file.Substring(output.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        foreach (var required in new[] { "server/almetro-web-server/almetro-web-server.exe", "bin/ffmpeg.exe", "bin/ffprobe.exe", "models/faster-whisper-small/model.bin" })
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(app, required))!);
            File.WriteAllText(Path.Combine(app, required), "stand-in");
        }

        Assert.Equal(0, RunSelfCheck(app));
        File.Delete(Path.Combine(app, "bin", "ffprobe.exe"));
        Assert.Equal(10, RunSelfCheck(app));
    }

    private static int RunSelfCheck(string app)
    {
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{Path.Combine(app, "BrisaNex.exe")}\" --self-check") { WorkingDirectory = app, UseShellExecute = false })!;
        process.WaitForExit();
        return process.ExitCode;
    }
}
