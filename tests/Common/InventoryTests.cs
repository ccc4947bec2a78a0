using BrateTia.Common.Intelligence;
using Common.Inventory;

namespace BrateTia.Tests.Common;

public class InventoryTests
{
    private static readonly DateTime InstalledOn = new(2026, 3, 4, 5, 6, 7, DateTimeKind.Utc);

    [Fact] // C1
    public void CpeNameNormalizer_StripsNoiseAndRoundTripsToSpaceForm()
    {
        var (final, trace) = CpeNameNormalizer.Normalize("Mozilla Firefox Enterprise 153.2.1.0 (x64 en-US)");
        Assert.Equal("mozilla_firefox_enterprise", final);
        Assert.True(trace.AnyRuleFired);
        Assert.Equal("adobe_acrobat_reader", CpeNameNormalizer.MatchingKey("Adobe Acrobat Reader (64-bit)"));
        Assert.Equal("vmware tools", CpeNameNormalizer.SpaceForm(CpeNameNormalizer.MatchingKey("VMware Tools - 11.0.0")));
        Assert.Equal(string.Empty, CpeNameNormalizer.MatchingKey("   "));
    }

    [Fact]
    public void CpeNameNormalizer_StripsEditionThenVersionButKeepsABareNumber()
    {
        Assert.Equal("office_pro", CpeNameNormalizer.MatchingKey("Office Pro 2019 Edition"));
        Assert.Equal("2019", CpeNameNormalizer.MatchingKey("2019"));
    }

