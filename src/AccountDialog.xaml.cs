using System.Windows;

namespace SroLogin
{
    public partial class AccountDialog : Window
    {
        /// <summary>
        /// Text fields are trimmed, but passwords are returned as typed, because whitespace in them
        /// counts.
        /// </summary>
        public string ProfileName => ProfileNameTextBox.Text.Trim();
        public string GameId => GameIdTextBox.Text.Trim();
        public string Password => PasswordInput.Password;
        public string RecoveryEmail => RecoveryEmailTextBox.Text.Trim();
        public string RecoverySecret => RecoverySecretInput.Password;
        public string DefaultCharacter => DefaultCharacterTextBox.Text.Trim();
        public bool AutoLogin => AutoLoginCheckBox.IsChecked == true;
        public bool AutoReconnect => AutoReconnectCheckBox.IsChecked == true;
        public bool TrackOnStartup => TrackOnStartupCheckBox.IsChecked == true;

        public AccountDialog()
        {
            InitializeComponent();
        }

        /// <summary>
        /// A value that fails to decrypt shows as empty instead of aborting the dialog. Save then
        /// requires the password to be entered again.
        /// </summary>
        public void LoadProfile(AccountProfile profile)
        {
            ProfileNameTextBox.Text = profile.ProfileName;
            GameIdTextBox.Text = profile.GameId;
            DefaultCharacterTextBox.Text = profile.DefaultCharacter;
            try { RecoveryEmailTextBox.Text = ProfileStore.UnprotectPassword(profile.EncryptedRecoveryEmail); } catch { RecoveryEmailTextBox.Text = ""; }
            try { RecoverySecretInput.Password = ProfileStore.UnprotectPassword(profile.EncryptedRecoverySecret); } catch { RecoverySecretInput.Password = ""; }
            AutoLoginCheckBox.IsChecked = profile.AutoLogin;
            AutoReconnectCheckBox.IsChecked = profile.AutoReconnect;
            TrackOnStartupCheckBox.IsChecked = profile.TrackOnStartup;
            try { PasswordInput.Password = ProfileStore.UnprotectPassword(profile.EncryptedPassword); } catch { PasswordInput.Password = ""; }
            Title = "Hesabı Düzenle";
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // Whitespace-only input is rejected, so the trimmed properties are never empty for
            // these three fields. The recovery fields stay optional.
            if (string.IsNullOrWhiteSpace(GameIdTextBox.Text))
            {
                MessageBox.Show("Game ID boş bırakılamaz.", "SroLogin", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(PasswordInput.Password))
            {
                MessageBox.Show("Password boş bırakılamaz.", "SroLogin", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(DefaultCharacterTextBox.Text))
            {
                MessageBox.Show("Default Character boş bırakılamaz.", "SroLogin", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            DialogResult = true;
        }
    }
}
