using System.Diagnostics;

namespace BrisaNex;

/// <summary>
/// Main window: applies the feature pack at startup, runs the backend with its variables, and
/// rolls back a pack that this launch promoted when the backend fails.
/// </summary>
internal sealed class MainForm : Form
{
    private readonly FeaturePackUpdater _featurePacks;
    private readonly Label _packLabel = new() { Dock = DockStyle.Top, Height = 30 };
    private readonly Label _messageLabel = new() { Dock = DockStyle.Top, Height = 60 };
    private Process? _backend;
    private bool _closing;

    public MainForm()
    {
        Text = "一寸批量混剪";
        Width = 520;
        Height = 220;
        _featurePacks = new FeaturePackUpdater(Program.AppVersion, AppContext.BaseDirectory);
        _featurePacks.InitializeForStartup();
        var checkButton = new Button { Text = "检查功能包更新", Dock = DockStyle.Bottom, Height = 32 };
        checkButton.Click += async (_, _) =>
        {
            checkButton.Enabled = false;
            ShowStatus((await _featurePacks.CheckAndStageAsync()).Message);
            checkButton.Enabled = true;
        };
        var rollbackButton = new Button { Text = "恢复上一功能包", Dock = DockStyle.Bottom, Height = 32 };
        rollbackButton.Click += (_, _) => ShowStatus(_featurePacks.StageManualRollback().Message);
        Controls.AddRange(new Control[] { _messageLabel, _packLabel, checkButton, rollbackButton });
        ShowStatus("");
    }

    protected override void OnLoad(EventArgs e)
    {
        base.OnLoad(e);
        StartBackend();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        _closing = true;
        // Detach from the form first: the Exited event of the kill must not be marshalled to a closing window.
        if (_backend != null) _backend.SynchronizingObject = null;
        try { if (_backend is { HasExited: false }) _backend.Kill(); } catch { }
        base.OnFormClosing(e);
    }

    private void StartBackend()
    {
        var startInfo = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "server", "almetro-web-server", "almetro-web-server.exe"))
        {
            UseShellExecute = false,
            CreateNoWindow = true
        };
        foreach (var pair in _featurePacks.EnvironmentVariables()) startInfo.EnvironmentVariables[pair.Key] = pair.Value;
        try
        {
            var backend = Process.Start(startInfo) ?? throw new InvalidOperationException("进程未启动");
            _backend = backend;
            backend.SynchronizingObject = this;
            backend.EnableRaisingEvents = true;
            backend.Exited += (_, _) =>
            {
                if (!_closing && backend.ExitCode != 0) BackendFailed($"后端退出，代码 {backend.ExitCode}");
            };
        }
        catch (Exception error)
        {
            BackendFailed("后端启动失败：" + error.Message);
        }
    }

    private void BackendFailed(string reason)
    {
        if (_featurePacks.RollbackFailedActivation(reason))
        {
            ShowStatus(reason + "；已回滚功能包。");
            StartBackend();
            return;
        }
        ShowStatus(reason);
    }

    private void ShowStatus(string message)
    {
        _packLabel.Text = $"功能包：{_featurePacks.ActiveVersion}（revision {_featurePacks.ActiveRevision}）";
        _messageLabel.Text = message;
    }
}