    [Fact] // C2
    public void IdentityPolicy_BuildsAndParsesRowKeys()
    {
        var key = InventoryIdentityPolicy.BuildInventoryRowKey("App", "Vendor", "1.0", InstalledOn, appSource: "registry");
        var hash = InventoryIdentityPolicy.BuildIdentityHash("i", " app ", "VENDOR");
        Assert.Equal($"inv|m|i|{hash}|1.0|20260304050607", key);
        Assert.True(InventoryIdentityPolicy.TryParseInventoryRowKey(key, out var scope, out var kind, out var id, out var version, out var on));
        Assert.Equal(("m", "i", hash, "1.0", "20260304050607"), (scope, kind, id, version, on));
        Assert.Equal($"chg|20260101000000|m|i|{hash}|1.0|20260304050607",
            InventoryIdentityPolicy.BuildChangelogRowKey(new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc), key));
        var obs = InventoryIdentityPolicy.BuildObservationRowKey("Tool", "V", "portable", path: @"C:\t\tool.exe");
        Assert.True(InventoryIdentityPolicy.IsObservationRowKey(obs));
        Assert.Equal(16, InventoryIdentityPolicy.BuildPathHash("C:/x").Length);
    }

    [Fact]
    public void IdentityPolicy_HashRulesAndKinds()
    {
        // Win32 identity ignores the path, portable identity does not.
        Assert.Equal(InventoryIdentityPolicy.BuildIdentityHash("i", "A", "B", "c:\\a"), InventoryIdentityPolicy.BuildIdentityHash("i", "A", "B", "c:\\b"));
        Assert.NotEqual(InventoryIdentityPolicy.BuildIdentityHash("p", "A", "B", "c:\\a"), InventoryIdentityPolicy.BuildIdentityHash("p", "A", "B", "c:\\b"));
        Assert.Equal(InventoryIdentityPolicy.BuildPathHash("C:/Apps/X"), InventoryIdentityPolicy.BuildPathHash(@"c:\apps\x"));
        Assert.Equal("x", InventoryIdentityPolicy.GetRowKind("store"));
        Assert.Equal("p", InventoryIdentityPolicy.GetRowKind(null, "Portable"));
        Assert.Equal("i", InventoryIdentityPolicy.GetRowKind("registry"));
        Assert.Equal("unknown", InventoryIdentityPolicy.BuildVersionKey(" "));
        var unsafeVersion = InventoryIdentityPolicy.BuildVersionKey("1.0/beta|2");
        Assert.StartsWith("1.0_beta_2~", unsafeVersion);
        Assert.True(InventoryIdentityPolicy.BuildVersionKey(new string('9', 200)).Length <= 96);
        Assert.Equal(InventoryIdentityPolicy.HashTokens(new[] { "b", "a", "A" }), InventoryIdentityPolicy.HashTokens(new[] { "a", "b" }));
        Assert.Null(InventoryIdentityPolicy.NormalizePathForStorage(" "));
        Assert.Equal(InventoryIdentityPolicy.PathPropertyMaxLength, InventoryIdentityPolicy.NormalizePathForStorage(new string('a', 20000))!.Length);
        Assert.False(InventoryIdentityPolicy.TryParseInventoryRowKey("chg|1|2|3|4|5", out _, out _, out _, out _, out _));
        Assert.False(InventoryIdentityPolicy.IsFingerprintInventoryRowKey("inv|m|p|h|1|2"));
        Assert.True(InventoryIdentityPolicy.IsPortableInventoryRowKey("inv|m|p|h|1|2"));
    }

    [Fact] // C3
    public void InventoryScope_UserScopesAndRowKeys()
    {
        var user = InventoryScope.UserScopeFromSid("s-1-5-21-1000");
        Assert.Equal(InventoryScope.UserScopeFromSid(" S-1-5-21-1000 "), user);
        Assert.Matches("^u-[0-9a-f]{8}$", user);
        Assert.True(InventoryScope.IsValidScope(user));
        Assert.False(InventoryScope.IsValidScope("x"));
        Assert.Equal(user, InventoryScope.ScopeFromRowKey($"inv|{user.ToUpperInvariant()}|i|h|1|2"));
        Assert.Equal("m", InventoryScope.ScopeFromRowKey("inv|other|i|h"));
        Assert.Equal("m", InventoryScope.NormalizeOrMachine(null));
        Assert.Throws<ArgumentException>(() => InventoryScope.UserScopeFromSid(" "));
    }

    [Fact] // C4
    public void FingerprintMatrix_GroupsByCellAndDetectsMachineDivergence()
    {
        var machine = InventoryIdentityPolicy.BuildInventoryRowKey("A", "V", "1", InstalledOn, appSource: "registry");
        var store = InventoryIdentityPolicy.BuildInventoryRowKey("B", "V", "1", InstalledOn, appSource: "store");
        var user = InventoryIdentityPolicy.BuildInventoryRowKey("C", "V", "1", InstalledOn, appSource: "registry", scope: "u-0000abcd");
        var portable = InventoryIdentityPolicy.BuildInventoryRowKey("D", "V", "1", InstalledOn, appSource: "portable", path: "c:\\d");
        var matrix = InventoryFingerprintMatrix.Compute(new[] { machine, store, user, portable, "junk" });
        Assert.Equal(new[] { "m|i", "m|x", "u-0000abcd|i" }, matrix.Keys);
        Assert.Equal(matrix, InventoryFingerprintMatrix.Parse(InventoryFingerprintMatrix.Serialize(matrix)));

        var userOnlyChange = InventoryFingerprintMatrix.Compute(new[] { machine, store });
        Assert.False(InventoryFingerprintMatrix.MachineScopeCellsDiverge(matrix, userOnlyChange));
        Assert.True(InventoryFingerprintMatrix.MachineScopeCellsDiverge(matrix, InventoryFingerprintMatrix.Compute(new[] { machine })));
        Assert.Empty(InventoryFingerprintMatrix.Parse("=x\nkey=\n"));
    }

    [Fact] // C5
    public void PortablePolicy_VisibleOnlyInsideObservationWindow()
    {
        var now = new DateTimeOffset(2026, 6, 10, 0, 0, 0, TimeSpan.Zero);
        Assert.True(PortableInventoryPolicy.IsVisible("registry", null, null, now));
        Assert.True(PortableInventoryPolicy.IsVisible("process", null, now.AddDays(-7), now));
        Assert.False(PortableInventoryPolicy.IsVisible("process", null, now.AddDays(-8), now));
        Assert.False(PortableInventoryPolicy.IsVisible(null, null, null, now, "c:\\x.exe"));
        Assert.False(PortableInventoryPolicy.IsAuthoritativeInstall("folder", null));
        Assert.Equal("20260610", PortableInventoryPolicy.ToUtcDayBucket(now.UtcDateTime));
    }

    [Fact] // C6
    public void InstallKindClassifier_MapsSourcesAndLabels()
    {
        Assert.Equal(AppInstallKindClassifier.Msi, AppInstallKindClassifier.Classify(" Registry "));
        Assert.Equal(AppInstallKindClassifier.Msix, AppInstallKindClassifier.Classify("appx"));
        Assert.Equal(AppInstallKindClassifier.System, AppInstallKindClassifier.Classify("system"));
        Assert.Equal(AppInstallKindClassifier.Unknown, AppInstallKindClassifier.Classify("other"));
        Assert.Equal(AppInstallKindClassifier.Portable, AppInstallKindClassifier.Classify("other", "c:\\x"));
        Assert.Equal("Store Apps", AppInstallKindClassifier.GetDisplayLabel("msix"));
        Assert.Equal("Portable Observations", AppInstallKindClassifier.GetDisplayLabel("portable"));
        Assert.Equal("Unknown Apps", AppInstallKindClassifier.GetDisplayLabel(null));
    }

    [Fact] // C7
    public void ActivePredicate_ClosedStatusesAndUninstalledAreInactive()
    {
        Assert.True(InventoryActivePredicate.IsActive(null, null));
        Assert.True(InventoryActivePredicate.IsActive(true, "installed"));
        Assert.False(InventoryActivePredicate.IsActive(false, "installed"));
        Assert.False(InventoryActivePredicate.IsActive(true, " Profile-Removed "));
    }

    [Fact] // C8
    public void PrincipalNameMask_MasksOnlyTheLeaf()
    {
        Assert.Equal(@"CORP\a***e", PrincipalNameMask.Mask(@"CORP\alice"));
        Assert.Equal("b*", PrincipalNameMask.Mask("bo"));
        Assert.Equal("*", PrincipalNameMask.Mask("x"));
        Assert.Equal(@"CORP\", PrincipalNameMask.Mask(@"CORP\"));
        Assert.Null(PrincipalNameMask.Mask(null));
    }
}
