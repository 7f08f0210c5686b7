/*
 * Host surface for setup RPC handlers: it exposes the last status and version, retries startup
 * after sign-in, activation or token sign-in, and opens the startup log or external URLs.
 */
using System.Threading.Tasks;
using DalvaLin.Desktop.Core;

namespace DalvaLin.Desktop.Rpc;

public interface ISetupHost
{
    SetupStatus LastStatus { get; }
    string Version { get; }

    Task RetryStartupAsync();
    void OpenStartupLog();
    void OpenExternalUrl(string url);
    Task SignInAndRetryAsync();
    InitialAuthState GetInitialAuthState();
    Task ActivateAndRetryAsync();
    Task SignInWithTokenAndRetryAsync(string? token);
}

public enum InitialAuthState { NotAuthed, AuthedNoSub, AuthedWithSub }
