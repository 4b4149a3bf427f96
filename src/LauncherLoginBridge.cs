using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;

namespace SroLogin
{
    public partial class MainWindow
    {
        /// <summary>
        /// Starts the client through EdxCoreLauncher, types the login into its window with
        /// SendInput and handles Character Select: on the first manual login it records the nick
        /// the user clicks as this profile's template, later it finds that nick and starts it.
        /// Runs on a worker thread, so it touches no WPF object. Every step appends a line to the
        /// launch log; the password is never written.
        /// </summary>
        private static class LauncherLoginBridge
        {
            internal sealed class Result
            {
                public bool Success { get; set; }
                public int ProcessId { get; set; }
                public string Message { get; set; } = string.Empty;
                public string LogPath { get; set; } = string.Empty;
                public bool ManualFirstRun { get; set; }
            }

            /// <summary>
            /// The nick strip in BGRA, row-major, and the click point as fractions of the client
            /// width and height.
            /// </summary>
            private sealed record NickTemplate(int Width, int Height, double Fx, double Fy, byte[] Pixels);

            private static readonly string TemplateDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SroLogin", "nick-templates");

            // Both callers retry a clean login on exactly this text.
            private const string NoCharacterText = "Giriş yapılması istenilen karakter bulunamadı";
            private const string StoppedText = "Giriş kullanıcı tarafından durduruldu.";

            private const int PollMs = 250;
            private const int WindowTimeoutMs = 60_000;
            private const int ActivateTimeoutMs = 10_000;
            private const int LoginSettleMs = 5_000;
            private const int ManualClickTimeoutMs = 180_000;
            private const int AutoMatchTimeoutMs = 60_000;
            // The click watch polls faster than PollMs so a short click is not missed.
            private const int ClickPollMs = 30;
            private const int StripWidth = 160, StripHeight = 18;
            // The template is searched up to this many pixels around the saved point.
            private const int SearchPx = 4;
            private const double MatchThreshold = 0.85;

            private const uint INPUT_MOUSE = 0, INPUT_KEYBOARD = 1;
            private const uint KEYEVENTF_KEYUP = 0x0002, KEYEVENTF_UNICODE = 0x0004;
            private const uint MOUSEEVENTF_LEFTDOWN = 0x0002, MOUSEEVENTF_LEFTUP = 0x0004;
            private const ushort VK_TAB = 0x09, VK_RETURN = 0x0D;
            private const int VK_LBUTTON = 0x01;

