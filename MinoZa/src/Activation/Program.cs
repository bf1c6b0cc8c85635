/*
 * Starts the activation window, or in preview mode renders it off-screen to an image file. Two
 * arguments with a preview flag first save a screenshot at the second argument and write the
 * form's preview details as JSON beside it. Otherwise only a run with no arguments continues, and
 * a named mutex allows one instance per session.
 */
#nullable enable

namespace MinoZa.Activation;

internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        if (args.Length == 2 &&
            args[0] is "--preview" or "--preview-setup" or
            "--preview-activation-en" or "--preview-activation-el" or
            "--preview-setup-en" or "--preview-setup-el")
        {
            var setup = args[0].StartsWith("--preview-setup", StringComparison.Ordinal);
            // Plain --preview and --preview-setup have no language suffix, so they fall back to
            // "el".
            var language = args[0].EndsWith("-en", StringComparison.Ordinal) ? "en" : "el";
            using var form = new ActivationForm(setup, language, true);
            form.VerifyPreviewLanguageSwitch();
            form.ShowInTaskbar = false;
            form.StartPosition = FormStartPosition.Manual;
            form.Location = new Point(-32000, -32000);
            form.Show();
            // Processing pending messages once lets the shown form lay out and paint before it is
            // captured.
            Application.DoEvents();
            using var image = new Bitmap(form.Width, form.Height);
            form.DrawToBitmap(image, new Rectangle(Point.Empty, form.Size));
            image.Save(args[1]);
            File.WriteAllText(
                args[1] + ".json",
                System.Text.Json.JsonSerializer.Serialize(form.PreviewDetails()));
            form.Close();
            return;
        }

        if (args.Length != 0)
            return;
        // The using declaration keeps the mutex owned until Application.Run returns.
        using var mutex = new Mutex(true, @"Local\MinoZaCodeActivation", out var createdNew);
        if (!createdNew)
        {
            MessageBox.Show(
                ActivationUiText.For(new MinoZa.Desktop.Shared.UiLanguagePreferences(
                    MinoZa.Desktop.Shared.UiLanguagePreferences.DefaultDirectory).Resolve()) ["AlreadyOpen"],
                "MinoZa");
            return;
        }

        Application.Run(new ActivationForm());
    }
}
