using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;

namespace DalvaLin.Desktop
{
    /// <summary>
    /// What the .NET 8 Windows Forms generator would emit: visual styles and GDI+ text rendering.
    /// </summary>
    internal static class ApplicationConfiguration
    {
        public static void Initialize()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
        }
    }

    /// <summary>DPI awareness modes of the newer Windows Forms API.</summary>
    internal enum HighDpiMode { DpiUnaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

    /// <summary>
    /// Members net48 lacks even with Polyfill, bridged with C# 14 extension members.
    /// </summary>
    internal static class Compat
    {
        static int s_processId;
        static string? s_processPath;

        extension(Environment)
        {
            public static int ProcessId => s_processId != 0 ? s_processId : s_processId = Process.GetCurrentProcess().Id;

            /// <summary>
            /// The program's own executable. Under Mono the process image is the runtime host, so the
            /// entry assembly stands for it there.
            /// </summary>
            public static string? ProcessPath => s_processPath ??= Type.GetType("Mono.Runtime") is not null
                ? Assembly.GetEntryAssembly()?.Location
                : Process.GetCurrentProcess().MainModule?.FileName;
        }

        extension(nint)
        {
            public static nint Zero => IntPtr.Zero;
        }

        extension(Application)
        {
            /// <summary>Sets the process DPI awareness through user32 (Windows 10 1703+).</summary>
            public static bool SetHighDpiMode(HighDpiMode mode)
            {
                nint context = mode switch
                {
                    HighDpiMode.DpiUnaware => -1,
                    HighDpiMode.SystemAware => -2,
                    HighDpiMode.PerMonitor => -3,
                    HighDpiMode.PerMonitorV2 => -4,
                    _ => -5,
                };
                return SetProcessDpiAwarenessContext(context);
            }
        }

        extension(FolderBrowserDialog dialog)
        {
            /// <summary>net48's dialog always shows the description inside the dialog.</summary>
            public bool UseDescriptionForTitle { get => false; set { } }

            /// <summary>net48's dialog opens at SelectedPath, which the caller sets beside this.</summary>
            public string InitialDirectory { get => dialog.SelectedPath; set => dialog.SelectedPath = value; }
        }

        [DllImport("user32.dll", SetLastError = true)]
        static extern bool SetProcessDpiAwarenessContext(nint value);
    }
}

namespace System.Net.Http
{
    /// <summary>
    /// net48 has no SocketsHttpHandler; its HttpClientHandler pools connections per ServicePoint.
    /// </summary>
    internal sealed class SocketsHttpHandler : HttpClientHandler
    {
        public TimeSpan PooledConnectionLifetime { get; set; }
    }
}