            [DllImport("user32.dll", SetLastError = true)] private static extern uint SendInput(uint nInputs, INPUT[] pInputs, int cbSize);
            [DllImport("user32.dll")] private static extern bool SetForegroundWindow(IntPtr hWnd);
            [DllImport("user32.dll")] private static extern bool GetGUIThreadInfo(uint idThread, ref GUITHREADINFO info);
            [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
            [DllImport("user32.dll")] private static extern bool IsWindow(IntPtr hWnd);
            [DllImport("user32.dll")] private static extern bool GetClientRect(IntPtr hWnd, out RECT rect);
            [DllImport("user32.dll")] private static extern bool ClientToScreen(IntPtr hWnd, ref POINT point);
            [DllImport("user32.dll")] private static extern bool GetCursorPos(out POINT point);
            [DllImport("user32.dll")] private static extern bool SetCursorPos(int x, int y);
            [DllImport("user32.dll")] private static extern short GetAsyncKeyState(int vKey);

            /// <summary>The row's Login button.</summary>
            internal static Result Run(string launcherPath, AccountProfile profile, string password, bool firstManualLogin, Func<bool> cancelled)
                => RunCore(launcherPath, profile, password, firstManualLogin, cancelled);

            /// <summary>
            /// The automatic reconnect: a new client with the automatic character pick and nothing
            /// to cancel it, since its caller checks the manual stop itself. The client is always
            /// launched, whatever createWindow says.
            /// </summary>
            internal static Result Run(AccountProfile profile, string password, string? clientPath, bool createWindow)
                => RunCore(clientPath ?? profile.ClientPath, profile, password, firstManualLogin: false, cancelled: () => false);

            private static Result RunCore(string launcherPath, AccountProfile profile, string password, bool firstManualLogin, Func<bool> cancelled)
            {
                var pid = 0;
                var log = string.Empty;
                try
                {
                    // Without a template no character can be picked, so no client is started for nothing.
                    var template = firstManualLogin ? null : LoadTemplate(profile.ProfileId);
                    if (!firstManualLogin && template == null)
                        return Fail(pid, log, "Nick eşleşmesi için bu profilin kayıtlı nick şablonu yok; ilk girişi elle yapın.");
                    if (cancelled()) return Fail(pid, log, StoppedText);

                    var launch = EdxCoreLauncher.LaunchFromSilkroadPath(launcherPath);
                    if (!launch.Success) return Fail(pid, launch.LogPath, launch.Message);
                    pid = launch.ProcessId;
                    log = launch.LogPath;
                    Log(log, $"Profile {profile.ProfileName}: {(firstManualLogin ? "first manual login, nick training" : "automatic nick match")}.");

                    IntPtr hwnd = IntPtr.Zero;
                    var exited = false;
                    if (!WaitFor(() => (hwnd = ClientWindow(pid, out exited)) != IntPtr.Zero || exited, WindowTimeoutMs, cancelled))
                        return Fail(pid, log, cancelled() ? StoppedText : $"sro_client.exe (PID {pid}) {WindowTimeoutMs / 1000} sn içinde pencere açmadı.");
                    if (exited) return Fail(pid, log, $"sro_client.exe (PID {pid}) pencere açılmadan kapandı.");
                    Log(log, $"Client window 0x{hwnd:X} found.");

                    // Active once, then a fixed time for the login screen, then active again right
                    // before typing, since the client may have replaced its first window meanwhile.
                    if (!Activate(hwnd, pid, cancelled))
                        return Fail(pid, log, cancelled() ? StoppedText : $"sro_client.exe (PID {pid}) penceresi öne getirilemedi.");
                    WaitFor(() => false, LoginSettleMs, cancelled);
                    if (cancelled()) return Fail(pid, log, StoppedText);
                    var current = ClientWindow(pid, out exited);
                    if (exited) return Fail(pid, log, $"sro_client.exe (PID {pid}) giriş ekranından önce kapandı.");
                    if (current != IntPtr.Zero) hwnd = current;
                    if (!Activate(hwnd, pid, cancelled))
                        return Fail(pid, log, cancelled() ? StoppedText : $"sro_client.exe (PID {pid}) penceresi öne getirilemedi.");
                    Log(log, "Client active; typing login.");

                    if (!TypeText(profile.GameId) || !Press(VK_TAB) || !TypeText(password) || !Press(VK_RETURN))
                        return Fail(pid, log, $"SendInput tuş olaylarını reddetti. Windows hata kodu: {Marshal.GetLastWin32Error()}");
                    Log(log, "Login sent: Game ID, Tab, password (hidden), Enter.");
                    if (cancelled()) return Fail(pid, log, StoppedText);

                    return firstManualLogin ? TrainNick(hwnd, profile, pid, log, cancelled) : PickCharacter(hwnd, template!, pid, log, cancelled);
                }
                catch (Exception ex)
                {
                    return Fail(pid, log, "Otomatik giriş hatası: " + ex.Message);
                }
            }

            /// <summary>
            /// While the cursor is inside the client the strip around it is captured again whenever
            /// it moves or the last capture is PollMs old. At the first left click inside the
            /// client, the last strip captured before it and the click point become the template.
            /// </summary>
            private static Result TrainNick(IntPtr hwnd, AccountProfile profile, int pid, string log, Func<bool> cancelled)
            {
                Log(log, "Waiting for the character click in Character Select.");
                NickTemplate? last = null;
                var lastCursor = new POINT { X = int.MinValue };
                var captureAge = Stopwatch.StartNew();
                var wasDown = LeftButtonDown();
                var watch = Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds < ManualClickTimeoutMs)
                {
                    if (cancelled()) return Fail(pid, log, StoppedText);
                    if (!IsWindow(hwnd)) return Fail(pid, log, $"sro_client.exe (PID {pid}) Character Select sırasında kapandı.");
                    var down = LeftButtonDown();
                    if (GetCursorPos(out var cursor) && ClientArea(hwnd, out var origin, out var width, out var height))
                    {
                        int cx = cursor.X - origin.X, cy = cursor.Y - origin.Y;
                        var inside = cx >= 0 && cy >= 0 && cx < width && cy < height;
                        if (inside && down && !wasDown && last != null)
                        {
                            SaveTemplate(profile.ProfileId, last with { Fx = cx / (double)width, Fy = cy / (double)height });
                            Log(log, $"Nick template saved at {cx},{cy} of {width}x{height}.");
                            return new Result { Success = true, ManualFirstRun = true, ProcessId = pid, LogPath = log, Message = "Character Select nick şablonu kaydedildi." };
                        }
                        var moved = cursor.X != lastCursor.X || cursor.Y != lastCursor.Y;
                        if (inside && !down && (moved || captureAge.ElapsedMilliseconds >= PollMs) &&
                            DisconnectedTextSensor.CaptureClient(hwnd, out var w, out var h, out var pixels))
                        {
                            last = CutStrip(pixels, w, h, cx, cy);
                            lastCursor = cursor;
                            captureAge.Restart();
                        }
                    }
                    wasDown = down;
                    Thread.Sleep(ClickPollMs);
                }
                return Fail(pid, log, $"Character Select ekranında {ManualClickTimeoutMs / 1000} sn içinde karaktere tıklanmadı; nick şablonu kaydedilmedi.");
            }

