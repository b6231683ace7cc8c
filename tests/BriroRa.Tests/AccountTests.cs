/*
 * Tests the expiry reminder rule, the adult PIN's format and hashing, and the profile store's PIN
 * lock. The store tests run set, unlock, change and relock in one order, because each step depends
 * on the PIN the one before it left. The lockout test opens a second store on the same folder, so
 * the lockout has to come from what the first store wrote.
 */
namespace BriroRa.Tests;

public class AccountTests
{
    /// <summary>
    /// A fixed two-hour offset with no daylight saving, so every local day starts at 22:00 UTC.
    /// </summary>
    static readonly TimeZoneInfo Berlin = TimeZoneInfo.CreateCustomTimeZone("UTC+2", TimeSpan.FromHours(2), "UTC+2", "UTC+2");
    /// <summary>
    /// 21:30 UTC, which is 23:30 on 10 March in the zone, half an hour before the local day turns.
    /// </summary>
    static readonly DateTimeOffset Now = new(2026, 3, 10, 21, 30, 0, TimeSpan.Zero);

    /// <summary>
    /// Each call builds a new store on the folder and loads it, so a second call on the same folder
    /// acts as a restart.
    /// </summary>
    static async Task<ProfileStore> Open(string dir)
    {
        var store = new ProfileStore(dir, "http://tv.example.org:8080", "anna");
        await store.LoadAsync();
        return store;
    }

    [Fact]
    public void ExpiryRemindsOnlyWithinSevenDaysAhead()
    {
        // With no expiry there is no reminder, and an expiry one minute past is not reminded
        // either.
        Assert.False(AccountExpiry.Due(null, null, Now, Berlin));
        Assert.False(AccountExpiry.Due(Now.AddMinutes(-1), null, Now, Berlin));
        // The window is inclusive: exactly seven days ahead is due, and one minute more is not.
        Assert.False(AccountExpiry.Due(Now.AddDays(7).AddMinutes(1), null, Now, Berlin));
        Assert.True(AccountExpiry.Due(Now.AddDays(7), null, Now, Berlin));
    }

    [Fact]
    public void ExpiryRemindsOncePerLocalDayAndExpiryValue()
    {
        var expires = Now.AddDays(3);
        // 22:15 and 23:00 UTC are both 11 March in the zone, though still 10 March in UTC.
        var stamp = AccountExpiry.Stamp(expires, Now.AddMinutes(45), Berlin);
        // 23:00 UTC is still 11 March locally and the expiry is unchanged, so the stamp holds the
        // reminder back.
        Assert.False(AccountExpiry.Due(expires, stamp, Now.AddMinutes(90), Berlin));
        // The stamp also records the expiry value, so a changed expiry reminds again on the same
        // day.
        Assert.True(AccountExpiry.Due(expires.AddHours(1), stamp, Now.AddMinutes(90), Berlin));
        // 27 hours on is 00:30 UTC, 02:30 on 12 March locally: a new local day, and the expiry is
        // still under three days ahead.
        Assert.True(AccountExpiry.Due(expires, stamp, Now.AddHours(27), Berlin));
    }

    [Fact]
    public void PinIsFourToEightAsciiDigits()
    {
        Assert.True(AdultPin.IsValid("1234") && AdultPin.IsValid("12345678"));
        // Arabic-Indic and full-width digits are refused as well, so only ASCII 0 to 9 counts.
        Assert.All(new[] { "123", "123456789", "12a4", "١٢٣٤", "１２３４", "" }, pin => Assert.False(AdultPin.IsValid(pin)));
    }

    [Fact]
    public void PinCredentialVerifiesOnlyItsPin()
    {
        var credential = AdultPin.Create("2468");
        Assert.True(AdultPin.Verify("2468", credential));
        Assert.False(AdultPin.Verify("2469", credential));
        // Two credentials for the same PIN hash differently, so whatever makes them differ must
        // travel in the credential for Verify to match.
        Assert.NotEqual(credential.Hash, AdultPin.Create("2468").Hash);
    }

    [Fact]
    public async Task StoredPinLocksUnlocksAndGuardsItsChange()
    {
        var store = await Open(Directory.CreateTempSubdirectory().FullName);
        // A PIN that is too short throws before anything is stored, and with no PIN set adult
        // content stays open.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SetAdultPinAsync("12"));
        Assert.True(store.AdultContentAccessible);
        await store.SetAdultPinAsync("1234");
        Assert.False(store.AdultContentAccessible);
        Assert.False(await store.UnlockAdultContentAsync("4321"));
        Assert.True(await store.UnlockAdultContentAsync("1234"));
        Assert.True(store.AdultContentAccessible);
        // Once a PIN exists, changing it needs the current one; a successful change locks adult
        // content again.
        await Assert.ThrowsAsync<ArgumentException>(() => store.SetAdultPinAsync("5678"));
        await store.SetAdultPinAsync("5678", "1234");
        Assert.False(store.AdultContentAccessible);
        Assert.True(await store.UnlockAdultContentAsync("5678"));
        store.LockAdultContent();
        Assert.False(store.AdultContentAccessible);
    }

    [Fact]
    public async Task FiveWrongPinsLockOutEvenTheRightOneAcrossRestarts()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        var store = await Open(dir);
        await store.SetAdultPinAsync("1234");
        // Four wrong tries leave no wait. The fifth starts one over 25 seconds, and during it even
        // the right PIN is refused.
        for (var i = 0; i < 4; i++) Assert.False(await store.UnlockAdultContentAsync("0000"));
        Assert.Equal(TimeSpan.Zero, store.AdultPinRetryAfter);
        Assert.False(await store.UnlockAdultContentAsync("0000"));
        Assert.True(store.AdultPinRetryAfter > TimeSpan.FromSeconds(25));
        Assert.False(await store.UnlockAdultContentAsync("1234"));
        // The lockout is read back from the folder, so a restart doesn't clear it.
        var reopened = await Open(dir);
        Assert.True(reopened.AdultPinRetryAfter > TimeSpan.Zero);
        Assert.False(await reopened.UnlockAdultContentAsync("1234"));
    }
}
