/*
 * Shared types for the update flow: status and mode values, feed and transport reads, two setup
 * process runners, maintenance execution and per-release coverage checks.
 */
namespace MinoZa.Updates;

public enum UpdateStatus { Unknown, Current, Available, Snoozed, Ready, CoverageRequired, Incompatible, Expired, Unavailable }
/// <summary>
/// VerifiedFileSetupPackage accepts only Install, Configure, Update, Recover, Uninstall and Repair
/// from these values.
/// </summary>
public enum DesktopHostMode { Automatic, Install, Activate, Configure, Updates, Update, Recover, RepairRegistration, CheckUpdates, SnoozeUpdates, Uninstall, Repair, Cleanup }
public enum OriginalArchiveAction { SelectFile, Download, Cancel }
public interface IUpdateFeed { Task<byte[]> Read(CancellationToken cancellation); }
public interface IUpdateTransport { Task<Stream> Open(Uri uri, CancellationToken cancellation); }
public interface ICommonSetupProcessRunner { Task<SetupProcessResult> Run(string verifiedScript, DesktopHostMode mode, string? target, bool autoLoadEnabled, CancellationToken cancellation); }
public interface IFileSetupProcessRunner { Task<SetupProcessResult> Run(string verifiedScript, DesktopHostMode mode, string destination, string? target, CancellationToken cancellation); }
public interface IReviewedMaintenanceExecutor { Task<MaintenanceResult> Execute(MaintenancePlan plan, CancellationToken cancellation); }
public interface IReleaseCoverage { Task<ReleaseCoverage> Check(ReleaseManifest release, CancellationToken cancellation); }
/// <summary>
/// Allowed is the entitlement answer for one release; ExpiresUtc is when that answer lapses.
/// </summary>
public sealed record ReleaseCoverage(bool Allowed, DateTimeOffset ExpiresUtc);
