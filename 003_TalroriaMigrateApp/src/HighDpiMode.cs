// .NET Framework's Windows Forms has no Application.SetHighDpiMode: there the DPI mode comes from
// the app.config (and Mono draws at the screen's own scale), so the call reports it left unchanged.
namespace Talroria.Migrate.App;

internal enum HighDpiMode { Unaware, SystemAware, PerMonitor, PerMonitorV2, DpiUnawareGdiScaled }

internal static class ApplicationDpi
{
    extension(Application)
    {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
