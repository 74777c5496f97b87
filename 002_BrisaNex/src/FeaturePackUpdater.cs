/*
 * Keeps a signed pack of UI strings, CSS overrides and generation rules in step with a remote
 * release: CheckAndStageAsync asks the server for a newer revision, downloads it with size and
 * hash limits, unpacks it into a staging folder, verifies the Ed25519 manifest and every file, and
 * moves it under versions as the Pending reference. Nothing changes at once; InitializeForStartup,
 * called at the next launch, re-validates Active, Previous and Pending from state.json and
 * promotes Pending to Active. RollbackFailedActivation and StageManualRollback undo that step by
 * quarantining or re-staging a revision. All state lives in one FeaturePackState object that is
 * saved after each change, and CleanupVersions then deletes any version folder it no longer
 * references. SelfCheck and VerifyArchive run the same code against temporary folders and return
 * numeric codes.
 */
using System.Globalization;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace BrisaNex;

internal sealed class FeaturePackUpdater
{
    /// <summary>
    /// Download URLs must use this host over HTTPS on the default port; ValidateDownloadUri
    /// compares only the host part of this value.
    /// </summary>
    private static readonly Uri ApiOrigin = new("https://api.beldenex.example");
    /// <summary>
    /// Strict decoder: the second argument makes invalid UTF-8 throw instead of being replaced,
    /// which is how ValidatePackage and ValidateCss reject malformed bytes.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Case-sensitive matching, so state.json must use the exact snake_case names from the
    /// JsonPropertyName attributes on FeaturePackState and FeaturePackReference.
    /// </summary>
    private static readonly JsonSerializerOptions StateJsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = false };
    /// <summary>
    /// Payload files that every manifest must list; manifest.json and manifest.sig are left out
    /// because the manifest cannot list itself (see IsAllowedManifestFile).
    /// </summary>
    private static readonly HashSet<string> RequiredPayloadFiles = new(StringComparer.Ordinal)
    {
        "ui.json", "ui-overrides.css", "generation_rules.json"
    };
    /// <summary>
    /// Complete set of files allowed at the archive root; ExtractAndValidate also requires all five
    /// to exist after extraction.
    /// </summary>
    private static readonly HashSet<string> AllowedRootFiles = new(StringComparer.Ordinal)
    {
        "manifest.json", "manifest.sig", "ui.json", "ui-overrides.css", "generation_rules.json"
    };
    /// <summary>
    /// Image types allowed under assets/, in zip entries, manifest entries and CSS url()
    /// references; matched against Path.GetExtension, ignoring case.
    /// </summary>
    private static readonly HashSet<string> AllowedAssetExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".png", ".jpg", ".jpeg", ".webp"
    };
    /// <summary>
    /// Limits in bytes: 10 MiB = 10485760 for the downloaded zip, 25 MiB for the sum of entry
    /// lengths and 5 MiB for any one entry.
    /// </summary>
    private const long MaxZipBytes = 10L * 1024 * 1024;
    private const long MaxExtractedBytes = 25L * 1024 * 1024;
    private const long MaxSingleFileBytes = 5L * 1024 * 1024;
    private const int MaxFiles = 200;
    /// <summary>
    /// Manifests must carry exactly this engine_api value, and it is sent to the server as
    /// engine_api=1 in the check query.
    /// </summary>
    private const int EngineApi = 1;
    private const string Component = "ui-rules";
    private const string Platform = "windows-x64";
    /// <summary>
    /// The public key file and every manifest must name this key_id; a mismatch in either rejects
    /// the pack.
    /// </summary>
    private const string KeyId = "feature-pack-ed25519-windows-v1";

    private readonly string _appVersion;
    private readonly string _root;
    private readonly string _versionsRoot;
    private readonly string _stagingRoot;
    private readonly string _statePath;
    private readonly string _publicKeyPath;
    /// <summary>
    /// Makes a new HttpClient for each check; CheckAndStageAsync disposes it at the end of the
    /// call.
    /// </summary>
    private readonly Func<HttpClient> _httpClientFactory;
    /// <summary>
    /// True only when no client factory was injected, so the curl fallback runs for the real
    /// updater and never for self-check handlers, whose failures must surface as errors.
    /// </summary>
    private readonly bool _allowSystemHttpsFallback;
    /// <summary>
    /// Only in-memory copy of the persisted state; every method that changes it calls SaveState
    /// before returning so state.json matches.
    /// </summary>
    private FeaturePackState _state = new();

    /// <summary>
    /// Set only by InitializeForStartup in the current run when Pending was promoted;
    /// RollbackFailedActivation requires it, so a rollback can only undo an activation made during
    /// this launch.
    /// </summary>
    public int? ActivatedPendingRevision { get; private set; }
    /// <summary>
    /// Zero and "builtin" below mean no pack is active and the built-in content is used.
    /// </summary>
    public int ActiveRevision => _state.Active?.Revision ?? 0;
    public string ActiveVersion => _state.Active?.Version ?? "builtin";
    public string StatePath => _statePath;
    public string? ActiveRoot => _state.Active?.Root;

    public FeaturePackUpdater(string appVersion, string appDirectory)
        : this(appVersion, appDirectory, null)
    {
    }

    /// <summary>
    /// Private overload lets VerifyArchive and the self-checks point the state at a temporary
    /// folder and inject an HttpClient factory; the public key is always read from
    /// appDirectory/feature_pack.
    /// </summary>
    private FeaturePackUpdater(
        string appVersion,
        string appDirectory,
        string? stateRoot,
        Func<HttpClient>? httpClientFactory = null)
    {
        _appVersion = appVersion;
        _root = stateRoot ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "evvinor",
            "feature-packs");
        _versionsRoot = Path.Combine(_root, "versions");
        _stagingRoot = Path.Combine(_root, "staging");
        _statePath = Path.Combine(_root, "state.json");
        _publicKeyPath = Path.Combine(appDirectory, "feature_pack", "feature-pack-public-key.json");
        _allowSystemHttpsFallback = httpClientFactory == null;
        // Default client gets a five-minute timeout, which covers both the check request and the
        // zip download because both use the same client.
        _httpClientFactory = httpClientFactory ?? (() => WindowsHttpClient.Create(TimeSpan.FromMinutes(5)));
    }

    /// <summary>
    /// Must run before the other members are used, since until then _state is empty and reports
    /// revision 0; it creates the folders, loads state.json and applies the startup rules.
    /// </summary>
    public void InitializeForStartup()
    {
        Directory.CreateDirectory(_versionsRoot);
        Directory.CreateDirectory(_stagingRoot);
        _state = LoadState();
        ActivatedPendingRevision = null;

        // A broken Active pack is quarantined, so its revision is also refused later by
        // CheckAndStageAsync; a broken Previous below is only dropped, without quarantine.
        if (_state.Active != null && !TryValidateReference(_state.Active, out var activeError))
        {
            Quarantine(_state.Active.Revision, "当前功能包损坏：" + activeError);
            _state.Active = null;
        }

        if (_state.Previous != null && !TryValidateReference(_state.Previous, out _))
        {
            _state.Previous = null;
        }

        // Falls back to Previous when Active was missing or failed validation, e.g. Active 3
        // corrupt and Previous 2 valid leaves Active 2, Previous null. Previous was already
        // validated a few lines up.
        if (_state.Active == null && _state.Previous != null)
        {
            _state.Active = _state.Previous;
            _state.Previous = null;
        }

        // Pending goes through three refusals in order: quarantined revision, failed validation
        // (which quarantines it), then a revision not above Active. Only a candidate that passes
        // all three becomes Active.
        if (_state.Pending != null)
        {
            var candidate = _state.Pending;
            if (_state.QuarantinedRevisions.Contains(candidate.Revision))
            {
                _state.LastError = $"revision {candidate.Revision} 已隔离，未再次启用。";
                _state.Pending = null;
            }
            else if (!TryValidateReference(candidate, out var error))
            {
                Quarantine(candidate.Revision, "待启用功能包验证失败：" + error);
                _state.Pending = null;
            }
            else if (!candidate.ManualRollback && candidate.Revision <= (_state.Active?.Revision ?? 0))
            {
                _state.LastError = $"拒绝启用相同或更低 revision {candidate.Revision}。";
                _state.Pending = null;
            }
            else
            {
                _state.Previous = _state.Active;
                // The flag is cleared on promotion so it does not stay in the saved state; the old
                // Active becomes Previous, giving one level of rollback.
                _state.Active = candidate with { ManualRollback = false };
                _state.Pending = null;
                _state.LastError = "";
                ActivatedPendingRevision = candidate.Revision;
            }
        }

        // Save comes before cleanup so every folder CleanupVersions keeps matches what state.json
        // now refers to; folders of dropped Pending or Previous entries are deleted here.
        SaveState();
        CleanupVersions();
    }

    /// <summary>
    /// With no active pack the map holds the state path, revision "0" and version "builtin", and
    /// the root key is left out, as in the branch below.
    /// </summary>
    public IReadOnlyDictionary<string, string> EnvironmentVariables()
    {
        var variables = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["ALMETRO_FEATURE_PACK_STATE"] = _statePath,
            ["ALMETRO_FEATURE_PACK_REVISION"] = ActiveRevision.ToString(CultureInfo.InvariantCulture),
            ["ALMETRO_FEATURE_PACK_VERSION"] = ActiveVersion
        };
        if (_state.Active != null)
        {
            variables["ALMETRO_FEATURE_PACK_ROOT"] = _state.Active.Root;
        }
        return variables;
    }

    public bool RollbackFailedActivation(string reason)
    {
        // Returns false unless this run promoted a pending revision and it is still Active; e.g.
        // ActivatedPendingRevision 2 with Active 2 proceeds, while a later call after a rollback
        // sees null and returns false.
        if (ActivatedPendingRevision == null || _state.Active?.Revision != ActivatedPendingRevision)
        {
            return false;
        }

        var failedRevision = _state.Active.Revision;
        Quarantine(failedRevision, reason);
        // Previous is checked again before reuse; if it has become invalid the updater falls back
        // to no active pack (builtin) instead of restoring a broken folder.
        _state.Active = _state.Previous != null && TryValidateReference(_state.Previous, out _)
            ? _state.Previous
            : null;
        // Previous is cleared after its use as Active, so a second failure cannot roll back any
        // further. Pending is cleared too, so nothing is promoted at the next start.
        _state.Previous = null;
        _state.Pending = null;
        ActivatedPendingRevision = null;
        SaveState();
        CleanupVersions();
        return true;
    }

    /// <summary>
    /// Only stages the previous pack; the swap happens in InitializeForStartup at the next launch,
    /// where the ManualRollback flag lets it pass the revision check. Previous is re-validated
    /// first.
    /// </summary>
    public RollbackResult StageManualRollback()
    {
        var error = "";
        if (_state.Previous == null || !TryValidateReference(_state.Previous, out error))
        {
            // When Previous is null, TryValidateReference is never called and error stays empty,
            // which selects the "nothing to restore" message instead of the validation failure
            // text.
            _state.LastError = string.IsNullOrWhiteSpace(error) ? "没有可恢复的上一功能包。" : "上一功能包验证失败：" + error;
            SaveState();
            return new RollbackResult(false, _state.LastError);
        }

        _state.Pending = _state.Previous with { ManualRollback = true };
        _state.LastError = "";
        SaveState();
        return new RollbackResult(true, "已准备恢复上一功能包，下次启动生效。");
    }

    public async Task<FeaturePackCheckResult> CheckAndStageAsync(CancellationToken cancellationToken = default)
    {
        try
        {
            // Only the exact value "beta", in any letter case, of this environment variable
            // selects the beta channel; anything else, including unset, means stable.
            var channel = string.Equals(Environment.GetEnvironmentVariable("ALMETRO_FEATURE_CHANNEL"), "beta", StringComparison.OrdinalIgnoreCase) ? "beta" : "stable";
            // Uses the higher of Active and Pending so an already staged release is not fetched
            // again; e.g. Active 3 and Pending 5 report 5, and a server release 5 is then treated
            // as current.
            var currentRevision = Math.Max(_state.Active?.Revision ?? 0, _state.Pending?.Revision ?? 0);
            var uri = new Uri(
                ApiOrigin,
                "/api/feature-packs/check" +
                "?component=" + Uri.EscapeDataString(Component) +
                "&platform=" + Uri.EscapeDataString(Platform) +
                "&channel=" + Uri.EscapeDataString(channel) +
                "&app_version=" + Uri.EscapeDataString(_appVersion) +
                "&engine_api=" + EngineApi.ToString(CultureInfo.InvariantCulture) +
                "&current_revision=" + currentRevision.ToString(CultureInfo.InvariantCulture));
            using var client = _httpClientFactory();
            string json;
            try
            {
                using var response = await client.GetAsync(uri, cancellationToken);
                // A non-success HTTP status returns straight away without touching state, unlike a
                // transport error, which either falls back to curl or reaches the general catch
                // and sets LastError.
                if (!response.IsSuccessStatusCode)
                {
                    return new FeaturePackCheckResult(false, false, $"功能包检查返回 HTTP {(int)response.StatusCode}。");
                }
                json = await response.Content.ReadAsStringAsync(cancellationToken);
            }
            catch (HttpRequestException) when (_allowSystemHttpsFallback)
            {
                json = await WindowsHttpClient.CurlGetStringAsync(uri, cancellationToken);
            }
            using var document = JsonDocument.Parse(json);
            // A response without a usable release (not available, revision below 1, or no version
            // or URL) is reported as success with nothing new to stage.
            if (!TryReadRemoteRelease(document.RootElement, out var release))
            {
                return new FeaturePackCheckResult(true, false, "当前没有新的功能包。");
            }
            if (release.Revision <= currentRevision)
            {
                return new FeaturePackCheckResult(true, false, "当前功能包已是最新。");
            }
            if (_state.QuarantinedRevisions.Contains(release.Revision))
            {
                return new FeaturePackCheckResult(true, false, $"revision {release.Revision} 已隔离，等待更高版本。");
            }
            ValidateDownloadUri(release.DownloadUrl);
            // The declared size must be between 1 and 10485760 bytes and the hash 64 hex digits
            // before anything is downloaded; the size is compared again with the bytes actually
            // received.
            if (release.Size <= 0 || release.Size > MaxZipBytes || !IsSha256(release.Sha256))
            {
                throw new InvalidDataException("服务器返回的功能包元数据无效。");
            }
            // The GUID keeps the file name unique, and the finally block below deletes the zip
            // whether staging succeeds or throws.
            var downloadPath = Path.Combine(_stagingRoot, $"download-{release.Revision}-{Guid.NewGuid():N}.zip");
            try
            {
                await DownloadBoundedAsync(
                    client,
                    release.DownloadUrl,
                    downloadPath,
                    release.Size,
                    _allowSystemHttpsFallback,
                    cancellationToken);
                // Hash of the whole zip checked before it is opened, comparing hex without regard
                // to case, so the server's hash may use upper-case letters.
                if (!string.Equals(Sha256File(downloadPath), release.Sha256, StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("功能包 ZIP SHA-256 校验失败。");
                }
                var reference = ExtractAndValidate(downloadPath, release);
                // The new reference replaces any earlier Pending; CleanupVersions then deletes the
                // old Pending folder because nothing refers to it any more.
                _state.Pending = reference;
                _state.LastError = "";
                SaveState();
                CleanupVersions();
                return new FeaturePackCheckResult(true, true, $"功能包 revision {release.Revision} 已下载，下次启动生效。");
            }
            finally
            {
                TryDeleteFile(downloadPath);
            }
        }
        // Only the caller's own cancellation is reported as cancelled; an HttpClient timeout also
        // throws OperationCanceledException and is recorded below as a failure.
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            return new FeaturePackCheckResult(false, false, "功能包检查已取消。");
        }
        catch (Exception error)
        {
            _state.LastError = LimitError(error.Message);
            SaveState();
            return new FeaturePackCheckResult(false, false, "功能包更新失败：" + _state.LastError);
        }
    }

    /// <summary>
    /// Unpacks into a unique staging folder, checking each entry before writing it, then verifies
    /// the result with ValidatePackage and moves it to versions/&lt;revision&gt;. The staging
    /// folder is deleted unless the move happened.
    /// </summary>
    private FeaturePackReference ExtractAndValidate(string zipPath, RemoteRelease release)
    {
        var extractRoot = Path.Combine(_stagingRoot, $"extract-{release.Revision}-{Guid.NewGuid():N}");
        Directory.CreateDirectory(extractRoot);
        var extractionCompleted = false;
        try
        {
            using (var archive = ZipFile.OpenRead(zipPath))
            {
                var fileCount = 0;
                long extractedBytes = 0;
                var paths = new HashSet<string>(StringComparer.Ordinal);
                foreach (var entry in archive.Entries)
                {
                    // Zip directory entries end in '/'; their path is checked but they create
                    // nothing, since each file's parent folders are made when the file is written.
                    if (entry.FullName.EndsWith("/", StringComparison.Ordinal))
                    {
                        ValidateRelativePath(entry.FullName.TrimEnd('/'), true);
                        continue;
                    }
                    fileCount++;
                    if (fileCount > MaxFiles) throw new InvalidDataException("功能包文件数量超过 200。");
                    ValidateRelativePath(entry.FullName, false);
                    // Entry names are compared exactly, so a second "ui.json" fails here;
                    // counting, path and size checks all run before any byte of the entry is
                    // written.
                    if (!paths.Add(entry.FullName)) throw new InvalidDataException("功能包包含重复路径。");
                    if (!IsAllowedPayloadPath(entry.FullName)) throw new InvalidDataException("功能包包含未允许文件：" + entry.FullName);
                    // Uses the length declared in the zip header; the running total makes e.g. six
                    // 5 MiB images fail on the sixth entry, because 30 MiB exceeds the 25 MiB
                    // limit.
                    if (entry.Length < 0 || entry.Length > MaxSingleFileBytes) throw new InvalidDataException("功能包单文件超过 5 MiB。");
                    extractedBytes += entry.Length;
                    if (extractedBytes > MaxExtractedBytes) throw new InvalidDataException("功能包解压后超过 25 MiB。");
                    RejectLinkOrHiddenEntry(entry);
                    var destination = SafeDestination(extractRoot, entry.FullName);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                    // Re-checked after creating the parent folders and before opening the file, so
                    // the write cannot pass through a folder that is a reparse point.
                    RejectReparseParents(extractRoot, Path.GetDirectoryName(destination)!);
                    using var input = entry.Open();
                    // CreateNew throws if the file already exists, a second barrier against two
                    // entries resolving to the same file.
                    using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    input.CopyTo(output);
                }
            }
            // Requires all five root names, manifest.json and manifest.sig included, before
            // signature checking starts.
            foreach (var required in AllowedRootFiles)
            {
                if (!File.Exists(Path.Combine(extractRoot, required))) throw new InvalidDataException("功能包缺少文件：" + required);
            }
            var manifest = ValidatePackage(extractRoot);
            // The signed manifest must agree with the server metadata, e.g. release revision 4
            // with version "1.2.0" needs a manifest with the same pair.
            if (manifest.Revision != release.Revision || !string.Equals(manifest.Version, release.Version, StringComparison.Ordinal))
            {
                throw new InvalidDataException("下载元数据与 manifest 不一致。");
            }
            var destinationRoot = Path.Combine(_versionsRoot, manifest.Revision.ToString(CultureInfo.InvariantCulture));
            // If versions/<revision> already holds a valid copy of the same revision and version,
            // it is reused and the new extraction is discarded by the finally block; otherwise the
            // old folder is deleted and replaced.
            if (Directory.Exists(destinationRoot))
            {
                if (TryValidatePackage(destinationRoot, out var existing, out _)
                    && existing.Revision == manifest.Revision
                    && string.Equals(existing.Version, manifest.Version, StringComparison.Ordinal))
                {
                    return new FeaturePackReference(
                        manifest.Revision,
                        manifest.Version,
                        destinationRoot,
                        release.Sha256,
                        release.Size,
                        false);
                }
                SafeDeleteVersionDirectory(destinationRoot);
            }
            // The move happens only after full validation, so versions never holds a folder that
            // failed these checks during this call.
            Directory.Move(extractRoot, destinationRoot);
            extractionCompleted = true;
            return new FeaturePackReference(
                manifest.Revision,
                manifest.Version,
                destinationRoot,
                release.Sha256,
                release.Size,
                false);
        }
        finally
        {
            if (!extractionCompleted && Directory.Exists(extractRoot))
            {
                Directory.Delete(extractRoot, true);
            }
        }
    }

    /// <summary>
    /// Verifies the Ed25519 signature over the raw manifest bytes before parsing them, so the
    /// fields read afterwards are the signed bytes. Then checks schema fields, app compatibility,
    /// the exact file set, each file's size and hash, and the three payload schemas.
    /// </summary>
    private ValidatedManifest ValidatePackage(string root)
    {
        var manifestPath = Path.Combine(root, "manifest.json");
        var signaturePath = Path.Combine(root, "manifest.sig");
        var manifestBytes = File.ReadAllBytes(manifestPath);
        if (manifestBytes.Length == 0 || manifestBytes.Length > 128 * 1024) throw new InvalidDataException("manifest 大小无效。");
        // The decoded text is discarded; the call only makes invalid UTF-8 throw.
        StrictUtf8.GetString(manifestBytes);
        var signatureText = StrictUtf8.GetString(File.ReadAllBytes(signaturePath)).Trim();
        // Whitespace and the trailing newline are trimmed first; the decoded signature must then
        // be exactly 64 bytes, the Ed25519 signature length.
        var signature = Convert.FromBase64String(signatureText);
        if (signature.Length != 64) throw new InvalidDataException("manifest.sig 长度无效。");
        var publicKey = LoadPublicKey();
        var verifier = new Ed25519Signer();
        // The key is loaded from the file next to the app on every validation, so updating the key
        // file affects the next check without restarting.
        verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
        verifier.BlockUpdate(manifestBytes, 0, manifestBytes.Length);
        if (!verifier.VerifySignature(signature)) throw new InvalidDataException("功能包 Ed25519 签名无效。");

        using var document = JsonDocument.Parse(manifestBytes);
        var manifestRoot = document.RootElement;
        // Requires exactly these ten fields; an extra field such as "comment" is rejected like a
        // missing one.
        RequireObjectProperties(manifestRoot,
            "schema_version", "component", "version", "revision", "key_id", "engine_api",
            "min_app_version", "max_app_version_exclusive", "created_at", "files");
        if (ReadInt(manifestRoot, "schema_version") != 1 || ReadString(manifestRoot, "component") != Component) throw new InvalidDataException("manifest 协议不兼容。");
        var version = ReadNonEmptyString(manifestRoot, "version", 40);
        var revision = ReadInt(manifestRoot, "revision");
        if (revision < 1 || ReadString(manifestRoot, "key_id") != KeyId || ReadInt(manifestRoot, "engine_api") != EngineApi)
        {
            throw new InvalidDataException("manifest revision、key 或 engine_api 无效。");
        }
        var minApp = ReadNonEmptyString(manifestRoot, "min_app_version", 40);
        var maxApp = ReadNonEmptyString(manifestRoot, "max_app_version_exclusive", 40);
        if (!IsCompatible(_appVersion, minApp, maxApp)) throw new InvalidDataException("功能包与当前 Windows 版本不兼容。");
        ReadNonEmptyString(manifestRoot, "created_at", 80);
        var files = manifestRoot.GetProperty("files");
        if (files.ValueKind != JsonValueKind.Array) throw new InvalidDataException("manifest files 必须是数组。");
        var declared = new Dictionary<string, (long Size, string Sha256)>(StringComparer.Ordinal);
        foreach (var item in files.EnumerateArray())
        {
            RequireObjectProperties(item, "path", "size", "sha256");
            var path = ReadNonEmptyString(item, "path", 240);
            ValidateRelativePath(path, false);
            // Only required payload names and assets images may be listed, each path once; hashes
            // are lowercased for the comparison below.
            if (!IsAllowedManifestFile(path) || !declared.TryAdd(path, (ReadLong(item, "size"), ReadString(item, "sha256").ToLowerInvariant())))
            {
                throw new InvalidDataException("manifest 文件路径无效或重复。");
            }
        }
        if (!RequiredPayloadFiles.IsSubsetOf(declared.Keys)) throw new InvalidDataException("manifest 缺少必需文件。");
        // Paths on disk are turned into forward-slash relative paths, e.g. "assets\bg.png" becomes
        // "assets/bg.png", to match manifest entries.
        var actual = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(root, path).Replace('\\', '/'))
            .ToHashSet(StringComparer.Ordinal);
        var expected = declared.Keys.Concat(new[] { "manifest.json", "manifest.sig" }).ToHashSet(StringComparer.Ordinal);
        // Exact set equality: an extra file on disk that the manifest does not list fails, as does
        // a listed file that is missing.
        if (!actual.SetEquals(expected)) throw new InvalidDataException("功能包实际文件与 manifest 不一致。");
        foreach (var (path, meta) in declared)
        {
            var full = SafeDestination(root, path);
            // Checks the actual size against the declared one, the 0 to 5 MiB range, the hash
            // format, and the SHA-256 of the content; appending a single space to a file changes
            // both size and hash.
            if (new FileInfo(full).Length != meta.Size || meta.Size < 0 || meta.Size > MaxSingleFileBytes || !IsSha256(meta.Sha256)
                || !string.Equals(Sha256File(full), meta.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidDataException("功能包文件哈希或大小无效：" + path);
            }
        }
        ValidateUiJson(Path.Combine(root, "ui.json"));
        ValidateGenerationRules(Path.Combine(root, "generation_rules.json"));
        ValidateCss(Path.Combine(root, "ui-overrides.css"));
        return new ValidatedManifest(revision, version);
    }

    /// <summary>
    /// The key file must have exactly the two fields, the expected key_id, and a Base64 value that
    /// decodes to 32 bytes, the raw Ed25519 public key size.
    /// </summary>
    private byte[] LoadPublicKey()
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(_publicKeyPath));
        var root = document.RootElement;
        RequireObjectProperties(root, "key_id", "public_key_raw_base64");
        if (ReadString(root, "key_id") != KeyId) throw new InvalidDataException("功能包公钥 key_id 不匹配。");
        var key = Convert.FromBase64String(ReadString(root, "public_key_raw_base64"));
        if (key.Length != 32) throw new InvalidDataException("功能包公钥长度无效。");
        return key;
    }

    private static void ValidateUiJson(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = document.RootElement;
        RequireObjectProperties(root, "schema_version", "strings", "visibility", "navigation_order", "feature_flags");
        if (ReadInt(root, "schema_version") != 1) throw new InvalidDataException("ui.json schema_version 无效。");
        // Keys in strings, visibility and feature_flags may be any subset of these sets; only
        // unknown keys or wrong value types are rejected.
        ValidateStringMap(root.GetProperty("strings"), new HashSet<string>(StringComparer.Ordinal)
        {
            "brand_badge", "release_mode_label", "update_button", "refresh_button",
            "nav_jobs", "nav_settings", "nav_subscription", "nav_announcements", "feature_pack_status_label"
        });
        ValidateBoolMap(root.GetProperty("visibility"), new HashSet<string>(StringComparer.Ordinal)
        {
            "release_badge", "subscription_nav", "announcements_nav", "feature_pack_status"
        });
        ValidateBoolMap(root.GetProperty("feature_flags"), new HashSet<string>(StringComparer.Ordinal)
        {
            "show_feature_pack_status"
        });
        var order = root.GetProperty("navigation_order");
        var allowed = new HashSet<string>(StringComparer.Ordinal) { "jobs", "settings", "subscription", "announcements" };
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // Must be a non-empty array of known names without repeats; e.g. ["jobs","settings"]
        // passes, while ["jobs","jobs"] fails on the second entry because seen.Add returns false.
        if (order.ValueKind != JsonValueKind.Array || order.GetArrayLength() == 0
            || order.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String || !allowed.Contains(item.GetString()!) || !seen.Add(item.GetString()!)))
        {
            throw new InvalidDataException("ui.json navigation_order 无效。");
        }
    }

    private static void ValidateGenerationRules(string path)
    {
        using var document = JsonDocument.Parse(File.ReadAllBytes(path));
        var root = document.RootElement;
        RequireObjectProperties(root,
            "schema_version", "visual_split_profiles", "builtin_styles",
            "style_prompt_limits", "product_defaults", "positive_prompt_constraints");
        if (ReadInt(root, "schema_version") != 1) throw new InvalidDataException("generation_rules.json schema_version 无效。");
        var profileIds = new HashSet<string>(new[] { "smart_220", "smart_110", "reference_8s", "sentence" }, StringComparer.Ordinal);
        var profiles = root.GetProperty("visual_split_profiles");
        if (profiles.ValueKind != JsonValueKind.Object) throw new InvalidDataException("visual_split_profiles 无效。");
        // Profile names must come from the four known ids, but not all four have to be present.
        foreach (var profile in profiles.EnumerateObject())
        {
            if (!profileIds.Contains(profile.Name)) throw new InvalidDataException("未知分镜配置。");
            RequireObjectProperties(profile.Value, "label", "target_chars", "max_chars", "target_seconds", "normal_min_seconds", "normal_max_seconds", "hard_max_seconds");
            ReadNonEmptyString(profile.Value, "label", 80);
            // Null means no value; for non-null values the character fields must be whole numbers
            // in range, e.g. 220 passes and 220.5 fails, while the seconds fields accept
            // fractions.
            ValidateNullableNumber(profile.Value, "target_chars", 10, 500, true);
            ValidateNullableNumber(profile.Value, "max_chars", 10, 600, true);
            ValidateNullableNumber(profile.Value, "target_seconds", 1, 60, false);
            ValidateNullableNumber(profile.Value, "normal_min_seconds", 1, 60, false);
            ValidateNullableNumber(profile.Value, "normal_max_seconds", 1, 90, false);
            ValidateNullableNumber(profile.Value, "hard_max_seconds", 1, 120, false);
        }
        var stylesElement = root.GetProperty("builtin_styles");
        var styleIds = new HashSet<string>(StringComparer.Ordinal);
        if (stylesElement.ValueKind != JsonValueKind.Array || stylesElement.GetArrayLength() == 0 || stylesElement.GetArrayLength() > 30)
            throw new InvalidDataException("builtin_styles 无效。");
        foreach (var style in stylesElement.EnumerateArray())
        {
            RequireObjectProperties(style, "id", "name", "prompt", "public_description");
            var id = ReadNonEmptyString(style, "id", 80);
            // Ids must be lowercase "style_" plus letters, digits or underscores, and unique;
            // "style_warm_01" passes, "Style_warm" fails.
            if (!Regex.IsMatch(id, "^style_[a-z0-9_]+$") || !styleIds.Add(id)) throw new InvalidDataException("风格 ID 无效。");
            ReadNonEmptyString(style, "name", 80);
            ReadNonEmptyString(style, "prompt", 1900);
            ReadNonEmptyString(style, "public_description", 300);
        }
        var limits = root.GetProperty("style_prompt_limits");
        RequireObjectProperties(limits, "max_characters", "target_characters");
        var maxChars = ReadInt(limits, "max_characters");
        var targetChars = ReadInt(limits, "target_characters");
        // Both limits must lie in 100..1900 with target not above max; e.g. max 1500 with target
        // 1600 fails.
        if (maxChars < 100 || maxChars > 1900 || targetChars < 100 || targetChars > 1900 || targetChars > maxChars)
            throw new InvalidDataException("style_prompt_limits 无效。");
        var product = root.GetProperty("product_defaults");
        RequireObjectProperties(product, "image_duration_seconds", "max_image_count");
        var duration = ReadInt(product, "image_duration_seconds");
        var maxImages = ReadInt(product, "max_image_count");
        if (duration < 1 || duration > 30 || maxImages < 1 || maxImages > 6) throw new InvalidDataException("product_defaults 无效。");
        var constraints = root.GetProperty("positive_prompt_constraints");
        // The array may be empty but holds at most 20 non-blank strings of up to 500 characters
        // each.
        if (constraints.ValueKind != JsonValueKind.Array || constraints.GetArrayLength() > 20
            || constraints.EnumerateArray().Any(item => item.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(item.GetString()) || item.GetString()!.Length > 500))
            throw new InvalidDataException("positive_prompt_constraints 无效。");
    }

    /// <summary>
    /// Rejects CSS over 64 KiB or with invalid UTF-8, blocks listed substrings without regard to
    /// case, and requires every url() to point to an image under assets/ inside the pack.
    /// </summary>
    private static void ValidateCss(string path)
    {
        var bytes = File.ReadAllBytes(path);
        if (bytes.Length > 64 * 1024) throw new InvalidDataException("CSS 超过 64 KiB。");
        var css = StrictUtf8.GetString(bytes);
        var lower = css.ToLowerInvariant();
        // The "\\\\" literal in C# is two backslashes, so UNC-style paths are blocked along with
        // parent-folder segments in both slash styles.
        foreach (var forbidden in new[] { "@import", "</style", "javascript:", "file:", "http://", "https://", "\\\\", "../", "..\\" })
        {
            if (lower.Contains(forbidden, StringComparison.Ordinal)) throw new InvalidDataException("CSS 包含外链或危险路径。");
        }
        foreach (Match match in Regex.Matches(css, "url\\((.*?)\\)", RegexOptions.IgnoreCase | RegexOptions.Singleline))
        {
            // Surrounding quotes are stripped, so url('assets/bg.png'), url("assets/bg.png") and
            // url(assets/bg.png) are treated the same; a value with a scheme fails
            // ValidateRelativePath because of the ':'.
            var value = match.Groups[1].Value.Trim().Trim('\'', '"');
            ValidateRelativePath(value, false);
            if (!value.StartsWith("assets/", StringComparison.Ordinal) || !AllowedAssetExtensions.Contains(Path.GetExtension(value)))
                throw new InvalidDataException("CSS 只能引用包内图片资源。");
        }
    }

    private static void ValidateStringMap(JsonElement element, HashSet<string> allowed)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("UI 字符串表无效。");
        foreach (var property in element.EnumerateObject())
        {
            // Each value must be a non-blank string of at most 160 characters under a key from the
            // allowed set.
            if (!allowed.Contains(property.Name) || property.Value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(property.Value.GetString()) || property.Value.GetString()!.Length > 160)
                throw new InvalidDataException("UI 字符串键或值无效。");
        }
    }

    private static void ValidateBoolMap(JsonElement element, HashSet<string> allowed)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("UI 布尔表无效。");
        foreach (var property in element.EnumerateObject())
        {
            if (!allowed.Contains(property.Name) || property.Value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                throw new InvalidDataException("UI 布尔键或值无效。");
        }
    }

    private static void ValidateNullableNumber(JsonElement parent, string name, double minimum, double maximum, bool integer)
    {
        var value = parent.GetProperty(name);
        // JSON null is accepted as "not set"; the field itself still has to exist, since
        // GetProperty throws for a missing name, though RequireObjectProperties has already
        // checked presence.
        if (value.ValueKind == JsonValueKind.Null) return;
        // Whole-number test allows a tolerance of 0.000001, so 10.0 counts as an integer and 10.5
        // does not.
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetDouble(out var number)
            || number < minimum || number > maximum || (integer && Math.Abs(number - Math.Round(number)) > 0.000001))
            throw new InvalidDataException(name + " 数值无效。");
    }

    /// <summary>
    /// Checks that the saved root lies below this updater's versions folder, then fully
    /// re-validates the package and compares revision and version with the reference. The
    /// reference's Sha256 and Size fields are not compared.
    /// </summary>
    private bool TryValidateReference(FeaturePackReference reference, out string error)
    {
        if (!IsPathUnder(reference.Root, _versionsRoot))
        {
            error = "功能包路径超出用户数据目录";
            return false;
        }
        if (!TryValidatePackage(reference.Root, out var manifest, out error)) return false;
        if (manifest.Revision != reference.Revision || !string.Equals(manifest.Version, reference.Version, StringComparison.Ordinal))
        {
            error = "功能包状态与 manifest 不一致";
            return false;
        }
        return true;
    }

    /// <summary>
    /// Turns any exception from ValidatePackage into false plus a message of at most 500
    /// characters; used at startup and rollback, where a bad pack must not stop the app.
    /// </summary>
    private bool TryValidatePackage(string root, out ValidatedManifest manifest, out string error)
    {
        try
        {
            manifest = ValidatePackage(root);
            error = "";
            return true;
        }
        catch (Exception exception)
        {
            manifest = new ValidatedManifest(0, "");
            error = LimitError(exception.Message);
            return false;
        }
    }

    /// <summary>
    /// A missing state file yields empty state; an unreadable one also yields empty state, with
    /// LastError explaining it, so the app starts with the built-in content.
    /// </summary>
    private FeaturePackState LoadState()
    {
        if (!File.Exists(_statePath)) return new FeaturePackState();
        try
        {
            var state = JsonSerializer.Deserialize<FeaturePackState>(File.ReadAllText(_statePath, StrictUtf8), StateJsonOptions) ?? new FeaturePackState();
            // Normalizes the quarantine list, e.g. [3, 0, 3, 1] becomes [1, 3].
            state.QuarantinedRevisions = state.QuarantinedRevisions.Where(value => value >= 1).Distinct().OrderBy(value => value).ToList();
            state.LastError = LimitError(state.LastError);
            return state;
        }
        catch (Exception error)
        {
            return new FeaturePackState { LastError = "功能包状态文件无效，已使用内置版：" + LimitError(error.Message) };
        }
    }

    private void SaveState()
    {
        Directory.CreateDirectory(_root);
        // Process id plus GUID make the temporary name unique, so two writers do not share a temp
        // file.
        var temp = Path.Combine(_root, $"state.{Environment.ProcessId}.{Guid.NewGuid():N}.tmp");
        var json = JsonSerializer.Serialize(_state, StateJsonOptions);
        File.WriteAllText(temp, json + Environment.NewLine, new UTF8Encoding(false));
        // The full JSON is written to the temporary file first and then moved over state.json with
        // overwrite.
        File.Move(temp, _statePath, true);
    }

    /// <summary>
    /// Revisions below 1 are never added, and a revision already present is not added twice; the
    /// list stays sorted. LastError is set in either case.
    /// </summary>
    private void Quarantine(int revision, string reason)
    {
        if (revision >= 1 && !_state.QuarantinedRevisions.Contains(revision))
        {
            _state.QuarantinedRevisions.Add(revision);
            _state.QuarantinedRevisions.Sort();
        }
        _state.LastError = LimitError(reason);
    }

    /// <summary>
    /// Deletes every folder under versions that Active, Previous or Pending does not point to,
    /// comparing full paths without regard to case; callers save state first.
    /// </summary>
    private void CleanupVersions()
    {
        var protectedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var reference in new[] { _state.Active, _state.Previous, _state.Pending })
        {
            if (reference != null && IsPathUnder(reference.Root, _versionsRoot)) protectedPaths.Add(Path.GetFullPath(reference.Root));
        }
        if (!Directory.Exists(_versionsRoot)) return;
        foreach (var directory in Directory.EnumerateDirectories(_versionsRoot))
        {
            if (!protectedPaths.Contains(Path.GetFullPath(directory))) SafeDeleteVersionDirectory(directory);
        }
    }

    private void SafeDeleteVersionDirectory(string path)
    {
        // Throws instead of deleting anything outside the versions folder; the folder itself also
        // fails IsPathUnder, so it is never deleted as a whole.
        if (!IsPathUnder(path, _versionsRoot)) throw new InvalidOperationException("拒绝清理功能包目录之外的路径。");
        if (Directory.Exists(path)) Directory.Delete(path, true);
    }

    /// <summary>
    /// Streams the response to a new file, rejecting it early if Content-Length exceeds 10 MiB and
    /// again if the running byte total does, which covers responses that omit or misstate the
    /// length.
    /// </summary>
    private static async Task DownloadBoundedAsync(
        HttpClient client,
        string url,
        string destination,
        long expectedSize,
        bool allowSystemHttpsFallback,
        CancellationToken cancellationToken)
    {
        try
        {
            // ResponseHeadersRead starts the body as a stream instead of buffering it, which is
            // what lets the running total stop an oversized download early.
            using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
            response.EnsureSuccessStatusCode();
            var contentLength = response.Content.Headers.ContentLength;
            if (contentLength.HasValue && contentLength.Value > MaxZipBytes) throw new InvalidDataException("功能包 ZIP 超过 10 MiB。");
            using var input = await response.Content.ReadAsStreamAsync(cancellationToken);
            using var output = new FileStream(destination, FileMode.CreateNew, FileAccess.Write, FileShare.None);
            var buffer = new byte[64 * 1024];
            long total = 0;
            while (true)
            {
                var count = await input.ReadAsync(buffer, cancellationToken);
                if (count == 0) break;
                total += count;
                if (total > MaxZipBytes) throw new InvalidDataException("功能包 ZIP 超过 10 MiB。");
                await output.WriteAsync(buffer.AsMemory(0, count), cancellationToken);
            }
        }
        catch (HttpRequestException) when (allowSystemHttpsFallback)
        {
            // Any partial file from the first attempt is removed before curl writes to the same
            // path.
            if (File.Exists(destination)) File.Delete(destination);
            await WindowsHttpClient.CurlDownloadAsync(new Uri(url), destination, TimeSpan.FromMinutes(5), cancellationToken);
        }
        // These final checks apply to both the HttpClient path and the curl path; e.g. an expected
        // size of 2729 with 2730 bytes on disk is rejected.
        var actual = new FileInfo(destination).Length;
        if (actual > MaxZipBytes) throw new InvalidDataException("功能包 ZIP 超过 10 MiB。");
        if (actual != expectedSize) throw new InvalidDataException("功能包 ZIP 大小与服务器元数据不一致。");
    }

    /// <summary>
    /// Accepts several response shapes: the availability flag may be named update_available,
    /// feature_pack_available or available, and the release fields may sit in release, pack,
    /// package or the root object, the first match winning in each case.
    /// </summary>
    private static bool TryReadRemoteRelease(JsonElement root, out RemoteRelease release)
    {
        release = new RemoteRelease(0, "", "", "", 0);
        if (root.ValueKind != JsonValueKind.Object) return false;
        var available = ReadOptionalBool(root, "update_available") ?? ReadOptionalBool(root, "feature_pack_available") ?? ReadOptionalBool(root, "available") ?? false;
        if (!available) return false;
        JsonElement document;
        if (root.TryGetProperty("release", out var releaseElement) && releaseElement.ValueKind == JsonValueKind.Object) document = releaseElement;
        else if (root.TryGetProperty("pack", out var packElement) && packElement.ValueKind == JsonValueKind.Object) document = packElement;
        else if (root.TryGetProperty("package", out var packageElement) && packageElement.ValueKind == JsonValueKind.Object) document = packageElement;
        else document = root;
        var revision = ReadOptionalInt(document, "revision") ?? 0;
        var version = ReadOptionalString(document, "version") ?? "";
        var downloadUrl = ReadOptionalString(document, "download_url") ?? "";
        // When archive_sha256 or size_bytes is absent, sha256 or size is used. Hash and size are
        // not checked here; CheckAndStageAsync checks them.
        var sha = ReadOptionalString(document, "archive_sha256") ?? ReadOptionalString(document, "sha256") ?? "";
        var size = ReadOptionalLong(document, "size_bytes") ?? ReadOptionalLong(document, "size") ?? 0;
        if (revision < 1 || string.IsNullOrWhiteSpace(version) || string.IsNullOrWhiteSpace(downloadUrl)) return false;
        release = new RemoteRelease(revision, version, downloadUrl, sha, size);
        return true;
    }

    private static void ValidateDownloadUri(string value)
    {
        // Requires an absolute https URL on the API host with the default port and no user info or
        // fragment; e.g. the same host on port 8443 is rejected.
        if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps
            || !string.Equals(uri.Host, ApiOrigin.Host, StringComparison.OrdinalIgnoreCase) || !uri.IsDefaultPort
            || !string.IsNullOrEmpty(uri.UserInfo) || !string.IsNullOrEmpty(uri.Fragment))
        {
            throw new InvalidDataException("功能包下载地址不是受信任的 api.beldenex.example HTTPS 地址。");
        }
    }

    private static void ValidateRelativePath(string value, bool allowDirectory)
    {
        // Rejects empty values, leading slashes, any backslash and any colon, which covers drive
        // letters such as "C:/x" and stream names such as "x:stream".
        if (string.IsNullOrWhiteSpace(value) || value.StartsWith("/", StringComparison.Ordinal) || value.StartsWith("//", StringComparison.Ordinal)
            || value.Contains('\\') || value.Contains(':')) throw new InvalidDataException("功能包包含绝对路径、UNC、ADS 或反斜杠路径。");
        // Every segment must be non-blank and must not start with a dot, which excludes ".", "..",
        // ".hidden" and empty segments from doubled slashes.
        if (value.Split('/').Any(part => string.IsNullOrWhiteSpace(part) || part == "." || part == ".." || part.StartsWith(".", StringComparison.Ordinal)))
            throw new InvalidDataException("功能包包含隐藏或穿越路径。");
        if (!allowDirectory && value.EndsWith("/", StringComparison.Ordinal)) throw new InvalidDataException("功能包文件路径无效。");
    }

    /// <summary>
    /// Paths allowed inside the zip: the five root files or images under assets/, e.g.
    /// "assets/icons/a.png" passes and "assets/a.svg" fails.
    /// </summary>
    private static bool IsAllowedPayloadPath(string value)
    {
        return AllowedRootFiles.Contains(value) || (value.StartsWith("assets/", StringComparison.Ordinal) && AllowedAssetExtensions.Contains(Path.GetExtension(value)));
    }

    private static bool IsAllowedManifestFile(string value)
    {
        return RequiredPayloadFiles.Contains(value) || (value.StartsWith("assets/", StringComparison.Ordinal) && AllowedAssetExtensions.Contains(Path.GetExtension(value)));
    }

    /// <summary>
    /// The upper 16 bits of the external attributes hold the Unix mode; file type 0xA000 marks a
    /// symbolic link. The lower bits hold DOS/Windows attributes such as hidden and reparse point.
    /// </summary>
    private static void RejectLinkOrHiddenEntry(ZipArchiveEntry entry)
    {
        var attrs = unchecked((uint)entry.ExternalAttributes);
        const uint FILE_ATTRIBUTE_HIDDEN = 0x2;
        const uint FILE_ATTRIBUTE_REPARSE_POINT = 0x400;
        // E.g. attributes 0xA1FF0000 give (0xA1FF0000 >> 16) & 0xF000 = 0xA000, so the entry is
        // rejected.
        var unixMode = (attrs >> 16) & 0xF000;
        if (unixMode == 0xA000 || (attrs & FILE_ATTRIBUTE_REPARSE_POINT) != 0 || (attrs & FILE_ATTRIBUTE_HIDDEN) != 0)
            throw new InvalidDataException("功能包包含符号链接、reparse point 或隐藏文件。");
    }

    /// <summary>
    /// Walks from the destination folder up to the extraction root, checking each folder for the
    /// reparse point attribute; the loop stops after checking the root or once a parent is no
    /// longer under it.
    /// </summary>
    private static void RejectReparseParents(string root, string directory)
    {
        var info = new DirectoryInfo(directory);
        var resolvedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        while (info != null && Path.GetFullPath(info.FullName).StartsWith(resolvedRoot, StringComparison.OrdinalIgnoreCase))
        {
            if ((info.Attributes & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("功能包解压目录包含 reparse point。");
            if (string.Equals(Path.GetFullPath(info.FullName).TrimEnd(Path.DirectorySeparatorChar), resolvedRoot, StringComparison.OrdinalIgnoreCase)) break;
            info = info.Parent;
        }
    }

    private static string SafeDestination(string root, string relative)
    {
        // Converts zip slashes to the platform separator and resolves "." and ".." before the
        // containment check.
        var absolute = Path.GetFullPath(Path.Combine(root, relative.Replace('/', Path.DirectorySeparatorChar)));
        if (!IsPathUnder(absolute, root)) throw new InvalidDataException("功能包路径穿越。");
        return absolute;
    }

    private static bool IsPathUnder(string path, string root)
    {
        // The trailing separator makes "C:\data\versions2\x" fail for root "C:\data\versions" and
        // also excludes the root itself, since only paths strictly below it match.
        var resolvedRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(resolvedRoot, StringComparison.OrdinalIgnoreCase);
    }

    private static string Sha256File(string path)
    {
        using var stream = File.OpenRead(path);
        // Returns lowercase hex, which matches the lowercased manifest hashes; callers still
        // compare ignoring case.
        return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
    }

    /// <summary>
    /// Exactly 64 hex digits in either case; null counts as empty and fails.
    /// </summary>
    private static bool IsSha256(string? value) => Regex.IsMatch(value ?? "", "^[0-9a-fA-F]{64}$");

    private static void TryDeleteFile(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); } catch { }
    }

    /// <summary>
    /// Null becomes "", and a 700-character message keeps its first 500 characters after trimming.
    /// </summary>
    private static string LimitError(string? value)
    {
        var trimmed = (value ?? "").Trim();
        return trimmed.Length <= 500 ? trimmed : trimmed[..500];
    }

    /// <summary>
    /// Minimum inclusive and maximum exclusive: with min "1.0.53" and max "2.0.0", app "1.5.0"
    /// passes and "2.0.0" fails; a version string that cannot be parsed throws.
    /// </summary>
    private static bool IsCompatible(string current, string minimum, string maximumExclusive)
    {
        return ParseVersion(current) >= ParseVersion(minimum) && ParseVersion(current) < ParseVersion(maximumExclusive);
    }

    private static Version ParseVersion(string value)
    {
        if (!Version.TryParse(value, out var version)) throw new InvalidDataException("版本号格式无效。");
        return version;
    }

    /// <summary>
    /// Requires an object whose field names equal the expected set exactly, so extra fields and
    /// missing fields are both rejected.
    /// </summary>
    private static void RequireObjectProperties(JsonElement element, params string[] expected)
    {
        if (element.ValueKind != JsonValueKind.Object) throw new InvalidDataException("JSON 字段必须是对象。");
        var names = element.EnumerateObject().Select(property => property.Name).ToHashSet(StringComparer.Ordinal);
        if (!names.SetEquals(expected)) throw new InvalidDataException("JSON 包含未知字段或缺少字段。");
    }

    private static string ReadString(JsonElement parent, string name)
    {
        if (parent.GetProperty(name).ValueKind != JsonValueKind.String) throw new InvalidDataException(name + " 必须是字符串。");
        return parent.GetProperty(name).GetString()!;
    }

    private static string ReadNonEmptyString(JsonElement parent, string name, int maximum)
    {
        var value = ReadString(parent, name);
        if (string.IsNullOrWhiteSpace(value) || value.Length > maximum) throw new InvalidDataException(name + " 字符串无效。");
        return value;
    }

    /// <summary>
    /// Requires a JSON number that fits Int32; "1" as a string or 1.5 both throw.
    /// </summary>
    private static int ReadInt(JsonElement parent, string name)
    {
        if (parent.GetProperty(name).ValueKind != JsonValueKind.Number || !parent.GetProperty(name).TryGetInt32(out var value))
            throw new InvalidDataException(name + " 必须是整数。");
        return value;
    }

    private static long ReadLong(JsonElement parent, string name)
    {
        if (parent.GetProperty(name).ValueKind != JsonValueKind.Number || !parent.GetProperty(name).TryGetInt64(out var value))
            throw new InvalidDataException(name + " 必须是整数。");
        return value;
    }

    private static bool? ReadOptionalBool(JsonElement parent, string name)
    {
        // Returns null when the field is missing or not a boolean, so the caller's ?? chain moves
        // on to the next name.
        return parent.TryGetProperty(name, out var value) && value.ValueKind is JsonValueKind.True or JsonValueKind.False ? value.GetBoolean() : null;
    }

    private static string? ReadOptionalString(JsonElement parent, string name)
    {
        return parent.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static int? ReadOptionalInt(JsonElement parent, string name)
    {
        return parent.TryGetProperty(name, out var value) && value.TryGetInt32(out var result) ? result : null;
    }

    private static long? ReadOptionalLong(JsonElement parent, string name)
    {
        return parent.TryGetProperty(name, out var value) && value.TryGetInt64(out var result) ? result : null;
    }

    /// <summary>
    /// Returns 0 on success; 21 means the real public key is missing or invalid, 22–26 mark failed
    /// path, signature or response-parsing checks, 31–41 come from the state-transition checks, and
    /// 29 any unexpected exception.
    /// </summary>
    public static int SelfCheck(string appDirectory, string appVersion)
    {
        try
        {
            var updater = new FeaturePackUpdater(appVersion, appDirectory);
            if (!File.Exists(updater._publicKeyPath) || updater.LoadPublicKey().Length != 32) return 21;
            // Each of these must throw; if ValidateRelativePath accepts one, the method returns 22
            // at once.
            foreach (var bad in new[] { "../x", "/x", "C:/x", "//server/x", "assets/x:stream", "assets\\x.png", ".hidden" })
            {
                try
                {
                    ValidateRelativePath(bad, false);
                    return 22;
                }
                catch (InvalidDataException)
                {
                }
            }
            ValidateRelativePath("assets/safe.png", false);
            var publicKey = Convert.FromHexString("d75a980182b10ab7d54bfed3c964073a0ee172f3daa62325af021a68f707511a");
            var signature = Convert.FromHexString("e5564300c360ac729086e2cc806e828a84877f1eb8e5d974d873e065224901555fb8821590a33bacc61e39701cf9b46bd25bf5f0595bbe24655141438e7a100b");
            // Verifies the fixed signature over an empty message, since nothing was fed to the
            // verifier; a valid library must accept it.
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            if (!verifier.VerifySignature(signature)) return 23;
            var mutated = new Ed25519Signer();
            mutated.Init(false, new Ed25519PublicKeyParameters(publicKey, 0));
            // Feeding one extra byte changes the message, so the same signature must now fail;
            // success here returns 24.
            mutated.BlockUpdate(new byte[] { 1 }, 0, 1);
            if (mutated.VerifySignature(signature)) return 24;
            using var remoteUpdate = JsonDocument.Parse("""{"ok":true,"update_available":true,"pack":{"version":"1.0.1","revision":2,"download_url":"https://api.beldenex.example/downloads/feature-packs/ui-rules/2/aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.zip","archive_sha256":"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa","size_bytes":2729}}""");
            if (!TryReadRemoteRelease(remoteUpdate.RootElement, out var remoteRelease) || remoteRelease.Revision != 2 || remoteRelease.Version != "1.0.1"
                || remoteRelease.Sha256 != new string('a', 64) || remoteRelease.Size != 2729)
            {
                return 25;
            }
            // "pack" is null, but the false availability flag already makes parsing return false.
            using var remoteNoUpdate = JsonDocument.Parse("""{"ok":true,"update_available":false,"pack":null}""");
            if (TryReadRemoteRelease(remoteNoUpdate.RootElement, out _)) return 26;
            return RunStateTransitionSelfChecks(appDirectory, appVersion);
        }
        catch
        {
            return 29;
        }
    }

    /// <summary>
    /// Checks a local zip with the full ExtractAndValidate pipeline against a throw-away state
    /// folder, so the user's real state is untouched. Returns 0 when the installed revision and
    /// version match the manifest, 21 for a missing or oversized file, 22 for a missing or
    /// oversized manifest, 23 for a mismatch and 29 for any failure.
    /// </summary>
    public static int VerifyArchive(string appDirectory, string appVersion, string archivePath)
    {
        var verifyRoot = Path.Combine(Path.GetTempPath(), "almetro-feature-pack-verify-" + Guid.NewGuid().ToString("N"));
        try
        {
            var file = new FileInfo(archivePath);
            if (!file.Exists || file.Length <= 0 || file.Length > MaxZipBytes) return 21;
            int revision;
            string version;
            using (var archive = ZipFile.OpenRead(file.FullName))
            {
                var entry = archive.GetEntry("manifest.json");
                if (entry == null || entry.Length <= 0 || entry.Length > 128 * 1024) return 22;
                using var stream = entry.Open();
                using var document = JsonDocument.Parse(stream);
                // Revision and version are read from the unsigned manifest only to build the
                // release record; ExtractAndValidate then requires the signed manifest to carry
                // the same pair.
                revision = ReadInt(document.RootElement, "revision");
                version = ReadNonEmptyString(document.RootElement, "version", 40);
            }
            var verifier = new FeaturePackUpdater(appVersion, appDirectory, verifyRoot);
            Directory.CreateDirectory(verifier._versionsRoot);
            Directory.CreateDirectory(verifier._stagingRoot);
            // The hash is computed from the file itself and is only recorded in the returned
            // reference; the URL given below is never downloaded.
            var archiveSha = Sha256File(file.FullName);
            // ExtractAndValidate performs full manifest, signature, file and UI
            // validation before the temporary installation is published.
            var reference = verifier.ExtractAndValidate(
                file.FullName,
                new RemoteRelease(revision, version, ApiOrigin.AbsoluteUri, archiveSha, file.Length));
            return reference.Revision == revision && reference.Version == version ? 0 : 23;
        }
        catch
        {
            return 29;
        }
        finally
        {
            try { if (Directory.Exists(verifyRoot)) Directory.Delete(verifyRoot, true); } catch { }
        }
    }

    /// <summary>
    /// Builds a temporary app folder with its own key pair and signed copies of the default
    /// payload, then runs startup, upgrade, rollback, quarantine, low-revision, manual rollback,
    /// corruption, offline and duplicate-revision cases, returning the first failing code from 31
    /// to 41.
    /// </summary>
    private static int RunStateTransitionSelfChecks(string appDirectory, string appVersion)
    {
        var temporaryRoot = Path.Combine(Path.GetTempPath(), "almetro-feature-pack-selfcheck-" + Guid.NewGuid().ToString("N"));
        try
        {
            var payloadRoot = Path.Combine(appDirectory, "feature_pack_default");
            if (RequiredPayloadFiles.Any(name => !File.Exists(Path.Combine(payloadRoot, name)))) return 31;
            var fakeAppDirectory = Path.Combine(temporaryRoot, "app");
            var fakeFeaturePackDirectory = Path.Combine(fakeAppDirectory, "feature_pack");
            Directory.CreateDirectory(fakeFeaturePackDirectory);
            // Fixed private key; the matching public key is written into the fake app's key file
            // so packages signed here pass ValidatePackage.
            var privateKey = new Ed25519PrivateKeyParameters(
                Convert.FromHexString("9d61b19deffd5a60ba844af492ec2cc44449c5697b326919703bac031cae7f60"),
                0);
            var publicKey = privateKey.GeneratePublicKey().GetEncoded();
            File.WriteAllText(
                Path.Combine(fakeFeaturePackDirectory, "feature-pack-public-key.json"),
                JsonSerializer.Serialize(new
                {
                    key_id = KeyId,
                    public_key_raw_base64 = Convert.ToBase64String(publicKey)
                }) + Environment.NewLine,
                new UTF8Encoding(false));

            var mainStateRoot = Path.Combine(temporaryRoot, "state-main");
            var first = CreateSelfCheckPackage(payloadRoot, mainStateRoot, 1, "1.0.0", privateKey);
            // The object initializer sets _state before saving it; each later updater then starts
            // by reading state.json, as a new launch would.
            var updater1 = new FeaturePackUpdater(appVersion, fakeAppDirectory, mainStateRoot)
            {
                _state = new FeaturePackState { Pending = first }
            };
            updater1.SaveState();

            var updater2 = new FeaturePackUpdater(appVersion, fakeAppDirectory, mainStateRoot);
            updater2.InitializeForStartup();
            // A first Pending with no Active must become Active 1 and be marked as activated in
            // this run.
            if (updater2.ActiveRevision != 1 || updater2.ActivatedPendingRevision != 1 || updater2._state.Pending != null) return 32;

            var second = CreateSelfCheckPackage(payloadRoot, mainStateRoot, 2, "1.0.1", privateKey);
            updater2._state.Pending = second;
            updater2.SaveState();
            var updater3 = new FeaturePackUpdater(appVersion, fakeAppDirectory, mainStateRoot);
            updater3.InitializeForStartup();
            // Upgrading to 2 must keep 1 as Previous, which is what the rollback below needs.
            if (updater3.ActiveRevision != 2 || updater3._state.Previous?.Revision != 1) return 33;
            if (!updater3.RollbackFailedActivation("self-check failure")
                || updater3.ActiveRevision != 1
                || !updater3._state.QuarantinedRevisions.Contains(2))
            {
                return 34;
            }

            // Rollback must validate and preserve the prior state instead of
            // deleting it. A quarantined candidate is not restaged automatically.
            second = CreateSelfCheckPackage(payloadRoot, mainStateRoot, 2, "1.0.1", privateKey);
            // Revision 2 is quarantined now, so at the next start Pending must be dropped and
            // Active stays 1.
            updater3._state.Pending = second;
            updater3.SaveState();
            var updater4 = new FeaturePackUpdater(appVersion, fakeAppDirectory, mainStateRoot);
            updater4.InitializeForStartup();
            if (updater4.ActiveRevision != 1 || updater4._state.Pending != null || updater4.ActivatedPendingRevision != null) return 35;

            var lowStateRoot = Path.Combine(temporaryRoot, "state-low-revision");
            var lowPrevious = CreateSelfCheckPackage(payloadRoot, lowStateRoot, 1, "1.0.0", privateKey);
            var lowActive = CreateSelfCheckPackage(payloadRoot, lowStateRoot, 2, "1.0.1", privateKey);
            // Pending equals Previous (revision 1) without ManualRollback while Active is 2, so
            // startup must refuse it with the lower-revision message.
            var updaterLow = new FeaturePackUpdater(appVersion, fakeAppDirectory, lowStateRoot)
            {
                _state = new FeaturePackState { Active = lowActive, Previous = lowPrevious, Pending = lowPrevious }
            };
            updaterLow.SaveState();
            updaterLow.InitializeForStartup();
            if (updaterLow.ActiveRevision != 2
                || updaterLow._state.Pending != null
                || !updaterLow._state.LastError.Contains("相同或更低 revision", StringComparison.Ordinal))
            {
                return 36;
            }
            var manualRollback = updaterLow.StageManualRollback();
            if (!manualRollback.Ok || updaterLow._state.Pending?.Revision != 1 || !updaterLow._state.Pending.ManualRollback) return 37;
            var updaterLow2 = new FeaturePackUpdater(appVersion, fakeAppDirectory, lowStateRoot);
            updaterLow2.InitializeForStartup();
            // After the manual rollback Active becomes 1 and the old Active 2 becomes Previous,
            // showing the flag bypasses the revision check.
            if (updaterLow2.ActiveRevision != 1 || updaterLow2._state.Previous?.Revision != 2) return 38;

            var corruptStateRoot = Path.Combine(temporaryRoot, "state-corrupt");
            var corruptPrevious = CreateSelfCheckPackage(payloadRoot, corruptStateRoot, 1, "1.0.0", privateKey);
            var corruptActive = CreateSelfCheckPackage(payloadRoot, corruptStateRoot, 2, "1.0.1", privateKey);
            // Appending one space changes ui.json's size and hash, so the Pending revision 2 fails
            // validation and must be quarantined.
            File.AppendAllText(Path.Combine(corruptActive.Root, "ui.json"), " ", new UTF8Encoding(false));
            var updaterCorrupt = new FeaturePackUpdater(appVersion, fakeAppDirectory, corruptStateRoot)
            {
                _state = new FeaturePackState { Active = corruptPrevious, Pending = corruptActive }
            };
            updaterCorrupt.SaveState();
            updaterCorrupt.InitializeForStartup();
            if (updaterCorrupt.ActiveRevision != 1 || updaterCorrupt._state.Pending != null || !updaterCorrupt._state.QuarantinedRevisions.Contains(2)) return 39;

            // The handler throws HttpRequestException, and because a factory is injected the curl
            // fallback is off, so the failure must reach LastError after exactly one request.
            var offlineHandler = new SelfCheckHttpHandler(_ => throw new HttpRequestException("offline self-check"));
            var offlineStateRoot = Path.Combine(temporaryRoot, "state-offline");
            var offlineUpdater = new FeaturePackUpdater(
                appVersion,
                fakeAppDirectory,
                offlineStateRoot,
                () => new HttpClient(offlineHandler, false));
            offlineUpdater.InitializeForStartup();
            var offline = offlineUpdater.CheckAndStageAsync().GetAwaiter().GetResult();
            if (offline.Ok || offline.Staged || offlineHandler.RequestCount != 1
                || !offlineUpdater._state.LastError.Contains("offline self-check", StringComparison.Ordinal))
            {
                return 40;
            }

            // The server offers revision 1 while Active is 1, so the check must succeed without
            // staging and without a download, leaving one request whose query includes platform
            // and current_revision.
            var duplicateStateRoot = Path.Combine(temporaryRoot, "state-duplicate");
            var duplicate = CreateSelfCheckPackage(payloadRoot, duplicateStateRoot, 1, "1.0.0", privateKey);
            var duplicateHandler = new SelfCheckHttpHandler(_ => new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(
                    """{"ok":true,"update_available":true,"pack":{"version":"1.0.0","revision":1,"download_url":"https://api.beldenex.example/downloads/feature-packs/ui-rules/1/aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.zip","archive_sha256":"aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa","size_bytes":1}}""",
                    Encoding.UTF8,
                    "application/json")
            });
            var duplicateUpdater = new FeaturePackUpdater(
                appVersion,
                fakeAppDirectory,
                duplicateStateRoot,
                () => new HttpClient(duplicateHandler, false))
            {
                _state = new FeaturePackState { Active = duplicate }
            };
            duplicateUpdater.SaveState();
            duplicateUpdater.InitializeForStartup();
            var duplicateResult = duplicateUpdater.CheckAndStageAsync().GetAwaiter().GetResult();
            if (!duplicateResult.Ok || duplicateResult.Staged
                || duplicateHandler.RequestCount != 1
                || duplicateHandler.LastRequestUri == null
                || !duplicateHandler.LastRequestUri.Query.Contains("platform=windows-x64", StringComparison.Ordinal)
                || !duplicateHandler.LastRequestUri.Query.Contains("current_revision=1", StringComparison.Ordinal))
            {
                return 41;
            }
            return 0;
        }
        finally
        {
            try { if (Directory.Exists(temporaryRoot)) Directory.Delete(temporaryRoot, true); } catch { }
        }
    }

    /// <summary>
    /// Copies the required payload files into versions/&lt;revision&gt; under the given state root,
    /// writes a manifest listing their sizes and hashes, and signs the exact manifest bytes that
    /// are saved.
    /// </summary>
    private static FeaturePackReference CreateSelfCheckPackage(
        string payloadRoot,
        string stateRoot,
        int revision,
        string version,
        Ed25519PrivateKeyParameters privateKey)
    {
        var packageRoot = Path.Combine(stateRoot, "versions", revision.ToString(CultureInfo.InvariantCulture));
        Directory.CreateDirectory(packageRoot);
        var files = RequiredPayloadFiles.OrderBy(name => name, StringComparer.Ordinal).Select(name =>
        {
            var source = Path.Combine(payloadRoot, name);
            var destination = Path.Combine(packageRoot, name);
            File.Copy(source, destination, true);
            return new { path = name, size = new FileInfo(destination).Length, sha256 = Sha256File(destination) };
        }).ToArray();
        // The app version range is fixed here, so the self-check passes only for app versions from
        // 1.0.53 up to but not including 2.0.0.
        var manifestBytes = JsonSerializer.SerializeToUtf8Bytes(new
        {
            schema_version = 1,
            component = Component,
            version,
            revision,
            key_id = KeyId,
            engine_api = EngineApi,
            min_app_version = "1.0.53",
            max_app_version_exclusive = "2.0.0",
            created_at = "2026-08-22T00:00:00Z",
            files
        }, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllBytes(Path.Combine(packageRoot, "manifest.json"), manifestBytes);
        var signer = new Ed25519Signer();
        signer.Init(true, privateKey);
        signer.BlockUpdate(manifestBytes, 0, manifestBytes.Length);
        File.WriteAllText(
            Path.Combine(packageRoot, "manifest.sig"),
            Convert.ToBase64String(signer.GenerateSignature()) + Environment.NewLine,
            new UTF8Encoding(false));
        // The Sha256 and Size fields hold fixed values; TryValidateReference compares only root,
        // revision and version, so they do not affect the checks.
        return new FeaturePackReference(
            revision,
            version,
            packageRoot,
            new string('a', 64),
            1,
            false);
    }

    /// <summary>
    /// Records each request and turns an exception from the callback into a faulted task, which
    /// HttpClient reports to the awaiting caller as that exception.
    /// </summary>
    private sealed class SelfCheckHttpHandler : HttpMessageHandler
    {
        private readonly Func<HttpRequestMessage, HttpResponseMessage> _response;

        public SelfCheckHttpHandler(Func<HttpRequestMessage, HttpResponseMessage> response)
        {
            _response = response;
        }

        public int RequestCount { get; private set; }
        public Uri? LastRequestUri { get; private set; }

        protected override Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            RequestCount++;
            LastRequestUri = request.RequestUri;
            try
            {
                return Task.FromResult(_response(request));
            }
            catch (Exception error)
            {
                return Task.FromException<HttpResponseMessage>(error);
            }
        }
    }

    /// <summary>
    /// Persisted form of the updater's state: Active is in use, Previous is the one-step rollback
    /// target, Pending waits for the next start, and quarantined revisions are never activated
    /// again.
    /// </summary>
    internal sealed class FeaturePackState
    {
        [JsonPropertyName("active")] public FeaturePackReference? Active { get; set; }
        [JsonPropertyName("previous")] public FeaturePackReference? Previous { get; set; }
        [JsonPropertyName("pending")] public FeaturePackReference? Pending { get; set; }
        [JsonPropertyName("quarantined_revisions")] public List<int> QuarantinedRevisions { get; set; } = [];
        [JsonPropertyName("last_error")] public string LastError { get; set; } = "";
    }

    /// <summary>
    /// Points to one installed folder; Revision, Version and Root are checked against the signed
    /// manifest on reload, and ManualRollback lets a lower revision pass the startup check once.
    /// </summary>
    internal sealed record FeaturePackReference(
        [property: JsonPropertyName("revision")] int Revision,
        [property: JsonPropertyName("version")] string Version,
        [property: JsonPropertyName("root")] string Root,
        [property: JsonPropertyName("sha256")] string Sha256,
        [property: JsonPropertyName("size")] long Size,
        [property: JsonPropertyName("manual_rollback")] bool ManualRollback);

    private sealed record RemoteRelease(int Revision, string Version, string DownloadUrl, string Sha256, long Size);
    private sealed record ValidatedManifest(int Revision, string Version);
}
