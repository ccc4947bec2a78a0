using System;

namespace Common.Constants
{
    /// <summary>
    /// Constant IDs used for deterministic test data seeding
    /// </summary>
    public static class TestSeedConstants
    {
        // Super User Email - grants all admin privileges and registered user permissions
        public const string SuperUserEmail = "superuser@mail.example";
        
        // Constant Organization IDs
        public const string TestBusinessOrgId = "TEST-GIGA-BITS";
        
        // Stable organization naming convention with module and class:
        // Business: TEST-ORGB-{ModuleNumber}{ClassNumber} (e.g., TEST-ORGB-0101, TEST-ORGB-0602)
        // Personal: TEST-ORGP-{ModuleNumber}{ClassNumber} (e.g., TEST-ORGP-0201, TEST-ORGP-0301)
        
        // Constant License Keys
        public const string TestBusinessLicenseKey = "GIGA-BITS-LSNC";
        
        // Dynamic org ID builders for stable naming
        public static string GetBusinessOrg(string moduleId, int classId) => $"TEST-ORGB-{moduleId}{classId:D2}";
        public static string GetPersonalOrg(string moduleId, int classId) => $"TEST-ORGP-{moduleId}{classId:D2}";
        
        // Dynamic device ID builders
        public static string GetBusinessDevice(string moduleId, int classId, int deviceNum) => $"TEST-DB{moduleId}-{classId:D2}{deviceNum:D2}";
        public static string GetPersonalDevice(string moduleId, int classId, int deviceNum) => $"TEST-DP{moduleId}-{classId:D2}{deviceNum:D2}";
        
        // Dynamic license key builders
        public static string GetBusinessLicense(string moduleId, int classId) => $"{moduleId}{classId:D2}-TEST-LICE";
        
        /// <summary>
        /// Demo Business Org - DEMO-SAMP-LEOR
        /// Special tenant used for productive demos, screenshots, and UI validation.
        /// Licensed to give full access to organization features.
        /// </summary>
        public const string DemoBusinessOrgId = "DEMO-SAMP-LEOR";
        
        /// <summary>
        /// Demo Business License Key (Base32 prefix)
        /// The actual license key will be a generated Base32 license;
        /// this constant is the readable prefix for identification.
        /// </summary>
        public const string DemoBusinessLicenseKeyPrefix = "SAMP-LEOR";
        
        /// <summary>
        /// Helper to quickly check if an entity ID is a test entity
        /// </summary>
        public static bool IsTestEntity(string entityId)
        {
            if (string.IsNullOrWhiteSpace(entityId)) return false;
            return entityId.StartsWith("TEST-", StringComparison.OrdinalIgnoreCase);
        }
        
        /// <summary>
        /// Module IDs align with numbering groups in TestMatrix.md (96-row matrix grouped into 16 modules × 6 classes)
        /// </summary>
        public static class Modules
        {
            public const string AuthToken = "01";
            public const string OAuth = "02";
            public const string Security = "03";
            public const string BasicLicense = "04";
            public const string LicenseMatrix = "05";
            public const string BusinessLicense = "06";
            public const string LicenseValidationFlow = "07";
            public const string DeviceIdConfirmation = "08";
            public const string Heartbeat = "09";
            public const string Telemetry = "10";
            public const string Portal = "11";
            public const string Admin = "12";
            public const string Organization = "13";
            public const string ApiLog = "14";
            public const string Endpoints = "15";
            public const string Helpers = "16";
        }
    }
}
