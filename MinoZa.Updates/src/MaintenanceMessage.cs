/*
 * Holds a maintenance code, summary and next step, and formats support text whose action and
 * language fields are limited to known values.
 */
using System.Text.Json;
namespace MinoZa.Updates;
public sealed record MaintenanceMessage(string Code, string Summary, string NextStep)
{ public string SupportText(string action, string language) => $"MinoZa maintenance\nCode: {Code}\nAction: {(Enum.TryParse<DesktopHostMode>(action, out var mode) && Enum.IsDefined(mode) ? mode.ToString() : "Unknown")}\nUI: {(language == "el" ? "el" : "en")}\nRuntime: {Environment.Version}"; }
