/*
 * Code-behind for the main window that handles master-password management, secret-answer recovery,
 * wiping all local data, switching the visible content panel, the tools and bug-report links, the
 * update notice and the top banner. The security handlers validate input in the UI and then call
 * SecuritySettingsStore, which holds the security state. RefreshSecuritySettingsUi is called after
 * each successful change so the settings controls match the store. The update check and the banner
 * loader both use BannerClient, and both hide their UI on any failure. Each banner click handler
 * opens the stored click URL only after checking it again with IsSafeHttpUrl.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace SroLogin
{
    public partial class MainWindow : Window
    {
        private void CreateMasterPassword_Click(object sender, RoutedEventArgs e)
        {
            // The flag is read before any change so the status text and message box at the end can
            // say whether the password was changed or created for the first time.
            bool hadMasterPassword = SecuritySettingsStore.HasMasterPassword;
            // When the store says a new master password may not be created (the message cites a
            // missing security record while saved accounts still exist), the handler stops before
            // reading any password box.
            if (!SecuritySettingsStore.CanCreateNewMasterPassword)
            {
                MessageBox.Show(
                    "Güvenlik kaydı bulunamadı ancak kayıtlı hesaplar mevcut. Yeni Ana Şifre oluşturulamaz. Önce eski security-v2.json dosyasını yedeğinden geri yükleyin.",
                    "SrOLoader • Güvenlik",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string currentPassword = CurrentMasterPasswordBox.Password;
            string newPassword = MasterPasswordBox.Password;
            string confirmPassword = MasterPasswordConfirmBox.Password;

            // The current password is checked only when one already exists, and before the length
            // and confirmation checks. On first creation the current-password box is ignored.
            if (hadMasterPassword && !SecuritySettingsStore.VerifyMasterPassword(currentPassword))
            {
                CurrentMasterPasswordBox.Clear();
                MessageBox.Show("Mevcut ana şifre yanlış. Ana şifre değiştirilemedi.", "SrOLogin • Güvenlik", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            if (newPassword.Length < 8)
            {
                MessageBox.Show("Yeni ana şifre en az 8 karakter olmalıdır.", "SrOLogin • Güvenlik", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The comparison is ordinal, so the two entries must match exactly, including case and
            // culture-sensitive characters.
            if (!string.Equals(newPassword, confirmPassword, StringComparison.Ordinal))
            {
                MessageBox.Show("Yeni ana şifre ve tekrar alanı aynı değil.", "SrOLogin • Güvenlik", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The checkbox state is passed in so the preference to save game passwords is
                // stored together with the new master password. If the store throws, its message
                // is shown and no box is cleared, so the user can retry without retyping.
                SecuritySettingsStore.CreateMasterPassword(newPassword, SaveGamePasswordsCheckBox.IsChecked == true);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "SrOLoader • Güvenlik", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // The three password boxes are cleared only after a successful save, so the typed
            // secrets do not stay in the UI.
            CurrentMasterPasswordBox.Clear();
            MasterPasswordBox.Clear();
            MasterPasswordConfirmBox.Clear();
            RefreshSecuritySettingsUi();
            FooterStatusText.Text = hadMasterPassword
                ? "●  Ana şifre güvenli şekilde değiştirildi."
                : "●  Ana şifre güvenli şekilde oluşturuldu.";

            MessageBox.Show(
                hadMasterPassword
                    ? "Ana şifre değiştirildi. Mevcut ana şifre doğrulanmadan bu işlem yapılamaz."
                    : "Ana şifre oluşturuldu. Şifrenin kendisi diske kaydedilmedi.\n\n" +
                      "Ana şifrenizi unutursanız ileride şifreli olarak saklanan oyun parolaları açılamaz.",
                "SrOLogin • Güvenlik",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Sets up a secret recovery answer. It needs an existing master password, re-verifies it
        /// through AskSecret, and then asks for the answer twice.
        /// </summary>
        private void RecoverySetup_Click(object sender, RoutedEventArgs e)
        {
            // Without a master password the handler returns silently, with no message.
            if (!SecuritySettingsStore.HasMasterPassword) return;
            if (!AskSecret("Gizli Yanıt Oluştur", "Mevcut Ana Şifreniz:", out string currentMaster)) return;
            if (!SecuritySettingsStore.VerifyMasterPassword(currentMaster))
            {
                MessageBox.Show("Ana Şifre yanlış.", "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!AskSecret("Gizli Yanıt Oluştur", "SrOLoader Hatırlatma Anahtarı (8-128 karakter; büyük/küçük harfe duyarlı):", out string answer)) return;
            if (!AskSecret("Gizli Yanıt Oluştur", "Gizli kurtarma yanıtını tekrar yazın:", out string confirm)) return;
            // The two answers are compared with ordinal string equality (case-sensitive). The
            // length and character rule is left to ValidRecoveryAnswer.
            if (answer != confirm || !SecuritySettingsStore.ValidRecoveryAnswer(answer))
            {
                MessageBox.Show("Yanıtlar eşleşmiyor veya karakter kuralına uymuyor.", "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // The verified current master password is passed along with the answer, and the UI
                // is refreshed only if the store call does not throw.
                SecuritySettingsStore.SetRecoveryAnswer(currentMaster, answer);
                RefreshSecuritySettingsUi();
                MessageBox.Show("Gizli kurtarma yanıtı kaydedildi. Yanıtınızı güvenli bir yerde saklayın.", "SrOLoader");
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Resets the master password using the recovery answer. The answer is checked first, so
        /// the new password is requested only after a correct answer. A wrong answer only shows a
        /// message, and the user can try again.
        /// </summary>
        private void RecoveryReset_Click(object sender, RoutedEventArgs e)
        {
            if (!SecuritySettingsStore.HasRecoveryAnswer)
            {
                MessageBox.Show("Önceden tanımlanmış kurtarma yanıtı bulunamadı.", "SrOLoader");
                return;
            }
            if (!AskSecret("Ana Şifre Kurtarma", "Gizli Kurtarma Yanıtınız:", out string answer)) return;
            if (!SecuritySettingsStore.VerifyRecoveryAnswer(answer))
            {
                MessageBox.Show("Gizli yanıt yanlış. Kalıcı kilit yok; daha sonra yeniden deneyebilirsiniz.", "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            if (!AskSecret("Ana Şifre Kurtarma", "Yeni Ana Şifre (en az 8 karakter):", out string newMaster)) return;
            if (!AskSecret("Ana Şifre Kurtarma", "Yeni Ana Şifre tekrar:", out string confirm)) return;
            // A mismatch or a new password shorter than 8 characters rejects the reset. This is
            // the same minimum length used when a password is created.
            if (newMaster != confirm || newMaster.Length < 8)
            {
                MessageBox.Show("Ana Şifreler eşleşmiyor veya çok kısa.", "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            try
            {
                // The answer is passed to the store again together with the new password, rather
                // than only the result of the earlier check.
                SecuritySettingsStore.ResetMasterPasswordWithRecovery(answer, newMaster);
                RefreshSecuritySettingsUi();
                MessageBox.Show("Ana Şifre yenilendi.", "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show(ex.Message, "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        /// <summary>
        /// Deletes every local data file after two confirmations: a Yes/No box, then a dialog where
        /// a fixed phrase must be typed exactly. The application shuts down whether or not the
        /// deletion fully succeeds.
        /// </summary>
        private void ResetAllLocalData_Click(object sender, RoutedEventArgs e)
        {
            if (MessageBox.Show(
                "SrOLoader'a ait tüm yerel hesaplar, sunucular, şifreler, yedekler ve ayarlar silinecek.\n" +
                "Silinen veriler geri alınamaz. Silkroad oyun dosyalarına dokunulmaz.\n\nDevam edilsin mi?",
                "SrOLoader • TÜM VERİLERİ SİL", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;

            // The dialog is owned by this window and centred on it. It has only a delete button,
            // so closing it with the title bar leaves DialogResult unset, and the check after
            // ShowDialog treats that as a cancel.
            Window prompt = new()
            {
                Title = "SrOLoader – Kalıcı Silme Onayı",
                Owner = this,
                Width = 470,
                Height = 240,
                WindowStartupLocation = WindowStartupLocation.CenterOwner,
                ResizeMode = ResizeMode.NoResize,
                ShowInTaskbar = false,
                Background = new SolidColorBrush(Color.FromRgb(8, 18, 28)),
                Foreground = Brushes.White
            };
            var panel = new StackPanel { Margin = new Thickness(20) };
            panel.Children.Add(new TextBlock
            {
                Text = "Tüm yerel SrOLoader verilerini silmek için aşağıdaki kutuya aynen yazın:\nTUM VERILERIMI SIL",
                Foreground = Brushes.White,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 0, 0, 12)
            });
            var field = new TextBox { Height = 34, Background = new SolidColorBrush(Color.FromRgb(15, 32, 48)), Foreground = Brushes.White };
            panel.Children.Add(field);
            var delete = new Button { Content = "Tüm Verileri Kalıcı Sil", Width = 195, Height = 36, HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0) };
            delete.Click += (_, _) =>
            {
                // The ordinal comparison makes the phrase case-sensitive, and it must also have no
                // extra spaces. A wrong phrase keeps the dialog open.
                if (!string.Equals(field.Text, "TUM VERILERIMI SIL", StringComparison.Ordinal))
                {
                    MessageBox.Show("Onay metni eşleşmiyor. Hiçbir şey silinmedi.", "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                prompt.DialogResult = true;
            };
            panel.Children.Add(delete);
            prompt.Content = panel;
            if (prompt.ShowDialog() != true) return;

            // The folder is LocalApplicationData combined with "SroLogin". Logs live under the
            // application's base directory, which OpenLogsFolder uses, so this wipe does not
            // remove them.
            string root = Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroLogin"));
            // Safety: never delete anything except the dedicated SrOLoader folder.
            if (!string.Equals(Path.GetFileName(root.TrimEnd(Path.DirectorySeparatorChar)), "SroLogin", StringComparison.OrdinalIgnoreCase))
                return;
            // Shutdown runs in both branches. After a partial delete the process still exits, and
            // the warning says some files may remain.
            try
            {
                if (Directory.Exists(root)) Directory.Delete(root, recursive: true);
                MessageBox.Show("Yerel SrOLoader verileri silindi. Program kapanıyor. Yeniden başlatınca sıfırdan kurulum yapabilirsiniz.",
                    "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Information);
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Temizleme tamamlanamadı. Bazı dosyalar kalmış olabilir.\n" + ex.Message,
                    "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Error);
                Application.Current.Shutdown();
            }
        }

        /// <summary>
        /// Shows a modal prompt with one password box. It returns true and the typed text only when
        /// "Devam" is pressed, or Enter is pressed since that button is IsDefault. Cancel or
        /// closing the window returns false with an empty result.
        /// </summary>
        private bool AskSecret(string title, string question, out string result)
        {
            string value = "";
            Window prompt = new() { Title = "SrOLoader – " + title, Owner = this, Width = 450, Height = 215, WindowStartupLocation = WindowStartupLocation.CenterOwner, ResizeMode = ResizeMode.NoResize, ShowInTaskbar = false, Background = new SolidColorBrush(Color.FromRgb(8,18,28)), Foreground = Brushes.White };
            StackPanel panel = new() { Margin = new(20) };
            panel.Children.Add(new TextBlock { Text=question, Foreground=Brushes.White, TextWrapping=TextWrapping.Wrap, Margin=new(0,0,0,12)});
            PasswordBox field = new() { Height=35, Background=new SolidColorBrush(Color.FromRgb(15,32,48)), Foreground=Brushes.White };
            panel.Children.Add(field);
            StackPanel actions = new() { Orientation=Orientation.Horizontal, HorizontalAlignment=HorizontalAlignment.Right, Margin=new(0,14,0,0)};
            Button cancel = new() { Content="İptal", Width=75, Height=32, Margin=new(0,0,8,0) };
            cancel.Click += (_,_) => prompt.DialogResult=false;
            Button ok = new() { Content="Devam", Width=90, Height=32, IsDefault=true };
            // The password is copied into the captured local before the box is cleared. Setting
            // DialogResult closes the dialog, so ShowDialog returns true.
            ok.Click += (_,_) => { value = field.Password; field.Clear(); prompt.DialogResult=true; };
            actions.Children.Add(cancel); actions.Children.Add(ok); panel.Children.Add(actions);
            prompt.Content=panel;
            // Focus is set on Loaded because the box cannot take keyboard focus before the window
            // is shown.
            prompt.Loaded += (_,_) => field.Focus();
            bool accepted = prompt.ShowDialog()==true;
            // On cancel the out value is always "" and never null, so callers can use it without a
            // null check.
            result = accepted ? value : "";
            return accepted;
        }

        /// <summary>
        /// Checks a typed master password against the store without changing anything, then reports
        /// the result in the footer and in a message box.
        /// </summary>
        private void VerifyMasterPassword_Click(
            object sender,
            RoutedEventArgs e)
        {
            string typedPassword =
                VerifyMasterPasswordBox.Password;

            if (string.IsNullOrEmpty(typedPassword))
            {
                MessageBox.Show(
                    "Doğrulamak için ana şifreyi üstteki doğrulama alanına girin.",
                    "SrOLogin • Güvenlik",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                return;
            }

            bool isValid =
                SecuritySettingsStore.VerifyMasterPassword(typedPassword);

            // The box is cleared whether the check passed or failed, so the secret does not stay
            // on screen.
            VerifyMasterPasswordBox.Clear();

            FooterStatusText.Text = isValid
                ? "●  Ana şifre doğrulandı."
                : "●  Ana şifre doğrulanamadı.";

            MessageBox.Show(
                isValid
                    ? "Ana şifre doğru."
                    : "Ana şifre yanlış.",
                "SrOLogin • Güvenlik",
                MessageBoxButton.OK,
                isValid
                    ? MessageBoxImage.Information
                    : MessageBoxImage.Error);
        }

        /// <summary>
        /// Saves the "save game passwords" preference whenever the checkbox changes.
        /// </summary>
        private void SaveGamePasswords_Changed(
    object sender,
    RoutedEventArgs e)
        {
            // Changes raised before the window has loaded are ignored, and so is any change made
            // while no master password exists. In that second case the checkbox moves but nothing
            // is stored.
            if (!IsLoaded || !SecuritySettingsStore.HasMasterPassword)
                return;

            SecuritySettingsStore.SetSaveGamePasswords(
                SaveGamePasswordsCheckBox.IsChecked == true);

            // The UI is refreshed right after saving so the other security controls reflect the
            // new preference.
            RefreshSecuritySettingsUi();

            FooterStatusText.Text =
                SaveGamePasswordsCheckBox.IsChecked == true
                    ? "●  Oyun şifrelerini güvenli kaydetme tercihi açıldı."
                    : "●  Oyun şifrelerini kaydetme tercihi kapatıldı.";
        }

        /// <summary>
        /// Collapses all six content panels and then shows only the one passed in. This keeps at
        /// most one content area visible and writes the given footer text.
        /// </summary>
        private void ShowMainContent(FrameworkElement panel, string footerText)
        {
            HomeMainGrid.Visibility = Visibility.Collapsed;
            ServersPanel.Visibility = Visibility.Collapsed;
            AccountsPanel.Visibility = Visibility.Collapsed;
            SettingsPanel.Visibility = Visibility.Collapsed;
            ToolsPanel.Visibility = Visibility.Collapsed;
            AboutPanel.Visibility = Visibility.Collapsed;
            panel.Visibility = Visibility.Visible;
            FooterStatusText.Text = footerText;
        }

        private void ToolsMenu_Click(object sender, RoutedEventArgs e) => ShowMainContent(ToolsPanel, "●  Araçlar • Tanılama ve Bug Bildir");

        private void AboutMenu_Click(object sender, RoutedEventArgs e) => ShowMainContent(AboutPanel, "●  Hakkında • Kullanım Rehberi");

        private void OpenLogsFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The Logs folder is created if it is missing, so the shell always gets an
                // existing folder to open. With UseShellExecute the path opens in the system file
                // browser.
                string logsDir = Path.Combine(AppContext.BaseDirectory, "Logs");
                Directory.CreateDirectory(logsDir);
                Process.Start(new ProcessStartInfo { FileName = logsDir, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show("Logs klasörü açılamadı.\n\n" + ex.Message, "SrOLogin • Araçlar", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void BugReportEmail_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                const string to = "bugs@launcher-portal.example";
                // Subject and body are percent-encoded so spaces and the CRLF line breaks form a
                // valid mailto URI. The body holds a template for the version, the problem and the
                // steps to reproduce.
                string subject = Uri.EscapeDataString("SrOLoader Bug Bildirimi");
                string body = Uri.EscapeDataString("SrOLoader sürümü: RC53\r\n\r\nSorun açıklaması:\r\n\r\nİşletim sistemi ve sorunu tekrar oluşturma adımlarını yazın.");
                Process.Start(new ProcessStartInfo { FileName = "mailto:" + to + "?subject=" + subject + "&body=" + body, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                // If no mail handler opens the mailto link, the address is shown in the message so
                // the user can write to it by hand.
                MessageBox.Show("E-posta uygulaması açılamadı.\n\nAdres: bugs@launcher-portal.example\n\n" + ex.Message, "SrOLoader • Bug Bildir", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        private void BugReportWhatsApp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The channel link is passed to the shell, which opens it in the default browser.
                Process.Start(new ProcessStartInfo
                {
                    FileName = "https://www.whatsapp.com/channel/EXAMPLE_CHANNEL_ID",
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                MessageBox.Show("WhatsApp kanalı açılamadı.\n\n" + ex.Message, "SrOLogin • Bug Bildir", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Turns a release label into a number by keeping only its digits. For example, "RC53"
        /// gives 53 and "RC1.2" gives 12. Null, blank, digit-free input, or digits too large for an
        /// int all give 0.
        /// </summary>
        private static int RcNumber(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return 0;

            return int.TryParse(new string(value.Where(char.IsDigit).ToArray()), out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Asks the version endpoint for the latest release and shows the update notice only when
        /// that release's number is higher than 53. For example, "RC54" gives 54 &gt; 53, so the
        /// notice is shown, while "RC53" or a missing latest value (0) hides it.
        /// </summary>
        private async Task CheckForUpdateAsync()
        {
            try
            {
                string url =
                    "https://www.launcher-portal.example/api/version.php?current=" +
                    Uri.EscapeDataString(
                        "RC53");
                string response = await BannerClient.GetStringAsync(url);
                var result = JsonSerializer.Deserialize<VersionApiResponse>(response);
                if (result == null || RcNumber(result.latest) <= RcNumber("RC53"))
                {
                    UpdateNoticeHost.Visibility = Visibility.Collapsed;
                    return;
                }
                // An unsafe or missing URL in the response is replaced by the fixed download page,
                // so the click handler always has an http(s) target once the notice is visible.
                _updateClickUrl = IsSafeHttpUrl(result.url) ? result.url : "https://www.launcher-portal.example/download/";
                UpdateNoticeText.Text = string.IsNullOrWhiteSpace(result.message)
                    ? "Yeni SrOLoader sürümü yayınlandı: " + result.latest + " — Güncellemek için tıklayın"
                    : result.message;
                UpdateNoticeHost.Visibility = Visibility.Visible;
            }
            catch
            {
                UpdateNoticeHost.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Opens the URL stored by the last update check that showed the notice, and marks the
        /// click handled.
        /// </summary>
        private void UpdateNotice_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            OpenExternalUrl(_updateClickUrl);
        }

        /// <summary>
        /// Builds the shared client with a 10-second timeout and a fixed User-Agent that carries
        /// the release label.
        /// </summary>
        private static HttpClient CreateBannerClient()
        {
            var client =
                new HttpClient
                {
                    Timeout =
                        TimeSpan.FromSeconds(10)
                };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("SrOLoader/RC53 (+https://www.launcher-portal.example/)");
            return client;
        }

        private async Task LoadTopBannerAsync()
        {
            try
            {
                // The request sends the install id and version. The "_" parameter is the current
                // Unix time in milliseconds, which makes each URL unique so cached responses are
                // not reused.
                string url =
                    "https://www.launcher-portal.example/api/banner.php" +
                    "?position=logo-reklam" +
                    "&install_id=" +
                    Uri.EscapeDataString(_installId) +
                    "&version=" +
                    Uri.EscapeDataString(
                        "RC53") +
                    "&_=" +
                    DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                string response =
                    await BannerClient.GetStringAsync(url);
                var banner =
                    JsonSerializer.Deserialize<BannerApiResponse>(response);

                // A missing, inactive or non-http(s) image URL clears all banner state, the same
                // way the catch block does, so a stale image and link never stay active.
                if (banner == null ||
                    !banner.active ||
                    !IsSafeHttpUrl(banner.image_url))
                {
                    TopBannerImage.Source = null;
                    TopBannerHost.Visibility = Visibility.Collapsed;
                    _activeTopBannerId = 0;
                    _topBannerClickUrl = string.Empty;
                    return;
                }

                _activeTopBannerId = banner.banner_id;
                // The click URL is kept only if it is safe. When the banner has a positive id,
                // EnsureInstallId is applied to it. An unsafe click URL leaves an empty string, so
                // the banner is shown but clicks do nothing.
                _topBannerClickUrl =
                    IsSafeHttpUrl(banner.click_url)
                        ? _activeTopBannerId > 0
                            ? EnsureInstallId(banner.click_url)
                            : banner.click_url
                        : string.Empty;

                // The image is downloaded through the same client and its timeout. The host is
                // made visible only after LoadTopBannerImage returns.
                byte[] imageBytes =
                    await BannerClient.GetByteArrayAsync(banner.image_url);

                LoadTopBannerImage(imageBytes);
                TopBannerHost.Visibility = Visibility.Visible;
                // An impression event is sent only for banners with a positive id, and only after
                // the banner has become visible.
                if (_activeTopBannerId > 0)
                {
                    await SendBannerEventAsync(
                        _activeTopBannerId,
                        "impression");
                }
            }
            catch
            {
                TopBannerImage.Source = null;
                TopBannerHost.Visibility = Visibility.Collapsed;
                _activeTopBannerId = 0;
                _topBannerClickUrl = string.Empty;
            }
        }

        /// <summary>
        /// Marks the left-button press on the banner as handled in the tunnelling phase, so the
        /// press does not continue through the normal routing to other handlers.
        /// </summary>
        private void TopBanner_PreviewMouseLeftButtonDown(
            object sender,
            MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void TopBannerImage_MouseLeftButtonUp(
            object sender,
            MouseButtonEventArgs e)
        {
            // The click is marked handled before the URL check, so the event reaches the host
            // handler already handled even when nothing is opened.
            e.Handled = true;

            if (!IsSafeHttpUrl(_topBannerClickUrl))
                return;

            OpenExternalUrl(_topBannerClickUrl);
        }

        private void TopBanner_MouseLeftButtonUp(
            object sender,
            MouseButtonEventArgs e)
        {
            // Clicks on the banner host outside the image are marked handled only when a valid URL
            // will actually be opened. Otherwise the event keeps bubbling.
            if (!IsSafeHttpUrl(_topBannerClickUrl))
                return;

            e.Handled = true;
            OpenExternalUrl(_topBannerClickUrl);
        }
    }
}
