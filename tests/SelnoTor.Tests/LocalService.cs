/*
 * Builds and starts one local service host for the whole test assembly, the first time any test
 * asks for it. Tests can reach the host's ServiceState to change what the service answers. Before
 * any test runs, the client's settings are pointed at a fresh temporary folder. The file also
 * supplies the headless Avalonia app and a polling helper. Test parallelization is turned off
 * because every test shares this one host and this one settings folder.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Headless;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using SelnoTor.Stubs.LocalService;

[assembly: AvaloniaTestApplication(typeof(SelnoTor.Tests.LocalService))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SelnoTor.Tests;

/// <summary>
/// Starts the local service stand-in once, in-process, on its default address, and gives the
/// client's settings a temporary folder (LocalApplicationData is XDG_DATA_HOME here).
/// </summary>
public static class LocalService
{
    /// <summary>
    /// Lazy in its default mode runs this factory at most once, even when several threads ask at
    /// the same time.
    /// </summary>
    private static readonly Lazy<WebApplication> App = new(() =>
    {
        var app = LocalServiceHost.Build([]);
        // Task.Run starts the host on the thread pool, away from the calling test's
        // synchronization context, and the call blocks until the host has started.
        Task.Run(() => app.StartAsync()).GetAwaiter().GetResult();
        return app;
    });

    /// <summary>
    /// Resolving the state goes through App.Value, so reading it also starts the host.
    /// </summary>
    public static ServiceState State => App.Value.Services.GetRequiredService<ServiceState>();

    /// <summary>
    /// Runs when the module loads, before any test, so the settings store reads and writes only
    /// inside the temporary directory.
    /// </summary>
    [ModuleInitializer]
    internal static void UseTemporarySettingsFolder() =>
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateTempSubdirectory("selnotor-tests").FullName);

    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<Client.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());

    public static void Start() => _ = App.Value;

    /// <summary>
    /// Polls up to 100 times at 50 ms, about 5 seconds in all. The final Assert makes a timeout
    /// fail the test instead of returning quietly.
    /// </summary>
    public static async Task WaitUntil(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++)
        {
            await Task.Delay(50);
        }

        Assert.True(condition());
    }
}
