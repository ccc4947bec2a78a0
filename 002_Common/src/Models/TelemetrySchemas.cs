namespace Common.Models
{
    /// <summary>
    /// Defines the storage schema contract for tenant telemetry tables.
    /// CRITICAL: This file governs column names in Azure Table Storage.
    /// Changing these constants affects both client (TableWriter) and server (PartitionByTenant).
    /// </summary>
    public static class TelemetrySchemas
    {
        /// <summary>
        /// Current schema version. Major.Minor format.
        /// Client and server MUST agree on major version.
        /// </summary>
        public const string SchemaVersion = "1.0";

        /// <summary>
        /// Validates that the client schema version is compatible with this server.
        /// Only the major version must match.
        /// </summary>
        public static bool IsCompatibleVersion(string clientVersion)
        {
            if (string.IsNullOrEmpty(clientVersion)) return false;

            var serverMajor = SchemaVersion.Split('.')[0];
            var clientMajor = clientVersion.Split('.')[0];

            return serverMajor == clientMajor;
        }

        /// <summary>
        /// AppTelemetry table schema.
        /// Represents the installed software inventory for a device.
        /// </summary>
        public static class AppTelemetry
        {
            /// <summary>Table name as stored in Azure Table Storage.</summary>
            public const string TableName = "AppTelemetry";

            /// <summary>Azure PartitionKey (TenantId).</summary>
            public const string PartitionKey = "PartitionKey";

            /// <summary>Azure RowKey (DeviceId|AppName|AppVersion).</summary>
            public const string RowKey = "RowKey";

            /// <summary>Azure system Timestamp (last modification time).</summary>
            public const string Timestamp = "Timestamp";

            // --- Custom properties (as stored in Azure) ---

            public const string Context1 = "Context1";

            /// <summary>Device identifier column (historical name).</summary>
            public const string Context2 = "Context2";

            /// <summary>Application name. (PascalCase as stored in Azure).</summary>
            public const string AppName = "AppName";

            /// <summary>Application version. (ApplicationVersion instead of AppVersion for historical compatibility).</summary>
            public const string ApplicationVersion = "ApplicationVersion";

            /// <summary>Application vendor/publisher.</summary>
            public const string AppVendor = "AppVendor";

            /// <summary>Whether the app is outdated.</summary>
            public const string IsOutdated = "IsOutdated";

            /// <summary>Number of missing patches.</summary>
            public const string MissingPatches = "MissingPatches";


            /// <summary>Application installation status (installed, uninstalled, updated, etc.).</summary>
            public const string AppStatus = "AppStatus";

            /// <summary>Found for the first time.</summary>
            public const string FirstSeen = "FirstSeen";

            /// <summary>Last lookup.</summary>
            public const string LastSeen = "LastSeen";

            /// <summary>New version after update.</summary>
            public const string NextVersion = "NextVersion";

            /// <summary>Remediation date (correction).</summary>
            public const string RemediatedOn = "RemediatedOn";

            /// <summary>Remediation detection date.</summary>
            public const string RemediationDetectedAt = "RemediationDetectedAt";

            /// <summary>
            /// Parsing information for AppTelemetryModel.
            /// Defines from which columns to read and to which property each column is mapped.
            /// </summary>
            public static class ModelMapping
            {
                public const string DeviceId_From = "Context2"; // Still read from Context2 due to history
                public const string AppName_From = "AppName";
                public const string AppVersion_From = "ApplicationVersion";
                public const string Vendor_From = "AppVendor";
                public const string IsOutdated_From = "IsOutdated";
                public const string MissingPatches_From = "MissingPatches";
                public const string AppStatus_From = "AppStatus";
                // FirstSeen, LastSeen, NextVersion, RemediatedOn, RemediationDetectedAt are handled directly via Timestamp and properties in the model.
            }
        }

        /// <summary>
        /// CveTelemetry table schema.
        /// Represents vulnerability information (CVE) detected on the device.
        /// </summary>
        public static class CveTelemetry
        {
            /// <summary>Table name as stored in Azure Table Storage.</summary>
            public const string TableName = "CveTelemetry";

            /// <summary>Azure PartitionKey (TenantId).</summary>
            public const string PartitionKey = "PartitionKey";

            /// <summary>Azure RowKey (DeviceId|CveId|AppName).</summary>
            public const string RowKey = "RowKey";

            /// <summary>Azure system Timestamp.</summary>
            public const string Timestamp = "Timestamp";

            // --- Custom properties (as stored in Azure) ---

            /// <summary>Vulnerability identifier (e.g., CVE-2023-12345).</summary>
            public const string CveId = "CveId";

            public const string Context1 = "Context1";

            /// <summary>Device identifier column (historical name).</summary>
            public const string Context2 = "Context2";

            /// <summary>CVSS Score (0-10).</summary>
            public const string Score = "Score";

            /// <summary>Severity level of vulnerability (e.g., Critical, High).</summary>
            public const string Severity = "Severity";

            /// <summary>Affected application name.</summary>
            public const string AppName = "AppName";

            /// <summary>Indicates whether it has been patched.</summary>
            public const string IsPatched = "IsPatched";

            /// <summary>Date and time of patching.</summary>
            public const string PatchedAt = "PatchedAt";

            /// <summary>MITRE ATT&CK framework associated with vulnerability.</summary>
            public const string MitreTechniques = "MitreTechniques";

            // --- Threat Intelligence Enrichment Properties ---

            /// <summary>Indicates whether this CVE is listed in CISA's Known Exploited Vulnerabilities (KEV) catalog.</summary>
            public const string IsKevListed = "IsKevListed";

            /// <summary>Date when the CVE was added to the CISA KEV list (ISO 8601 format).</summary>
            public const string KevDateAdded = "KevDateAdded";

            /// <summary>Due date for remediation as specified by CISA KEV (ISO 8601 format).</summary>
            public const string KevDueDate = "KevDueDate";

            /// <summary>Computed exploit likelihood score (0.0-1.0) based on KEV status and trending analysis.</summary>
            public const string ExploitLikelihood = "ExploitLikelihood";

            /// <summary>Timestamp of last KEV catalog synchronization.</summary>
            public const string ThreatIntelLastSynced = "ThreatIntelLastSynced";

            /// <summary>
            /// Parsing information for CveEntity.
            /// </summary>
            public static class ModelMapping
            {
                public const string CveId_From = "CveId";
                public const string DeviceId_From = "Context2";
                public const string CvssScore_From = "Score";
                public const string Severity_From = "Severity";
                public const string AffectedProduct_From = "AppName";
                public const string IsPatched_From = "IsPatched";
                public const string PatchedAt_From = "PatchedAt";
                public const string MitreTechniques_From = "MitreTechniques";
            }
        }

        /// <summary>
        /// Heartbeat (Health) table schema.
        /// Represents the connection and process status of client agents.
        /// </summary>
        public static class Heartbeat
        {
            /// <summary>Table name as stored in Azure Table Storage.</summary>
            public const string TableName = "Heartbeat";

            /// <summary>Azure PartitionKey (TenantId).</summary>
            public const string PartitionKey = "PartitionKey";

            /// <summary>Azure RowKey (DeviceId).</summary>
            public const string RowKey = "RowKey";

            /// <summary>Azure system Timestamp (last time signal was received).</summary>
            public const string Timestamp = "Timestamp";

            /// <summary>Device identifier.</summary>
            public const string DeviceId = "DeviceId";

            /// <summary>Device status (Active, Maintenance, Error, etc.).</summary>
            public const string DeviceState = "DeviceState";
            public const string LastError = "LastError";

            /// <summary>
            /// Parsing information for HeartbeatEntity.
            /// </summary>
            public static class ModelMapping
            {
                public const string DeviceId_From = "DeviceId";
                public const string DeviceState_From = "DeviceState";
                public const string LastError_From = "LastError";
            }
        }

        /// <summary>
        /// MachineTelemetry table schema.
        /// Represents the general system information of the device.
        /// </summary>
        public static class MachineTelemetry
        {
            /// <summary>Table name as stored in Azure Table Storage.</summary>
            public const string TableName = "MachineTelemetry";

            /// <summary>Azure PartitionKey (TenantId).</summary>
            public const string PartitionKey = "PartitionKey";

            /// <summary>Azure RowKey (DeviceId).</summary>
            public const string RowKey = "RowKey";

            /// <summary>Azure system Timestamp.</summary>
            public const string Timestamp = "Timestamp";

            // --- Custom properties (as stored in Azure) ---

            public const string Context1 = "Context1";
            public const string Context2 = "Context2";

            /// <summary>Operating system name (e.g., Windows 11 Pro).</summary>
            public const string OSEdition = "OSEdition";

            /// <summary>Operating system version number (e.g., 23H2).</summary>
            public const string OSVersion = "OSVersion";

            /// <summary>Feature package version or build version.</summary>
            public const string FeaturePackVersion = "FeaturePackVersion";

            /// <summary>Processor model name and specification.</summary>
            public const string CPUName = "CPUName";

            /// <summary>CPU architecture (x64, ARM64, etc.).</summary>
            public const string CPUArch = "CPUArch";

            /// <summary>Total RAM capacity (MB).</summary>
            public const string TotalRAMMB = "TotalRAMMB";

            /// <summary>Total capacity of the system drive (GB).</summary>
            public const string SystemDriveSizeGB = "SystemDriveSizeGB";

            public const string Hostname = "Hostname";
            public const string Username = "Username";

            /// <summary>Corrected fields (v2.0: physically snapshotted, fix v2.3)</summary>
            public const string CPUCores = "CPUCores";
            public const string CPUGHz = "CPUGHz";
            public const string GPUName = "GPUName";

            /// <summary>GPU memory in MB.</summary>
            public const string GpuRamMB = "GpuRamMB";

            /// <summary>System disk properties (v2.3)</summary>
            public const string SystemDiskName = "SystemDiskName";
            public const string SystemDiskMediaType = "SystemDiskMediaType";
            public const string SystemDiskBusType = "SystemDiskBusType";

            /// <summary>Domain membership evidence (v2.3)</summary>
            public const string DomainOrWorkgroup = "DomainOrWorkgroup";

            /// <summary>Link nature and speed diagnostics (v2.7)</summary>
            public const string NetworkSpeedMbps = "NetworkSpeedMbps";
            public const string ConnectionType = "ConnectionType";

            /// <summary>Virtual machine detection fields (v2.8)</summary>
            public const string IsVM = "IsVM";
            public const string IsHypervisorPresent = "IsHypervisorPresent";

            /// <summary>TPM (Trusted Platform Module) status (v3.0)</summary>
            public const string TPMInfo = "TPMInfo";

            /// <summary>Core identity fields (v3.0)</summary>
            public const string BIOSVersion = "BIOSVersion";
            public const string SecureBoot = "SecureBoot";

            /// <summary>Network readiness / locale / egress metadata (v3.1)</summary>
            public const string IPAddresses = "IPAddresses";
            public const string DefaultGateways = "DefaultGateways";
            public const string DnsSuffixes = "DnsSuffixes";
            public const string NetworkPrefixes = "NetworkPrefixes";
            public const string AdapterFingerprints = "AdapterFingerprints";
            public const string PublicEgressHint = "PublicEgressHint";

            /// <summary>
            /// Parsing information for MachineTelemetryModel.
            /// </summary>
            public static class ModelMapping
            {
                public const string DeviceId_From = "Context2";
                public const string OsName_From = "OSEdition";
                public const string OsVersion_From = "OSVersion";
                public const string OsBuild_From = "FeaturePackVersion";
                public const string HardwareModel_From = "CPUName";
                public const string TotalRamGb_From = "TotalRAMMB";
                public const string TotalDiskGb_From = "SystemDriveSizeGB";
                public const string Hostname_From = "Hostname";
                public const string Username_From = "Username";

                /// <summary>Corrected fields fix mapping (v2.3)</summary>
                public const string CpuCores_From = "CPUCores";
                public const string CpuGHz_From = "CPUGHz";
                public const string CpuArch_From = "CPUArch";
                public const string GpuName_From = "GPUName";
                public const string GpuRamMb_From = "GpuRamMB";

                /// <summary>Network readiness properties mapping (v3.1)</summary>
                public const string NetworkSpeedMbps_From = "NetworkSpeedMbps";
                public const string ConnectionType_From = "ConnectionType";
                public const string IPAddresses_From = "IPAddresses";
            }
        }

        /// <summary>
        /// PerfTelemetry table schema.
        /// Represents performance metrics of the device (CPU, memory usage, database and network traffic).
        /// </summary>
        public static class PerfTelemetry
        {
            /// <summary>Table name as stored in Azure Table Storage.</summary>
            public const string TableName = "PerfTelemetry";

            /// <summary>Azure PartitionKey (TenantId).</summary>
            public const string PartitionKey = "PartitionKey";

            /// <summary>Azure RowKey (DeviceId).</summary>
            public const string RowKey = "RowKey";

            /// <summary>Azure system Timestamp.</summary>
            public const string Timestamp = "Timestamp";

            public const string Context1 = "Context1";
            public const string Context2 = "Context2";

            /// <summary>Average CPU usage percentage.</summary>
            public const string CpuAvg = "CpuAvg";

            /// <summary>Average memory usage (MB).</summary>
            public const string MemAvgMB = "MemAvgMB";

            /// <summary>Total RAM capacity (MB).</summary>
            public const string TotalRamMB = "TotalRamMB";

            /// <summary>Total database size (MB).</summary>
            public const string DiskSizeMB = "DbSizeMB";

            /// <summary>Application database size (MB).</summary>
            public const string DiskAppSizeMB = "DbApplicationSizeMB";

            /// <summary>System database size (MB).</summary>
            public const string DiskIntelSizeMB = "DbIntelligenceSizeMB";

            /// <summary>Total bytes sent over the network.</summary>
            public const string NetworkBytesSent = "NetworkBytesSent";

            /// <summary>Total bytes received from the network.</summary>
            public const string NetworkBytesReceived = "NetworkBytesReceived";

            /// <summary>Number of network requests.</summary>
            public const string NetworkRequests = "NetworkRequests";

            /// <summary>Number of network requests that failed.</summary>
            public const string NetworkFailures = "NetworkFailures";

            /// <summary>Measurement window start time.</summary>
            public const string WindowStart = "WindowStart";

            /// <summary>Measurement window end time.</summary>
            public const string WindowEnd = "WindowEnd";

            // --- Machine health: system clock ---

            /// <summary>
            /// Elapsed seconds since the device booted, captured at the moment
            /// this telemetry snapshot was generated on the agent.
            /// Zero must be treated as "unknown", never as 0 days of uptime.
            /// </summary>
            public const string SystemUptimeSeconds = "SystemUptimeSeconds";

            /// <summary>
            /// UTC DateTime when the device last booted
            /// (= scan-time UTC - SystemUptimeSeconds).
            /// </summary>
            public const string SystemStartUtc = "SystemStartUtc";

            /// <summary>UTC DateTime when the perf snapshot was taken on the agent.</summary>
            public const string SnapshotTime = "SnapshotTime";

            /// <summary>
            /// Parsing information for PerfTelemetryModel.
            /// </summary>
            public static class ModelMapping
            {
                public const string DeviceId_From = "Context2";
                public const string CpuUsagePercent_From = "CpuAvg";
                public const string MemoryMb_From = "MemAvgMB";
                public const string TotalRamMb_From = "TotalRamMB";
                public const string DiskSizeMb_From = "DbSizeMB";
                public const string DiskAppSizeMb_From = "DbApplicationSizeMB";
                public const string DiskIntelSizeMb_From = "DbIntelligenceSizeMB";
                public const string NetworkBytesSent_From = "NetworkBytesSent";
                public const string NetworkBytesReceived_From = "NetworkBytesReceived";
                public const string NetworkRequests_From = "NetworkRequests";
                public const string NetworkFailures_From = "NetworkFailures";
                public const string WindowStart_From = "WindowStart";
                public const string WindowEnd_From = "WindowEnd";
            }
        }
    }
}
