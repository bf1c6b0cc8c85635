using System.Buffers;
using System.Buffers.Binary;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Win32;
using MinoZa.Licensing.Lab;
using MinoZa.Desktop.Shared;
using DpapiScope = System.Security.Cryptography.DataProtectionScope;

namespace MinoZa.Activation;

/// <summary>
/// Positional record compared by value across all four fields.
/// </summary>
internal sealed record PublicTrust(string Environment, string Endpoint, string KeyId, string PublicKey);
/// <summary>
/// Positional record: callers pass values in this parameter order, and equality compares every
/// field.
/// </summary>
internal sealed record PersonalConfig(string PackageId, string Organization, string Subject, string ActivationCode, int Release, string Environment, string Endpoint)
{
    /// <summary>
    /// Reads the configuration that ActivationService writes, with the same JSON options; a linked
    /// path, a file over 16 KiB or a null document throws.
    /// </summary>
    internal static PersonalConfig Load(string path)
    {
        ActivationService.Plain(path); if (new FileInfo(path).Length > 16 * 1024) throw new InvalidDataException("personal_config_size");
        return JsonSerializer.Deserialize<PersonalConfig>(File.ReadAllText(path), ActivationService.Json) ?? throw new InvalidDataException("personal_config");
    }
}
