/*
 * Holds a download ticket string together with its UTC expiry time.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using MinoZa.Licensing.Lab;

namespace MinoZa.Activation;
public sealed record VerifiedDownloadTicket(string Ticket, DateTimeOffset ExpiresUtc);
