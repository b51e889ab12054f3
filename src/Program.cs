/*
 * Entry point that configures Avalonia with App, platform detection and trace logging, then runs
 * it under the classic desktop lifetime.
 */
using System;
using Avalonia;

namespace Bygdeinventering_Pro
{
    internal static class Program
    {
        [STAThread]
        public static void Main(string[] args)
        {
            BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
        }

        public static AppBuilder BuildAvaloniaApp()
        {
            return AppBuilder.Configure<App>()
                .UsePlatformDetect()
                .LogToTrace();
        }
    }
}