            /// <summary>
            /// Moves the cursor to the saved point, captures the client and scores the template
            /// there and up to SearchPx around it. On a match it clicks the character and sends
            /// Enter (START).
            /// </summary>
            private static Result PickCharacter(IntPtr hwnd, NickTemplate template, int pid, string log, Func<bool> cancelled)
            {
                Log(log, "Searching the nick in Character Select.");
                var samples = new DisconnectedTextSensor.Sample[template.Width * template.Height];
                for (int i = 0; i < samples.Length; i++)
                    samples[i] = new(i % template.Width, i / template.Width, template.Pixels[i * 4], template.Pixels[i * 4 + 1], template.Pixels[i * 4 + 2]);
                double best = 0;
                var watch = Stopwatch.StartNew();
                while (watch.ElapsedMilliseconds < AutoMatchTimeoutMs)
                {
                    if (cancelled()) return Fail(pid, log, StoppedText);
                    if (!IsWindow(hwnd)) return Fail(pid, log, $"sro_client.exe (PID {pid}) Character Select sırasında kapandı.");
                    if (!ClientArea(hwnd, out var origin, out var width, out var height)) { Thread.Sleep(PollMs); continue; }
                    int cx = (int)(template.Fx * width), cy = (int)(template.Fy * height);
                    SetForegroundWindow(hwnd);
                    SetCursorPos(origin.X + cx, origin.Y + cy);
                    // Gives the hovered nick time to be drawn before the capture.
                    Thread.Sleep(PollMs);
                    if (!DisconnectedTextSensor.CaptureClient(hwnd, out var w, out var h, out var pixels) || w < template.Width || h < template.Height)
                        continue;
                    var (x0, y0) = StripOrigin(w, h, template.Width, template.Height, cx, cy);
                    double score = 0;
                    for (int y = Math.Max(0, y0 - SearchPx); y <= Math.Min(h - template.Height, y0 + SearchPx); y++)
                        for (int x = Math.Max(0, x0 - SearchPx); x <= Math.Min(w - template.Width, x0 + SearchPx); x++)
                            score = Math.Max(score, DisconnectedTextSensor.ScoreScaled(pixels, w, x, y, 1.0, samples));
                    best = Math.Max(best, score);
                    if (score < MatchThreshold) continue;

                    Log(log, $"Nick matched (score {score:0.000}) at {cx},{cy}.");
                    if (cancelled()) return Fail(pid, log, StoppedText);
                    if (!Click()) return Fail(pid, log, $"SendInput fare tıklamasını reddetti. Windows hata kodu: {Marshal.GetLastWin32Error()}");
                    Thread.Sleep(PollMs);
                    if (!Press(VK_RETURN)) return Fail(pid, log, $"SendInput tuş olaylarını reddetti. Windows hata kodu: {Marshal.GetLastWin32Error()}");
                    Log(log, "Character clicked, Enter (START) sent.");
                    return new Result { Success = true, ProcessId = pid, LogPath = log, Message = "Karakter seçildi ve START gönderildi." };
                }
                return Fail(pid, log, $"{NoCharacterText}: Nick eşleşmesi {AutoMatchTimeoutMs / 1000} sn içinde bulunamadı (en iyi skor {best:0.000}).");
            }

