using Avalonia.Headless;
using Avalonia.VisualTree;
using static BriroRa.Tests.WindowStartTests;

namespace BriroRa.Tests;

[Collection("window")]
public class SignInAndLinesTests
{
    /// <summary>A window on a data folder of its own, as a new user starts it.</summary>
    static MainWindow NewUser(AppConfig? config = null)
    {
        // Each window gets a new data folder, so no saved sign-in or line carries over from
        // another test.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("raldeza-tests").FullName);
        var window = StandIns.Window(config);
        window.Show();
        return window;
    }

    static async Task<MainWindow> SignedIn()
    {
        var window = NewUser();
        await window.SignInAsync(StandIns.User, StandIns.Password, default);
        return window;
    }

    static async Task Until(Func<bool> done)
    {
        // Polls every 50 ms and fails after 30 seconds.
        for (var waited = 0; !done(); waited += 50)
        {
            Assert.True(waited < 30_000, "timed out");
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Raises the click event directly instead of sending pointer input.
    /// </summary>
    static void Click(Control root, string name) =>
        ((Button)FindNamed(root, name)!).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    [AvaloniaFact]
    public async Task SignInFormRefusesAnEmptyFieldAndAWrongPasswordThenOpensHome()
    {
        var window = NewUser();
        var error = (TextBlock)FindNamed(window, "LoginError")!;
        ((TextBox)FindNamed(window, "Username")!).Text = StandIns.User;
        // With the password empty, the form refuses before any request is made.
        Click(window, "SignIn");
        Assert.Equal(Localization.T("Bitte Benutzername und Passwort eingeben.", "Please enter your username and password."), error.Text);
        ((TextBox)FindNamed(window, "Password")!).Text = "wrong";
        Click(window, "SignIn");
        // Waits until the message changes and the button is enabled again, meaning the failed
        // attempt has ended.
        await Until(() => error.Text != Localization.T("Bitte Benutzername und Passwort eingeben.", "Please enter your username and password.") && FindNamed(window, "SignIn")!.IsEnabled);
        Assert.Equal(Localization.T("Benutzername oder Passwort ist falsch.", "The username or password is incorrect."), error.Text);
        ((TextBox)FindNamed(window, "Password")!).Text = StandIns.Password;
        Click(window, "SignIn");
        await Until(() => FindNamed(window, "HomeScroll") is not null);
        Assert.Equal("RALDEZA", window.Lines.Active?.Name);
    }

    [AvaloniaFact]
    public async Task SignInFallsBackToHttpAndAFailedSwitchToHttpsInSettingsKeepsIt()
    {
        // Sign-in still succeeds with this secure address and the connection shown afterwards is
        // http.
        var window = NewUser(new AppConfig { Server = StandIns.Provider, HttpsServer = "https://127.0.0.1:18445", Mirrors = [] });
        await window.SignInAsync(StandIns.User, StandIns.Password, default);
        Click(window, "ProfilePill");
        Click(window, "ProfileSettings");
        await Until(() => FindNamed(window, "ProviderConnection") is not null);
        var selector = (ComboBox)FindNamed(window, "ProviderConnection")!;
        Assert.Equal("http", ((Category)selector.SelectedItem!).Id);
        // Index 0 asks for the switch to https. Once the selector is enabled again the attempt has
        // ended, and it still shows http.
        selector.SelectedIndex = 0;
        await Until(() => selector.IsEnabled);
        Assert.Equal("http", ((Category)selector.SelectedItem!).Id);
    }

    [AvaloniaFact]
    public async Task RememberedSignInIsRestoredAtTheNextStartUntilSignedOut()
    {
        await SignedIn();
        // A fresh window reaches the profile pill without signing in, so the sign-in was
        // remembered.
        var restarted = StandIns.Window();
        restarted.Show();
        await Until(() => FindNamed(restarted, "ProfilePill") is not null);
        Click(restarted, "ProfilePill");
        Click(restarted, "ProfileSignOut");
        await Until(() => FindNamed(restarted, "LoginPage") is not null);
        // After sign-out, the next window opens on the login page.
        var again = StandIns.Window();
        again.Show();
        Assert.NotNull(FindNamed(again, "LoginPage"));
    }

    [AvaloniaFact]
    public async Task AltDigitSwitchesLinesAndAFailedSwitchFallsBack()
    {
        var window = await SignedIn();
        var second = new ProviderProfile { Name = "Zweite", Host = "localhost:18080", UseHttps = false, Username = StandIns.User, Password = StandIns.Password };
        await window.Lines.SaveAsync(second, false);
        await window.Lines.SaveAsync(new ProviderProfile { Name = "Tot", Host = "localhost:18099", UseHttps = false, Username = StandIns.User, Password = "x" }, false);
        // Alt+2 picks the second saved line, and the wait also needs the switch finished and the
        // home pill back.
        window.KeyPress(Key.D2, RawInputModifiers.Alt, PhysicalKey.Digit2, "2");
        await Until(() => !window.SwitchingLine && window.Lines.ActiveId == second.Id && FindNamed(window, "ProfilePill") is not null);
        // Alt+3 picks the third line, on a port nothing here serves and with a wrong password. The
        // two waits make sure the attempt has begun and then ended before the checks.
        window.KeyPress(Key.D3, RawInputModifiers.Alt, PhysicalKey.Digit3, "3");
        await Until(() => window.SwitchingLine);
        await Until(() => !window.SwitchingLine);
        // The failed switch leaves the second line active and the window signed in.
        Assert.Equal(second.Id, window.Lines.ActiveId);
        Assert.NotNull(FindNamed(window, "ProfilePill"));
    }

    [Fact]
    public void APastedProviderLinkFillsTheLine()
    {
        // The host with its port, the http scheme, the username and the password are taken from
        // the get.php link.
        Assert.Equal(new ProviderLink("127.0.0.1:18080", false, "demo", "stub-2024"),
            ProviderLink.Parse("http://127.0.0.1:18080/get.php?username=demo&password=stub-2024&type=m3u_plus"));
        // A link with no credentials gives null.
        Assert.Null(ProviderLink.Parse("http://127.0.0.1:18080/"));
    }

    [AvaloniaFact]
    public async Task EndpointCheckAdvisesWhenNoServerAnswers()
    {
        var window = NewUser(new AppConfig { Server = "http://localhost:18097", Mirrors = [] });
        // With no server answering on this address, the advice is Interrupted and it has a title
        // to show.
        await window.CheckEndpointsAsync(true);
        Assert.Equal(ConnectionAdvice.Interrupted, window.Advice());
        Assert.NotEqual("", MainWindow.AdviceText(window.Advice()).Title);
    }

    [AvaloniaFact]
    public async Task ExpiryReminderShowsOncePerDayAndAnEndedAccountShowsExpired()
    {
        var window = await SignedIn();
        var reminder = FindNamed(window, "ExpiryReminder")!;
        // Right after sign-in the reminder shows with a renew button.
        Assert.True(reminder.IsVisible);
        Assert.NotNull(FindNamed(reminder, "ExpiryRenew"));
        // Its last button dismisses it, and a check on the same day keeps it hidden.
        reminder.GetVisualDescendants().OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        await window.CheckAccountExpiryAsync();
        Assert.False(reminder.IsVisible);
        // The argument moves the time the check uses. A day on is a new day, so the reminder
        // returns; thirty days on, the account has ended, so there is no reminder and the expiry
        // reads Expired.
        await window.CheckAccountExpiryAsync(DateTimeOffset.UtcNow.AddDays(1));
        Assert.True(reminder.IsVisible);
        await window.CheckAccountExpiryAsync(DateTimeOffset.UtcNow.AddDays(30));
        Assert.False(reminder.IsVisible);
        Assert.Equal(Localization.T("Abgelaufen", "Expired"), ((TextBlock)FindNamed(window, "AccountExpiry")!).Text);
    }
}
