/*
 * Sets up the headless Avalonia app that the tests run in. A fresh temporary XDG_DATA_HOME is set
 * before the app is built, so saved data never reaches a real user folder. Tests run one at a time
 * because they share that folder and the one app, and UI.Open deletes the folder.
 */
using Avalonia;
using Avalonia.Headless;

[assembly: AvaloniaTestApplication(typeof(Bygdeinventering_Pro.Tests.TestApp))]
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Bygdeinventering_Pro.Tests;

public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp()
    {
        // Programmets data hamnar i en tillfällig mapp under testerna
        Environment.SetEnvironmentVariable("XDG_DATA_HOME",
            Path.Combine(Path.GetTempPath(), "bygdeinventering-tests-" + Guid.NewGuid().ToString("N")));
        // With UseHeadlessDrawing off, Skia does real rendering, which image saving and rendering
        // to a bitmap depend on.
        return AppBuilder.Configure<App>()
            .UseSkia()
            .WithInterFont()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false });
    }
}