            /// <summary>
            /// Polls every PollMs until done() holds, cancelled() holds or timeoutMs passes. True
            /// only when done() held.
            /// </summary>
            private static bool WaitFor(Func<bool> done, int timeoutMs, Func<bool> cancelled)
            {
                var watch = Stopwatch.StartNew();
                while (!cancelled())
                {
                    if (done()) return true;
                    if (watch.ElapsedMilliseconds >= timeoutMs) return false;
                    Thread.Sleep(PollMs);
                }
                return false;
            }

            /// <summary>
            /// The client's main window, zero while it has none. exited is set once the process
            /// is gone.
            /// </summary>
            private static IntPtr ClientWindow(int pid, out bool exited)
            {
                exited = false;
                try
                {
                    using var process = Process.GetProcessById(pid);
                    exited = process.HasExited;
                    return exited ? IntPtr.Zero : process.MainWindowHandle;
                }
                catch (ArgumentException)
                {
                    exited = true;
                    return IntPtr.Zero;
                }
            }

            /// <summary>
            /// Asks for the foreground until the foreground thread's active window, as
            /// GetGUIThreadInfo reports it, belongs to the client.
            /// </summary>
            private static bool Activate(IntPtr hwnd, int pid, Func<bool> cancelled) => WaitFor(() =>
            {
                var info = new GUITHREADINFO { cbSize = Marshal.SizeOf<GUITHREADINFO>() };
                if (GetGUIThreadInfo(0, ref info) && info.hwndActive != IntPtr.Zero &&
                    GetWindowThreadProcessId(info.hwndActive, out var activePid) != 0 && activePid == pid)
                    return true;
                SetForegroundWindow(hwnd);
                return false;
            }, ActivateTimeoutMs, cancelled);

            private static bool ClientArea(IntPtr hwnd, out POINT origin, out int width, out int height)
            {
                origin = new POINT();
                width = height = 0;
                if (!GetClientRect(hwnd, out var rect) || !ClientToScreen(hwnd, ref origin)) return false;
                width = rect.Right - rect.Left;
                height = rect.Bottom - rect.Top;
                return width > 0 && height > 0;
            }

