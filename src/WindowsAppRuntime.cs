/*
 * Makes Windows App Runtime 1.8 usable for this process. It bootstraps directly when a new enough
 * Singleton package is already installed. Otherwise it downloads the architecture's MSIX list from
 * the update host, checks each file's SHA-256, adds each package through PackageManager, and then
 * checks and bootstraps again. A failed attempt writes a timestamped marker that blocks further
 * installs for seven days, and a success deletes it. Each download pauses while isDictating
 * returns true and is capped at thirty minutes.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Windows.ApplicationModel;
using Windows.Management.Deployment;
using Microsoft.Windows.ApplicationModel.DynamicDependency;

static class WindowsAppRuntime
{
    /// <summary>
    /// One MSIX to fetch. Path is relative to PackagePath and also names the temp file, Sha256 is
    /// hex compared case-insensitively after download, and Options is passed to AddPackageAsync.
    /// </summary>
    private record RuntimePackage(
        string Path,
        string Sha256,
        DeploymentOptions Options = DeploymentOptions.None
    );

    /// <summary>
    /// Linked with the caller's token in DownloadAsync. A timeout surfaces as an
    /// OperationCanceledException, which InitializeAsync lets propagate without writing the failure
    /// marker.
    /// </summary>
    private static readonly TimeSpan DownloadTimeout = TimeSpan.FromMinutes(30);
    private static readonly TimeSpan DictationPollInterval = TimeSpan.FromSeconds(1);
    /// <summary>
    /// Compared with the age of the marker's last write time, not with the text stored in it.
    /// </summary>
    private static readonly TimeSpan FailedInstallBackoff = TimeSpan.FromDays(7);
    /// <summary>
    /// Only this file's existence and last write time are read, and its contents are a UTC
    /// timestamp in round-trip format.
    /// </summary>
    private static readonly string FailedInstallMarker = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "Aqua Voice",
        "windows-app-runtime-install-failed"
    );
    /// <summary>
    /// Packs major 1 into the upper 16 bits and minor 8 into the lower 16, giving 0x00010008 for
    /// Bootstrap.TryInitialize.
    /// </summary>
    private const uint MajorMinorVersion = (1 << 16) | 8;
    private const string PackagePath = "win32/windows-app-runtime/1.8.260921001/";
    private const string SingletonFamilyName =
        "MicrosoftCorporationII.WinAppRuntime.Singleton_8wekyb3d8bbwe";
    /// <summary>
    /// Compared against the Singleton version packed by IsSingletonInstalled, with 16 bits each for
    /// major, minor, build and revision.
    /// </summary>
    private const ulong SingletonMinVersion = 2251804083023118336;

    /// <summary>
    /// Shared by both arrays, so each path and hash is written once.
    /// </summary>
    private static readonly RuntimePackage X64Framework = new(
        "x64/Microsoft.WindowsAppRuntime.1.8.msix",
        "07af369968cd15c56a7fc8865b7190643a7adef49b8191752ff17094e4efe504"
    );
    private static readonly RuntimePackage X64Ddlm = new(
        "x64/Microsoft.WindowsAppRuntime.DDLM.1.8.msix",
        "c5b581c3651b04adf2597a26a5b061e676ecce93d2ad9eb0cd7794862c2e8904"
    );

    /// <summary>
    /// Installed in array order. ForceTargetApplicationShutdown lets PackageManager close processes
    /// using those packages while adding them.
    /// </summary>
    private static readonly RuntimePackage[] X64Packages =
    {
        X64Framework,
        X64Ddlm,
        new(
            "x64/Microsoft.WindowsAppRuntime.Main.1.8.msix",
            "2ed1b8cbc9527087af3d12a0e2236a1146b93bf728313166f501eb7d97700c18",
            DeploymentOptions.ForceTargetApplicationShutdown
        ),
        new(
            "x64/Microsoft.WindowsAppRuntime.Singleton.1.8.msix",
            "eacff56d6df3c47793930c23476507a814e6b3fc81333229a330b97ec0147e3d",
            DeploymentOptions.ForceTargetApplicationShutdown
        ),
    };

    /// <summary>
    /// Five packages: the same x64 framework and DDLM as the x64 list, followed by the arm64
    /// framework, Main and Singleton.
    /// </summary>
    private static readonly RuntimePackage[] Arm64Packages =
    {
        X64Framework,
        X64Ddlm,
        new(
            "arm64/Microsoft.WindowsAppRuntime.1.8.msix",
            "9d6fe2b8d795859d725b4e1c25a4f7646c852becb91d9d360b82bc32589e052f"
        ),
        new(
            "arm64/Microsoft.WindowsAppRuntime.Main.1.8.msix",
            "ae5d8e802ee84e077929d66527eb1da08fffa528055ccded59599520cf230c76",
            DeploymentOptions.ForceTargetApplicationShutdown
        ),
        new(
            "arm64/Microsoft.WindowsAppRuntime.Singleton.1.8.msix",
            "f9ee9eceec6563790f3f5d641fc707419217f97c590c59366795f0f0b1e6f3ee",
            DeploymentOptions.ForceTargetApplicationShutdown
        ),
    };

    private static readonly SelsaTix logger = SelsaTix.Shared;

    public static async Task<bool> InitializeAsync(
        string updateBaseUrl,
        Func<bool> isDictating,
        CancellationToken cancellationToken
    )
    {
        // Because of short-circuiting, TryInitialize runs only when a qualifying Singleton is
        // present.
        if (IsSingletonInstalled() && Bootstrap.TryInitialize(MajorMinorVersion, out _))
            return true;

        if (string.IsNullOrWhiteSpace(updateBaseUrl))
        {
            logger.Info(
                "Windows App Runtime is missing and this build has no update host to install it from"
            );
            return false;
        }

        // A marker written three days ago gives 3 < 7 and skips the install, while one written
        // eight days ago allows a retry.
        if (
            File.Exists(FailedInstallMarker)
            && DateTime.UtcNow - File.GetLastWriteTimeUtc(FailedInstallMarker)
                < FailedInstallBackoff
        )
        {
            logger.Info("Skipping Windows App Runtime install after a recent failure");
            return false;
        }

        // Any architecture other than Arm64, including x86, gets the x64 list.
        var packages =
            RuntimeInformation.OSArchitecture == Architecture.Arm64
                ? Arm64Packages
                : X64Packages;

        logger.Info(
            $"Installing Windows App Runtime 1.8 for {RuntimeInformation.OSArchitecture}"
        );
        var hresult = 0;
        try
        {
            await InstallAsync(
                $"{updateBaseUrl.TrimEnd('/')}/{PackagePath}",
                packages,
                isDictating,
                cancellationToken
            );
            // If the Singleton check fails, TryInitialize is not called and hresult stays 0, so
            // the warning below prints 0x00000000.
            if (IsSingletonInstalled() && Bootstrap.TryInitialize(MajorMinorVersion, out hresult))
            {
                // Clears the backoff so a later failure starts a fresh seven-day window; the
                // marker's folder may never have been made.
                if (File.Exists(FailedInstallMarker)) File.Delete(FailedInstallMarker);
                return true;
            }
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            // HTTP, hash and other install errors end up here and fall through to writing the
            // marker, while cancellation skips the marker entirely.
            logger.Warning($"Windows App Runtime install failed: {e.Message}");
        }

        logger.Warning(
            $"Windows App Runtime 1.8 is not usable after install (bootstrap 0x{hresult:X8})"
        );
        // The folder may not exist yet, and WriteAllText would throw without it.
        Directory.CreateDirectory(Path.GetDirectoryName(FailedInstallMarker)!);
        File.WriteAllText(FailedInstallMarker, DateTime.UtcNow.ToString("O"));
        return false;
    }

    /// <summary>
    /// Looks at the current user's packages in the Singleton family, since an empty user SID means
    /// the current user. It returns true on the first package at or above SingletonMinVersion.
    /// </summary>
    private static bool IsSingletonInstalled()
    {
        foreach (var package in new PackageManager().FindPackagesForUser(string.Empty, SingletonFamilyName))
        {
            var v = package.Id.Version;
            var version = ((ulong)v.Major << 48) | ((ulong)v.Minor << 32) | ((ulong)v.Build << 16) | v.Revision;
            if (version >= SingletonMinVersion)
                return true;
        }

        return false;
    }

    /// <summary>
    /// A download or hash failure throws and stops the loop. A failed AddPackageAsync is only
    /// logged, so later packages are still tried. The temp directory and every file in it are
    /// removed in finally, even when the method throws.
    /// </summary>
    private static async Task InstallAsync(
        string packageBaseUri,
        RuntimePackage[] packages,
        Func<bool> isDictating,
        CancellationToken cancellationToken
    )
    {
        var directory = Directory.CreateTempSubdirectory("melmenia-app-runtime-");
        try
        {
            using HttpClient http = new();
            var packageManager = new PackageManager();
            foreach (var package in packages)
            {
                // Replacing '/' turns "x64/Microsoft.WindowsAppRuntime.1.8.msix" into a flat
                // "x64-…" name, which keeps the same file names under x64 and arm64 distinct.
                var localPath = Path.Combine(directory.FullName, package.Path.Replace('/', '-'));
                await DownloadAsync(
                    http,
                    packageBaseUri + package.Path,
                    package,
                    localPath,
                    isDictating,
                    cancellationToken
                );
                try
                {
                    // An absolute local path passed to Uri yields a file URI.
                    await packageManager.AddPackageAsync(new Uri(localPath), null, package.Options);
                }
                catch (Exception e)
                {
                    logger.Warning(
                        $"Adding {package.Path} failed: 0x{e.HResult:X8} {e.Message}"
                    );
                }
            }
        }
        finally
        {
            directory.Delete(true);
        }
    }

    /// <summary>
    /// Streams the body to disk and hashes the same bytes in one pass. A mismatch throws only after
    /// the whole file is written, and the file is left for InstallAsync's cleanup.
    /// </summary>
    private static async Task DownloadAsync(
        HttpClient http,
        string uri,
        RuntimePackage package,
        string path,
        Func<bool> isDictating,
        CancellationToken cancellationToken
    )
    {
        using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(
            cancellationToken
        );
        // The thirty-minute limit covers headers, body reads and dictation pauses alike.
        timeout.CancelAfter(DownloadTimeout);
        using HttpResponseMessage response = await http.GetAsync(
            uri,
            HttpCompletionOption.ResponseHeadersRead,
            timeout.Token
        );
        response.EnsureSuccessStatusCode();
        // With ResponseHeadersRead, the body is read as a stream instead of being buffered in
        // memory first.
        await using Stream source = await response.Content.ReadAsStreamAsync(timeout.Token);
        await using FileStream file = File.Create(path);
        using IncrementalHash hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[81920];
        int read;
        while ((read = await source.ReadAsync(buffer, timeout.Token)) > 0)
        {
            // After each chunk is read, the loop waits in one-second polls while dictation is
            // active, and that waiting counts toward DownloadTimeout.
            while (isDictating())
                await Task.Delay(DictationPollInterval, timeout.Token);

            hash.AppendData(buffer, 0, read);
            await file.WriteAsync(buffer.AsMemory(0, read), timeout.Token);
        }

        var actualSha256 = Convert.ToHexString(hash.GetHashAndReset());
        // Convert.ToHexString returns uppercase while the constants are lowercase, so the
        // comparison ignores case.
        if (!actualSha256.Equals(package.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException(
                $"{package.Path} has SHA-256 {actualSha256}, expected {package.Sha256}"
            );
        }
    }
}
