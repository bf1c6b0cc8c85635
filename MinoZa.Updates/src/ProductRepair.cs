/*
 * Repairs an installed product from the verified original package. Prepare resolves that package
 * in Repair mode, reads the installed state for the recorded target and builds a selection with
 * auto-load off, and ExternalExecutor wraps that selection in an executor. Execute checks the plan
 * against the selection. With the default runner it also confirms that the running host image lies
 * outside the installation and matches the manifest. It then runs the install script in Repair
 * mode and accepts only a committed report that preserved personal data.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
namespace MinoZa.Updates;

public static partial class ProductRepair
{
    public static async Task<ProductUpdateSelection> Prepare(ProductSetupSession session, CancellationToken cancellation = default, Func<string, CancellationToken, Task<VerifiedFileSetupPackage>>? originalMedia = null)
    {
        var package = await ProductOriginalMaintenance.Resolve(session, DesktopHostMode.Repair, originalMedia, cancellation);
        var target = ProductOriginalMaintenance.TargetHint(session);
        return ProductOriginalMaintenance.Selection(session, package, ReadState(session.Installation, target, package, cancellation), false);
    }

    public static IReviewedMaintenanceExecutor ExternalExecutor(ProductUpdateSelection selection, ICommonSetupProcessRunner? runner = null) => new Repair(selection, runner);

    private sealed class Repair(ProductUpdateSelection selection, ICommonSetupProcessRunner? runner) : IReviewedMaintenanceExecutor
    {
        public async Task<MaintenanceResult> Execute(MaintenancePlan plan, CancellationToken cancellation)
        {
            var installed = selection.State.Installed; var package = selection.Package;
            // The plan must be a Repair of the installed target against the same reviewed manifest
            // digest as the package.
            if (plan.Mode != DesktopHostMode.Repair || plan.Target != installed.Target || plan.ReviewedInstalledManifestSha256 != package.ManifestSha256) throw new InvalidDataException("repair_plan");
            if (runner is null)
            {
                // The prefix test appends a separator, so C:\AppX is not treated as inside C:\App.
                // A host image inside the installation directory gives repair_detach_required.
                var executable = Path.GetFullPath(Environment.ProcessPath ?? ""); if (executable.StartsWith(installed.InstallationDirectory + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new IOException("repair_detach_required");
                PackageStager.AssertNoReparseAncestors(executable); using var image = new FileStream(executable, FileMode.Open, FileAccess.Read, FileShare.Read);
                // The expected digest is the manifest's files entry for the installed desktop file
                // name.
                var manifest = UpdateWire.Read<JsonElement>(package.ReviewedManifest, 65536); manifest = manifest.GetProperty("files"); manifest = manifest.GetProperty(installed.Metadata.DesktopFile); var digest = manifest.GetString();
                // The image is opened with FileShare.Read, so other writers are excluded while it
                // is hashed.
                if (Convert.ToHexString(SHA256.HashData(image)).ToLowerInvariant() != digest) throw new InvalidDataException("repair_host_image");
            }
            using var lease = package.LockAndVerify();
            // Ancestors are pushed and then popped, so leases open from the root down to the
            // installation directory, and the finally releases them in reverse order.
            var directories = new List<IDisposable>(); try { var stack = new Stack<string>(); for (var directory = installed.InstallationDirectory; directory != null; directory = Path.GetDirectoryName(directory)) stack.Push(directory); while (stack.Count > 0) directories.Add(WindowsPathLease.OpenDirectory(stack.Pop()));
            // ReadState runs again under the package lease and directory leases before the script,
            // and its return value is not used.
            ReadState(installed.InstallationDirectory, plan.Target, package, cancellation);
            var result = await (runner ?? new WindowsCommonSetupProcessRunner()).Run(Path.Combine(package.Directory, "Install-Code.ps1"), plan.Mode, plan.Target, false, cancellation);
            MaintenanceFailure.ThrowIfFailed(result, "repair_incomplete");
            // Exactly one MLDD_REPAIR_RESULT= line is accepted, in output no longer than 65536
            // characters.
            var marker = result.Output.Split('\n').Select(x => x.Trim()).Where(x => x.StartsWith("MLDD_REPAIR_RESULT=", StringComparison.Ordinal)).ToArray();
            if (marker.Length != 1 || result.Output.Length > 65536) throw new InvalidDataException("repair_result");
            var report = UpdateWire.Read<JsonElement>(Encoding.UTF8.GetBytes(marker[0]["MLDD_REPAIR_RESULT=".Length..]), 65536);
            var field = report.GetProperty("state"); if (field.GetString() != "committed") throw new InvalidDataException("repair_result");
            field = report.GetProperty("mode"); if (field.GetString() != "Repair") throw new InvalidDataException("repair_result");
            field = report.GetProperty("manifestSHA256"); if (field.GetString() != package.ManifestSha256) throw new InvalidDataException("repair_result");
            field = report.GetProperty("target"); if (field.GetString() != plan.Target) throw new InvalidDataException("repair_result");
            // A report that does not confirm personal data was preserved is rejected like any
            // other mismatch.
            field = report.GetProperty("personalDataPreserved"); if (!field.GetBoolean()) throw new InvalidDataException("repair_result");
            // The installed metadata must verify against the reviewed manifest after the run,
            // before success is returned.
            InstalledReleaseMetadata.Read(installed.InstallationDirectory, package.ReviewedManifest, package.ManifestSha256, plan.Target, cancellation);
            return new(plan.Mode, plan.Target, null, true, "repaired", "preserved", false);
            } finally { foreach (var handle in ((IEnumerable<IDisposable>)directories).Reverse()) handle.Dispose(); }
        }
    }
}
