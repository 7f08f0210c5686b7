/*
 * Wizard host operations: default and picked project directories, showing the main window,
 * flushing pending file opens, and closing.
 */
namespace DalvaLin.Desktop.Rpc;

public interface IWizardHost
{
    int? DashboardPort { get; }

    string DefaultProjectDir();
    (bool ok, string path, string reason) PickDirectory(string startDir, string title);
    void ShowMainWindow(string path);
    void FlushPendingFileOpens();
    void CloseWizard();
}
