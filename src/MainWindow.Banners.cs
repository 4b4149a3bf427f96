/*
 * Loads the window's banner images, animates multi-frame GIFs, and reports banner usage to a web
 * endpoint. The top and footer banners decode raw bytes. Multi-frame GIFs are composited into
 * full-size frames and played by a DispatcherTimer. Other images are shown as one frame, scaled to
 * fit. The two side logo banners are fetched concurrently, drawn as a stretched background brush,
 * and their ids and click URLs are stored for the click handlers. Impressions and a ten-minute
 * heartbeat are posted as form data with failures ignored, and clicks open only absolute http or
 * https URLs through the shell.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SroLogin;

public partial class MainWindow : Window
{
    /// <summary>
    /// The running animation is reset before decoding, so a second call replaces the frames rather
    /// than appending to them. GifBitmapDecoder throws FileFormatException or NotSupportedException
    /// on non-GIF bytes. Those exceptions, like a one-frame GIF, fall through to the single-frame
    /// path at the end.
    /// </summary>
    private void LoadTopBannerImage(byte[] bytes)
    {
        // Stopping and dropping the old timer first keeps its Tick from reading the frame lists
        // while they are being cleared and refilled.
        _topBannerTimer?.Stop(); _topBannerTimer = null; _topBannerFrames.Clear(); _topBannerFrameDelays.Clear();
        try
        {
            using var stream = new System.IO.MemoryStream(bytes);
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count > 1)
            {
                // The canvas size starts from the GIF logical screen descriptor. When that query
                // yields no integer, it falls back to the largest frame dimension.
                int w = ReadGifMetaInt(decoder.Frames[0], "/logscrdesc/Width", decoder.Frames.Max(f => f.PixelWidth));
                int h = ReadGifMetaInt(decoder.Frames[0], "/logscrdesc/Height", decoder.Frames.Max(f => f.PixelHeight));
                // The canvas grows to cover any frame whose offset plus size reaches past the
                // logical screen. For example, a 100-wide screen and a 40-wide frame at Left 80
                // give w = 120.
                w = Math.Max(w, decoder.Frames.Max(f => ReadGifMetaInt(f, "/imgdesc/Left", 0) + f.PixelWidth));
                h = Math.Max(h, decoder.Frames.Max(f => ReadGifMetaInt(f, "/imgdesc/Top", 0) + f.PixelHeight));
                // The canvas holds the accumulated BGRA image that each frame is drawn over. It
                // starts zeroed, which is transparent, and previous keeps a snapshot for disposal
                // mode 3.
                var canvas = new byte[w * h * 4]; byte[]? previous = null;
                foreach (var raw in decoder.Frames)
                {
                    int left = Math.Max(0, ReadGifMetaInt(raw, "/imgdesc/Left", 0));
                    int top = Math.Max(0, ReadGifMetaInt(raw, "/imgdesc/Top", 0));
                    int disposal = ReadGifMetaInt(raw, "/grctlext/Disposal", 0);
                    // Disposal 3 restores the image that existed before this frame, so the canvas
                    // is copied before anything is drawn on it.
                    if (disposal == 3) previous = (byte[])canvas.Clone();
                    // Converting to Bgra32 gives every frame a 4-byte layout with alpha at offset
                    // 3, which the pixel loop indexes directly.
                    var frame = new FormatConvertedBitmap(raw, PixelFormats.Bgra32, null, 0);
                    int fw = frame.PixelWidth, fh = frame.PixelHeight, stride = fw * 4;
                    var pixels = new byte[stride * fh]; frame.CopyPixels(pixels, stride, 0);
                    // The copy is clipped so a frame reaching past the canvas edge writes nothing
                    // outside the canvas rows.
                    int copyW = Math.Min(fw, w - left), copyH = Math.Min(fh, h - top);
                    for (int y = 0; y < copyH; y++)
                    {
                        int src = y * stride, dst = ((top + y) * w + left) * 4;
                        for (int x = 0; x < copyW; x++)
                        {
                            int s = src + x * 4, t = dst + x * 4; byte a = pixels[s + 3];
                            // A fully transparent source pixel leaves the canvas untouched, so
                            // earlier frames show through it.
                            if (a == 0) continue;
                            if (a == 255) { canvas[t] = pixels[s]; canvas[t + 1] = pixels[s + 1]; canvas[t + 2] = pixels[s + 2]; canvas[t + 3] = 255; }
                            else
                            {
                                // Partial alpha blends source over canvas per channel. For
                                // example, a = 128 with source blue 200 over canvas blue 100 gives
                                // (200*128 + 100*127)/255 = 150.
                                int inv = 255 - a;
                                canvas[t] = (byte)((pixels[s] * a + canvas[t] * inv) / 255); canvas[t + 1] = (byte)((pixels[s + 1] * a + canvas[t + 1] * inv) / 255);
                                // Output alpha is a plus the canvas alpha weighted by 255 - a,
                                // capped at 255. For example, a = 128 over an opaque pixel gives
                                // 128 + 255*127/255 = 255.
                                canvas[t + 2] = (byte)((pixels[s + 2] * a + canvas[t + 2] * inv) / 255); canvas[t + 3] = (byte)Math.Min(255, a + canvas[t + 3] * inv / 255);
                            }
                        }
                    }
                    // The rendered frame shows the canvas as it stands after this frame is drawn,
                    // before disposal changes it. Freezing makes the frame immutable for the timer
                    // to reuse.
                    var rendered = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, canvas, w * 4); rendered.Freeze();
                    _topBannerFrames.Add(BitmapFrame.Create(rendered)); _topBannerFrameDelays.Add(ReadGifDelay(raw));
                    // After the frame is captured, disposal 2 clears this frame's rectangle to
                    // transparent, and disposal 3 swaps back to the snapshot. Any other value
                    // keeps the composite for the next frame to draw on.
                    if (disposal == 2) for (int y = 0; y < copyH; y++) Array.Clear(canvas, ((top + y) * w + left) * 4, copyW * 4);
                    else if (disposal == 3 && previous != null) { canvas = previous; previous = null; }
                }
                // The first frame is shown at once, and the timer's first interval is that frame's
                // own delay.
                _topBannerFrameIndex = 0; SetTopBannerGeometry(w, h); TopBannerImage.Source = _topBannerFrames[0];
                _topBannerTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
                _topBannerTimer.Tick += TopBannerTimer_Tick; _topBannerTimer.Interval = TimeSpan.FromMilliseconds(_topBannerFrameDelays[0]); _topBannerTimer.Start();
                return;
            }
        }
        catch (System.IO.FileFormatException) { }
        catch (NotSupportedException) { }
        // This path decodes only the first frame of any format WPF can read. Exceptions here are
        // not caught and reach the caller.
        using var ms = new System.IO.MemoryStream(bytes);
        var image = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]; image.Freeze();
        SetTopBannerGeometry(image.PixelWidth, image.PixelHeight); TopBannerImage.Source = image;
    }
    /// <summary>
    /// The image is scaled down to fit a 728 by 90 box, never up, keeping the aspect ratio. For
    /// example, 1456x90 gives scale 0.5 and a 728x45 size. The Math.Max(1, ...) calls keep zero
    /// sizes from dividing by zero or collapsing the host.
    /// </summary>
    private void SetTopBannerGeometry(int pixelWidth, int pixelHeight)
    {
        double scale = Math.Min(1.0, Math.Min(728.0 / Math.Max(1, pixelWidth), 90.0 / Math.Max(1, pixelHeight)));
        double width = Math.Max(1, Math.Round(pixelWidth * scale)), height = Math.Max(1, Math.Round(pixelHeight * scale));
        TopBannerHost.Width = width; TopBannerHost.Height = height; TopBannerImage.Width = width; TopBannerImage.Height = height; TopBannerImage.Stretch = Stretch.Uniform;
    }
    /// <summary>
    /// Frames advance cyclically, and the timer is reset to each frame's own delay, so uneven GIF
    /// timings are kept. The guard covers a tick that arrives while the frames are empty or the
    /// timer is gone.
    /// </summary>
    private void TopBannerTimer_Tick(object? sender, EventArgs e)
    {
        if (_topBannerFrames.Count == 0 || _topBannerTimer is null) return;
        _topBannerFrameIndex = (_topBannerFrameIndex + 1) % _topBannerFrames.Count;
        TopBannerImage.Source = _topBannerFrames[_topBannerFrameIndex]; _topBannerTimer.Interval = TimeSpan.FromMilliseconds(_topBannerFrameDelays[_topBannerFrameIndex]);
    }
    private async Task LoadSideLogoBannersAsync()
    {
        // Both side banners load concurrently. The setter lambdas let one loader write into either
        // the left or the right fields.
        await Task.WhenAll(LoadSideLogoBannerAsync("prgfootleft1", LeftLogoBannerHost, LeftLogoBannerImage, id => _activeLeftLogoBannerId = id, url => _leftLogoBannerClickUrl = url),
                           LoadSideLogoBannerAsync("prgfootright1", RightLogoBannerHost, RightLogoBannerImage, id => _activeRightLogoBannerId = id, url => _rightLogoBannerClickUrl = url));
    }

    /// <summary>
    /// Any failure, whether network, JSON or image decode, reaches the catch. The catch hides the
    /// host and clears the id and click URL, the same result as an inactive or invalid response.
    /// </summary>
    private async Task LoadSideLogoBannerAsync(string position, Border host, Image image, Action<int> setBannerId, Action<string> setClickUrl)
    {
        try
        {
            // The millisecond timestamp gives every request a distinct URL, so a cached response
            // is not reused.
            string apiUrl = "https://www.cyrofen.example/api/banner.php?position=" + Uri.EscapeDataString(position) + "&install_id=" + Uri.EscapeDataString(_installId) + "&version=" + Uri.EscapeDataString("RC53") + "&_=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            var banner = JsonSerializer.Deserialize<BannerApiResponse>(await BannerClient.GetStringAsync(apiUrl));
            if (banner is null || !banner.active || !IsSafeHttpUrl(banner.image_url))
            {
                image.Source = null; host.Visibility = Visibility.Collapsed; setBannerId(0); setClickUrl(string.Empty); return;
            }
            int bannerId = banner.banner_id;
            // A click URL is kept only if it is absolute http or https. For a positive banner id,
            // EnsureInstallId also adds the install id to it.
            string clickUrl = IsSafeHttpUrl(banner.click_url) ? (bannerId > 0 ? EnsureInstallId(banner.click_url) : banner.click_url) : string.Empty;
            // The timestamp parameter is joined with & when the URL already has a query string,
            // otherwise with ?.
            string cacheBustedImageUrl = banner.image_url + (banner.image_url.Contains('?') ? "&" : "?") + "_=" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            byte[] imageBytes = await BannerClient.GetByteArrayAsync(cacheBustedImageUrl);
            using var stream = new System.IO.MemoryStream(imageBytes);
            var bitmap = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0]; bitmap.Freeze();
            // The banner is displayed through the host's background brush, stretched to fill a
            // 60-high strip whose width comes from layout. The Image control is collapsed, so only
            // the brush is visible.
            image.Source = bitmap; host.Background = new ImageBrush(bitmap) { Stretch = Stretch.Fill, AlignmentX = AlignmentX.Center, AlignmentY = AlignmentY.Center }; image.Visibility = Visibility.Collapsed; host.Width = double.NaN; host.Height = 60; host.HorizontalAlignment = HorizontalAlignment.Stretch; image.Width = double.NaN; image.Height = 60; image.HorizontalAlignment = HorizontalAlignment.Stretch; image.Stretch = Stretch.Fill;
            setBannerId(bannerId); setClickUrl(clickUrl); host.Visibility = Visibility.Visible;
            // An impression is sent only for positive ids, and only after the banner has been made
            // visible.
            if (bannerId > 0) await SendBannerEventAsync(bannerId, "impression");
        }
        catch { image.Source = null; host.Visibility = Visibility.Collapsed; setBannerId(0); setClickUrl(string.Empty); }
    }

    /// <summary>
    /// This method handles the footer banner. Unlike the side banners, an invalid image URL throws
    /// here, and the catch then writes the exception type name into the footer status text.
    /// </summary>
    private async Task LoadBannerAsync()
    {
        try
        {
            var apiUrl = $"https://www.cyrofen.example/api/banner.php?position=footer-reklam&install_id={Uri.EscapeDataString(_installId)}&version={Uri.EscapeDataString("RC53")}&_={DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()}";
            var apiResponse = await BannerClient.GetStringAsync(apiUrl);
            var banner = JsonSerializer.Deserialize<BannerApiResponse>(apiResponse);
            // A missing, inactive or imageless banner hides the host without touching the status
            // text.
            if (banner is null || !banner.active || string.IsNullOrWhiteSpace(banner.image_url)) { BannerHost.Visibility = Visibility.Collapsed; return; }
            if (!Uri.TryCreate(banner.image_url, UriKind.Absolute, out var imageUri) || (imageUri.Scheme != Uri.UriSchemeHttps && imageUri.Scheme != Uri.UriSchemeHttp)) throw new System.IO.InvalidDataException("Banner image URL geçersiz.");
            _activeBannerId = banner.banner_id;
            _bannerClickUrl = IsSafeHttpUrl(banner.click_url) ? (_activeBannerId > 0 ? EnsureInstallId(banner.click_url) : banner.click_url) : string.Empty;
            byte[] imageBytes = await BannerClient.GetByteArrayAsync(imageUri);
            LoadBannerImage(imageBytes);
            BannerHost.Visibility = Visibility.Visible;
            if (_activeBannerId > 0) await SendBannerEventAsync(_activeBannerId, "impression");
        }
        catch (Exception ex) { BannerHost.Visibility = Visibility.Collapsed; FooterStatusText.Text = "●  Banner yüklenemedi: " + ex.GetType().Name; }
    }
    /// <summary>
    /// The GIF compositing here is the same as in LoadTopBannerImage but targets the footer fields.
    /// A successful animated load also sets the footer status text, which the single-frame path
    /// does not.
    /// </summary>
    private void LoadBannerImage(byte[] bytes)
    {
        _bannerTimer?.Stop(); _bannerTimer = null; _bannerFrames.Clear(); _bannerFrameDelays.Clear();
        try
        {
            using var stream = new System.IO.MemoryStream(bytes);
            var decoder = new GifBitmapDecoder(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
            if (decoder.Frames.Count > 1)
            {
                int w = ReadGifMetaInt(decoder.Frames[0], "/logscrdesc/Width", decoder.Frames.Max(f => f.PixelWidth));
                int h = ReadGifMetaInt(decoder.Frames[0], "/logscrdesc/Height", decoder.Frames.Max(f => f.PixelHeight));
                w = Math.Max(w, decoder.Frames.Max(f => ReadGifMetaInt(f, "/imgdesc/Left", 0) + f.PixelWidth));
                h = Math.Max(h, decoder.Frames.Max(f => ReadGifMetaInt(f, "/imgdesc/Top", 0) + f.PixelHeight));
                var canvas = new byte[w * h * 4]; byte[]? previous = null;
                foreach (var raw in decoder.Frames)
                {
                    int left = Math.Max(0, ReadGifMetaInt(raw, "/imgdesc/Left", 0));
                    int top = Math.Max(0, ReadGifMetaInt(raw, "/imgdesc/Top", 0));
                    int disposal = ReadGifMetaInt(raw, "/grctlext/Disposal", 0);
                    if (disposal == 3) previous = (byte[])canvas.Clone();
                    var frame = new FormatConvertedBitmap(raw, PixelFormats.Bgra32, null, 0);
                    int fw = frame.PixelWidth, fh = frame.PixelHeight, stride = fw * 4;
                    var pixels = new byte[stride * fh]; frame.CopyPixels(pixels, stride, 0);
                    int copyW = Math.Min(fw, w - left), copyH = Math.Min(fh, h - top);
                    for (int y = 0; y < copyH; y++)
                    {
                        int src = y * stride, dst = ((top + y) * w + left) * 4;
                        for (int x = 0; x < copyW; x++)
                        {
                            int s = src + x * 4, t = dst + x * 4; byte a = pixels[s + 3];
                            if (a == 0) continue;
                            if (a == 255) { canvas[t] = pixels[s]; canvas[t + 1] = pixels[s + 1]; canvas[t + 2] = pixels[s + 2]; canvas[t + 3] = 255; }
                            else
                            {
                                int inv = 255 - a;
                                canvas[t] = (byte)((pixels[s] * a + canvas[t] * inv) / 255); canvas[t + 1] = (byte)((pixels[s + 1] * a + canvas[t + 1] * inv) / 255);
                                canvas[t + 2] = (byte)((pixels[s + 2] * a + canvas[t + 2] * inv) / 255); canvas[t + 3] = (byte)Math.Min(255, a + canvas[t + 3] * inv / 255);
                            }
                        }
                    }
                    var rendered = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgra32, null, canvas, w * 4); rendered.Freeze();
                    _bannerFrames.Add(BitmapFrame.Create(rendered)); _bannerFrameDelays.Add(ReadGifDelay(raw));
                    if (disposal == 2) for (int y = 0; y < copyH; y++) Array.Clear(canvas, ((top + y) * w + left) * 4, copyW * 4);
                    else if (disposal == 3 && previous != null) { canvas = previous; previous = null; }
                }
                // The first composited frame is shown and sized by SetBannerGeometry, which
                // depends on the window's current ActualWidth.
                _bannerFrameIndex = 0; SetBannerGeometry(w, h); BannerImage.Source = _bannerFrames[0];
                _bannerTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render);
                _bannerTimer.Tick += BannerTimer_Tick; _bannerTimer.Interval = TimeSpan.FromMilliseconds(_bannerFrameDelays[0]); _bannerTimer.Start();
                FooterStatusText.Text = "●  Oyun bağlantısı aktif";
                return;
            }
        }
        catch (System.IO.FileFormatException) { }
        catch (NotSupportedException) { }
        using var ms = new System.IO.MemoryStream(bytes);
        var image = BitmapDecoder.Create(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0];
        image.Freeze();
        SetBannerGeometry(image.PixelWidth, image.PixelHeight);
        BannerImage.Source = image;
    }
    /// <summary>
    /// The width fits within ActualWidth minus 90, with a floor of 100, and the image is never
    /// upscaled. For example, ActualWidth 890 and a 1000x100 image give scale 0.8 and an 800x80
    /// size.
    /// </summary>
    private void SetBannerGeometry(int pixelWidth, int pixelHeight)
    {
        double availableWidth = Math.Max(100.0, ActualWidth - 90.0); double scale = Math.Min(1.0, availableWidth / Math.Max(1, pixelWidth));
        double width = Math.Max(1, Math.Round(pixelWidth * scale)), height = Math.Max(1, Math.Round(pixelHeight * scale));
        BannerHost.Width = width; BannerHost.Height = height; BannerImage.Width = width; BannerImage.Height = height; BannerImage.Stretch = Stretch.Uniform;
    }
    /// <summary>
    /// Returns true only for an absolute URI whose scheme is http or https. Relative, empty or
    /// other-scheme strings return false.
    /// </summary>
    private static bool IsSafeHttpUrl(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp);
    /// <summary>
    /// One heartbeat is sent immediately without awaiting it, then another every ten minutes on the
    /// dispatcher timer.
    /// </summary>
    private void StartTelemetryHeartbeat()
    {
        _ = SendHeartbeatAsync();
        _telemetryTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMinutes(10) };
        _telemetryTimer.Tick += async (_, _) => await SendHeartbeatAsync();
        _telemetryTimer.Start();
    }
    /// <summary>
    /// The response status is not checked, and every exception is swallowed, so a heartbeat failure
    /// never reaches the UI.
    /// </summary>
    private async Task SendHeartbeatAsync()
    {
        try
        {
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["install_id"] = _installId,
                ["version"] = "RC53"
            });
            using var response = await BannerClient.PostAsync(HeartbeatApiUrl, form);
        }
        catch { }
    }
    /// <summary>
    /// The common WIC integer types that metadata queries return are mapped to int. A missing query
    /// result, another type, absent metadata or a query exception all return fallback.
    /// </summary>
    private static int ReadGifMetaInt(BitmapFrame frame, string query, int fallback)
    {
        try
        {
            if (frame.Metadata is BitmapMetadata metadata)
            {
                return metadata.GetQuery(query) switch
                {
                    byte b => b,
                    ushort us => us,
                    uint ui => (int)ui,
                    short sh => sh,
                    int i => i,
                    _ => fallback
                };
            }
        }
        catch { }
        return fallback;
    }
    private void BannerTimer_Tick(object? sender, EventArgs e)
    {
        if (_bannerFrames.Count == 0 || _bannerTimer is null) return;
        _bannerFrameIndex = (_bannerFrameIndex + 1) % _bannerFrames.Count;
        BannerImage.Source = _bannerFrames[_bannerFrameIndex];
        _bannerTimer.Interval = TimeSpan.FromMilliseconds(_bannerFrameDelays[_bannerFrameIndex]);
    }
    /// <summary>
    /// GIF delays are stored in hundredths of a second, so they are multiplied by 10 and floored at
    /// 40 ms. A raw value of 0 or 2 gives 40 ms, 10 gives 100 ms, and a missing value defaults to
    /// 10, which is 100 ms.
    /// </summary>
    private static int ReadGifDelay(BitmapFrame frame) { int rawDelay = ReadGifMetaInt(frame, "/grctlext/Delay", 10); return Math.Max(40, rawDelay * 10); }
    private void BannerImage_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // The click is marked handled before the URL check, so it stops bubbling even when there
        // is no URL to open.
        e.Handled = true;
        if (!IsSafeHttpUrl(_bannerClickUrl)) return;
        OpenExternalUrl(_bannerClickUrl);
    }
    /// <summary>
    /// The case-insensitive check avoids adding a second install_id when the URL already carries
    /// one. The appended value is escaped with Uri.EscapeDataString.
    /// </summary>
    private string EnsureInstallId(string url)
    {
        // Non-HTTP(S) input returns TorreTorUrl instead.
        if (!IsSafeHttpUrl(url)) return TorreTorUrl;
        if (url.Contains("install_id=", StringComparison.OrdinalIgnoreCase)) return url;
        return url + (url.Contains('?') ? "&" : "?") + "install_id=" + Uri.EscapeDataString(_installId);
    }
    /// <summary>
    /// Posts one banner event as form fields. A non-success status throws from
    /// EnsureSuccessStatusCode and is swallowed, so the event is not retried.
    /// </summary>
    private async Task SendBannerEventAsync(int bannerId, string eventType)
    {
        try
        {
            using var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["banner_id"] = bannerId.ToString(),
                ["install_id"] = _installId,
                ["event_type"] = eventType,
                ["version"] = "RC53"
            });
            using var response = await BannerClient.PostAsync(BannerEventApiUrl, form);
            response.EnsureSuccessStatusCode();
        }
        catch { }
    }
    /// <summary>
    /// UseShellExecute hands the URL to the system's default handler. If launching fails, the
    /// exception message is shown in a warning dialog.
    /// </summary>
    private static void OpenExternalUrl(string url)
    {
        try { Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception ex) { MessageBox.Show("Bağlantı tarayıcıda açılamadı.\n\n" + ex.Message, "CyroFen", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }
    private void OpenTorreTor_Click(object sender, RoutedEventArgs e) => OpenExternalUrl(TorreTorUrl);

    private void OpenUpdates_Click(object sender, RoutedEventArgs e)
    {
        OpenExternalUrl("https://www.cyrofen.example/download/");
    }

    private void LeftLogoBanner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Unlike BannerImage_MouseLeftButtonUp, the click is marked handled only when a valid URL
        // is about to open, so clicks without a URL keep bubbling.
        if (!IsSafeHttpUrl(_leftLogoBannerClickUrl)) return;
        e.Handled = true;
        OpenExternalUrl(_leftLogoBannerClickUrl);
    }

    private void RightLogoBanner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsSafeHttpUrl(_rightLogoBannerClickUrl)) return;
        e.Handled = true;
        OpenExternalUrl(_rightLogoBannerClickUrl);
    }

    /// <summary>
    /// Same handling as the side logos but for the footer click URL, which LoadBannerAsync stores
    /// before the image is downloaded.
    /// </summary>
    private void Banner_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!IsSafeHttpUrl(_bannerClickUrl)) return;
        e.Handled = true;
        OpenExternalUrl(_bannerClickUrl);
    }
}
