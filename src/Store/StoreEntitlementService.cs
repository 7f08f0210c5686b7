/*
 * Tracks whether the Pro add-on is owned and whether the Store offers it for sale, and exposes
 * that state to the dashboard. Nothing runs unless the store lane is on and an adapter is
 * supplied. Start subscribes to license changes and runs the first entitlement refresh and
 * availability check on the UI thread; purchases, restores and license changes then update
 * entitlement through RefreshEntitlementsAsync or ApplyEntitlement. Each entitlement decision is
 * mirrored to a sidecar file, and StoreStateChanged is raised when entitlement flips or the add-on
 * first proves purchasable.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace DalvaLin.Desktop.Store
{
    public sealed class StoreEntitlementService
    {
        public const string ProAddOnStoreId = "YOUR_PRO_ADDON_STORE_ID";
        public const string ProductId = "com.dalvalin.desktop.pro.monthly";

        private readonly bool _storeLane;
        private readonly IStoreContextAdapter? _adapter;
        private readonly Action<Action> _runOnUi;
        private readonly Action<string>? _notifyUser;
        private bool _started;
        private bool _availabilityInFlight;

        public StoreEntitlementService(
            bool storeLane,
            IStoreContextAdapter? adapter,
            Action<Action> runOnUi,
            Action<string>? notifyUser = null)
        {
            // _storeLane is true only when an adapter exists, so the _adapter! uses that sit
            // behind a _storeLane check never meet null.
            _storeLane = storeLane && adapter != null;
            _adapter = adapter;
            _runOnUi = runOnUi;
            _notifyUser = notifyUser;
            // A trimmed, non-empty SSG_STORE_PRO_STOREID value replaces the built-in store id; a
            // value of only spaces trims to empty and falls back to the constant.
            string? overrideId = Environment.GetEnvironmentVariable("SSG_STORE_PRO_STOREID")?.Trim();
            EffectiveStoreId = string.IsNullOrEmpty(overrideId) ? ProAddOnStoreId : overrideId!;
        }

        internal string EffectiveStoreId { get; }
        public bool IsProEntitled { get; private set; }
        public bool IsProPurchasable { get; private set; }
        /// <summary>
        /// The dashboard surface is active when the user already owns Pro or when the Store lists
        /// the add-on for sale.
        /// </summary>
        public bool IsSurfaceActive => IsProEntitled || IsProPurchasable;

        public event Action? StoreStateChanged;

        public void Start()
        {
            // The _started flag makes repeat calls return at once, so the license handler is
            // attached only once.
            if (!_storeLane || _started) return;
            _started = true;

            // The refresh is routed through _runOnUi, so entitlement changes and StoreStateChanged
            // happen on the UI thread just like the initial checks below.
            _adapter!.LicensesChanged += () =>
                _runOnUi(() => ObserveRefresh());

            _runOnUi(() =>
            {
                Observe(RefreshEntitlementsAsync(), "initial entitlement refresh");
                Observe(EnsureAvailabilityAsync(), "initial availability check");
            });
        }

        public async Task PurchaseProAsync()
        {
            if (!_storeLane) return;
            StorePurchaseOutcome outcome;
            try
            {
                // A thrown exception is folded into the Error outcome so the switch below handles
                // every failure the same way.
                outcome = await _adapter!.RequestPurchaseAsync(EffectiveStoreId);
            }
            catch (Exception ex)
            {
                Core.Logging.Log($"store: purchase threw: {ex}");
                outcome = StorePurchaseOutcome.Error;
            }

            switch (outcome)
            {
                case StorePurchaseOutcome.Succeeded:
                case StorePurchaseOutcome.AlreadyPurchased:
                    Core.Logging.Log($"store: purchase outcome {outcome} — Pro entitled");
                    // Entitlement is applied immediately from the purchase result, then the
                    // license is re-read and applied again from the Store's own record.
                    ApplyEntitlement(true);
                    await RefreshEntitlementsAsync();
                    break;
                // A cancelled purchase changes no state and shows the user no message.
                case StorePurchaseOutcome.NotPurchased:
                    Core.Logging.Log("store: purchase cancelled by user");
                    break;
                default:
                    Core.Logging.Log($"store: purchase failed: {outcome}");
                    _notifyUser?.Invoke("DalvaLin Pro purchase could not be completed. Check your network and try again.");
                    break;
            }
        }

        public Task RestoreAsync()
        {
            if (!_storeLane) return Task.CompletedTask;
            Core.Logging.Log("store: restore requested — re-querying the app license");
            return RefreshEntitlementsAsync();
        }

        public async Task EnsureAvailabilityAsync()
        {
            if (!_storeLane) return;
            // Once the add-on has proved purchasable, later calls return at once; nothing in this
            // class sets IsProPurchasable back to false.
            if (IsProPurchasable) return;
            // The flag stops overlapping queries, for example Start and a WebView attach both
            // calling in; the finally block clears it even after the early return on a failed
            // query.
            if (_availabilityInFlight) return;
            _availabilityInFlight = true;
            try
            {
                IReadOnlyList<string> ids;
                try
                {
                    ids = await _adapter!.GetAssociatedAddOnStoreIdsAsync();
                }
                catch (Exception ex)
                {
                    Core.Logging.Log("store: add-on availability query failed (surface stays hidden): " + ex.Message);
                    return;
                }

                if (MapAddOnAvailability(ids, EffectiveStoreId))
                {
                    Core.Logging.Log("store: add-on reported purchasable — purchase surface active");
                    IsProPurchasable = true;
                    RaiseStoreStateChanged();
                }
            }
            finally
            {
                _availabilityInFlight = false;
            }
        }

        internal async Task RefreshEntitlementsAsync()
        {
            if (!_storeLane) return;
            IReadOnlyList<AddOnLicenseInfo> licenses;
            try
            {
                licenses = await _adapter!.GetAddOnLicensesAsync();
            }
            catch (Exception ex)
            {
                // On failure IsProEntitled and the sidecar keep their last applied values.
                Core.Logging.Log("store: entitlement query failed (keeping last-known state): " + ex.Message);
                return;
            }

            ApplyEntitlement(MapAddOnLicenses(licenses, EffectiveStoreId));
        }

        internal void ApplyEntitlement(bool entitled)
        {
            // The sidecar is rewritten on every call, but StoreStateChanged is raised only when
            // the value actually flips.
            bool changed = entitled != IsProEntitled;
            IsProEntitled = entitled;
            WriteEntitlementSidecar(entitled);
            if (changed)
            {
                Core.Logging.Log("store: Pro entitlement -> " + (entitled ? "active" : "inactive"));
                RaiseStoreStateChanged();
            }
        }

        internal static bool MapAddOnLicenses(IEnumerable<AddOnLicenseInfo> licenses, string storeId)
        {
            // Only an active license counts; a matching but inactive license yields false unless
            // another entry matches and is active.
            foreach (AddOnLicenseInfo lic in licenses)
                if (lic.IsActive && MatchesStoreId(lic.SkuStoreId, storeId)) return true;
            return false;
        }

        internal static bool MapAddOnAvailability(IEnumerable<string> associatedStoreIds, string storeId)
        {
            foreach (string id in associatedStoreIds)
                if (MatchesStoreId(id, storeId)) return true;
            return false;
        }

        /// <summary>
        /// Prefix match ignoring case: with storeId "ABC123", the candidate "abc123/0010" matches,
        /// while "ABC12", null and empty candidates do not.
        /// </summary>
        private static bool MatchesStoreId(string? candidate, string storeId)
            => !string.IsNullOrEmpty(candidate) &&
               candidate!.StartsWith(storeId, StringComparison.OrdinalIgnoreCase);

        internal static string InstallScript(bool entitled)
        {
            string ent = entitled ? "true" : "false";
            return
                "(function () {\n" +
                "  if (location.hostname !== \"127.0.0.1\") return;\n" +
                "  window.__SSG_MAS__ = true;\n" +
                "  window.__SSG_MAS_PLATFORM__ = \"windows\";\n" +
                "  window.__SSG_MAS_PRO__ = " + ent + ";\n" +
                "  window.webkit = window.webkit || {};\n" +
                "  window.webkit.messageHandlers = window.webkit.messageHandlers || {};\n" +
                "  window.webkit.messageHandlers.mas = window.webkit.messageHandlers.mas || {\n" +
                "    postMessage: function (m) {\n" +
                "      window.chrome.webview.postMessage(JSON.stringify({ channel: \"mas\", body: { method: m && m.method } }));\n" +
                "    }\n" +
                "  };\n" +
                "  window.dispatchEvent(new CustomEvent(\"ssg-mas-pro-changed\"));\n" +
                "})();";
        }

        /// <summary>
        /// Returns true only for a JSON object whose channel is the string "mas" and whose
        /// body.method is a non-empty string; malformed JSON is caught and also returns false,
        /// leaving method empty.
        /// </summary>
        internal static bool TryParseMasMessage(string? json, out string method)
        {
            method = "";
            if (string.IsNullOrEmpty(json)) return false;
            try
            {
                using JsonDocument doc = JsonDocument.Parse(json!);
                JsonElement root = doc.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return false;
                if (!root.TryGetProperty("channel", out JsonElement channel) ||
                    channel.ValueKind != JsonValueKind.String ||
                    channel.GetString() != "mas")
                    return false;
                if (!root.TryGetProperty("body", out JsonElement body) ||
                    body.ValueKind != JsonValueKind.Object)
                    return false;
                if (!body.TryGetProperty("method", out JsonElement m) ||
                    m.ValueKind != JsonValueKind.String)
                    return false;
                string val = m.GetString()!;
                if (string.IsNullOrEmpty(val)) return false;
                method = val;
                return true;
            }
            catch
            {
                return false;
            }
        }

        internal static string EntitlementSidecarPath()
            => System.IO.Path.Combine(Core.Paths.DalvalinHome(), ".mas_pro");

        internal void WriteEntitlementSidecar(bool entitled)
        {
            string path = EntitlementSidecarPath();
            try
            {
                if (entitled)
                {
                    System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
                    // Writes to a temp file named with the process id and then moves it over the
                    // target, so the sidecar is replaced by a single move instead of being written
                    // in place.
                    string tmp = path + "." + Environment.ProcessId + ".tmp";
                    System.IO.File.WriteAllText(tmp, "1");
                    System.IO.File.Move(tmp, path, overwrite: true);
                }
                else if (System.IO.File.Exists(path))
                {
                    // A false entitlement deletes the file, so it is present only after a true
                    // entitlement has been applied.
                    System.IO.File.Delete(path);
                }
            }
            catch (Exception ex)
            {
                // I/O errors are only logged; ApplyEntitlement has already set the in-memory flag
                // before this write.
                Core.Logging.Log($"store: entitlement sidecar write failed: {ex}");
            }
        }

        private void ObserveRefresh()
            => Observe(RefreshEntitlementsAsync(), "licenses-changed refresh");

        private static void Observe(Task task, string label)
        {
            task.ContinueWith(
                t => Core.Logging.Log($"store: {label} failed: {t.Exception?.GetBaseException()}"),
                TaskContinuationOptions.OnlyOnFaulted);
        }

        private void RaiseStoreStateChanged()
        {
            // A throwing subscriber is logged here so it cannot abort the refresh, purchase or
            // availability check that raised the event.
            try { StoreStateChanged?.Invoke(); }
            catch (Exception ex) { Core.Logging.Log($"store: StoreStateChanged handler threw: {ex}"); }
        }
    }
}
