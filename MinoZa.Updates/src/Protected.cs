/*
 * Holds one product release profile and enforces it at startup: the profile record carries the
 * release identity, the allowed host names, base64 pinned public keys and the installed file
 * inventory with each file's startup groups. ProtectedProductRuntime serializes a profile through
 * UpdateWire, keeps only those bytes and rebuilds a fresh copy on each Profile access. Its
 * constructor rejects out-of-range fields and layout entries, then builds the first host's update
 * policy as a final check. ReadEmbedded loads the profile from an assembly resource, and Open
 * reads MLDD-INTEGRITY.json under a root, matches its declaration against the profile and holds a
 * lease for one group; OpenRequired chains the two.
 */
using System.Linq;

namespace MinoZa.Updates
{
    /// <summary>Reviewed public release identity and update authority, in generated source.</summary>
    public sealed record ProtectedProductProfile
    {
        /// <summary>
        /// Each property stores into a readonly field that only the constructor or an init accessor
        /// sets. Hosts, PublicPins and Layout are still mutable reference types, which is why the
        /// runtime hands out deserialized copies instead of sharing one instance.
        /// </summary>
        private readonly int schema; public int Schema { get => schema; init => schema = value; }
        private readonly string product; public string Product { get => product; init => product = value; }
        private readonly string environment; public string Environment { get => environment; init => environment = value; }
        private readonly int licensedRelease; public int LicensedRelease { get => licensedRelease; init => licensedRelease = value; }
        private readonly string version; public string Version { get => version; init => version = value; }
        private readonly string buildId; public string BuildId { get => buildId; init => buildId = value; }
        private readonly string helperVersion; public string HelperVersion { get => helperVersion; init => helperVersion = value; }
        private readonly string updaterVersion; public string UpdaterVersion { get => updaterVersion; init => updaterVersion = value; }
        private readonly int protocol; public int Protocol { get => protocol; init => protocol = value; }
        private readonly string[] hosts; public string[] Hosts { get => hosts; init => hosts = value; }
        /// <summary>
        /// Values are base64 text; Authority decodes them, so a null map or a malformed value fails
        /// when the runtime is constructed.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, string> publicPins; public System.Collections.Generic.Dictionary<string, string> PublicPins { get => publicPins; init => publicPins = value; }
        private readonly ProtectedFileLayout[] layout; public ProtectedFileLayout[] Layout { get => layout; init => layout = value; }

        /// <summary>Creates this value with the supplied product release, update, integrity, and helper-protocol settings.</summary>
        public ProtectedProductProfile(int Schema, string Product, string Environment,
            int LicensedRelease, string Version, string BuildId, string HelperVersion,
            string UpdaterVersion, int Protocol, string[] Hosts,
            System.Collections.Generic.Dictionary<string, string> PublicPins,
            ProtectedFileLayout[] Layout)
        {
            // No checks happen here; ProtectedProductRuntime validates a profile before using it.
            schema = Schema;
            product = Product;
            environment = Environment;
            licensedRelease = LicensedRelease;
            version = Version;
            buildId = BuildId;
            helperVersion = HelperVersion;
            updaterVersion = UpdaterVersion;
            protocol = Protocol;
            hosts = Hosts;
            publicPins = PublicPins;
            layout = Layout;
        }

        /// <summary>Splits this value into its release, update, integrity, and helper-protocol settings.</summary>
        public void Deconstruct(out int Schema, out string Product, out string Environment,
            out int LicensedRelease, out string Version, out string BuildId, out string HelperVersion,
            out string UpdaterVersion, out int Protocol, out string[] Hosts,
            out System.Collections.Generic.Dictionary<string, string> PublicPins,
            out ProtectedFileLayout[] Layout)
        {
            // The out parameters follow the constructor's order, so positional deconstruction
            // lines up with construction.
            Schema = this.Schema;
            Product = this.Product;
            Environment = this.Environment;
            LicensedRelease = this.LicensedRelease;
            Version = this.Version;
            BuildId = this.BuildId;
            HelperVersion = this.HelperVersion;
            UpdaterVersion = this.UpdaterVersion;
            Protocol = this.Protocol;
            Hosts = this.Hosts;
            PublicPins = this.PublicPins;
            Layout = this.Layout;
        }
    }

    /// <summary>One reviewed installed file and the startup groups that need it.</summary>
    public sealed record ProtectedFileLayout(string Path, string[] Groups);

