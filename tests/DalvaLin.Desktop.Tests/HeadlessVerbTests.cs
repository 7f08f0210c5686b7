/*
 * Calls Program.TryHandleHeadless in process with Console.Out redirected to a StringWriter, then
 * restores the previous writer in finally. Each verb's output and exit code can then be checked,
 * and Handled is false when the arguments are left for the GUI.
 */
using System.Text.Json;
using DalvaLin.Desktop.Integration;

namespace DalvaLin.Desktop.Tests;

public class HeadlessVerbTests
{
    static (bool Handled, int Exit, string Out) Run(params string[] args)
    {
        var previous = Console.Out;
        var sw = new StringWriter();
        Console.SetOut(sw);
        try { return (Program.TryHandleHeadless(args, out int exit), exit, sw.ToString()); }
        finally { Console.SetOut(previous); }
    }

    [Fact]
    public void VersionAndStatusReportTheAppTheSsgFoundAndTheWizardFile()
    {
        using var home = new TestHome();
        var (handled, exit, output) = Run("--version");
        Assert.True(handled);
        Assert.Equal(0, exit);
        Assert.Equal(AppInfo.Version, JsonDocument.Parse(output).RootElement.GetProperty("version").GetString());

        WizardState.Save(s => s.Profile = "developer");
        (handled, exit, output) = Run("--status");
        Assert.True(handled && exit == 0, output);
        var status = JsonDocument.Parse(output).RootElement;
        // --status reports the ssg found under TestHome.SsgDir and the wizard file, including the
        // profile saved just before.
        Assert.Equal(Path.Combine(TestHome.SsgDir, "ssg.exe"), status.GetProperty("ssg").GetProperty("path").GetString());
        var wizard = status.GetProperty("wizardStateFile");
        Assert.Equal(Path.Combine(home.Home, "wizard.json"), wizard.GetProperty("path").GetString());
        Assert.True(wizard.GetProperty("exists").GetBoolean());
        Assert.Equal("developer", wizard.GetProperty("setupState").GetProperty("profile").GetString());
    }

    // Safe in-process only on a fresh home: with a rollback record, --rollback would overwrite the test host.
    [Theory]
    [InlineData("--rollback-check")]
    [InlineData("--rollback")]
    [InlineData("--cli", "  ROLLBACK-CHECK ")]
    public void RollbackVerbsOnAFreshHomeFindNoRollbackPoint(params string[] args)
    {
        using var home = new TestHome();
        // Every form, including a padded upper-case --cli verb, exits 1 because a fresh home has
        // no rollback record.
        var (handled, exit, output) = Run(args);
        Assert.True(handled);
        Assert.Equal(1, exit);
        Assert.StartsWith("No rollback point", output);
    }

    [Fact]
    public void UnknownCliVerbPrintsStatusAndArgsWithoutAVerbGoToTheGui()
    {
        using var home = new TestHome();
        // An unknown --cli verb falls back to the status output with exit 0. A lone .rules path is
        // left unhandled and prints nothing.
        var (handled, exit, output) = Run("--cli", "foo");
        Assert.True(handled);
        Assert.Equal(0, exit);
        Assert.Equal("status", JsonDocument.Parse(output).RootElement.GetProperty("name").GetString());

        (handled, _, output) = Run(Path.Combine(home.Profile, "project.rules"));
        Assert.False(handled);
        Assert.Equal("", output);
    }
}
