using System.Text;
using Avalonia.Headless.XUnit;
using BriroRa.Desktop;

namespace BriroRa.Tests;

[Collection("window")]
public class StartTests
{
    [AvaloniaFact]
    public async Task SecondStartHandsItsRequestToTheRunningInstance()
    {
        SingleInstance.Name = "RALDEZA-PLAY-test-" + Guid.NewGuid().ToString("N");
        var lifetime = SingleInstance.Acquire(null);
        Assert.NotNull(lifetime);
        var opened = new TaskCompletionSource<LaunchRequest>();
        SingleInstance.ListenForOpenRequests(opened.SetResult);
        SingleInstance.Listen();
        // Another thread stands for the second process: a mutex is re-entrant on its own thread.
        Assert.Null(await Task.Run(() => SingleInstance.Acquire(LaunchRequest.ParseValue("series:7:e3"))));
        Assert.Equal("series:7:e3", (await opened.Task.WaitAsync(TimeSpan.FromSeconds(10))).Value);
        lifetime.ReleaseMutex();
        lifetime.Dispose();
    }

    [Fact]
    public void PlaybackSelfCheckPlaysWithTheInstalledLibVlc() => Assert.Equal(0, PlaybackRuntime.SelfCheck());

    [Fact]
    public void UserSettingsCannotRedirectUpdatesOrThePanel()
    {
        var config = new AppConfig { PanelUrl = "https://elsewhere.example/", UpdatePublicKey = "user key" };
        ReleaseTrust.Apply(config);
        Assert.NotEqual("https://elsewhere.example/", config.PanelUrl);
        Assert.NotEqual("user key", config.UpdatePublicKey);
    }
}

public class SessionStoreTests
{
    [Fact]
    public async Task RemembersSignInEncryptedPerProviderAndForgetsATornFile()
    {
        var directory = Directory.CreateTempSubdirectory().FullName;
        var store = new SessionStore(directory, "http://line.example:8080/");
        await store.SaveAsync("anna", "secret-pass");
        var file = Assert.Single(Directory.GetFiles(directory));
        Assert.DoesNotContain("secret-pass", Encoding.UTF8.GetString(File.ReadAllBytes(file)));
        Assert.Equal(new SessionStore.Saved("anna", "secret-pass"), await new SessionStore(directory, "http://line.example:8080").LoadAsync());
        Assert.False(new SessionStore(directory, "http://other.example").Exists);

        File.WriteAllBytes(file, [1, 2, 3]);
        Assert.Null(await store.LoadAsync());
        Assert.False(store.Exists);
    }
}

[Collection("window")]
public class WindowStartTests
{
    [AvaloniaFact]
    public void TheWindowOpensOnTheSignInScreen()
    {
        var window = StandIns.Window();
        window.Show();
        Assert.NotNull(FindNamed(window, "LoginPage"));
    }

    internal static Avalonia.Controls.Control? FindNamed(Avalonia.Visual root, string name) =>
        Avalonia.VisualTree.VisualExtensions.GetVisualDescendants(root).OfType<Avalonia.Controls.Control>().FirstOrDefault(c => c.Name == name);
}
