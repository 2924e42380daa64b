/*
 * Gates protected server resources behind an online license check and hands them decrypted
 * payloads only while their product is authorized. Start events and a startup scan read each
 * resource's manifest metadata and validate it, and for the protected format also the sealed
 * primary payload through CryptoSupport. The results go into per-product and per-resource state
 * held in shared concurrent dictionaries. Authorization posts JSON through a local HTTP bridge
 * event and matches the reply by id; verified replies mark the product authorized and are cached
 * to disk, so a later network failure can fall back to signed offline grace. The tick loop drives
 * heartbeats and retries, and any integrity or license failure marks the product denied and can
 * stop its resources.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CitizenFX.Core;
using CitizenFX.Core.Native;
using Newtonsoft.Json;

namespace DrabeVia.License
{
    /// <summary>
    /// Script entry point for the licensing resource. Other resources reach it through the exports
    /// registered in the constructor, and the platform drives it through events and the Tick
    /// handler.
    /// </summary>
    public sealed class LicenseResource : BaseScript
    {
        /// <summary>
        /// Per-product switches for update notices, parsed from the rf_license_product_updates_json
        /// convar. A product missing from this map gets update checks (see ProductUpdatesEnabled).
        /// </summary>
        private readonly Dictionary<string, bool> _productUpdateOverrides;
        private readonly string _resourceName;
        /// <summary>
        /// Random GUID persisted in installation.id inside this resource, so it survives restarts.
        /// </summary>
        private readonly string _installationId;
        /// <summary>
        /// Hash built from the installation id and sv_licenseKey. It is sent as InstallationId with
        /// every request and must match in online replies and in the offline cache.
        /// </summary>
        private readonly string _serverIdentity;
        private readonly string _apiBaseUrl;
        private readonly bool _debug;
        private readonly bool _updatesEnabled;
        /// <summary>
        /// These four timings are copied from the Fixed* constants below and cannot be changed
        /// through convars.
        /// </summary>
        private readonly int _heartbeatMinutes;
        private readonly int _updateIntervalMinutes;
        private readonly int _offlineGraceHours;
        private readonly int _httpTimeoutSeconds;

        private const string FixedApiBaseUrl = "https://drabevia.example/api/v1/licenses";
        private const int FixedHttpTimeoutSeconds = 20;
        private const int FixedOfflineGraceHours = 72;
        private const int FixedHeartbeatMinutes = 30;
        private const int FixedUpdateIntervalMinutes = 360;

        /// <summary>
        /// Runtime state per normalized product slug, case-insensitive. Entries are never removed;
        /// a stopped product keeps its entry with status "stopped".
        /// </summary>
        private readonly ConcurrentDictionary<string, ProductRuntimeState> _states =
            new ConcurrentDictionary<string, ProductRuntimeState>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// One single-slot semaphore per product, so two AuthorizeAsync calls for the same product
        /// never overlap.
        /// </summary>
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _locks =
            new ConcurrentDictionary<string, SemaphoreSlim>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Outstanding bridge requests keyed by their GUID id. The response event completes the
        /// matching source, and the sender removes it in its finally block.
        /// </summary>
        private readonly ConcurrentDictionary<string, TaskCompletionSource<NativeHttpResponse>> _pendingHttp =
            new ConcurrentDictionary<string, TaskCompletionSource<NativeHttpResponse>>(StringComparer.Ordinal);

        public LicenseResource()
        {
            // Must be read first: LoadOrCreateInstallationId and the cache helpers use
            // _resourceName as the file owner.
            _resourceName = API.GetCurrentResourceName();

            _debug = GetBool("rf_license_debug", false);

            _apiBaseUrl = FixedApiBaseUrl;
            _heartbeatMinutes = FixedHeartbeatMinutes;
            _updateIntervalMinutes = FixedUpdateIntervalMinutes;
            _offlineGraceHours = FixedOfflineGraceHours;
            _httpTimeoutSeconds = FixedHttpTimeoutSeconds;

            _updatesEnabled = GetBool("rf_license_update_enabled", true);
            _productUpdateOverrides = ReadProductOverrides();
            // The installation id has to exist before the server identity, which hashes it.
            _installationId = LoadOrCreateInstallationId();
            _serverIdentity = BuildServerIdentity(_installationId);

            EventHandlers["onResourceStart"] += new Action<string>(OnResourceStart);
            EventHandlers["onResourceStop"] += new Action<string>(OnResourceStop);
            // Reply channel of the HTTP bridge. Each payload is a JSON envelope whose Id matches a
            // pending request.
            EventHandlers["rf-license:http:response"] += new Action<string>(OnNativeHttpResponse);
            // OnTick runs every frame but waits one second at its end, which paces heartbeats and
            // retries.
            Tick += OnTick;

            // Protected resources call these exports to register themselves, query status and
            // fetch decrypted payload text.
            Exports.Add("RequestAuthorization", new Action<string, string, string>(RequestAuthorization));
            Exports.Add("RequestProtectedAuthorization", new Action<string, string, string>(RequestProtectedAuthorization));
            Exports.Add("IsAuthorized", new Func<string, bool>(IsAuthorized));
            Exports.Add("GetLicenseStatus", new Func<string, string>(GetLicenseStatus));
            Exports.Add("LoadProtectedPayload", new Func<string, string, string, string>(LoadProtectedPayload));
            // Only logs the problem. Construction continues, and later crypto calls decide what
            // happens without secrets.
            if (!CryptoSupport.BuildSecretsConfigured)
            {
                PrintError("This rf-license DLL was built without a valid public verification key or payload key. Run build.ps1 before distributing it.");
            }
        }

        /// <summary>
        /// Its own start triggers the delayed full scan; any other resource that starts later is
        /// checked on its own. The bootstrap task is started without awaiting it.
        /// </summary>
        private void OnResourceStart(string resource)
        {
            if (string.Equals(resource, _resourceName, StringComparison.OrdinalIgnoreCase))
            {
                BootstrapAsync();
            }
            else
            {
                AuthorizeDiscoveredResource(resource);
            }
        }

        /// <summary>
        /// Detaches a stopping resource from every product that registered it. If it was the
        /// product's primary ResourceName, the first remaining entry found (or "") takes its place.
        /// A product left with no resources becomes "stopped" unless it is already denied. Because
        /// "stopped" is not in the skip set of BeginAuthorization, a later registration starts a
        /// fresh activation.
        /// </summary>
        private void OnResourceStop(string resource)
        {
            foreach (var stateEntry in _states)
            {
                ProtectedResourceRuntimeState resourceState;
                if (stateEntry.Value.Resources.TryRemove(resource, out resourceState))
                {
                    if (string.Equals(stateEntry.Value.ResourceName, resource, StringComparison.OrdinalIgnoreCase))
                    {
                        stateEntry.Value.ResourceName = "";
                        foreach (var remaining in stateEntry.Value.Resources) { stateEntry.Value.ResourceName = remaining.Key; break; }
                    }
                    if (stateEntry.Value.Resources.IsEmpty &&
                        !string.Equals(stateEntry.Value.Status, "denied", StringComparison.OrdinalIgnoreCase))
                    {
                        stateEntry.Value.Status = "stopped";
                    }
                }
            }
        }

        private async Task BootstrapAsync()
        {
            // Waits 750 ms before scanning, so the scan runs after this start event has returned.
            await Delay(750);
            Print("Server identity: " + Truncate(_serverIdentity, 12) + "...");
            ScanInstalledProducts();
        }

        /// <summary>
        /// Catches any protected resources that were already running when
        /// rf-license started.
        /// </summary>
        private void ScanInstalledProducts()
        {
            // Walks every resource the server knows about, skipping blank names and this resource
            // itself. AuthorizeDiscoveredResource then ignores any resource without rf_product
            // metadata.
            int count = API.GetNumResources();
            for (int resourceIndex = 0; resourceIndex < count; resourceIndex++)
            {
                string resource = API.GetResourceByFindIndex(resourceIndex);
                if (string.IsNullOrWhiteSpace(resource) ||
                    string.Equals(resource, _resourceName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                AuthorizeDiscoveredResource(resource);
            }
        }

        private void AuthorizeDiscoveredResource(string resource)
        {
            // Resources without rf_product are not licensed products and are left alone.
            string product = Metadata(resource, "rf_product");
            if (string.IsNullOrWhiteSpace(product)) { return; }
            string primaryPayload = Metadata(resource, "rf_protected_payload");
            string protectionFormat = Metadata(resource, "rf_protection_format");
            // The protected route is chosen when the format is RFP2 or when any primary payload
            // path is declared. For example, a resource that declares a payload path without a
            // format still goes through RequestProtectedAuthorization, whose validation then
            // requires RFP2.
            if (string.Equals(protectionFormat, "RFP2", StringComparison.OrdinalIgnoreCase) ||
                !string.IsNullOrWhiteSpace(primaryPayload))
            {
                RequestProtectedAuthorization(product, resource, primaryPayload);
            }
            else
            {
                RequestAuthorization(product, resource, Metadata(resource, "version"));
            }
        }

        /// <summary>
        /// Legacy registration path for resources on payload format RFP1.
        /// RFP2 resources are rejected here and must use the protected export.
        /// </summary>
        public void RequestAuthorization(string productSlug, string resourceName, string installedVersion)
        {
            // A slug that normalizes to "" is ignored silently, and no state is created for it.
            string product = NormalizeProduct(productSlug);
            if (string.IsNullOrWhiteSpace(product))
            {
                return;
            }

            // State is created before validation so that a failed check has an entry to mark as
            // denied and can stop the resource.
            var state = GetOrCreateState(product, resourceName);
            var resourceState = GetOrCreateResourceState(state, resourceName);
            string manifestVersion;
            string integrityError;
            if (!TryValidateManifestIdentity(product, resourceState.ResourceName, out manifestVersion, out integrityError))
            {
                DenyIntegrity(state, integrityError);
                return;
            }
            // RFP2 resources must register through RequestProtectedAuthorization, because this
            // route never checks the sealed payload.
            if (string.Equals(Metadata(resourceState.ResourceName, "rf_protection_format"), "RFP2", StringComparison.OrdinalIgnoreCase))
            {
                DenyIntegrity(state, "The RFP2 resource attempted to use the legacy authorization export.");
                return;
            }
            // The recorded version comes from the manifest "version" key read during validation.
            resourceState.InstalledVersion = manifestVersion;
            resourceState.ProtectionFormat = "RFP1";
            resourceState.PrimaryPayloadPath = "";
            resourceState.MetadataValidated = true;
            // The version is bound before activation, so a bundle whose parts disagree is denied
            // and never contacts the licensing API.
            if (!BindProductVersion(state, resourceState, out integrityError)) { DenyIntegrity(state, integrityError); return; }
            BeginAuthorization(state, product);
        }

        /// <summary>
        /// Validates the manifest metadata and the authenticated primary loader
        /// before authorization. A loader whose product or version binding does
        /// not match the resource metadata is rejected.
        /// </summary>
        public void RequestProtectedAuthorization(string productSlug, string resourceName, string primaryPayloadPath)
        {
            string product = NormalizeProduct(productSlug);
            if (string.IsNullOrWhiteSpace(product)) { return; }
            var state = GetOrCreateState(product, resourceName);
            var resourceState = GetOrCreateResourceState(state, resourceName);
            ProtectedPayloadMetadata metadata;
            string integrityError;
            // Checks the manifest, that the given path equals rf_protected_payload, and that the
            // payload header agrees with product and version; any mismatch denies the whole
            // product.
            if (!TryValidateProtectedResource(product, resourceState.ResourceName, primaryPayloadPath, out metadata, out integrityError))
            {
                DenyIntegrity(state, integrityError); return;
            }
            resourceState.InstalledVersion = metadata.Version;
            resourceState.ProtectionFormat = metadata.Format;
            // The stored path is normalized so that later revalidation compares it with the
            // metadata the same way.
            resourceState.PrimaryPayloadPath = NormalizeResourcePath(primaryPayloadPath);
            resourceState.MetadataValidated = true;
            if (!BindProductVersion(state, resourceState, out integrityError)) { DenyIntegrity(state, integrityError); return; }
            BeginAuthorization(state, product);
        }


        /// <summary>
        /// Returns the per-product runtime state, creating it on first use.
        /// </summary>
        private ProductRuntimeState GetOrCreateState(string product, string resourceName)
        {
            // The state is created once per slug. The primary ResourceName is set only while it is
            // still blank, so the first resource to register for a product becomes its primary.
            var state = _states.GetOrAdd(product, _ => new ProductRuntimeState { ProductSlug = product });
            if (string.IsNullOrWhiteSpace(state.ResourceName) && !string.IsNullOrWhiteSpace(resourceName))
            {
                state.ResourceName = resourceName.Trim();
            }
            return state;
        }

        /// <summary>
        /// A product can consist of several separate rf_product resources;
        /// each one gets its own entry in the product state.
        /// </summary>
        private ProtectedResourceRuntimeState GetOrCreateResourceState(ProductRuntimeState state, string resourceName)
        {
            // A blank resource name falls back to the product slug. For example, product "pack"
            // with resource "" is keyed as "pack".
            string normalizedResource = string.IsNullOrWhiteSpace(resourceName) ? state.ProductSlug : resourceName.Trim();
            if (string.IsNullOrWhiteSpace(state.ResourceName)) { state.ResourceName = normalizedResource; }
            return state.Resources.GetOrAdd(normalizedResource, _ => new ProtectedResourceRuntimeState { ResourceName = normalizedResource });
        }

        /// <summary>
        /// Returns false when this resource's version conflicts either with another already
        /// validated resource of the same product or with the product-level version. For example,
        /// if "pack_core" was validated at 1.2.0 and "pack_ui" now reports 1.3.0, the loop returns
        /// a mismatch error.
        /// </summary>
        private bool BindProductVersion(ProductRuntimeState state, ProtectedResourceRuntimeState resourceState, out string error)
        {
            foreach (var entry in state.Resources)
            {
                var existing = entry.Value;
                if (existing.MetadataValidated && !ReferenceEquals(existing, resourceState) &&
                    !string.Equals(existing.InstalledVersion, resourceState.InstalledVersion, StringComparison.OrdinalIgnoreCase))
                {
                    error = "Protected bundle version mismatch. " + existing.ResourceName + " reports '" + existing.InstalledVersion + "' while " + resourceState.ResourceName + " reports '" + resourceState.InstalledVersion + "'.";
                    return false;
                }
            }
            // The product-level version is adopted from the first validated resource, or replaced
            // while it is still "0.0.0". After that, every later resource must match it exactly,
            // ignoring case.
            if (!state.MetadataValidated || string.Equals(state.InstalledVersion, "0.0.0", StringComparison.OrdinalIgnoreCase))
            {
                state.InstalledVersion = resourceState.InstalledVersion;
                state.ProtectionFormat = resourceState.ProtectionFormat;
                state.PrimaryPayloadPath = resourceState.PrimaryPayloadPath;
                state.MetadataValidated = true;
            }
            else if (!string.Equals(state.InstalledVersion, resourceState.InstalledVersion, StringComparison.OrdinalIgnoreCase))
            {
                error = "Protected resource " + resourceState.ResourceName + " version '" + resourceState.InstalledVersion + "' does not match authorized product version '" + state.InstalledVersion + "'.";
                return false;
            }
            error = "";
            return true;
        }
        /// <summary>
        /// Starts the activation request only once per product. A product that is already
        /// authorized, in grace or pending with a recorded attempt is left alone, so the later
        /// resources of a bundle join without another activation. A fresh, denied or stopped
        /// product goes through it again.
        /// </summary>
        private void BeginAuthorization(ProductRuntimeState state, string product)
        {
            if ((state.Status == "authorized" || state.Status == "grace" || state.Status == "pending") &&
                state.LastAttemptAt != DateTimeOffset.MinValue)
            {
                return;
            }
            state.Status = "pending";
            state.Message = "Authorization pending.";
            // Runs as an initial activation. The update notice also requires both the global and
            // the per-product update switch. The task is not awaited.
            AuthorizeAsync(state, true, _updatesEnabled && ProductUpdatesEnabled(product));
        }

        public bool IsAuthorized(string productSlug)
        {
            ProductRuntimeState state;
            if (!_states.TryGetValue(NormalizeProduct(productSlug), out state))
            {
                return false;
            }
            // Offline grace counts as authorized, so payloads keep loading while the API cannot be
            // reached.
            return state.Status == "authorized" || state.Status == "grace";
        }

        public string GetLicenseStatus(string productSlug)
        {
            ProductRuntimeState state;
            if (!_states.TryGetValue(NormalizeProduct(productSlug), out state))
            {
                // Unknown products get a fixed "unknown" JSON instead of an error. Callers can
                // tell them apart from "denied".
                return JsonConvert.SerializeObject(new { status = "unknown", message = "No authorization request has been made." });
            }

            // Server-side fields fall back to ""/0/false when there is no verified Response, which
            // is the case after any denial.
            return JsonConvert.SerializeObject(new
            {
                status = state.Status,
                message = state.Message,
                product = state.ProductSlug,
                installedVersion = state.InstalledVersion,
                latestVersion = state.Response == null ? "" : state.Response.LatestVersion,
                updateAvailable = state.Response != null && state.Response.UpdateAvailable,
                active = state.Response == null ? 0 : state.Response.ActiveActivations,
                maximum = state.Response == null ? 0 : state.Response.MaximumActivations,
                protectionFormat = state.ProtectionFormat,
                metadataValidated = state.MetadataValidated,
                protectedResources = state.Resources.Count
            });
        }

        /// <summary>
        /// Returns the decrypted payload only when the product is authorized and
        /// the requesting resource is registered and passes integrity validation.
        /// </summary>
        public string LoadProtectedPayload(string productSlug, string resourceName, string relativePath)
        {
            // The checks run in order: product authorized, arguments present, resource registered,
            // resource integrity, then the payload header. Each failure returns "" and never
            // throws to the caller.
            string product = NormalizeProduct(productSlug);
            ProductRuntimeState state;
            if (!_states.TryGetValue(product, out state) || !IsAuthorized(product))
            {
                PrintError("Blocked protected payload for " + product + ": the product is not authorized.");
                return "";
            }
            if (string.IsNullOrWhiteSpace(resourceName) || string.IsNullOrWhiteSpace(relativePath))
            {
                return "";
            }
            ProtectedResourceRuntimeState resourceState;
            // The name is trimmed the same way GetOrCreateResourceState trimmed it at
            // registration.
            if (!state.Resources.TryGetValue(resourceName.Trim(), out resourceState))
            {
                PrintError("Blocked protected payload for " + product + ": resource '" + resourceName + "' has not registered a validated protected component.");
                return "";
            }
            string integrityError;
            // Metadata is checked again on every load. A failure here denies the product and stops
            // all of its resources, not only this load.
            if (!ValidateResourceIntegrity(state, resourceState, out integrityError))
            {
                DenyIntegrity(state, integrityError);
                return "";
            }
            try
            {
                string sealedPayload = API.LoadResourceFile(resourceState.ResourceName, NormalizeResourcePath(relativePath));
                if (string.IsNullOrWhiteSpace(sealedPayload))
                {
                    throw new InvalidOperationException("Protected payload not found: " + resourceState.ResourceName + "/" + relativePath);
                }
                // The header decides the format binding. An RFP2 payload needs an RFP2 resource
                // with the same version. A non-RFP2 payload is refused for an RFP2 resource. An
                // RFP1 resource may load a non-RFP2 payload.
                ProtectedPayloadMetadata payloadMetadata = CryptoSupport.InspectPayload(product, sealedPayload);
                if (string.Equals(payloadMetadata.Format, "RFP2", StringComparison.OrdinalIgnoreCase))
                {
                    if (!string.Equals(resourceState.ProtectionFormat, "RFP2", StringComparison.OrdinalIgnoreCase) ||
                        !string.Equals(payloadMetadata.Version, resourceState.InstalledVersion, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new System.Security.Cryptography.CryptographicException("Protected payload runtime binding failed.");
                    }
                }
                else if (string.Equals(resourceState.ProtectionFormat, "RFP2", StringComparison.OrdinalIgnoreCase))
                {
                    throw new System.Security.Cryptography.CryptographicException("An RFP2 resource attempted to load a legacy payload.");
                }
                // Decryption is bound to the product and the registered version, not to the
                // version in the payload header.
                return CryptoSupport.DecryptPayload(product, resourceState.InstalledVersion, sealedPayload);
            }
            catch (Exception exception)
            {
                PrintError("Could not load protected payload for " + product + "/" + resourceState.ResourceName + ": " + exception.Message);
                return "";
            }
        }

        private bool ValidateStateIntegrity(ProductRuntimeState state, out string error)
        {
            // A product with no registered resources fails, so a fully stopped bundle cannot pass
            // integrity before a heartbeat. Checking stops at the first resource that fails.
            if (state.Resources.IsEmpty) { error = "No protected resource is registered for this product."; return false; }
            foreach (var entry in state.Resources)
            {
                if (!ValidateResourceIntegrity(state, entry.Value, out error)) { return false; }
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Re-reads the manifest metadata and, for RFP2 resources, revalidates the
        /// protected header, so version or metadata changes after authorization
        /// are detected during heartbeats and payload loads.
        /// </summary>
        private bool ValidateResourceIntegrity(ProductRuntimeState state, ProtectedResourceRuntimeState resourceState, out string error)
        {
            string manifestVersion;
            // The manifest identity must still hold for every format, including
            // rf_requires_license.
            if (!TryValidateManifestIdentity(state.ProductSlug, resourceState.ResourceName, out manifestVersion, out error))
            {
                return false;
            }
            // RFP2 resources are pinned to their authenticated payload header. RFP1 resources are
            // pinned to the manifest "version" they registered with.
            if (string.Equals(resourceState.ProtectionFormat, "RFP2", StringComparison.OrdinalIgnoreCase))
            {
                ProtectedPayloadMetadata metadata;
                if (!TryValidateProtectedResource(state.ProductSlug, resourceState.ResourceName, resourceState.PrimaryPayloadPath, out metadata, out error))
                {
                    return false;
                }
                if (!string.Equals(metadata.Version, resourceState.InstalledVersion, StringComparison.OrdinalIgnoreCase))
                {
                    error = "The authenticated payload version changed after authorization.";
                    return false;
                }
            }
            else if (!string.Equals(manifestVersion, resourceState.InstalledVersion, StringComparison.OrdinalIgnoreCase))
            {
                error = "The product version metadata changed after authorization.";
                return false;
            }
            // The resource version must also equal the product version. For example, a part still
            // at 1.2.0 fails once the product is bound to 1.3.0.
            if (!string.Equals(resourceState.InstalledVersion, state.InstalledVersion, StringComparison.OrdinalIgnoreCase))
            {
                error = "Protected bundle component " + resourceState.ResourceName + " does not match the authorized product version.";
                return false;
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Requires three things: rf_product that normalizes to the expected slug,
        /// rf_requires_license equal to "yes" in any case, and a non-blank trimmed "version".
        /// manifestVersion stays "" on every failure.
        /// </summary>
        private bool TryValidateManifestIdentity(string expectedProduct, string resourceName, out string manifestVersion, out string error)
        {
            manifestVersion = "";
            if (string.IsNullOrWhiteSpace(resourceName)) { error = "The protected resource name is missing."; return false; }
            if (!string.Equals(NormalizeProduct(Metadata(resourceName, "rf_product")), expectedProduct, StringComparison.OrdinalIgnoreCase))
            {
                error = "Expected rf_product '" + expectedProduct + "', but the resource metadata is missing or different.";
                return false;
            }
            if (!string.Equals(Metadata(resourceName, "rf_requires_license"), "yes", StringComparison.OrdinalIgnoreCase))
            {
                error = "Expected rf_requires_license 'yes'. Protected licensing metadata was modified.";
                return false;
            }
            manifestVersion = Metadata(resourceName, "version").Trim();
            if (string.IsNullOrWhiteSpace(manifestVersion)) { error = "The product version metadata is missing."; return false; }
            error = "";
            return true;
        }

        /// <summary>
        /// Validates the primary payload named by rf_protected_payload against the
        /// resource's product, format and version metadata.
        /// </summary>
        private bool TryValidateProtectedResource(string expectedProduct, string resourceName, string primaryPayloadPath, out ProtectedPayloadMetadata metadata, out string error)
        {
            // Cheap manifest checks run before the file is loaded and inspected. Every early
            // return leaves metadata as an empty instance.
            metadata = new ProtectedPayloadMetadata();
            string manifestVersion;
            if (!TryValidateManifestIdentity(expectedProduct, resourceName, out manifestVersion, out error)) { return false; }
            string normalizedPath = NormalizeResourcePath(primaryPayloadPath);
            // Blank paths and any path containing ".." are rejected before the file is read.
            if (string.IsNullOrWhiteSpace(normalizedPath) || normalizedPath.Contains(".."))
            {
                error = "The protected primary payload path is missing or invalid."; return false;
            }
            // The declared rf_protected_payload must name the same file as the caller's path once
            // both are normalized, ignoring case.
            if (!string.Equals(NormalizeResourcePath(Metadata(resourceName, "rf_protected_payload")), normalizedPath, StringComparison.OrdinalIgnoreCase))
            {
                error = "The rf_protected_payload metadata does not match the authenticated loader."; return false;
            }
            if (!string.Equals(Metadata(resourceName, "rf_protection_format"), "RFP2", StringComparison.OrdinalIgnoreCase))
            {
                error = "Expected rf_protection_format 'RFP2'."; return false;
            }
            string protectedVersion = Metadata(resourceName, "rf_protected_version").Trim();
            if (string.IsNullOrWhiteSpace(protectedVersion)) { error = "The rf_protected_version metadata is missing."; return false; }
            // The file comes from the resource being validated, not from this licensing resource.
            string sealedPayload = API.LoadResourceFile(resourceName, normalizedPath);
            if (string.IsNullOrWhiteSpace(sealedPayload)) { error = "The authenticated primary payload was not found: " + normalizedPath; return false; }
            // Any exception from header inspection becomes an error message and a false result.
            try { metadata = CryptoSupport.InspectPayload(expectedProduct, sealedPayload); }
            catch (Exception exception) { error = "The authenticated primary payload was rejected: " + exception.Message; return false; }
            if (!string.Equals(metadata.Format, "RFP2", StringComparison.OrdinalIgnoreCase)) { error = "The primary payload is not in the required RFP2 format."; return false; }
            if (!string.Equals(metadata.ProductSlug, expectedProduct, StringComparison.OrdinalIgnoreCase)) { error = "The payload product binding does not match rf_product."; return false; }
            // Three versions must agree: header, manifest "version" and rf_protected_version. For
            // example, 2.0.1/2.0.1/2.0.1 passes, while 2.0.1/2.0.2/2.0.1 fails with the header
            // version in the message.
            if (!string.Equals(metadata.Version, manifestVersion, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(metadata.Version, protectedVersion, StringComparison.OrdinalIgnoreCase))
            {
                error = "Version metadata was modified. Authenticated payload version is '" + metadata.Version + "'."; return false;
            }
            error = "";
            return true;
        }

        /// <summary>
        /// Unlike Deny, this always logs an error and always tries to stop the product's resources,
        /// whatever the previous status was. The cleared Response makes status queries report zero
        /// activations.
        /// </summary>
        private void DenyIntegrity(ProductRuntimeState state, string message)
        {
            state.Status = "denied";
            state.Message = "Protected licensing metadata is missing or invalid: " + message;
            state.Response = null;
            PrintError(state.ProductSlug + " integrity check failed: " + message);
            StopProductResources(state, "its protected RF Gaming Assets licensing metadata was modified");
        }

        /// <summary>
        /// Stops each registered resource and then the primary ResourceName, but only those whose
        /// state is "started". The set makes sure no name is stopped twice when the primary is also
        /// in the map.
        /// </summary>
        private void StopProductResources(ProductRuntimeState state, string reason)
        {
            var stopped = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in state.Resources)
            {
                string resource = entry.Value.ResourceName;
                if (!string.IsNullOrWhiteSpace(resource) && stopped.Add(resource) &&
                    string.Equals(API.GetResourceState(resource), "started", StringComparison.OrdinalIgnoreCase))
                {
                    PrintError("Stopping " + resource + " because " + reason + ".");
                    API.StopResource(resource);
                }
            }
            if (!string.IsNullOrWhiteSpace(state.ResourceName) && stopped.Add(state.ResourceName) &&
                string.Equals(API.GetResourceState(state.ResourceName), "started", StringComparison.OrdinalIgnoreCase))
            {
                PrintError("Stopping " + state.ResourceName + " because " + reason + ".");
                API.StopResource(state.ResourceName);
            }
        }

        /// <summary>
        /// Trims the path, turns backslashes into slashes and drops leading slashes. For example, "
        /// \\client\\main.lua" becomes "client/main.lua".
        /// </summary>
        private static string NormalizeResourcePath(string value)
        {
            return (value ?? "").Trim().Replace('\\', '/').TrimStart('/');
        }

        private async Task OnTick()
        {
            DateTimeOffset now = DateTimeOffset.UtcNow;
            foreach (var entry in _states)
            {
                ProductRuntimeState state = entry.Value;
                // Denied and pending products are retried five minutes after their last attempt,
                // using the heartbeat endpoint and without an update check. A product denied
                // before any attempt keeps LastAttemptAt at MinValue, so it is never retried here
                // and needs a new registration.
                if (state.Status == "denied" || state.Status == "pending")
                {
                    // Five-minute backoff between retries of denied or pending products.
                    if (state.LastAttemptAt != DateTimeOffset.MinValue &&
                        state.LastAttemptAt.AddMinutes(5) <= now)
                    {
                        AuthorizeAsync(state, false, false);
                    }
                    continue;
                }
                // Statuses such as "stopped" get no heartbeat at all.
                if (state.Status != "authorized" && state.Status != "grace")
                {
                    continue;
                }
                if (state.NextHeartbeatAt > now)
                {
                    continue;
                }

                // The update notice runs only when both switches allow it and the update interval
                // has passed. For example, with a 360-minute interval most heartbeats skip it.
                bool productUpdateCheck = _updatesEnabled && ProductUpdatesEnabled(state.ProductSlug) && state.NextUpdateCheckAt <= now;
                AuthorizeAsync(state, false, productUpdateCheck);
                // The next heartbeat is set at once, without waiting for the unawaited request, so
                // the following ticks do not fire it again. A successful reply or offline grace
                // replaces this value later.
                state.NextHeartbeatAt = now.AddMinutes(_heartbeatMinutes);
                if (productUpdateCheck)
                {
                    state.NextUpdateCheckAt = now.AddMinutes(_updateIntervalMinutes);
                }
            }
            // Pauses this handler for one second between passes over all products.
            await Delay(1000);
        }

        private async Task AuthorizeAsync(ProductRuntimeState state, bool initial, bool checkUpdates)
        {
            // Tries the lock without waiting. If another attempt for the product holds it, this
            // call returns immediately and does nothing.
            var gate = _locks.GetOrAdd(state.ProductSlug, _ => new SemaphoreSlim(1, 1));
            if (!await gate.WaitAsync(0))
            {
                return; // A validation attempt is already in progress.
            }

            // The earlier status is captured only to decide whether success is logged as an
            // authorization or as a debug heartbeat.
            var previousStatus = state.Status;
            try
            {
                string integrityError;
                // Integrity is checked before LastAttemptAt is set, so an integrity denial here
                // does not start the five-minute retry timer.
                if (!ValidateStateIntegrity(state, out integrityError))
                {
                    DenyIntegrity(state, integrityError);
                    return;
                }
                state.LastAttemptAt = DateTimeOffset.UtcNow;

                // The key convar name comes from the slug with '-' and '.' turned into '_'. For
                // example, "my-pack.v2" reads rf_license_my_pack_v2.
                string convarName = "rf_license_" + state.ProductSlug.Replace('-', '_').Replace('.', '_');
                string key = API.GetConvar(convarName, "").Trim();
                if (string.IsNullOrWhiteSpace(key))
                {
                    Deny(state, "Missing server convar: set " + convarName + " \"RFGA-...\"");
                    return;
                }
                // Every request carries a fresh RequestId, and VerifyOnlineResponse requires the
                // reply to echo it back.
                RuntimeLicenseRequest request = new RuntimeLicenseRequest
                {
                    LicenseKey = key,
                    ProductSlug = state.ProductSlug,
                    InstallationId = _serverIdentity,
                    ServerName = Truncate(API.GetConvar("sv_hostname", "FiveM Server"), 255),
                    InstalledVersion = state.InstalledVersion,
                    RequestId = Guid.NewGuid().ToString("N"),
                    TimestampUnix = DateTimeOffset.UtcNow.ToUnixTimeSeconds()
                };

                // The first request after registration activates; every later one, including
                // retries of pending or denied products, is a heartbeat.
                string endpoint = initial ? "activate" : "heartbeat";
                string json = JsonConvert.SerializeObject(request);
                NativeHttpResponse nativeResponse = await PostJsonWithNativeHttpAsync(_apiBaseUrl + "/" + endpoint, json);
                // An empty body or a null deserialized reply throws, so the catch block below
                // treats it like a network failure and tries offline grace.
                if (string.IsNullOrWhiteSpace(nativeResponse.Body))
                {
                    string bodyFailure = !string.IsNullOrWhiteSpace(nativeResponse.Error) ? nativeResponse.Error : "No response body was returned.";
                    throw new InvalidOperationException(string.Format("Licensing HTTP request failed with status {0}: {1}", nativeResponse.StatusCode, bodyFailure));
                }
                RuntimeLicenseResponse response = JsonConvert.DeserializeObject<RuntimeLicenseResponse>(nativeResponse.Body);
                if (response == null)
                {
                    throw new InvalidOperationException(string.Format("The licensing API returned an unreadable response (HTTP {0}).", nativeResponse.StatusCode));
                }
                // Awaits BaseScript's zero-length Delay before checking the reply and writing to
                // shared state.
                await Delay(0);

                // A reply that fails verification is denied directly and does not fall back to
                // offline grace, because nothing is thrown.
                if (!VerifyOnlineResponse(response, request))
                {
                    Deny(state, "The licensing response failed cryptographic verification. The installed rf-license public key does not match the RF Gaming Assets licensing service, or the response was modified. Update rf-license before starting this product.");
                    return;
                }
                // An explicit refusal also overwrites the cache with "", so a later outage cannot
                // revive the product through offline grace.
                if (!response.Authorized)
                {
                    Deny(state, !string.IsNullOrWhiteSpace(response.Message) ? response.Message : response.Code);
                    SaveCache(state.ProductSlug, "");
                    return;
                }

                state.Status = "authorized";
                state.Message = response.Message;
                state.Response = response;
                state.NextHeartbeatAt = DateTimeOffset.UtcNow.AddMinutes(_heartbeatMinutes);
                state.NextUpdateCheckAt = DateTimeOffset.UtcNow.AddMinutes(_updateIntervalMinutes);

                // The whole verified reply, signature included, is cached. TryUseOfflineGrace
                // verifies it again before trusting it.
                SaveCache(state.ProductSlug, JsonConvert.SerializeObject(response));

                // Activations and changes to "authorized" are logged at info level; routine
                // heartbeats only in debug mode.
                if (initial || !string.Equals(previousStatus, "authorized", StringComparison.OrdinalIgnoreCase))
                {
                    Print(DisplayName(response, state) + " authorized. " +
                          "Activations: " + response.ActiveActivations + "/" + response.MaximumActivations + ".");
                }
                else
                {
                    DebugPrint(DisplayName(response, state) + " heartbeat passed. " +
                               "Activations: " + response.ActiveActivations + "/" + response.MaximumActivations + ".");
                }

                if (checkUpdates)
                {
                    PrintUpdateState(state, response);
                }
            }
            catch (Exception exception)
            {
                DebugPrint("Online authorization failed for " + state.ProductSlug + " at " + _apiBaseUrl + ": " + FormatException(exception));
                if (!TryUseOfflineGrace(state))
                {
                    Deny(state, "RF licensing could not be reached and no valid offline grace token is available.");
                }
            }
            finally
            {
                // Always released, including after the early returns inside the try block.
                gate.Release();
            }
        }

        /// <summary>
        /// Sends the request as a JSON envelope through the native http_request
        /// bridge event and waits for the one correlated response, or times out.
        /// </summary>
        private async Task<NativeHttpResponse> PostJsonWithNativeHttpAsync(string url, string body)
        {
            string bridgeRequestId = Guid.NewGuid().ToString("N");
            // RunContinuationsAsynchronously keeps TrySetResult in the response handler from
            // running the awaiting code inline inside that event callback.
            var completion = new TaskCompletionSource<NativeHttpResponse>(TaskCreationOptions.RunContinuationsAsynchronously);
            if (!_pendingHttp.TryAdd(bridgeRequestId, completion))
            {
                throw new InvalidOperationException("Could not register the native HTTP request.");
            }

            try
            {
                NativeHttpRequest request = new NativeHttpRequest
                {
                    Id = bridgeRequestId,
                    Url = url,
                    Method = "POST",
                    Body = body ?? "",
                    Headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
                    {
                        { "Content-Type", "application/json" },
                        { "Accept", "application/json" },
                        { "User-Agent", "RF-License/1.2.0 FiveM" }
                    }
                };
                // The request goes out as a local event. The reply is expected on
                // rf-license:http:response carrying the same Id.
                BaseScript.TriggerEvent("rf-license:http:request", JsonConvert.SerializeObject(request));

                Task timeout = Delay(_httpTimeoutSeconds * 1000);
                // Races the reply against a delay of _httpTimeoutSeconds (20 s) and throws a
                // TimeoutException if the delay finishes first.
                Task completed = await Task.WhenAny(completion.Task, timeout);
                if (!ReferenceEquals(completed, completion.Task))
                {
                    throw new TimeoutException(string.Format("Native FiveM HTTP request timed out after {0} seconds.", _httpTimeoutSeconds));
                }
                return await completion.Task;
            }
            finally
            {
                // The id is removed on every exit, so a reply that arrives after a timeout finds
                // no entry and is dropped.
                TaskCompletionSource<NativeHttpResponse> removed;
                _pendingHttp.TryRemove(bridgeRequestId, out removed);
            }
        }

        private void OnNativeHttpResponse(string responseJson)
        {
            try
            {
                NativeHttpResponse response = JsonConvert.DeserializeObject<NativeHttpResponse>(responseJson);
                // Envelopes without an Id cannot be matched to a request and are only logged in
                // debug mode.
                if (response == null || string.IsNullOrWhiteSpace(response.Id))
                {
                    DebugPrint("Native HTTP bridge returned an unreadable response envelope.");
                    return;
                }
                TaskCompletionSource<NativeHttpResponse> completion;
                // TryRemove makes sure only one reply completes a request, even if the same Id
                // arrives twice.
                if (_pendingHttp.TryRemove(response.Id, out completion))
                {
                    completion.TrySetResult(response);
                }
            }
            catch (Exception exception)
            {
                DebugPrint("Native HTTP bridge response could not be parsed: " + exception.Message);
            }
        }

        /// <summary>
        /// Checks the signature first, then the product (ignoring case), then the installation
        /// identity and request id (exact), then a 300-second clock tolerance.
        /// </summary>
        private bool VerifyOnlineResponse(RuntimeLicenseResponse response, RuntimeLicenseRequest request)
        {
            if (!CryptoSupport.VerifyResponse(response))
            {
                return false;
            }
            if (!string.Equals(response.ProductSlug, request.ProductSlug, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            if (!string.Equals(response.InstallationId, request.InstallationId, StringComparison.Ordinal))
            {
                return false;
            }
            if (!string.Equals(response.RequestId, request.RequestId, StringComparison.Ordinal))
            {
                return false;
            }
            long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            // For example, with now = 1000: IssuedAtUnix 1300 passes but 1301 fails, and
            // ExpiresAtUnix 700 passes but 699 fails.
            if (response.IssuedAtUnix > now + 300 || response.ExpiresAtUnix < now - 300)
            {
                return false;
            }
            return true;
        }

        private bool TryUseOfflineGrace(ProductRuntimeState state)
        {
            try
            {
                // Reads the cache written by SaveCache. An empty file, including one cleared after
                // a refusal, means no grace.
                string text = API.LoadResourceFile(_resourceName, CacheFile(state.ProductSlug));
                if (string.IsNullOrWhiteSpace(text))
                {
                    return false;
                }
                RuntimeLicenseResponse cached = JsonConvert.DeserializeObject<RuntimeLicenseResponse>(text);
                // The cached reply must say authorized and pass the same signature check as online
                // replies, and must match this product and server identity.
                if (cached == null || !cached.Authorized || !CryptoSupport.VerifyResponse(cached))
                {
                    return false;
                }
                if (!string.Equals(cached.ProductSlug, state.ProductSlug, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                if (!string.Equals(cached.InstallationId, _serverIdentity, StringComparison.Ordinal))
                {
                    return false;
                }

                // Grace ends at the earlier of the signed GraceUntil and the issue time plus
                // _offlineGraceHours. For example, issued at T with grace until T+100h gives an
                // expiry of T+72h.
                DateTimeOffset cachedGrace = DateTimeOffset.FromUnixTimeSeconds(cached.GraceUntilUnix);
                DateTimeOffset hardExpiry = DateTimeOffset.FromUnixTimeSeconds(cached.IssuedAtUnix)
                    .AddHours(_offlineGraceHours);
                DateTimeOffset expiry = cachedGrace < hardExpiry ? cachedGrace : hardExpiry;
                if (DateTimeOffset.UtcNow > expiry)
                {
                    return false;
                }

                bool wasGrace = string.Equals(state.Status, "grace", StringComparison.OrdinalIgnoreCase);
                state.Status = "grace";
                state.Message = "Authorized from signed offline cache until " + expiry.ToString("O") + ".";
                state.Response = cached;
                // Min(10, 30) gives 10 minutes, so online licensing is retried sooner while in
                // grace than during normal heartbeats.
                state.NextHeartbeatAt = DateTimeOffset.UtcNow.AddMinutes(Math.Min(10, _heartbeatMinutes));

                // The info message is printed only when grace begins; staying in grace is only
                // logged in debug mode.
                if (!wasGrace)
                {
                    Print(DisplayName(cached, state) + " is using offline grace. Online licensing will retry automatically.");
                }
                else
                {
                    DebugPrint(DisplayName(cached, state) + " remains within signed offline grace.");
                }
                return true;
            }
            catch (Exception exception)
            {
                DebugPrint("Offline cache rejected: " + exception.Message);
                return false;
            }
        }

        private void PrintUpdateState(ProductRuntimeState state, RuntimeLicenseResponse response)
        {
            // Returns at once when either the global or the per-product update switch is off.
            if (!_updatesEnabled || !ProductUpdatesEnabled(state.ProductSlug))
            {
                return;
            }

            if (response.UpdateAvailable)
            {
                // Each LatestVersion is announced once per product. LastUpdateNoticeVersion
                // suppresses repeats on later heartbeats.
                if (string.Equals(state.LastUpdateNoticeVersion, response.LatestVersion, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
                state.LastUpdateNoticeVersion = response.LatestVersion;
                Print("Update available for " + DisplayName(response, state) +
                      ": " + state.InstalledVersion + " -> " + response.LatestVersion);
                if (!string.IsNullOrWhiteSpace(response.Changelog))
                {
                    // Line breaks are flattened into " | " and the text is cut to 500 characters
                    // so the changelog fits on one console line.
                    Print("Changelog: " + Truncate(response.Changelog.Replace("\r", " ").Replace("\n", " | "), 500));
                }
                Print("Download updates from: " + response.AccountUrl);
            }
        }

        /// <summary>
        /// Logs an error only when the status or message actually changes, so repeated retries with
        /// the same failure stay quiet. Resources are stopped only when the product was authorized
        /// or in grace; a product still pending is denied without stopping anything.
        /// </summary>
        private void Deny(ProductRuntimeState state, string message)
        {
            bool wasAuthorized = state.Status == "authorized" || state.Status == "grace";
            bool unchanged = state.Status == "denied" && string.Equals(state.Message, message, StringComparison.Ordinal);
            state.Status = "denied";
            state.Message = message;
            state.Response = null;
            if (!unchanged)
            {
                PrintError(state.ProductSlug + " denied: " + message);
            }
            else
            {
                DebugPrint(state.ProductSlug + " remains denied: " + message);
            }

            if (wasAuthorized)
            {
                StopProductResources(state, "its RF Gaming Assets license is no longer authorized");
            }
        }

        /// <summary>
        /// The identity hashes the installation id, and sv_licenseKey when it can be read. A change
        /// to either gives a new identity, and older cached replies no longer match it.
        /// </summary>
        private string BuildServerIdentity(string installationId)
        {
            string serverKey = API.GetConvar("sv_licenseKey", "");
            if (string.IsNullOrWhiteSpace(serverKey))
            {
                DebugPrint("sv_licenseKey was not readable. Activation identity will use the local installation ID only.");
                return CryptoSupport.HashText("rf-license|" + installationId);
            }
            return CryptoSupport.HashText("rf-license|" + installationId + "|" + serverKey.Trim());
        }

        /// <summary>
        /// Reuses a stored id only if it parses as a GUID. Otherwise a new one is written, so a
        /// corrupt file is replaced rather than kept.
        /// </summary>
        private string LoadOrCreateInstallationId()
        {
            string existing = API.LoadResourceFile(_resourceName, "installation.id");
            Guid parsed;
            if (!string.IsNullOrWhiteSpace(existing) && Guid.TryParse(existing.Trim(), out parsed))
            {
                // Written back in "D" format, so the same GUID always gives the same string and
                // therefore the same identity hash.
                return parsed.ToString("D");
            }
            string generated = Guid.NewGuid().ToString("D");
            API.SaveResourceFile(_resourceName, "installation.id", generated, Encoding.UTF8.GetByteCount(generated));
            return generated;
        }

        private void SaveCache(string product, string text)
        {
            // The byte count passed is the UTF-8 length of the text, and an empty string truncates
            // the cache.
            API.SaveResourceFile(_resourceName, CacheFile(product), text ?? "", Encoding.UTF8.GetByteCount(text ?? ""));
        }

        private static string CacheFile(string product)
        {
            // The slug is normalized again, so the name only holds safe characters. For example,
            // "My Pack" becomes "cache-mypack.json".
            return "cache-" + NormalizeProduct(product) + ".json";
        }

        private bool ProductUpdatesEnabled(string product)
        {
            bool value;
            // A missing entry means enabled; only an explicit false turns a product off.
            return !_productUpdateOverrides.TryGetValue(product, out value) || value;
        }

        private Dictionary<string, bool> ReadProductOverrides()
        {
            try
            {
                // A literal JSON null gives the empty fallback. Malformed JSON is caught below and
                // also gives an empty map.
                return JsonConvert.DeserializeObject<Dictionary<string, bool>>(
                    API.GetConvar("rf_license_product_updates_json", "{}")) ?? new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            }
            catch
            {
                return new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
            }
        }

        private static string Metadata(string resource, string key)
        {
            try
            {
                // Reads the first value (index 0) of the key. Nulls and native exceptions both
                // become "".
                return API.GetResourceMetadata(resource, key, 0) ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Trims, lowercases and keeps only a–z, 0–9, '-', '_' and '.'. For example, " My Pack!v2 "
        /// becomes "mypackv2", and input made only of other characters gives "".
        /// </summary>
        private static string NormalizeProduct(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return "";
            }
            StringBuilder builder = new StringBuilder();
            string lower = value.Trim().ToLowerInvariant();
            for (int index = 0; index < lower.Length; index++)
            {
                char ch = lower[index];
                if ((ch >= 'a' && ch <= 'z') || (ch >= '0' && ch <= '9') || ch == '-' || ch == '_' || ch == '.')
                {
                    builder.Append(ch);
                }
            }
            return builder.ToString();
        }

        /// <summary>
        /// Joins up to eight exceptions of the inner chain as "Type: message --&gt; Type: message".
        /// </summary>
        private static string FormatException(Exception exception)
        {
            StringBuilder builder = new StringBuilder();
            Exception current = exception;
            int depth = 0;
            while (current != null && depth < 8)
            {
                if (depth > 0)
                {
                    builder.Append(" --> ");
                }
                builder.Append(current.GetType().FullName);
                builder.Append(": ");
                builder.Append(current.Message);
                current = current.InnerException;
                depth++;
            }

            return builder.ToString();
        }

        private static string DisplayName(RuntimeLicenseResponse response, ProductRuntimeState state)
        {
            // Prefers the product name from the server reply and falls back to the slug.
            if (!string.IsNullOrWhiteSpace(response.ProductName))
            {
                return response.ProductName;
            }
            return state.ProductSlug;
        }

        private static string Truncate(string value, int maximum)
        {
            // Null gives "". For example, a 20-character identity cut to 12 keeps its first 12
            // characters.
            if (!string.IsNullOrEmpty(value) && value.Length > maximum)
            {
                return value.Substring(0, maximum);
            }
            return value ?? "";
        }

        /// <summary>
        /// Returns minimum or maximum when value is outside the range. For example, Clamp(90, 1,
        /// 60) is 60.
        /// </summary>
        private static int Clamp(int value, int minimum, int maximum)
        {
            if (value < minimum) return minimum;
            if (value > maximum) return maximum;
            return value;
        }

        private static bool GetBool(string name, bool fallback)
        {
            bool value;
            // Parses with bool.TryParse, so "true"/"false" in any case are accepted, and any other
            // value such as "1" gives the fallback.
            if (!bool.TryParse(API.GetConvar(name, fallback ? "true" : "false"), out value))
            {
                return fallback;
            }
            return value;
        }

        private void Print(string message)
        {
            Debug.WriteLine("[RF Gaming Assets] " + message);
        }

        private void PrintError(string message)
        {
            Debug.WriteLine("[RF Gaming Assets] ERROR: " + message);
        }

        private void DebugPrint(string message)
        {
            // Only writes when the rf_license_debug convar was "true" at construction.
            if (_debug)
            {
                Debug.WriteLine("[RF Gaming Assets] DEBUG: " + message);
            }
        }
    }
}
