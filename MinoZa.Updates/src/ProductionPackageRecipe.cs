namespace MinoZa.Updates;

/// <summary>Package recipe listing the files of a production release.</summary>
/// <param name="Schema">Recipe schema version.</param>
/// <param name="Product">Product identifier.</param>
/// <param name="Environment">Target environment.</param>
/// <param name="Release">Integer release counter.</param>
/// <param name="Version">Release version.</param>
/// <param name="Files">Deployed files: relative path, size, SHA-256, and kind.</param>
public sealed record ProductionPackageRecipe(int Schema,string Product,string Environment,int Release,string Version,ProductionPackageFile[] Files);
/// <summary>
/// One deployed file in a recipe: its relative path, size in bytes, SHA-256 digest and kind, as
/// listed in Files.
/// </summary>
public sealed record ProductionPackageFile(string Path,long SizeBytes,string Sha256,string Kind);
