/*
 * Connects the store entitlement service to a WebView2 page: it injects a script that exposes the
 * Pro flags and a message shim, handles purchase and restore requests posted back from the page,
 * and re-injects the script after each navigation or store state change. Only one CoreWebView2 is
 * attached at a time; attaching another first removes the handlers and document-created script
 * from the previous one. Injection happens only while the service reports its purchase surface as
 * active; otherwise attaching starts an availability check, whose success raises the state change
 * that pushes the script.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;

namespace DalvaLin.Desktop.Store
{
    [System.Diagnostics.CodeAnalysis.ExcludeFromCodeCoverage]
    public sealed class StoreDashboardBridge
    {
        private readonly StoreEntitlementService _service;
        private CoreWebView2? _core;
        private string? _documentCreatedScriptId;

        public StoreDashboardBridge(StoreEntitlementService service)
        {
            _service = service;
            _service.StoreStateChanged += OnStoreStateChanged;
        }

        public async Task InstallAsync(CoreWebView2 core)
        {
            // Installing the same core again returns at once, so its handlers are not added twice.
            if (ReferenceEquals(core, _core)) return;
            DetachCurrent();
            _core = core;
            core.WebMessageReceived += OnWebMessageReceived;
            core.NavigationCompleted += OnNavigationCompleted;

            if (_service.IsSurfaceActive)
            {
                try
                {
                    // Registers the script for every future document in this core; the returned id
                    // is kept so DetachCurrent can remove it later.
                    _documentCreatedScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(
                        StoreEntitlementService.InstallScript(_service.IsProEntitled));
                }
                catch (Exception ex)
                {
                    Core.Logging.Log($"store bridge: document-created seed install failed: {ex}");
                }
            }
            else
            {
                Observe(_service.EnsureAvailabilityAsync(), "availability re-check on attach");
            }
        }

        private void DetachCurrent()
        {
            if (_core is null) return;
            try
            {
                _core.WebMessageReceived -= OnWebMessageReceived;
                _core.NavigationCompleted -= OnNavigationCompleted;
                if (_documentCreatedScriptId is not null)
                    _core.RemoveScriptToExecuteOnDocumentCreated(_documentCreatedScriptId);
            }
            catch (Exception ex)
            {
                Core.Logging.Log("store bridge: stale-core detach failed (expected post-dispose): " + ex.Message);
            }
            _core = null;
            _documentCreatedScriptId = null;
        }

        private void OnWebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                if (!Uri.TryCreate(e.Source, UriKind.Absolute, out Uri? source) || source.Host != "127.0.0.1")
                    return;

                string json;
                try { json = e.TryGetWebMessageAsString(); }
                catch { return; }

                // The payload must have the {channel:"mas", body:{method}} shape built by the
                // injected shim; anything else is dropped without logging.
                if (!StoreEntitlementService.TryParseMasMessage(json, out string method)) return;
                switch (method)
                {
                    case "purchasePro":
                        Observe(_service.PurchaseProAsync(), "purchasePro");
                        break;
                    case "restore":
                        Observe(_service.RestoreAsync(), "restore");
                        break;
                    default:
                        Core.Logging.Log("store bridge: unknown mas method '" + method + "'");
                        break;
                }
            }
            catch (Exception ex)
            {
                Core.Logging.Log($"store bridge: web message handling failed: {ex}");
            }
        }

        private void OnNavigationCompleted(object? sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            PushSeed("navigation-completed");
        }

        private void OnStoreStateChanged()
        {
            PushSeed("store-state-changed");
        }

        private void PushSeed(string reason)
        {
            if (!_service.IsSurfaceActive) return;
            // Reads the field once so the null check and the script call use the same core.
            CoreWebView2? core = _core;
            if (core is null) return;
            try
            {
                // ExecuteScriptAsync runs in the already-loaded document, reaching the page that
                // the document-created script missed; a synchronous throw is caught below, and an
                // asynchronous fault is logged by Observe.
                Observe(core.ExecuteScriptAsync(StoreEntitlementService.InstallScript(_service.IsProEntitled)), "seed push (" + reason + ")");
            }
            catch (Exception ex)
            {
                Core.Logging.Log("store bridge: seed push (" + reason + ") failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Fire-and-forget helper: the continuation runs only when the task faults and logs its
        /// base exception, so failures are recorded instead of going unobserved.
        /// </summary>
        private static void Observe(Task task, string label)
        {
            task.ContinueWith(
                t => Core.Logging.Log($"store bridge: {label} failed: {t.Exception?.GetBaseException()}"),
                TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