            private static bool LeftButtonDown() => (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;

            /// <summary>
            /// Top-left of a strip centred on (cx, cy), clamped inside a width x height capture.
            /// </summary>
            private static (int X, int Y) StripOrigin(int width, int height, int stripWidth, int stripHeight, int cx, int cy)
                => (Math.Clamp(cx - stripWidth / 2, 0, width - stripWidth), Math.Clamp(cy - stripHeight / 2, 0, height - stripHeight));

            private static NickTemplate CutStrip(byte[] pixels, int width, int height, int cx, int cy)
            {
                int sw = Math.Min(StripWidth, width), sh = Math.Min(StripHeight, height);
                var (x0, y0) = StripOrigin(width, height, sw, sh, cx, cy);
                var strip = new byte[sw * sh * 4];
                for (int y = 0; y < sh; y++)
                    Buffer.BlockCopy(pixels, ((y0 + y) * width + x0) * 4, strip, y * sw * 4, sw * 4);
                return new NickTemplate(sw, sh, 0, 0, strip);
            }

            /// <summary>
            /// Sends one key press: a virtual key, or with vk 0 the Unicode character ch.
            /// </summary>
            private static bool Press(ushort vk, char ch = '\0')
            {
                var flags = vk == 0 ? KEYEVENTF_UNICODE : 0u;
                INPUT Key(uint f) => new() { type = INPUT_KEYBOARD, U = new InputUnion { ki = new KEYBDINPUT { wVk = vk, wScan = ch, dwFlags = f } } };
                return SendPair(Key(flags), Key(flags | KEYEVENTF_KEYUP));
            }

            private static bool TypeText(string text) => text.All(c => Press(0, c));

            /// <summary>A left click where the cursor is.</summary>
            private static bool Click()
            {
                static INPUT Button(uint f) => new() { type = INPUT_MOUSE, U = new InputUnion { mi = new MOUSEINPUT { dwFlags = f } } };
                return SendPair(Button(MOUSEEVENTF_LEFTDOWN), Button(MOUSEEVENTF_LEFTUP));
            }

            /// <summary>
            /// Sends a press and its release with a short gap, the release even when the press
            /// failed, so no key or button is left down.
            /// </summary>
            private static bool SendPair(INPUT down, INPUT up)
            {
                var size = Marshal.SizeOf<INPUT>();
                var ok = SendInput(1, [down], size) == 1;
                Thread.Sleep(20);
                ok &= SendInput(1, [up], size) == 1;
                Thread.Sleep(20);
                return ok;
            }

            private static string TemplatePath(string profileId) => Path.Combine(TemplateDir, profileId + ".bin");

            private static void SaveTemplate(string profileId, NickTemplate template)
            {
                Directory.CreateDirectory(TemplateDir);
                var path = TemplatePath(profileId);
                var tmp = path + ".tmp";
                using (var writer = new BinaryWriter(File.Create(tmp)))
                {
                    writer.Write(template.Width);
                    writer.Write(template.Height);
                    writer.Write(template.Fx);
                    writer.Write(template.Fy);
                    writer.Write(template.Pixels);
                }
                File.Move(tmp, path, true);
            }

            private static NickTemplate? LoadTemplate(string profileId)
            {
                var path = TemplatePath(profileId);
                if (!File.Exists(path)) return null;
                using var reader = new BinaryReader(File.OpenRead(path));
                int width = reader.ReadInt32(), height = reader.ReadInt32();
                double fx = reader.ReadDouble(), fy = reader.ReadDouble();
                var pixels = reader.ReadBytes(width * height * 4);
                return pixels.Length == width * height * 4 ? new NickTemplate(width, height, fx, fy, pixels) : null;
            }

            private static void Log(string logPath, string line)
            {
                if (string.IsNullOrEmpty(logPath)) return;
                try { File.AppendAllText(logPath, $"[{DateTime.Now:HH:mm:ss}] Bridge: {line}{Environment.NewLine}"); } catch { }
            }

            private static Result Fail(int pid, string logPath, string message)
            {
                Log(logPath, "FAILED: " + message);
                return new Result { Success = false, ProcessId = pid, LogPath = logPath, Message = message };
            }
        }
    }
}