    /// <summary>Creates and applies the reviewed identity and update policy for one protected MLDD release.</summary>
    public sealed class ProtectedProductRuntime
    {
        /// <summary>Initializes this runtime with its protected release profile.</summary>
        public ProtectedProductRuntime(ProtectedProductProfile reviewed)
        {
            // Profile deserializes these bytes on every access, so the checks below and every
            // later caller work on a copy that later changes to the arrays of reviewed cannot
            // reach.
            profileBytes = UpdateWire.Write(reviewed);
            ProtectedProductProfile profile = Profile;
            // Release must be 1 to 1,000,000 and protocol 1 to 100. Layout needs 1 to 4096
            // entries, and Hosts needs one or two distinct names from the two listed. BuildId must
            // start with a letter or digit and be 1 to 200 characters long; "r1.2_3" passes and
            // ".r1" fails.
            if (profile.Schema != 1 || profile.Product != "minoza-duct-design" ||
                profile.Environment != "production" ||
                profile.LicensedRelease is < 1 or > 1000000 ||
                profile.Protocol is < 1 or > 100 || profile.Layout is null or
                { Length: < 1 or > 4096 } || profile.Hosts is null or
                { Length: < 1 or > 2 } ||
                profile.Hosts.Distinct().Count() != profile.Hosts.Length ||
                profile.Hosts.Any(h => h is not "AutoCADLT2027" and not "GstarCAD2025") ||
                profile.BuildId is null || !System.Text.RegularExpressions.Regex.IsMatch(
                    profile.BuildId, @"\A[A-Za-z0-9][A-Za-z0-9._-]{0,199}\z"))
            {
                throw new System.IO.InvalidDataException("protected_profile");
            }
            // Comparison ignores case, so "a.dll" and "A.DLL" count as one path and the second is
            // rejected.
            var seen = new System.Collections.Generic.HashSet<string>(
                System.StringComparer.OrdinalIgnoreCase);
            foreach (ProtectedFileLayout f in profile.Layout)
            {
                if (f is null) throw new System.IO.InvalidDataException("protected_layout");
                // Reuse the release allow-list policy instead of duplicating
                // this name rule in the private profile validator.
                ReleaseMetadataContract.ManagedName(f.Path);
                // Both calls are made only for their checks; any result is discarded.
                PackageStager.ValidateName(f.Path);
                // The integrity file cannot list itself because Open reads it separately. Each
                // file needs one to four distinct groups, and every group must appear in
                // StartupIntegrityVerifier.Groups, compared with default string equality.
                if (!seen.Add(f.Path) ||
                    f.Path.Equals("MLDD-INTEGRITY.json", System.StringComparison.OrdinalIgnoreCase) ||
                    f.Groups is null or { Length: < 1 or > 4 } ||
                    f.Groups.Distinct().Count() != f.Groups.Length ||
                    f.Groups.Any(g => !System.MemoryExtensions.Contains(
                        (System.ReadOnlySpan<string>)StartupIntegrityVerifier.Groups, g)))
                {
                    throw new System.IO.InvalidDataException("protected_layout");
                }
            }
            // The resulting policy is discarded; the call only makes construction fail when the
            // pins are missing or not valid base64. Hosts[0] exists because at least one host was
            // required above.
            Authority(profile.Hosts[0]);
        }

        /// <summary>Gets a defensive deserialized copy of the source-generated release, identity, update, and helper-protocol profile.</summary>
        public ProtectedProductProfile Profile =>
            UpdateWire.Read<ProtectedProductProfile>(profileBytes, 65_536);
        private readonly byte[] profileBytes;

        /// <summary>Reads the profile required by an installed protected program.</summary>
        public static ProtectedProductRuntime? ReadEmbedded(
            System.Reflection.Assembly assembly)
        {
            using System.IO.Stream? s = assembly.GetManifestResourceStream(ResourceName);
            // A missing resource means no profile is configured; OpenRequired turns this null into
            // an exception.
            if (s is null) return null;
            using var m = new System.IO.MemoryStream();
            var b = new byte[4096];
            int r;
            while ((r = s.Read(b)) != 0)
            {
                // The check runs before each write, so no more than 65,536 bytes are buffered. For
                // example, 63,000 stored plus a 4,096-byte chunk gives 67,096 and throws.
                if (m.Length + r > 65_536) throw new System.IO.InvalidDataException("protected_profile_size");
                m.Write(b, 0, r);
            }
            return new ProtectedProductRuntime(UpdateWire.Read<ProtectedProductProfile>(m.ToArray(), 65_536));
        }

