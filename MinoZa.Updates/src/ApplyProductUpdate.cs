/*
 * Declares immutable positional records with value equality: one holds a chosen update's verified
 * state, package and names, and three describe handoff request, ready and decision messages.
 */
using System;
using System.IO.Compression;
using System.Text.Json;

namespace MinoZa.Updates;

public sealed record ProductUpdateSelection(
    VerifiedInstallationState State,
    VerifiedFileSetupPackage Package,
    string CatalogName,
    string ArchiveName,
    string StageName);

/// <summary>
/// Each handoff record starts with an integer Schema field.
/// </summary>
internal sealed record ProductHandoffRequest(int Schema, long ParentStartTicks, string Catalog, string Archive, string Stage, string Language);
internal sealed record ProductHandoffReady(int Schema, string PreviousManifest, string NextManifest, string Target, bool AutoLoadEnabled);
/// <summary>
/// Binding nests a full ready record inside the decision.
/// </summary>
internal sealed record ProductHandoffDecision(int Schema, string Action, ProductHandoffReady Binding);
