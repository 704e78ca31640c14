/*
 * Exercises the licence client on a fresh temp data folder, created per test instance and deleted
 * in Dispose, so no saved licence carries over between tests. It covers the unpaid starting state,
 * revalidation and activation without a valid key, the TURN status while unpaid, and refusal of a
 * signed token made with a key the client does not hold.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using App.Push;
using Xunit;

namespace TordaTo.Tests;

public sealed class LicenseTests : IDisposable
{
    private readonly string _dataDir = Directory.CreateTempSubdirectory("tordato-license").FullName;

    public void Dispose() => Directory.Delete(_dataDir, recursive: true);

    [Fact]
    public async Task NewClient_IsUnpaid_AndRevalidatesWithoutAKey()
    {
        using var client = new LicenseClient(_dataDir);
        Assert.False(client.GetState().IsPaid);
        var state = await client.RevalidateAsync("someone@example.org", "Org");
        Assert.False(state.IsPaid);
        // Revalidation without a stored key keeps the client unpaid and reports the key as an
        // empty string.
        Assert.Equal("", state.LicenseKey);
    }

    [Fact]
    public async Task Activation_NeedsAKey_AndLeavesTheClientUnpaid()
    {
        using var client = new LicenseClient(_dataDir);
        // A key of only spaces is refused with InvalidOperationException before anything else
        // happens.
        await Assert.ThrowsAsync<InvalidOperationException>(() => client.ActivateAsync("   ", "a@example.org", "Org"));
        // A non-blank key may fail with any exception type, and the state must still be unpaid
        // afterwards.
        await Assert.ThrowsAnyAsync<Exception>(() => client.ActivateAsync("ABCD-1234", "a@example.org", "Org"));
        Assert.False(client.GetState().IsPaid);
    }

    [Fact]
    public async Task TurnStatus_WhileUnpaid_IsUnavailableWithNoServers()
    {
        using var client = new LicenseClient(_dataDir);
        var result = await client.GetTurnStatusAsync(forceRefresh: true);
        Assert.False(result.Available);
        // Ok is true while Available is false, so an unpaid client gets a normal answer with no
        // servers rather than an error.
        Assert.True(result.Ok);
        Assert.Empty(result.Servers);
    }

    [Fact]
    public void VerifyToken_RefusesATokenFromAnotherKey()
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        long now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The expiry and mtd are 86,400,000 ms, that is 24 hours, after now, so the token is not
        // refused for being out of date.
        string payload = JsonSerializer.Serialize(new { v = 1, plan = "BUSINESS", lk = "KEY-1", seats = 5, iat = now, exp = now + 86400000L, mtd = now + 86400000L });
        string part = "OC1." + LicenseClient.EncodeBase64Url(Encoding.UTF8.GetBytes(payload));
        // Signs the prefix and Base64Url payload as UTF-8 with P-256 and SHA-256 in fixed-width r
        // then s form, 64 bytes in all.
        byte[] sig = key.SignData(Encoding.UTF8.GetBytes(part), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        // The key was made fresh in this test, so the otherwise well-formed token must come back
        // as null.
        Assert.Null(LicenseClient.VerifyToken(part + "." + LicenseClient.EncodeBase64Url(sig)));
    }
}