        /// <summary>Creates the update policy for one of the profile's hosts, with startup integrity required.</summary>
        public UpdatePolicy Authority(string host)
        {
            ProtectedProductProfile profile = Profile;
            // The host must match one of the profile's hosts exactly, with default string
            // equality.
            if (!System.MemoryExtensions.Contains((System.ReadOnlySpan<string>)profile.Hosts, host) ||
                profile.PublicPins is null)
            {
                throw new System.IO.InvalidDataException("protected_profile_host");
            }
            // Pins become byte arrays keyed by ordinal name, and the returned policy copy has
            // RequireStartupIntegrity set.
            return StableUpdatePolicy.Create(
                host, profile.Version, 0, profile.LicensedRelease,
                profile.HelperVersion, profile.Protocol, profile.UpdaterVersion,
                profile.PublicPins.ToDictionary(kv => kv.Key,
                    kv => System.Convert.FromBase64String(kv.Value),
                    System.StringComparer.Ordinal)) with
            { RequireStartupIntegrity = true };
        }

        /// <summary>Gets the manifest resource name of the embedded protected profile.</summary>
        public const string ResourceName =
            "MinoZa.ProtectedProductProfile.json";

        /// <summary>Opens one protected process group after reviewed build integrity verification.</summary>
        public StartupIntegrityLease Open(
            string reviewedRoot, string group,
            System.Threading.CancellationToken cancellation = default)
        {
            string path = System.IO.Path.Combine(
                reviewedRoot, "MLDD-INTEGRITY.json");
            // This check runs before the file is opened, so the read cannot follow a reparse point
            // on the path.
            PackageStager.AssertNoReparseAncestors(path);
            using var source = new System.IO.FileStream(path,
                System.IO.FileMode.Open, System.IO.FileAccess.Read,
                System.IO.FileShare.Read);
            // An empty or oversized proof is rejected before any bytes are copied.
            if (source.Length is < 1 or > 65_536)
                throw new System.IO.InvalidDataException("protected_proof_size");
            using var raw = new System.IO.MemoryStream();
            source.CopyTo(raw);
            // The file is a signed manifest whose base64 Payload holds the declaration, so the
            // text is parsed twice, each time with a 65,536-byte cap.
            StartupIntegrityDeclaration d = UpdateWire.Read<StartupIntegrityDeclaration>(
                System.Convert.FromBase64String(UpdateWire.Read<SignedManifest>(
                    raw.ToArray(), 65_536).Payload), 65_536);
            // The declaration passes general validation first, and then must match this release's
            // profile before any file is checked.
            StartupIntegrityVerifier.Validate(d);
            ValidateBinding(d);
            ProtectedProductProfile profile = Profile;
            // The policy always uses the first host, while the given root and group go to the
            // lease.
            return StartupIntegrityLease.VerifyAndHold(
                new StartupIntegrityPolicy(Authority(profile.Hosts[0]), d),
                reviewedRoot, group, cancellation);
        }

        /// <summary>Ties preverified startup integrity to the read-only generated release identity and file inventory.</summary>
        internal void ValidateBinding(StartupIntegrityDeclaration d)
        {
            ProtectedProductProfile profile = Profile;
            // Hosts are compared after sorting, so ["GstarCAD2025","AutoCADLT2027"] matches the
            // reverse order. The file counts must match before the per-file check below.
            if (d.Product != profile.Product || d.Environment != profile.Environment ||
                d.Release != profile.LicensedRelease || d.Version != profile.Version ||
                d.BuildId != profile.BuildId || d.Protocol != profile.Protocol ||
                !System.Linq.Enumerable.SequenceEqual(
                    System.Linq.Enumerable.Order(d.Hosts),
                    System.Linq.Enumerable.Order(profile.Hosts)) ||
                d.Files.Length != profile.Layout.Length)
            {
                throw new System.IO.InvalidDataException("protected_build_binding");
            }
            // Lookup here is ordinal, so a declared path must match the layout's case exactly,
            // even though layout duplicates were checked ignoring case.
            var files = profile.Layout.ToDictionary(f => f.Path, System.StringComparer.Ordinal);
            // Groups are also compared after sorting. l! is only reached when TryGetValue has
            // succeeded, because || stops early.
            if (System.Linq.Enumerable.Any(d.Files, f => !files.TryGetValue(
                    f.Path, out ProtectedFileLayout? l) ||
                    !System.Linq.Enumerable.SequenceEqual(
                    System.Linq.Enumerable.Order(f.Groups),
                    System.Linq.Enumerable.Order(l!.Groups))))
            {
                throw new System.IO.InvalidDataException("protected_layout_binding");
            }
        }

        /// <summary>Opens one protected process group with the profile embedded in the assembly, failing when none is configured.</summary>
        public static StartupIntegrityLease OpenRequired(
            System.Reflection.Assembly assembly, string reviewedRoot, string group)
        {
            // A missing resource becomes protected_profile_unconfigured, and the lease is opened
            // with no cancellation token.
            return (ReadEmbedded(assembly) ?? throw new System.IO.InvalidDataException("protected_profile_unconfigured")).
                    Open(reviewedRoot, group);
        }
    }
}
