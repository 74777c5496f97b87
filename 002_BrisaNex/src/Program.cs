/*
 * Runs the desktop app, or with --self-check checks release files and exits with a code without
 * any window; otherwise a named mutex allows one instance per session.
 */
namespace BrisaNex;

internal static class Program
{
    /// <summary>
    /// Static so the owned mutex stays referenced while the app runs.
    /// </summary>
    private static Mutex? _singleInstanceMutex;

    [STAThread]
    private static void Main(string[] args)
    {
        if (Array.Exists(args, arg => string.Equals(arg, "--self-check", StringComparison.OrdinalIgnoreCase)))
        {
            Environment.ExitCode = ReleaseSelfCheck();
            return;
        }

        // createdNew is false when another instance in this session already holds the name.
        _singleInstanceMutex = new Mutex(true, @"Local\BrisaNex.Windows.SingleInstance", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show("一寸批量混剪已经在运行。", "一寸批量混剪", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        ApplicationConfiguration.Initialize();
        Application.Run(new MainForm());
    }

    private static int ReleaseSelfCheck()
    {
        var baseDirectory = AppContext.BaseDirectory;
        var requiredFiles = new[]
        {
            Path.Combine(baseDirectory, "server", "almetro-web-server", "almetro-web-server.exe"),
            Path.Combine(baseDirectory, "bin", "ffmpeg.exe"),
            Path.Combine(baseDirectory, "bin", "ffprobe.exe"),
            Path.Combine(baseDirectory, "models", "faster-whisper-small", "model.bin")
        };
        // Returns 10 if any bundled file is missing; otherwise the feature-pack check supplies the
        // code.
        return Array.TrueForAll(requiredFiles, File.Exists) ? FeaturePackUpdater.SelfCheck(baseDirectory, AppVersion) : 10;
    }

    internal static string AppVersion => typeof(Program).Assembly.GetName().Version!.ToString(3);
}
