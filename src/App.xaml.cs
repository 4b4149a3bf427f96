/*
 * Runs an authorization check at startup before any window exists, then either shows a warning and
 * shuts the application down, or creates and shows the main window when the check allows use.
 */
using System;
using System.Windows;

namespace SroLogin
{
    public partial class App : Application
    {
        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Only Allowed is read here, because the check applies its own cached fallback and
            // offline grace, so nothing else needs handling in this method.
            var authorization = await AuthorizationService.CheckAsync();
            if (!authorization.Allowed)
            {
                MessageBox.Show(
                    "Kullandığınız SroMobiL sürümünün doğrulaması yapılamadı.\n\n" +
                    "Güvenliğiniz için yalnızca TorreTor tarafından yayınlanan orijinal sürümü kullanınız.\n\n" +
                    "Orijinal ve güncel sürüm:\nhttps://portal.example/serverler/srologin-download-silkroad-loader-auto-login-ve-multi-client.1061/\n\n" +
                    "SroMobiL kapatılacaktır.",
                    "SroMobiL • Sürüm Doğrulaması",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                Shutdown();
                return;
            }

            var window = new MainWindow();
            MainWindow = window;
            window.Show();
        }
    }
}
