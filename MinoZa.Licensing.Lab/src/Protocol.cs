using System.Security.Cryptography;
using System.Text;

namespace MinoZa.Licensing.Lab;
/// <summary>
/// A token is 8 to 128 ASCII letters, digits, '-' or '_'; Token() gives 32 random bytes as 43
/// base64url characters. Encode/Decode are base64url without padding, and Decode accepts only the
/// one spelling that Encode gives back.
/// </summary>
public static class Protocol
{
 public static bool IsToken(string? value)=>value is {Length:>=8 and <=128}&&value.All(c=>char.IsAsciiLetterOrDigit(c)||c=='-'||c=='_');
 public static string Token()=>Encode(RandomNumberGenerator.GetBytes(32));
 public static string Encode(byte[] bytes)=>Convert.ToBase64String(bytes).TrimEnd('=').Replace('+','-').Replace('/','_');
 public static byte[] Decode(string value){if(string.IsNullOrEmpty(value)||value.Length>16384||value.Length%4==1||value.Any(c=>!char.IsAsciiLetterOrDigit(c)&&c!='-'&&c!='_'))throw new InvalidDataException("encoding");var bytes=Convert.FromBase64String(value.Replace('-','+').Replace('_','/')+new string('=',(4-value.Length%4)%4));if(Encode(bytes)!=value)throw new InvalidDataException("encoding");return bytes;}
 /// <summary>SHA-256 of the credential's UTF-8 bytes, base64url: the form of LeaseClaims.CredentialHash.</summary>
 public static string Hash(string credential)=>Encode(SHA256.HashData(Encoding.UTF8.GetBytes(credential)));
 /// <summary>A fixed prefix line and the environment line come before the payload, so a lease signed for one environment never verifies in another.</summary>
 public static byte[] SigningBytes(byte[] payload,TrustEnvironment environment)=>[..Encoding.UTF8.GetBytes($"MinoZa.Lease.v1\n{EnvironmentFor(environment)}\n"),..payload];
 public static string EnvironmentFor(TrustEnvironment environment)=>environment switch{TrustEnvironment.LocalLab=>"local-lab",TrustEnvironment.Staging=>"staging",TrustEnvironment.Production=>"production",_=>throw new ArgumentOutOfRangeException(nameof(environment))};
 public static string IssuerFor(TrustEnvironment environment)=>"minoza-licensing-"+EnvironmentFor(environment);
}
