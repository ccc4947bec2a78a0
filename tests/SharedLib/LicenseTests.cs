using System.Text.Json;
using BrateTia.Tests.Support;
using SharedLib;
using SharedLib.Diagnostics;
using SharedLib.Helpers;
using SharedLib.License;
using SharedLib.Platform;
using SharedLib.Security;
using SharedLib.SystemInfo;

namespace BrateTia.Tests.SharedLib;

public class LicenseTests
{
    // The licence server's stand-in: every validation is refused.
    private static LocalHttpServer RefusingLicenseServer() => new(_ => new LocalHttpServer.Reply(200,
        """{ "success": true, "data": { "isValid": false, "status": "INVALID", "message": "License key not recognised." } }"""));

    [Fact] // S15
    public async Task LicenseManager_BusinessValidationIsRefusedByTheServer()
    {
        using var server = RefusingLicenseServer();
        TestEnvironment.UseFreshDatabase(("ApiBase", server.BaseUrl));
        LicenseManager.Initialize(TestEnvironment.Logger);

        var result = await LicenseManager.ValidateBusinessLicenseAsync(" abcd-efgh-ijkl ");

        Assert.False(result.IsValid);
        Assert.Equal("License key not recognised.", result.ErrorMessage);
        var request = Assert.Single(server.Requests);
        Assert.Equal("/api/v1/licenses/validate", request.PathAndQuery);
        Assert.Equal("ABCD-EFGH-IJKL", JsonDocument.Parse(request.Body).RootElement.GetProperty("licenseKey").GetString());
    }

    [Fact]
    public async Task LicenseManager_MalformedKeyIsRefusedBeforeAnyRequest()
    {
        using var server = RefusingLicenseServer();
        TestEnvironment.UseFreshDatabase(("ApiBase", server.BaseUrl));
        var result = await LicenseManager.ValidateBusinessLicenseAsync("not-a-key");
        Assert.False(result.IsValid);
        Assert.Empty(server.Requests);
    }

    [Fact]
    public async Task LicenseManager_PersonalValidationAndTokenRefresh()
    {
        using var server = RefusingLicenseServer();
        using var signIn = new LocalHttpServer(_ => new LocalHttpServer.Reply(200, """{ "access_token": "fresh-access" }"""));
        TestEnvironment.UseFreshDatabase(("ApiBase", server.BaseUrl), ("OAuth:Google:TokenUrl", signIn.BaseUrl + "/token"));
        var personal = await LicenseManager.ValidatePersonalLicenseAsync("jane@mail.example", "access-token");
        Assert.False(personal.IsValid);
        Assert.Equal("License key not recognised.", personal.ErrorMessage);
        Assert.Null(await LicenseManager.TryRefreshPersonalLicenseTokenAsync()); // no refresh token stored
        Assert.Empty(signIn.Requests);

        SecureMetadata.UpdateValueSecure("OAuth_RefreshToken", null, "refresh-1");
        Assert.Equal("fresh-access", await LicenseManager.TryRefreshPersonalLicenseTokenAsync());
        Assert.StartsWith("grant_type=refresh_token&refresh_token=refresh-1&client_id=", Assert.Single(signIn.Requests).Body);
    }

    [Fact]
    public void LicenseManager_StoredLicenceDecidesValidity()
    {
        TestEnvironment.UseFreshDatabase();
        Assert.False(LicenseManager.GetCurrentLicense().IsValid);

        Assert.True(LicenseManager.SetLicense(key: "ABCD-EFGH-IJKL", orgId: "ORG-1", authToken: "jwt"));
        var business = LicenseManager.GetCurrentLicense();
        Assert.Equal((LicenseManager.LicenseType.Business, true, "ORG-1"), (business.Type, business.IsValid, business.OrgId));

        LicenseManager.SetLicense(userEmail: "jane@mail.example", expiryDate: DateTime.UtcNow.AddDays(-1));
        Assert.False(LicenseManager.GetCurrentLicense().IsValid); // expired
        Assert.Equal(("jane@mail.example", "ABCD-EFGH-IJKL", "jane@mail.example"), LicenseManager.GetTelemetryInfo());
    }

    [Fact]
    public void LicenseManager_MasksAndFormats()
    {
        Assert.Equal("ABCD****IJKL", LicenseManager.MaskLicenseKey("ABCD-EFGH-IJKL"));
        Assert.Equal("[MASKED]", LicenseManager.MaskLicenseKey("SHORT"));
        Assert.Equal("[EMPTY]", LicenseManager.MaskLicenseKey(null));
        Assert.Equal("jane****@mail.example", LicenseManager.MaskEmail("jane.doe@mail.example"));
        Assert.Equal("[INVALID]", LicenseManager.MaskEmail("nobody"));
        Assert.Equal("ABCD-EFGH-IJKL", LicenseManager.FormatBusinessLicenseForDisplay(" abcd-efgh-ijkl "));
        Assert.Equal("bad", LicenseManager.FormatBusinessLicenseForDisplay("bad"));
    }

