namespace Common.Constants;

public static class SystemConfiguration
{
    // Manifest and Update Configuration
    public const string MANIFEST_UPDATE_URL = "https://update.vendor.example/manifest.json";
    public const string UPDATE_PACKAGE_BASE_URL = "https://update.vendor.example";
    
    // API Configuration
    public const string CANONICAL_API_BASE_URL = "https://api.vendor.example";
    public const string CANONICAL_API_HEALTHZ = "https://api.vendor.example/healthz";
    public const string FALLBACK_API_BASE_URL = "https://links.vendor.example/api";
    public const string FALLBACK_API_HEALTHZ = "https://links.vendor.example/api/healthz";
    public const string COMPANY_WEBSITE = "https://console.vendor.example";
    public const string COMPANY_USER_AGENT = "Vendor-Security-Tool/2.0 (+https://console.vendor.example)";
    public const string MSFT_CONNECTIVITY_TEST_URL = "http://www.msftconnecttest.com";

    // External service endpoints — single source of truth for all vulnerability scanner code.
    public const string PAYPAL_IPN_VERIFICATION_URL = "https://ipnpb.paypal.com/cgi-bin/webscr";
    public const string NVD_CPE_JSON_ZIP_URL = "https://nvd.nist.gov/feeds/json/cpe/2.0/nvdcpe-2.0.zip";
    public const string NVD_CPE_META_URL = "https://nvd.nist.gov/feeds/json/cpe/2.0/nvdcpe-2.0.meta";
    public const string TIIUAE_CPE_CSV_URL = "https://raw.githubusercontent.com/tiiuae/cpedict/refs/heads/main/data/cpes.csv";
    public const string MSRC_PRODUCTS_JSON_URL = "https://raw.githubusercontent.com/vendor-org/vendor-org.github.io/main/diag/cvrf_products.json";
    public const string CPE_MAPPING_JSON_URL = "https://raw.githubusercontent.com/vendor-org/vendor-org.github.io/main/diag/cpe-mapping.json";
    
    // Client-Side Timing Configuration
    public const int MANIFEST_UPDATE_CHECK_INITIAL_DELAY_MINUTES = 5;
    public const int MANIFEST_UPDATE_CHECK_INTERVAL_MINUTES = 20;
    public const int MANIFEST_UPDATE_RETRY_DELAY_MINUTES = 10;
    
    // Telemetry and data posting
    public const int TELEMETRY_UPLOAD_INTERVAL_MINUTES = 5; // every 5 minutes
    // Client telemetry orchestrator polling cadence and retry
    public const int TELEMETRY_ORCHESTRATOR_CHECK_INTERVAL_SECONDS = 30;
    public const int TELEMETRY_ORCHESTRATOR_RETRY_DELAY_MINUTES = 1;
    // Audit/performance query lookback window when building payloads
    public const int TELEMETRY_QUERY_LOOKBACK_MINUTES = 10;
    public const int HEARTBEAT_INTERVAL_MINUTES = 5; // every 5 minutes
    public const int HEARTBEAT_DEVICE_DELETED_INTERVAL_HOURS = 24; // device deleted poll
    public const int PERFORMANCE_AGGREGATION_INTERVAL_HOURS = 1;
    public const int PERFORMANCE_AGGREGATION_STARTUP_DELAY_MINUTES = 1;
    /// <summary>TTL for server response cache entries (page data to avoid re-querying NAS between page navigations).</summary>
    public const int RESPONSE_CACHE_TTL_MINUTES = 5;
    /// <summary>Background cleanup interval for expired response cache entries.</summary>
    public const int RESPONSE_CACHE_CLEANUP_INTERVAL_MINUTES = 2;
    
    // Network and retry configuration
    public const int HTTP_CLIENT_TIMEOUT_MINUTES = 10;
    public const int HTTP_NO_REDIRECT_TIMEOUT_SECONDS = 15;
    public const int LICENSE_VALIDATION_TIMEOUT_SECONDS = 30;
    
    // Bootstrap
    public const int BOOTSTRAP_MAX_DURATION_MINUTES = 20;
    public const int BOOTSTRAP_INITIAL_DELAY_SECONDS = 15;
    public const int BOOTSTRAP_MAX_DELAY_SECONDS = 60;
    public const int BOOTSTRAP_DELAY_INCREMENT_SECONDS = 5;
    public const int BOOTSTRAP_SHUTDOWN_WAIT_SECONDS = 5;
    
    // Service lifecycle
    public const int ENGINE_SHUTDOWN_GRACE_PERIOD_SECONDS = 3;

    // SAS Token Configuration
    public const int SAS_TOKEN_DEFAULT_LIFETIME_HOURS = 1; // Default 1 hour
    public const int SAS_TOKEN_QUERY_LIFETIME_MINUTES = 10; // Short-lived tokens used for direct SAS query endpoints
    
    // Storage Configuration
    public const string CENTRAL_STORE_TABLE = "CentralStore";
    public const string TELEMETRY_DATA_TABLE = "TelemetryData";
    public const string PERFORMANCE_SUMMARY_TABLE = "PerformanceSummary";
    
    // Vulnerability remediation SLA windows (days)
    public const int CRITICAL_VULNERABILITY_PATCH_DAYS = 2;
    public const int HIGH_VULNERABILITY_PATCH_DAYS = 7;
    public const int MEDIUM_VULNERABILITY_PATCH_DAYS = 30;
    public const int LOW_VULNERABILITY_PATCH_DAYS = 90;
    public const int DEFAULT_VULNERABILITY_PATCH_DAYS = 180; // fallback for unknown severity
    
    // Device states
    public const string DEVICE_STATE_ACTIVE = "ACTIVE";
    public const string DEVICE_STATE_REMOVED = "REMOVED";
    public const string DEVICE_STATE_UNKNOWN = "UNKNOWN";
    
    // Data retention
    public const int ADMIN_DATA_RETENTION_DAYS = 1; // Delete data older than this
    
    // CORS (single source of truth)
    // Allowed origins for the web portal (primary and exact alias are explicit; no wildcard subdomains)
    public static readonly string[] CORS_PORTAL_ORIGINS = new[] {
        "https://console.vendor.example",
        "https://vendor.example",
        "https://www.vendor.example",
        // Canonical and preview hosts
        "https://links.vendor.example",
        // Local development hosts
        "http://localhost:8080",
        "http://127.0.0.1:8080"
    };
}
