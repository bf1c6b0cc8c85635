using MinoZa.Updates;

namespace MinoZa.Updates.Desktop;

/// <summary>What the maintenance windows share: their frame, the CAD names and the failure box.</summary>
static class MaintenanceUi
{
    internal static void Frame(Form form, string title, int width, int height)
    {
        form.Text = title; form.ClientSize = new(width, height); form.Font = new Font("Segoe UI", 10F);
        form.FormBorderStyle = FormBorderStyle.FixedDialog; form.MaximizeBox = false; form.MinimizeBox = false;
        form.StartPosition = FormStartPosition.CenterScreen; form.AutoScaleMode = AutoScaleMode.Dpi;
    }
    internal static string CadName(string target) => target == "GstarCAD" ? "GstarCAD 2025" : target == "AutoCADLT" ? "AutoCAD LT 2027" : target;
    /// <summary>The failures that the host itself reports to the user; any other exception is a fault and propagates.</summary>
    internal static bool Expected(Exception e) => e is InvalidDataException or IOException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException or FormatException or OperationCanceledException or KeyNotFoundException or InvalidOperationException or ArgumentException or HttpRequestException;
    /// <summary>Shows a failure as the host's ShowFailure does and returns its message for the support details.</summary>
    internal static MaintenanceMessage ShowFailure(IWin32Window? owner, Exception error, string language)
    {
        var message = MaintenanceMessages.Describe(error, language);
        MessageBox.Show(owner, message.Summary + Environment.NewLine + Environment.NewLine + message.NextStep + Environment.NewLine + Environment.NewLine + (language == "el" ? "Κωδικός: " : "Code: ") + message.Code, "MinoZa", MessageBoxButtons.OK, MessageBoxIcon.Information);
        return message;
    }
}