    [Fact] // S16
    public void HeadlessGate_OnlyBusinessEnrollsUnattended()
    {
        Assert.True(HeadlessLicenseGate.Evaluate(false, "anything").Allowed);
        Assert.Equal(HeadlessGateDecision.Allow, HeadlessLicenseGate.Evaluate(true, " business ").Decision);
        Assert.Equal(HeadlessGateDecision.RefusePersonalHeadless, HeadlessLicenseGate.Evaluate(true, LicenseManager.LicenseType.Personal).Decision);
        Assert.Equal(HeadlessGateDecision.RefuseUnknownHeadless, HeadlessLicenseGate.Evaluate(true, "trial").Decision);
        Assert.False(HeadlessLicenseGate.IsHeadlessRole(ProcessRole.Ui));
        Assert.True(HeadlessLicenseGate.IsHeadlessRole(ProcessRole.Agent));
    }

    [Fact] // S17
    public async Task BootstrapRelay_SendsAValidatedAssertion()
    {
        IpcMessage? sent = null;
        var business = new LicenseManager.LicenseInfo { Type = LicenseManager.LicenseType.Business, Key = "ABCD-EFGH-IJKL", UserEmail = "x@y.z", OrgId = "ORG", AuthToken = "jwt" };

        var (ok, error) = await LicenseBootstrapRelay.SendAsync(business, TestEnvironment.Logger, default,
            (message, _) => { sent = message; return Task.FromResult(new IpcResponse { Success = true }); });

        Assert.True(ok, error);
        Assert.Equal(IpcCommand.AssertLicense, sent!.Command);
        var assertion = JsonSerializer.Deserialize<LicenseBootstrapAssertion>(sent.Parameter)!;
        Assert.Equal(("ABCD-EFGH-IJKL", null, "ORG"), (assertion.LicenseKey, assertion.UserEmail, assertion.OrgId));

        var rejected = await LicenseBootstrapRelay.SendAsync(business, TestEnvironment.Logger, default,
            (_, _) => Task.FromResult(IpcResponse.Fail("denied")));
        Assert.Equal((false, "denied"), rejected);
    }

    [Fact]
    public async Task BootstrapRelay_InvalidArtifactsNeverReachTheService()
    {
        var calls = 0;
        Task<IpcResponse> Sender(IpcMessage m, CancellationToken t) { calls++; return Task.FromResult(new IpcResponse { Success = true }); }

        var noToken = new LicenseManager.LicenseInfo { Type = LicenseManager.LicenseType.Business, Key = "ABCD-EFGH-IJKL" };
        Assert.False((await LicenseBootstrapRelay.SendAsync(noToken, TestEnvironment.Logger, default, Sender)).Success);
        var personalWithoutAccount = new LicenseManager.LicenseInfo { Type = LicenseManager.LicenseType.Personal, Key = "k", AuthToken = "jwt" };
        Assert.False((await LicenseBootstrapRelay.SendAsync(personalWithoutAccount, TestEnvironment.Logger, default, Sender)).Success);
        var expired = new LicenseManager.LicenseInfo { Type = LicenseManager.LicenseType.Personal, UserEmail = "a@b.c", AuthToken = "jwt", ExpiryDate = DateTime.UtcNow.AddDays(-1) };
        Assert.False((await LicenseBootstrapRelay.SendAsync(expired, TestEnvironment.Logger, default, Sender)).Success);
        Assert.Equal(0, calls);
    }

    [Fact] // S21
    public void ConsoleSessionProbeAndWerLocalDumpsPolicy()
    {
        Assert.False(ActiveConsoleSessionProbe.HasActiveConsoleSession()); // no console sessions outside Windows
        Assert.EndsWith(@"LocalDumps\bratetia.exe", WerLocalDumpsPolicy.BuildImageKeyPath(" "));
        var values = WerLocalDumpsPolicy.BuildValues(@" C:\Dumps ", dumpCount: 0, dumpType: 9);
        Assert.Equal(new object[] { @"C:\Dumps", WerLocalDumpsPolicy.DefaultDumpCount, WerLocalDumpsPolicy.DumpTypeFull }, values.Select(v => v.Value));
        Assert.Equal(WerLocalDumpsPolicy.WerValueKind.ExpandString, values[0].Kind);
    }
}
