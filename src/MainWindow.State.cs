/*
 * Holds the main window's runtime state and the startup sequence that fills it. The constructor
 * restores the chosen silkroad.exe path and any clients still running from the last session, then
 * builds the settings and account views. It then starts a one-second and a three-second dispatcher
 * timer, fires the banner, update and heartbeat work without awaiting it, and leaves AutoLogin
 * until Loaded. Per-profile dictionaries keyed by ProfileId hold each client's process id and
 * start time; SaveRuntimeClientState writes the live ones and RestoreRuntimeClientState reads them
 * back on the next start. Administrator mode is a window flag toggled with the master password and
 * checked through RequireAdministratorMode, while the backup handlers hand the master password to
 * BackupStore and show its result or exception.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using Microsoft.Win32;

namespace SroLogin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Id passed to RegisterHotKey and UnregisterHotKey for the quick-hide hotkey; both calls
        /// must use the same value so the registration can be removed again.
        /// </summary>
        private const int HotkeyIdQuickHide = 0x5151;
        private const uint VkQ = 0x51;
        /// <summary>
        /// Window message number Windows posts to the registering window when a registered hotkey
        /// is pressed.
        /// </summary>
        private const int WmHotkey = 0x0312;
        private const string TorreTorUrl = "https://www.launcher-portal.example/";
        private const string HeartbeatApiUrl = "https://www.cyrofen.example/api/heartbeat.php";
        private const string BannerEventApiUrl = "https://www.cyrofen.example/api/banner_event.php";
        /// <summary>
        /// Dialog filter shared by create, verify and restore, so all three only offer .srb files.
        /// </summary>
        private const string BackupFilter = "SroLogin yedeği (*.srb)|*.srb";

        /// <summary>
        /// The chosen silkroad.exe path is kept beside the other data files, so the server
        /// selection survives a restart.
        /// </summary>
        private static readonly string SelectedClientFilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroLogin", "selected-client.txt");

        /// <summary>
        /// SetLastError lets a failed registration be inspected afterwards with
        /// Marshal.GetLastWin32Error, for example when another program already holds the key
        /// combination.
        /// </summary>
        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("user32.dll")]
        private static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

        /// <summary>
        /// Per-profile counters keyed by ProfileId; _profileClientPids is the map that restore,
        /// save, AutoLogin and the same-Game-ID check read, and an entry can outlive its process,
        /// so every reader checks IsProcessAlive first.
        /// </summary>
        private readonly Dictionary<string, int> _profileClientPids = new(), _profileReconnectCounts = new(), _profileLoginGeneration = new(), _dcTextConfirmCounts = new(), _dcTextScanCounts = new();
        /// <summary>
        /// Start time per profile; SaveRuntimeClientState writes only profiles that have one, and
        /// RestoreRuntimeClientState puts it back for clients that survived the last session.
        /// </summary>
        private readonly Dictionary<string, DateTime> _profileStartedAt = new(), _profileDcSensorArmAt = new();
        private readonly Dictionary<string, TimeSpan> _profileAccumulatedDuration = new(), _profileLastDuration = new();
        private readonly Dictionary<string, TextBlock> _profileStatusViews = new(), _profileDurationViews = new(), _profileReconnectViews = new();
        private readonly HashSet<string> _profileManualStop = new(), _profileReconnectInProgress = new(), _profileEverStarted = new();
        private AccountProfile? _selectedAccountProfile;
        private string? _selectedClientPath;
        private int? _trackedClientPid;
        private string _installId = "";
        // One login automation at a time, shared by manual starts, AutoLogin and reconnects.
        private readonly SemaphoreSlim _loginAutomationGate = new(1, 1);
        /// <summary>
        /// False on every launch, so each session must enter the master password again;
        /// AdministratorMode_Click flips it.
        /// </summary>
        private bool _securityAdministratorMode;
        private bool _quickHidden;
        private WindowState _stateBeforeQuickHide;
        private readonly List<IntPtr> _quickHiddenClientWindows = new();
        private HwndSource? _hotkeySource;
        private DispatcherTimer? _bannerTimer, _topBannerTimer, _telemetryTimer;
        private readonly List<BitmapFrame> _bannerFrames = new(), _topBannerFrames = new();
        private readonly List<int> _bannerFrameDelays = new(), _topBannerFrameDelays = new();
        private int _bannerFrameIndex, _topBannerFrameIndex, _activeBannerId, _activeTopBannerId, _activeLeftLogoBannerId, _activeRightLogoBannerId;
        private string _bannerClickUrl = "", _topBannerClickUrl = "", _leftLogoBannerClickUrl = "", _rightLogoBannerClickUrl = "", _updateClickUrl = "";

        public MainWindow()
        {
            InitializeComponent();
            // SourceInitialized and Closed fire once per window, so both handlers are attached
            // here before the window is shown.
            SourceInitialized += MainWindow_SourceInitialized;
            Closed += MainWindow_Closed;
            // Made once on first run and reused afterwards, so the id stays the same across
            // starts; it is read before StartTelemetryHeartbeat runs at the end of the
            // constructor.
            _installId = TelemetryStore.GetOrCreateInstallId();

            // A missing or unreadable file leaves the path null and the placeholder text is shown;
            // Trim drops surrounding whitespace such as a trailing newline.
            try { _selectedClientPath = File.Exists(SelectedClientFilePath) ? File.ReadAllText(SelectedClientFilePath).Trim() : null; } catch { }
            SelectedClientPathText.Text = string.IsNullOrWhiteSpace(_selectedClientPath) ? "Henüz sunucu seçilmedi." : _selectedClientPath;
            // Runs before AutoLogin starts, so a profile whose client survived the last session
            // already has a live pid and is not started a second time.
            RestoreRuntimeClientState();
            RefreshSecuritySettingsUi();
            LoadAccountForSelectedServer();

            // Both timers are locals, so nothing outside the constructor holds a reference to stop
            // them; they tick for as long as the dispatcher runs.
            var runtimeTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            runtimeTimer.Tick += (_, _) => UpdateProfileRuntimeViews();
            runtimeTimer.Start();
            var dcSensorTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(3) };
            dcSensorTimer.Tick += (_, _) => RunDisconnectedTextSensor();
            dcSensorTimer.Start();

            // Fire-and-forget: the returned tasks are discarded, so a failure inside these loads
            // is not observed here, and the window opens without waiting for them.
            _ = LoadTopBannerAsync();
            _ = LoadSideLogoBannersAsync();
            _ = LoadBannerAsync();
            _ = CheckForUpdateAsync();
            StartTelemetryHeartbeat();
            // Deferred to Loaded so the window is built before any login automation starts.
            Loaded += (_, _) => StartAutoLoginProfiles();
        }

        /// <summary>
        /// Each menu button swaps the visible panel and sets the header text through
        /// ShowMainContent.
        /// </summary>
        private void HomeMenu_Click(object sender, RoutedEventArgs e) => ShowMainContent(HomeMainGrid, "●  Ana Sayfa");

        private void ServersMenu_Click(object sender, RoutedEventArgs e) => ShowMainContent(ServersPanel, "●  Sunucular • silkroad.exe seçimi");

        private void CharactersMenu_Click(object sender, RoutedEventArgs e) => ShowMainContent(AccountsPanel, "●  Karakterler • Hesap / karakter profilleri");

        private void SettingsMenu_Click(object sender, RoutedEventArgs e) => ShowMainContent(SettingsPanel, "●  Ayarlar • Güvenlik ve Yedekleme");

        /// <summary>
        /// Returns false for zero or negative ids, for ids with no process (GetProcessById throws)
        /// and for any other error while querying the process.
        /// </summary>
        private static bool IsProcessAlive(int pid)
        {
            if (pid <= 0) return false;
            try
            {
                using var process = Process.GetProcessById(pid);
                return !process.HasExited;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Looks for another tracked profile with a live client whose stored Game ID matches,
        /// ignoring case.
        /// </summary>
        private bool TryFindActiveSameGameId(AccountProfile profile, out AccountProfile? activeProfile, out int activePid)
        {
            // Iterates over a copy of the entries and skips the profile itself and any entry whose
            // process has exited; the first remaining profile with the same Game ID wins, e.g.
            // stored "Gamer1" matches "gamer1".
            foreach (var kvp in _profileClientPids.ToList())
            {
                if (kvp.Key == profile.ProfileId || !IsProcessAlive(kvp.Value)) continue;
                // Each other profile is reloaded from ProfileStore, so its current Game ID is
                // compared; a profile deleted since its client started loads as null and is passed
                // over.
                var other = ProfileStore.LoadById(kvp.Key);
                if (other != null && string.Equals(other.GameId, profile.GameId, StringComparison.OrdinalIgnoreCase))
                {
                    activeProfile = other;
                    activePid = kvp.Value;
                    return true;
                }
            }

            activeProfile = null;
            activePid = 0;
            return false;
        }

        /// <summary>
        /// Callers abandon their action when this returns false; the message points the user to the
        /// Settings panel.
        /// </summary>
        private bool RequireAdministratorMode()
        {
            if (_securityAdministratorMode) return true;
            MessageBox.Show("Bu işlem için önce Ayarlar bölümünden Yönetici Modu'nu açın.", "SrOLoader • Güvenlik", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        /// <summary>
        /// Turning the mode on needs the master password; turning it off needs nothing. The rows
        /// are rebuilt either way, since their Edit and Del buttons follow the mode.
        /// </summary>
        private void AdministratorMode_Click(object sender, RoutedEventArgs e)
        {
            // Only switching on is guarded: without a master password the mode cannot be entered
            // at all, and a cancelled prompt or wrong password leaves the flag unchanged.
            if (!_securityAdministratorMode)
            {
                if (!SecuritySettingsStore.HasMasterPassword)
                {
                    MessageBox.Show("Yönetici Modu için önce bir Ana Şifre oluşturun.", "SrOLoader • Güvenlik", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
                if (!AskSecret("Yönetici Modu", "Ana Şifreniz:", out string master)) return;
                if (!SecuritySettingsStore.VerifyMasterPassword(master))
                {
                    MessageBox.Show("Ana Şifre yanlış.", "SrOLoader • Güvenlik", MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }
            }

            // Reached after a verified password when switching on, or directly when switching off.
            _securityAdministratorMode = !_securityAdministratorMode;
            AdministratorModeButton.Content = _securityAdministratorMode ? "Yönetici Modunu Kapat" : "Yönetici Modunu Aç";
            // The header's action column follows the rows' width (CreateAccountRow).
            AccountActionsHeaderColumn.Width = new GridLength(_securityAdministratorMode ? 254 : 200);
            LoadAccountForSelectedServer();
            FooterStatusText.Text = _securityAdministratorMode ? "●  Yönetici Modu açıldı." : "●  Yönetici Modu kapatıldı.";
        }

        /// <summary>
        /// Call after anything that changes the security store; the recovery buttons stay disabled
        /// until a master password or recovery answer exists.
        /// </summary>
        private void RefreshSecuritySettingsUi()
        {
            SaveGamePasswordsCheckBox.IsChecked = SecuritySettingsStore.SaveGamePasswords;
            CurrentMasterPasswordBox.IsEnabled = SecuritySettingsStore.HasMasterPassword;
            RecoverySetupButton.IsEnabled = SecuritySettingsStore.HasMasterPassword;
            RecoveryResetButton.IsEnabled = SecuritySettingsStore.HasRecoveryAnswer;
        }

        /// <summary>
        /// Runs on Closed, so errors are swallowed. Only live clients with a start time are written.
        /// </summary>
        private void SaveRuntimeClientState()
        {
            try
            {
                // Example: two tracked profiles, one whose client has exited; only the live one is
                // written, with its pid and start time, and a profile without a start time is
                // dropped too.
                var rows = _profileClientPids
                    .Where(kvp => IsProcessAlive(kvp.Value) && _profileStartedAt.ContainsKey(kvp.Key))
                    .Select(kvp => new RuntimeClientState { ProfileId = kvp.Key, ProcessId = kvp.Value, StartedAt = _profileStartedAt[kvp.Key] })
                    .ToList();
                // Written to a temporary file and then moved over the old one, so a write that
                // fails part way leaves the previous file in place.
                var tmp = RuntimeClientsPath + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(rows));
                File.Move(tmp, RuntimeClientsPath, true);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Tracks again the clients of the last session that are still running, for profiles with
        /// TrackOnStartup. Read errors leave nothing tracked.
        /// </summary>
        private void RestoreRuntimeClientState()
        {
            try
            {
                if (!File.Exists(RuntimeClientsPath)) return;
                // A JSON null deserializes to null and becomes an empty list, so nothing is
                // restored.
                var rows = JsonSerializer.Deserialize<List<RuntimeClientState>>(File.ReadAllText(RuntimeClientsPath)) ?? new();
                foreach (var row in rows)
                {
                    try
                    {
                        // GetProcessById throws when the pid no longer exists; the inner catch
                        // skips just that row so the remaining rows are still restored.
                        using var process = Process.GetProcessById(row.ProcessId);
                        // Also skipped when the profile was deleted (LoadById returns null) or no
                        // longer has TrackOnStartup set.
                        if (process.HasExited || ProfileStore.LoadById(row.ProfileId)?.TrackOnStartup != true) continue;
                        _profileClientPids[row.ProfileId] = row.ProcessId;
                        _profileStartedAt[row.ProfileId] = row.StartedAt;
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
            }
        }

        private void SelectServer_Click(object sender, RoutedEventArgs e)
        {
            // The filter only offers files named silkroad.exe.
            var dialog = new OpenFileDialog { Title = "silkroad.exe seçin", Filter = "Silkroad (silkroad.exe)|silkroad.exe" };
            if (dialog.ShowDialog(this) != true) return;

            // The path is applied in memory before saving, so a failed save still changes the
            // current session and is only lost at the next start.
            _selectedClientPath = dialog.FileName;
            SelectedClientPathText.Text = _selectedClientPath;
            try
            {
                // Creates the data folder on first use; the temporary file is then moved over the
                // old selection so it is replaced in one step.
                Directory.CreateDirectory(Path.GetDirectoryName(SelectedClientFilePath)!);
                File.WriteAllText(SelectedClientFilePath + ".tmp", _selectedClientPath);
                File.Move(SelectedClientFilePath + ".tmp", SelectedClientFilePath, true);
            }
            catch (Exception ex)
            {
                MessageBox.Show("Sunucu seçimi kaydedilemedi.\n\n" + ex.Message, "SrOLoader", MessageBoxButton.OK, MessageBoxImage.Warning);
            }

            // Rebuilds the rows for the newly chosen server's profiles.
            LoadAccountForSelectedServer();
            FooterStatusText.Text = "●  Sunucu seçildi: " + _selectedClientPath;
        }

        /// <summary>
        /// Starts each AutoLogin profile of the selected server whose client is not running. The
        /// starts queue on _loginAutomationGate inside StartSelectedProfileLogin_Click.
        /// </summary>
        private void StartAutoLoginProfiles()
        {
            // Without a chosen server there are no profiles to start.
            if (string.IsNullOrWhiteSpace(_selectedClientPath)) return;
            foreach (var profile in ProfileStore.LoadForClient(_selectedClientPath))
            {
                // A profile starts when it has AutoLogin and either no tracked pid or a pid whose
                // process has exited; it is passed in the Tag of a new FrameworkElement given as
                // sender to the normal start handler.
                if (profile.AutoLogin && !(_profileClientPids.TryGetValue(profile.ProfileId, out var pid) && IsProcessAlive(pid)))
                    StartSelectedProfileLogin_Click(new FrameworkElement { Tag = profile }, new RoutedEventArgs());
            }
        }

        private void CreateBackup_Click(object sender, RoutedEventArgs e)
        {
            // The default name carries the local date and time to the minute in yyyyMMdd-HHmm
            // form.
            var dialog = new SaveFileDialog { Filter = BackupFilter, FileName = $"SroLogin-{DateTime.Now:yyyyMMdd-HHmm}.srb" };
            // Cancelling the file dialog or the password prompt ends without a message; a wrong
            // password is detected inside BackupStore, which throws, and the catch below shows it.
            if (dialog.ShowDialog(this) != true || !AskSecret("Yedek Oluştur", "Ana Şifreniz:", out string master)) return;
            try
            {
                // count is the number of data files written into the backup.
                int count = BackupStore.CreateEncryptedBackup(dialog.FileName, master);
                MessageBox.Show($"Şifreli yedek oluşturuldu ({count} dosya).\n\n{dialog.FileName}", "SrOLoader • Yedek", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Yedek oluşturulamadı.\n\n" + ex.Message, "SrOLoader • Yedek", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void VerifyBackup_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFileDialog { Filter = BackupFilter };
            if (dialog.ShowDialog(this) != true || !AskSecret("Yedeği Doğrula", "Yedeği oluşturan Ana Şifre:", out string master)) return;
            try
            {
                // VerifyBackup returns the file count and a UTC creation time, which is shown in
                // local time.
                var (fileCount, createdUtc) = BackupStore.VerifyBackup(dialog.FileName, master);
                MessageBox.Show($"Yedek sağlam.\n\nDosya sayısı: {fileCount}\nOluşturulma: {createdUtc.ToLocalTime():dd.MM.yyyy HH:mm}", "SrOLoader • Yedek", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Yedek doğrulanamadı.\n\n" + ex.Message, "SrOLoader • Yedek", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void RestoreBackup_Click(object sender, RoutedEventArgs e)
        {
            // Asks before choosing a file, since restoring overwrites the current data.
            if (MessageBox.Show("Yedekteki dosyalar mevcut SrOLoader verilerinin üzerine yazılacak.\n\nDevam edilsin mi?", "SrOLoader • Yedek", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
                return;
            var dialog = new OpenFileDialog { Filter = BackupFilter };
            if (dialog.ShowDialog(this) != true || !AskSecret("Yedekten Geri Yükle", "Yedeği oluşturan Ana Şifre:", out string master)) return;
            try
            {
                int count = BackupStore.RestoreEncryptedBackup(dialog.FileName, master);
                // The restored files may hold a different master password, recovery answer and
                // profiles, so the settings buttons and rows are rebuilt from them.
                RefreshSecuritySettingsUi();
                LoadAccountForSelectedServer();
                MessageBox.Show($"Yedek geri yüklendi ({count} dosya).", "SrOLoader • Yedek", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex) { MessageBox.Show("Yedek geri yüklenemedi.\n\n" + ex.Message, "SrOLoader • Yedek", MessageBoxButton.OK, MessageBoxImage.Error); }
        }

        private void LaunchTest_Click(object sender, RoutedEventArgs e)
        {
            // An unset server path is passed as an empty string; Success in the result chooses the
            // information or warning icon.
            var result = EdxCoreLauncher.LaunchFromSilkroadPath(_selectedClientPath ?? "");
            MessageBox.Show(result.Message, "SrOLogin • Araçlar", MessageBoxButton.OK, result.Success ? MessageBoxImage.Information : MessageBoxImage.Warning);
        }
    }
}
