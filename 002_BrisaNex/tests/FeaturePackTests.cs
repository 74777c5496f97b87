using System.IO.Compression;
using System.Net.Http;
using System.Text.Json;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BrisaNex.Tests;

/// <summary>
/// Runs against the feature-pack server stand-in (stubs/feature-pack-server), which must be
/// serving https://api.beldenex.example; the state folder is moved to a temporary XDG_DATA_HOME.
/// </summary>
public class FeaturePackTests : IDisposable
{
    private readonly string _dataHome = Path.Combine(Path.GetTempPath(), "brisanex-data-" + Guid.NewGuid().ToString("N"));

    public FeaturePackTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", _dataHome);
        Environment.SetEnvironmentVariable("ALMETRO_FEATURE_CHANNEL", null);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ALMETRO_FEATURE_CHANNEL", null);
        if (Directory.Exists(_dataHome)) Directory.Delete(_dataHome, true);
    }

    [Fact]
    public async Task CheckStagesThePackAndTheNextStartActivatesIt()
    {
        var first = Start();
        var result = await first.CheckAndStageAsync();
        Assert.True(result.Staged, result.Message);
        Assert.Equal("功能包 revision 2 已下载，下次启动生效。", result.Message);
        Assert.Equal(2, ReadState(first).GetProperty("pending").GetProperty("revision").GetInt32());

        var next = Start();
        Assert.Equal(2, next.ActiveRevision);
        Assert.Equal("1.1.0", next.EnvironmentVariables()["ALMETRO_FEATURE_PACK_VERSION"]);
        Assert.True(File.Exists(Path.Combine(next.EnvironmentVariables()["ALMETRO_FEATURE_PACK_ROOT"], "ui-overrides.css")));
        var again = await next.CheckAndStageAsync();
        Assert.False(again.Staged);
        Assert.Equal("当前没有新的功能包。", again.Message);
    }

    [Fact]
    public async Task BackendThatCannotStartRollsBackThePackThisLaunchPromoted()
    {
        Assert.True((await Start().CheckAndStageAsync()).Staged);
        Start();
        Environment.SetEnvironmentVariable("ALMETRO_FEATURE_CHANNEL", "beta");
        Assert.True((await Start().CheckAndStageAsync()).Staged);

        // The test output has no server/almetro-web-server, so the backend cannot start.
        using (var form = new MainForm())
        {
            form.Show();
            form.Close();
        }

        var after = Start();
        Assert.Equal(2, after.ActiveRevision);
        Assert.Equal(3, ReadState(after).GetProperty("quarantined_revisions")[0].GetInt32());
    }

    [Fact]
    public async Task VerifyArchiveAcceptsAServedPackAndRefusesATamperedOne()
    {
        var zip = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".zip");
        using (var client = new HttpClient())
        {
            File.WriteAllBytes(zip, await client.GetByteArrayAsync("https://api.beldenex.example/feature-packs/2.zip"));
        }
        Assert.Equal(0, FeaturePackUpdater.VerifyArchive(AppContext.BaseDirectory, Program.AppVersion, zip));

        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Update))
        using (var writer = new StreamWriter(archive.GetEntry("ui-overrides.css")!.Open()))
        {
            writer.BaseStream.Seek(0, SeekOrigin.End);
            writer.Write("h2 { color: red; }");
        }
        Assert.Equal(29, FeaturePackUpdater.VerifyArchive(AppContext.BaseDirectory, Program.AppVersion, zip));
        File.Delete(zip);
    }

    private static FeaturePackUpdater Start()
    {
        var updater = new FeaturePackUpdater(Program.AppVersion, AppContext.BaseDirectory);
        updater.InitializeForStartup();
        return updater;
    }

    private static JsonElement ReadState(FeaturePackUpdater updater) =>
        JsonDocument.Parse(File.ReadAllText(updater.StatePath)).RootElement;
}
