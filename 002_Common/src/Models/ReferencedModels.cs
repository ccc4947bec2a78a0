namespace Common.Models;

// Models that the contracts in this folder name as property types only.
// Nothing on the client reads their members.

public class CveAffectedApp { }
public class CveAffectedDevice { }
public class CvePatch { }
public class CveReference { }
public class HealthKeyVault { }
public class AffectedDeviceInfo { }
public class DeviceResponse { }
public class DeviceAppsDetail { }
public class DeviceCvesDetail { }
public class TelemetrySummary { }
public class DeviceHealthEvidenceItem { }
public class ComplianceSummary { }
public class CoverageSummary { }
public class OrgStorageRegionOptionDto { }
public class UserProfileInfo { }
public class PaginationInfo { }
public class InventoryStats { }
public class SecurityAlert { }
public class RecentDevice { }
public class SubScoreData { }
public class DeviceQuickStats { }
public class BillingNoticeData { }
