/*
 * Shows an about box and a native folder picker, and logs failures instead of throwing them.
 * PickDirectory uses the first open form as its thread anchor. If the caller is on another thread,
 * DoPick runs on that form's thread through Invoke; otherwise it runs directly. DoPick reports its
 * outcome as a (selected, dir, reason) tuple.
 */
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Ui;

/// <summary>
/// About box + native folder picker. The folder picker is callable
/// from any thread: when invoked off the UI thread it is marshalled
/// onto the first open form's thread.
/// </summary>
[ExcludeFromCodeCoverage]
public static class Dialogs
{
    public static void ShowAbout()
    {
        // Lowercased enum name, so X64 shows as "x64".
        string arch = RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();
        const string title = "About DalvaLin Desktop";
        string version = "DalvaLin Desktop\nVersion " + AppInfo.Version;
        string details = string.Join("\n", [
            "Platform: Windows (" + arch + ")",
            "Bundle: com.dalvalin.desktop",
            "",
            "AI agent governance dashboard.",
            "https://governance-dashboard.example",
            "Privacy: https://governance-dashboard.example/privacy",
        ]);

        try
        {
            System.Windows.Forms.MessageBox.Show(
                version + "\n\n" + details, title,
                System.Windows.Forms.MessageBoxButtons.OK,
                System.Windows.Forms.MessageBoxIcon.Information);
        }
        catch (Exception e)
        {
            Logging.Log($"Dialogs.ShowAbout failed: {e}");
        }
    }

    public static (bool selected, string? dir, string? reason) PickDirectory(
        string? startDir, string title)
    {
        if (System.Windows.Forms.Application.OpenForms.Count > 0)
        {
            Form? anchor = System.Windows.Forms.Application.OpenForms[0];
            // The count check above guarantees index 0 exists. InvokeRequired is true when this
            // thread differs from the form's thread.
            if (anchor!.InvokeRequired)
            {
                // Invoke blocks until the dialog closes and returns the tuple boxed as object, so
                // it is cast back here.
                return ((bool, string?, string?))anchor.Invoke(() => DoPick(startDir, title));
            }
        }
        // Reached on the calling thread, or when no form is open.
        return DoPick(startDir, title);
    }

    static (bool selected, string? dir, string? reason) DoPick(
        string? startDir, string title)
    {
        try
        {
            using var dlg = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = title,
                UseDescriptionForTitle = true,
                ShowNewFolderButton = true,
            };
            // A start directory is applied only if it exists; otherwise the dialog keeps its own
            // default location.
            if (!string.IsNullOrEmpty(startDir) && Directory.Exists(startDir))
            {
                dlg.SelectedPath = startDir;
                dlg.InitialDirectory = startDir;
            }
            // An OK result with an empty path counts as a cancel.
            if (dlg.ShowDialog() == System.Windows.Forms.DialogResult.OK
                && !string.IsNullOrEmpty(dlg.SelectedPath))
            {
                return (true, dlg.SelectedPath, null);
            }
            return (false, null, "cancelled");
        }
        catch (Exception e)
        {
            Logging.Log($"Dialogs.PickDirectory failed: {e}");
            // A cancel gives the reason "cancelled", while a failure gives the exception message,
            // so callers can tell them apart.
            return (false, null, e.Message);
        }
    }
}
