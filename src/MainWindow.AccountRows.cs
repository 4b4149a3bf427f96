/*
 * Builds the account list shown in the main window, plus the data shapes for per-profile client
 * state and for version and banner API replies. Each profile becomes a WPF Grid row showing its
 * number, name, default character, running status, play time, reconnect count and action buttons.
 * While building a row, its status, duration and reconnect text blocks are stored in per-profile
 * dictionaries keyed by ProfileId, so other code can update them in place without rebuilding the
 * list. ShowNoAccount is the empty-state counterpart: it clears the selection and rows and shows
 * the empty panel instead.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Threading;
using System.Text.Json;
using System.Net.Http;

namespace SroLogin
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One HttpClient is shared by every window instance and is created once, when the type is
        /// initialised, by CreateBannerClient.
        /// </summary>
        private static readonly HttpClient BannerClient = CreateBannerClient();

        /// <summary>
        /// Resolves to SroLogin\runtime-clients.json under the user's local application data folder
        /// and is computed once per process.
        /// </summary>
        private static readonly string RuntimeClientsPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroLogin", "runtime-clients.json");

        /// <summary>
        /// Pairs a profile with the process id started for it and the time that process started.
        /// </summary>
        private sealed class RuntimeClientState
        {
            public string ProfileId { get; set; } = string.Empty;
            public int ProcessId { get; set; }
            public DateTime StartedAt { get; set; }
        }

        /// <summary>
        /// Lowercase property names match lowercase JSON keys under System.Text.Json's default
        /// case-sensitive binding, without naming attributes.
        /// </summary>
        private sealed class VersionApiResponse
        {
            public string? latest { get; set; }
            public string? message { get; set; }
            public string? url { get; set; }
        }

        /// <summary>
        /// Snake-case names mirror the banner reply's keys the same way; a missing key leaves the
        /// default (false, 0 or null).
        /// </summary>
        private sealed class BannerApiResponse
        {
            public bool active { get; set; }
            public int banner_id { get; set; }
            public string? image_url { get; set; }
            public string? click_url { get; set; }
            public string? ends_at { get; set; }
        }

        /// <summary>
        /// Resets the character button text to a count of zero, because no profile is selected.
        /// </summary>
        private void ShowNoAccount()
        {
            _selectedAccountProfile = null;
            AccountInfoPanel.Visibility = Visibility.Collapsed;
            AccountEmptyPanel.Visibility = Visibility.Visible;
            AccountRowsPanel.Children.Clear();
            CharactersButton.Content = "👥  Karakterler (0)";
        }

        private UIElement CreateAccountRow(AccountProfile profile, int rowNo)
        {
            var row = new Grid { Height = 44, Margin = new Thickness(0, 0, 0, 4), Background = new SolidColorBrush(Color.FromRgb(10, 29, 43)) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(45) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1.4, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(0.9, GridUnitType.Star) });
            // The fixed action column fits the button strip: 82+6+58 = 146 px always, plus
            // 6+54+6+42 = 108 px for Edit and Del in administrator mode, which gives 254.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(_securityAdministratorMode ? 254 : 200) });
            // Local helper that adds a vertically centred, ellipsis-trimmed TextBlock to the given
            // column of this row, white unless another brush is passed, and returns it so the
            // caller can keep a reference.
            TextBlock Cell(string text, int col, Brush? brush = null, FontWeight? weight = null)
            { TextBlock tb = new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, Foreground = brush ?? Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(0,0,6,0) }; if (weight.HasValue) tb.FontWeight = weight.Value; Grid.SetColumn(tb,col); row.Children.Add(tb); return tb; }
            Cell(rowNo.ToString(), 0); Cell(profile.ProfileName, 1, Brushes.White, FontWeights.SemiBold); Cell(profile.DefaultCharacter, 2, Brushes.White, FontWeights.SemiBold);
            // A recorded pid alone is not enough: if that process is no longer alive, the row
            // shows HAZIR rather than OYUNDA.
            bool running = _profileClientPids.TryGetValue(profile.ProfileId, out var pid) && IsProcessAlive(pid);
            var statusView = Cell(running ? "● OYUNDA" : "● HAZIR", 3, running ? new SolidColorBrush(Color.FromRgb(78, 219, 116)) : new SolidColorBrush(Color.FromRgb(142, 164, 178)), FontWeights.SemiBold);
            // Play time is the stored total plus the live session when running, e.g. 1h stored and
            // started 20 min ago gives 1h20m; when not running, a larger last-session value wins,
            // e.g. 30m stored and 45m last gives 45m.
            TimeSpan stored = _profileAccumulatedDuration.TryGetValue(profile.ProfileId, out var a) ? a : TimeSpan.Zero;
            if (running && _profileStartedAt.TryGetValue(profile.ProfileId, out var startedAt)) stored += DateTime.Now - startedAt;
            else if (_profileLastDuration.TryGetValue(profile.ProfileId, out var last) && last > stored) stored = last;
            var durationView = Cell(FormatPlayTime(stored), 4);
            var reconnectView = Cell((_profileReconnectCounts.TryGetValue(profile.ProfileId, out var reconnect) ? reconnect : 0).ToString(), 5, new SolidColorBrush(Color.FromRgb(111,200,255)), FontWeights.SemiBold);
            // Rebuilding the list overwrites these entries, so later updates reach the newest
            // row's text blocks.
            _profileStatusViews[profile.ProfileId] = statusView;
            _profileDurationViews[profile.ProfileId] = durationView;
            _profileReconnectViews[profile.ProfileId] = reconnectView;

            // Seven columns: four button slots separated by 6 px spacers.
            var actionGrid = new Grid();
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(82) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(58) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(54) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(6) });
            actionGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(42) });
            // Tag carries the profile so the shared click handlers can tell which row was clicked.
            var loginButton = new Button { Content = "▶ Login", Height = 32, Width = 82, Padding = new Thickness(2, 0, 2, 0), Foreground = Brushes.White, FontSize = 12, FontWeight = FontWeights.SemiBold, Tag = profile, ToolTip = "Bu profil ile Silkroad girişini başlat" };
            loginButton.SetResourceReference(Button.StyleProperty, "BlueBtn");
            loginButton.Click += StartSelectedProfileLogin_Click;
            Grid.SetColumn(loginButton, 0); actionGrid.Children.Add(loginButton);
            var exitButton = new Button { Content = "■ Exit", Height = 32, Width = 58, Padding = new Thickness(2, 0, 2, 0), Foreground = Brushes.White, FontSize = 12, Tag = profile, ToolTip = "Bu profile bağlı çalışan client'i kapat" };
            exitButton.SetResourceReference(Button.StyleProperty, "NavBtn");
            exitButton.Click += StopProfile_Click;
            Grid.SetColumn(exitButton, 2); actionGrid.Children.Add(exitButton);
            // Edit and Del are only visible in administrator mode; their fixed columns still exist
            // but fit inside the narrower 200 px column.
            var editButton = new Button { Content = "Edit", Height = 32, Width = 54, Padding = new Thickness(2, 0, 2, 0), Foreground = Brushes.White, FontSize = 12, Tag = profile, ToolTip = "Bu profilin hesap ve karakter bilgilerini düzenle", Visibility = _securityAdministratorMode ? Visibility.Visible : Visibility.Collapsed };
            editButton.SetResourceReference(Button.StyleProperty, "NavBtn");
            editButton.Click += EditAccount_Click;
            Grid.SetColumn(editButton, 4); actionGrid.Children.Add(editButton);
            var delButton = new Button { Content = "Del", Height = 32, Width = 42, Padding = new Thickness(2, 0, 2, 0), Foreground = Brushes.White, FontSize = 12, Tag = profile, ToolTip = "Yalnızca bu SrOLoader profil kaydını sil", Visibility = _securityAdministratorMode ? Visibility.Visible : Visibility.Collapsed };
            delButton.SetResourceReference(Button.StyleProperty, "NavBtn");
            delButton.Click += DeleteAccount_Click;
            Grid.SetColumn(delButton, 6); actionGrid.Children.Add(delButton);
            Grid.SetColumn(actionGrid, 6); row.Children.Add(actionGrid);
            return row;
        }

        /// <summary>
        /// Keeps the first three characters and masks the rest with at least three stars, so "abcd"
        /// becomes "abc***", "ab" becomes "**" and null or blank gives an empty string.
        /// </summary>
        private static string MaskGameId(string gameId)
            => string.IsNullOrWhiteSpace(gameId) ? "" : gameId.Length <= 3 ? new string('*', gameId.Length) : gameId.Substring(0,3) + new string('*', Math.Max(3, gameId.Length - 3));
    }
}
