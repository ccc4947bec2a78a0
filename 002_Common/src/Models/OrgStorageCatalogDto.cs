/*
 * Describes an org's current storage account, its kind and region, and the region options it could
 * use. Both region fields default to "US"; other strings start empty and Regions starts as an
 * empty list.
 */
namespace Common.Models;

public sealed class OrgStorageCatalogDto
{
    public string OrgId { get; set; } = string.Empty;
    public string OrgType { get; set; } = string.Empty;
    public bool IsPersonal { get; set; }
    public string DefaultRegion { get; set; } = "US";
    public string CurrentRegion { get; set; } = "US";
    public string CurrentStorageAccount { get; set; } = string.Empty;
    public string CurrentAccountKind { get; set; } = string.Empty;
    public string RecommendedSharedAccount { get; set; } = string.Empty;
    public List<OrgStorageRegionOptionDto> Regions { get; set; } = new();
}
