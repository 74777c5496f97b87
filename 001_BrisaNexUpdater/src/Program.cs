/*
 * Replaces an installed application with a new version by running its installer as a separate
 * updater process, keeping the previous version as a rollback copy. Main reads "--key value"
 * arguments and waits for the old parent and backend processes to exit. It checks the installer,
 * the target directory and free disk space, then renames the application directory to a sibling
 * backup. It runs the installer silently and starts the new executable with "--self-check". On
 * success it deletes the backup, the installer and any manifest; on failure it moves the backup
 * back, and in both cases it restarts the application. Every step appends to one log file, whose
 * path all helpers receive.
 */
using System.Diagnostics;

namespace BrisaNex.Updater;

internal static class Program
{
    private static int Main(string[] args)
    {
        var options = ParseArgs(args);
        var logPath = GetOption(options, "log") ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "BrisaNex", "updates", "updater.log");

        try
        {
            Log(logPath, "updater started");

            // Both old processes must be gone before any file is moved, so the installer does not
            // meet locked files; a timeout aborts with 5 while nothing has changed yet.
            if (!WaitForPid(GetOption(options, "parent-pid"), "parent", logPath))
            {
                Log(logPath, "update aborted because an old process did not exit");
                return 5;
            }

            if (!WaitForPid(GetOption(options, "backend-pid"), "backend", logPath))
            {
                Log(logPath, "update aborted because an old process did not exit");
                return 5;
            }

            // A missing required option throws ArgumentException, which the outer catch turns into
            // exit code 1.
            var installerPath = GetRequiredOption(options, "installer");
            var appPath = GetRequiredOption(options, "app");
            var version = GetOption(options, "version") ?? "unknown";
            var manifestPath = GetOption(options, "manifest");

            if (!File.Exists(installerPath))
            {
                Log(logPath, "installer not found: " + installerPath);
                return 2;
            }

            var appDir = Path.GetDirectoryName(appPath);
            if (string.IsNullOrWhiteSpace(appDir))
            {
                Log(logPath, "invalid app path: " + appPath);
                return 3;
            }
            // The directory is made absolute before the safety check, so relative segments cannot
            // shorten or hide the real target.
            appDir = Path.GetFullPath(appDir);
            if (!IsSafeApplicationDirectory(appDir))
            {
                Log(logPath, "unsafe app directory: " + appDir);
                return 6;
            }

            // Requires at least 1,500,000,000 bytes or three times the installer size, whichever
            // is larger; for example, a 600,000,000-byte installer needs 1,800,000,000 free bytes
            // on the target drive.
            var requiredFreeBytes = Math.Max(1500000000L, new FileInfo(installerPath).Length * 3L);
            var drive = new DriveInfo(Path.GetPathRoot(appDir)!);
            if (drive.AvailableFreeSpace < requiredFreeBytes)
            {
                Log(logPath, $"insufficient disk space: available={drive.AvailableFreeSpace} required={requiredFreeBytes}");
                return 7;
            }

            TryUnblockDownloadedFile(installerPath, logPath);

            var backupDir = appDir.TrimEnd(Path.DirectorySeparatorChar) + ".update-backup";
            // A backup left by an earlier run stops the update with 8 instead of being
            // overwritten, because it may hold the only working copy.
            if (Directory.Exists(backupDir))
            {
                Log(logPath, "stale backup already exists: " + backupDir);
                return 8;
            }

            if (Directory.Exists(appDir))
            {
                // Renaming rather than copying keeps the backup on the same volume, and the
                // installer then writes into an empty or absent directory.
                Directory.Move(appDir, backupDir);
                Log(logPath, "old application moved to backup: " + backupDir);
            }

            var installOk = false;
            var installExitCode = 0;
            try
            {
                installExitCode = RunInstaller(installerPath, appDir, logPath);
                // Self-check runs only when the installer returned 0, through short-circuit
                // evaluation.
                installOk = installExitCode == 0 && RunSelfCheck(appPath, appDir, logPath);
            }
            catch (Exception ex)
            {
                Log(logPath, "installation or self-check exception: " + ex);
            }

            if (!installOk)
            {
                Log(logPath, $"installation validation failed; installer exit code {installExitCode}; restoring backup");
                RestoreBackup(appDir, backupDir, logPath);
                RestartApp(appPath, appDir, logPath);
                // The installer's own nonzero code is passed through; 9 means the installer
                // returned 0 (or threw before returning) but validation failed.
                return installExitCode != 0 ? installExitCode : 9;
            }

            if (Directory.Exists(backupDir))
            {
                Directory.Delete(backupDir, true);
                Log(logPath, "validated update; backup removed");
            }

            if (!string.IsNullOrWhiteSpace(manifestPath))
            {
                TryDeleteFile(manifestPath, logPath);
            }
            TryDeleteFile(installerPath, logPath);

            Log(logPath, "installed update " + version);
            RestartApp(appPath, appDir, logPath);
            return 0;
        }
        catch (Exception ex)
        {
            Log(logPath, "updater failed: " + ex);
            return 1;
        }
    }

    private static int RunInstaller(string installerPath, string appDir, string logPath)
    {
        // The installer log sits next to the updater log; if the log path has no directory part,
        // it falls back to the application directory.
        var installerLog = Path.Combine(Path.GetDirectoryName(logPath) ?? appDir, "installer.log");
        var startInfo = new ProcessStartInfo
        {
            FileName = installerPath,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // These switches run the installer silently, without message boxes or a reboot, and point
        // it at the existing application directory and a separate log file.
        startInfo.ArgumentList.Add("/VERYSILENT");
        startInfo.ArgumentList.Add("/SUPPRESSMSGBOXES");
        startInfo.ArgumentList.Add("/NORESTART");
        startInfo.ArgumentList.Add("/CLOSEAPPLICATIONS");
        startInfo.ArgumentList.Add("/DIR=" + appDir);
        startInfo.ArgumentList.Add("/LOG=" + installerLog);

        Log(logPath, "running installer: " + installerPath);
        using var process = Process.Start(startInfo);
        if (process == null)
        {
            Log(logPath, "failed to start installer process");
            return 4;
        }

        // Waits with no timeout, because killing an installer midway could leave the directory
        // half-written.
        process.WaitForExit();
        Log(logPath, $"installer exit code: {process.ExitCode}");
        return process.ExitCode;
    }

    /// <summary>
    /// UseShellExecute starts the application as an independent process, so the updater can exit
    /// while it keeps running; a missing executable is logged only.
    /// </summary>
    private static void RestartApp(string appPath, string appDir, string logPath)
    {
        if (!File.Exists(appPath))
        {
            Log(logPath, "app executable not found after install: " + appPath);
            return;
        }

        Process.Start(new ProcessStartInfo
        {
            FileName = appPath,
            WorkingDirectory = appDir,
            UseShellExecute = true
        });
        Log(logPath, "app restarted");
    }

    /// <summary>
    /// Passes only when the new executable exists, exits within 120 seconds and returns exit code
    /// 0.
    /// </summary>
    private static bool RunSelfCheck(string appPath, string appDir, string logPath)
    {
        if (!File.Exists(appPath))
        {
            Log(logPath, "self-check failed: app executable missing");
            return false;
        }

        var startInfo = new ProcessStartInfo
        {
            FileName = appPath,
            WorkingDirectory = appDir,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        startInfo.ArgumentList.Add("--self-check");

        using var process = Process.Start(startInfo);
        if (process == null || !process.WaitForExit(120_000))
        {
            // A hung check is killed with its whole process tree so no child keeps files in the
            // new install locked; kill errors are ignored because the check has already failed.
            try { process?.Kill(entireProcessTree: true); } catch { }
            Log(logPath, "self-check timed out");
            return false;
        }

        Log(logPath, $"self-check exit code: {process.ExitCode}");
        return process.ExitCode == 0;
    }

    private static void RestoreBackup(string appDir, string backupDir, string logPath)
    {
        if (!Directory.Exists(backupDir))
        {
            Log(logPath, "rollback unavailable: backup directory is missing");
            return;
        }

        // Whatever the failed installer left behind is deleted first, because Directory.Move needs
        // the destination not to exist.
        if (Directory.Exists(appDir))
        {
            Directory.Delete(appDir, true);
        }
        Directory.Move(backupDir, appDir);
        Log(logPath, "previous application restored successfully");
    }

    /// <summary>
    /// Rejects drive roots and very short paths, so a bad "--app" argument cannot lead to renaming
    /// or deleting a top-level folder. Example: "C:\Apps\X" trims to 9 characters against root "C:"
    /// of 2, and 9 is not greater than 2 + 8, so it is refused.
    /// </summary>
    private static bool IsSafeApplicationDirectory(string appDir)
    {
        var root = Path.GetPathRoot(appDir)?.TrimEnd(Path.DirectorySeparatorChar);
        var normalized = appDir.TrimEnd(Path.DirectorySeparatorChar);
        return !string.IsNullOrWhiteSpace(root)
            && !string.Equals(root, normalized, StringComparison.OrdinalIgnoreCase)
            && normalized.Length > root!.Length + 8;
    }

    private static bool WaitForPid(string? rawPid, string label, string logPath)
    {
        // A missing, unparsable or non-positive pid means there is nothing to wait for, so the
        // wait counts as passed.
        if (!int.TryParse(rawPid, out var pid) || pid <= 0)
        {
            return true;
        }

        try
        {
            using var process = Process.GetProcessById(pid);
            Log(logPath, $"waiting for {label} pid {pid}");
            if (!process.WaitForExit(180_000))
            {
                Log(logPath, $"timeout waiting for {label} pid {pid}");
                return false;
            }
            return true;
        }
        catch (ArgumentException)
        {
            Log(logPath, $"{label} pid {pid} already exited");
            return true;
        }
        catch (Exception ex)
        {
            Log(logPath, $"failed while waiting for {label} pid {pid}: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Keys ignore case and a repeated key keeps its last value. A "--" token followed by another
    /// "--" token or by nothing becomes the flag value "true"; for example "--force --app a.exe"
    /// gives force=true and app=a.exe. Tokens without "--" that follow no key are skipped.
    /// </summary>
    private static Dictionary<string, string> ParseArgs(string[] args)
    {
        var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            if (!arg.StartsWith("--", StringComparison.Ordinal)) continue;
            var key = arg[2..];
            if (i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                values[key] = args[++i];
            }
            else
            {
                values[key] = "true";
            }
        }
        return values;
    }

    private static string? GetOption(IReadOnlyDictionary<string, string> options, string key)
    {
        return options.TryGetValue(key, out var value) ? value : null;
    }

    private static string GetRequiredOption(IReadOnlyDictionary<string, string> options, string key)
    {
        var value = GetOption(options, key);
        if (string.IsNullOrWhiteSpace(value))
        {
            throw new ArgumentException("missing required argument --" + key);
        }
        return value;
    }

    private static void TryUnblockDownloadedFile(string path, string logPath)
    {
        try
        {
            // Deletes the Zone.Identifier alternate data stream that Windows attaches to
            // downloaded files, so the installer is not treated as coming from the internet.
            File.Delete(path + ":Zone.Identifier");
        }
        catch (Exception ex)
        {
            Log(logPath, "zone identifier cleanup skipped: " + ex.Message);
        }
    }

    private static void TryDeleteFile(string path, string logPath)
    {
        try
        {
            // Failure to delete is only logged, because leftover installer or manifest files do
            // not undo a validated update.
            if (File.Exists(path)) File.Delete(path);
        }
        catch (Exception ex)
        {
            Log(logPath, "failed to delete " + path + ": " + ex.Message);
        }
    }

    private static void Log(string logPath, string message)
    {
        try
        {
            var directory = Path.GetDirectoryName(logPath);
            if (!string.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
            // Each entry starts with a round-trip ("O") timestamp that includes the UTC offset.
            File.AppendAllText(logPath, $"{DateTimeOffset.Now:O} {message}{Environment.NewLine}");
        }
        catch
        {
            // The updater must never fail only because logging failed.
        }
    }
}
