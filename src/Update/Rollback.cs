using System.Text.Json;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Update;

/// <summary>
/// Puts back the binary an applied update replaced, from the RollbackState record that
/// <see cref="Updater"/> writes at <c>~/.dalvalin/rollback.json</c>. A rollback point is used once.
/// </summary>
public static class Rollback
{
    /// <summary>Where Updater records the version it replaced and the retained copy of its binary.</summary>
    internal static string StatePath() => Path.Combine(Paths.DalvalinHome(), "rollback.json");

    /// <summary>Reports whether a rollback could run, without changing anything.</summary>
    public static RollbackResult Check(string currentVersion, bool isPackaged)
    {
        if (Precheck(isPackaged, out var state) is { } early) return early;
        return new RollbackResult(RollbackOutcome.WouldRestore,
            $"Rollback available: {currentVersion} -> {state.PreviousVersion} (retained binary {state.RetainedBinary}, recorded {state.RecordedAt}).",
            state);
    }

    /// <summary>Copies the retained binary back over <paramref name="binaryPath"/> and removes the record.</summary>
    public static RollbackResult Perform(string binaryPath, string currentVersion, bool isPackaged)
    {
        if (Precheck(isPackaged, out var state) is { } early) return early;
        if (string.IsNullOrEmpty(binaryPath))
            return new RollbackResult(RollbackOutcome.Failed, "Rollback failed: the path of the running binary is unknown.", state);
        try
        {
            PutInPlace(state.RetainedBinary, binaryPath);
            File.Delete(StatePath());
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Logging.Log($"rollback: restoring {state.RetainedBinary} to {binaryPath} failed: {ex}");
            return new RollbackResult(RollbackOutcome.Failed,
                $"Rollback failed: could not restore {state.PreviousVersion} from {state.RetainedBinary} to {binaryPath}: {ex.Message}", state);
        }
        Logging.Log($"rollback: restored {state.PreviousVersion} over {currentVersion} at {binaryPath}");
        return new RollbackResult(RollbackOutcome.Restored,
            $"Restored version {state.PreviousVersion} over {currentVersion} at {binaryPath}. Restart DalvaLin Desktop to run it.", state);
    }

    /// <summary>
    /// The outcomes Check and Perform share: a packaged build, a missing or unreadable record, a
    /// retained binary that is gone. Null when the rollback point is usable.
    /// </summary>
    private static RollbackResult? Precheck(bool isPackaged, out RollbackState state)
    {
        state = null!;
        if (isPackaged)
            return new RollbackResult(RollbackOutcome.StoreManaged,
                "This is a Microsoft Store build: the Store manages its versions, so there is no rollback here.", null);

        string path = StatePath();
        RollbackState? read = null;
        try
        {
            if (File.Exists(path)) read = JsonSerializer.Deserialize<RollbackState>(File.ReadAllText(path));
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            Logging.Log($"rollback: {path} is unreadable: {ex.Message}");
            return new RollbackResult(RollbackOutcome.NoRollbackPoint, $"No rollback point: {path} is unreadable ({ex.Message}).", null);
        }
        if (read is null || string.IsNullOrEmpty(read.PreviousVersion) || string.IsNullOrEmpty(read.RetainedBinary))
            return new RollbackResult(RollbackOutcome.NoRollbackPoint,
                $"No rollback point: no applied update is recorded at {path}.", null);

        if (!File.Exists(read.RetainedBinary))
            return new RollbackResult(RollbackOutcome.PrevBinaryMissing,
                $"Cannot roll back to {read.PreviousVersion}: its retained binary {read.RetainedBinary} is gone.", read);

        state = read;
        return null;
    }

    /// <summary>
    /// Puts <paramref name="source"/> at <paramref name="target"/>. Windows can't overwrite a running
    /// exe but can rename it, so the current file is moved aside to <c>&lt;target&gt;.old</c> first;
    /// where that move fails the copy overwrites in place. A failed copy moves the old file back.
    /// </summary>
    internal static void PutInPlace(string source, string target)
    {
        string aside = target + ".old";
        bool movedAside = false;
        if (File.Exists(target))
        {
            try { File.Move(target, aside, overwrite: true); movedAside = true; }
            catch (Exception ex) { Logging.Log($"update: could not move {target} aside ({ex.Message}); overwriting in place"); }
        }
        try
        {
            File.Copy(source, target, overwrite: true);
        }
        catch when (movedAside)
        {
            try { File.Move(aside, target); }
            catch (Exception ex) { Logging.Log($"update: could not move {aside} back to {target}: {ex.Message}"); }
            throw;
        }
    }
}
