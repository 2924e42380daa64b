using System;
using System.Collections.Concurrent;
using System.Collections.Generic;

namespace DrabeVia.License
{
    /// <summary>
    /// Licensing state of one product, shared by all of its rf_product resources.
    /// </summary>
    public sealed class ProductRuntimeState
    {
        public string ProductSlug { get; set; } = "";
        public string ResourceName { get; set; } = "";
        public string Status { get; set; } = "pending";
        public string Message { get; set; } = "";
        public RuntimeLicenseResponse Response { get; set; }
        public string InstalledVersion { get; set; } = "0.0.0";
        public string ProtectionFormat { get; set; } = "";
        public string PrimaryPayloadPath { get; set; } = "";
        public bool MetadataValidated { get; set; }
        public DateTimeOffset LastAttemptAt { get; set; } = DateTimeOffset.MinValue;
        public DateTimeOffset NextHeartbeatAt { get; set; } = DateTimeOffset.MinValue;
        public DateTimeOffset NextUpdateCheckAt { get; set; } = DateTimeOffset.MinValue;
        public string LastUpdateNoticeVersion { get; set; } = "";

        /// <summary>
        /// Keyed by resource name, ignoring case.
        /// </summary>
        public ConcurrentDictionary<string, ProtectedResourceRuntimeState> Resources { get; } =
            new ConcurrentDictionary<string, ProtectedResourceRuntimeState>(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// One validated component resource of a product.
    /// </summary>
    public sealed class ProtectedResourceRuntimeState
    {
        public string ResourceName { get; set; } = "";
        public string InstalledVersion { get; set; } = "";
        public string ProtectionFormat { get; set; } = "";
        public string PrimaryPayloadPath { get; set; } = "";
        public bool MetadataValidated { get; set; }
    }

    /// <summary>
    /// Body of the activate and heartbeat requests.
    /// </summary>
    public sealed class RuntimeLicenseRequest
    {
        public string LicenseKey { get; set; } = "";
        public string ProductSlug { get; set; } = "";
        public string InstallationId { get; set; } = "";
        public string ServerName { get; set; } = "";
        public string InstalledVersion { get; set; } = "";
        public string RequestId { get; set; } = "";
        public long TimestampUnix { get; set; }
    }

    /// <summary>
    /// Signed answer of the licensing API. Signature covers every other field, in this order
    /// (see CryptoSupport.VerifyResponse).
    /// </summary>
    public sealed class RuntimeLicenseResponse
    {
        public bool Authorized { get; set; }
        public string Code { get; set; } = "";
        public string Message { get; set; } = "";
        public string ProductSlug { get; set; } = "";
        public string ProductName { get; set; } = "";
        public string InstallationId { get; set; } = "";
        public string RequestId { get; set; } = "";
        public long IssuedAtUnix { get; set; }
        public long ExpiresAtUnix { get; set; }
        public long GraceUntilUnix { get; set; }
        public string LatestVersion { get; set; } = "";
        public bool UpdateAvailable { get; set; }
        public string Changelog { get; set; } = "";
        public string AccountUrl { get; set; } = "";
        public int ActiveActivations { get; set; }
        public int MaximumActivations { get; set; }
        public string Signature { get; set; } = "";
    }

    /// <summary>
    /// Envelope handed to the Lua HTTP bridge with the rf-license:http:request event.
    /// </summary>
    public sealed class NativeHttpRequest
    {
        public string Id { get; set; } = "";
        public string Url { get; set; } = "";
        public string Method { get; set; } = "";
        public string Body { get; set; } = "";
        public Dictionary<string, string> Headers { get; set; } = new Dictionary<string, string>();
    }

    /// <summary>
    /// Envelope returned by the Lua HTTP bridge with the rf-license:http:response event.
    /// </summary>
    public sealed class NativeHttpResponse
    {
        public string Id { get; set; } = "";
        public int StatusCode { get; set; }
        public string Body { get; set; } = "";
        public string Error { get; set; } = "";
    }

    /// <summary>
    /// Authenticated header of a sealed payload.
    /// </summary>
    public sealed class ProtectedPayloadMetadata
    {
        public string Format { get; set; } = "";
        public string ProductSlug { get; set; } = "";
        public string Version { get; set; } = "";
    }
}
