/*
 * Starts the game client executable found next to a saved launcher path, creating it suspended
 * with a fixed argument string and the game folder as working directory. While the client is
 * suspended a per-PID text log is written to the temp folder; if that fails, or the main thread
 * cannot be resumed, the process is killed and a failed LaunchResult is returned. Only after the
 * log is written is the main thread resumed, and the process and thread handles are closed in
 * every path once creation has succeeded.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace SroLogin;

/// <summary>
/// Kayıtlı silkroad.exe yolunun yanındaki sro_client.exe'yi CREATE_SUSPENDED ile başlatır,
/// başlatma bilgilerini geçici bir log dosyasına yazar ve sonra ana thread'i devam ettirir.
/// Herhangi bir DLL enjekte edilmez.
/// </summary>
internal static class EdxCoreLauncher
{
    /// <summary>
    /// Creation flag that keeps the new process's main thread from running until ResumeThread is
    /// called.
    /// </summary>
    private const uint CREATE_SUSPENDED = 0x00000004;

    /// <summary>
    /// Only cb is set by the caller; every other member stays zero or null, so Windows applies its
    /// defaults.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct STARTUPINFO
    {
        public uint cb;
        public string lpReserved;
        public string lpDesktop;
        public string lpTitle;
        public uint dwX;
        public uint dwY;
        public uint dwXSize;
        public uint dwYSize;
        public uint dwXCountChars;
        public uint dwYCountChars;
        public uint dwFillAttribute;
        public uint dwFlags;
        public ushort wShowWindow;
        public ushort cbReserved2;
        public nint lpReserved2;
        public nint hStdInput;
        public nint hStdOutput;
        public nint hStdError;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct PROCESS_INFORMATION
    {
        public nint hProcess;
        public nint hThread;
        public uint dwProcessId;
        public uint dwThreadId;
    }

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CreateProcessW(
        string? lpApplicationName,
        System.Text.StringBuilder lpCommandLine,
        nint lpProcessAttributes,
        nint lpThreadAttributes,
        bool bInheritHandles,
        uint dwCreationFlags,
        nint lpEnvironment,
        string? lpCurrentDirectory,
        ref STARTUPINFO lpStartupInfo,
        out PROCESS_INFORMATION lpProcessInformation);

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern uint ResumeThread(nint hThread);

    [DllImport("kernel32.dll")]
    private static extern bool CloseHandle(nint hObject);

    /// <summary>
    /// Outcome of a launch; failed results set only Success and Message, leaving ProcessId 0 and
    /// LogPath empty.
    /// </summary>
    internal sealed class LaunchResult
    {
        public bool Success { get; set; }
        public int ProcessId { get; set; }
        public string Message { get; set; } = string.Empty;
        public string LogPath { get; set; } = string.Empty;
    }

    /// <summary>
    /// Returns a failed result instead of throwing when the path is missing, the client is missing,
    /// CreateProcessW fails or the temp log cannot be written. On success the client has been
    /// resumed and both returned handles are closed.
    /// </summary>
    internal static LaunchResult LaunchFromSilkroadPath(string silkroadExePath)
    {
        if (string.IsNullOrWhiteSpace(silkroadExePath) || !File.Exists(silkroadExePath))
        {
            return Fail("Kayıtlı silkroad.exe bulunamadı.");
        }

        // GetDirectoryName returns null for a root path, in which case the application's own
        // folder is searched instead.
        var gameDir = Path.GetDirectoryName(silkroadExePath) ?? AppContext.BaseDirectory;
        var clientPath = Path.Combine(gameDir, "sro_client.exe");
        if (!File.Exists(clientPath))
        {
            return Fail($"Aynı klasörde sro_client.exe bulunamadı:\n\n{clientPath}");
        }

        // Gerçek SII/edxLoader komutuyla eşleşen desenin aynısı:
        // 0 /22 0 0
        const string extraArgs = "0 /22 0 0";
        // A StringBuilder is passed because CreateProcessW may write into the command-line buffer;
        // the quoted path becomes the executable since lpApplicationName is null.
        var commandLine = new StringBuilder($"\"{clientPath}\" {extraArgs}");

        var startup = new STARTUPINFO { cb = (uint)Marshal.SizeOf<STARTUPINFO>() };
        // Handles are not inherited, and the working directory is the game folder so the client
        // resolves relative files there.
        var ok = CreateProcessW(
            null,
            commandLine,
            nint.Zero,
            nint.Zero,
            false,
            CREATE_SUSPENDED,
            nint.Zero,
            gameDir,
            ref startup,
            out var info);

        if (!ok)
        {
            var err = Marshal.GetLastWin32Error();
            return Fail($"sro_client.exe CREATE_SUSPENDED ile başlatılamadı.\nWindows hata kodu: {err}");
        }

        // The file name includes the PID, so separate launches write separate logs.
        var logPath = Path.Combine(Path.GetTempPath(), $"SroLogin-FIX31-EDX-{info.dwProcessId}.txt");
        try
        {
            var log = new StringBuilder();
            log.AppendLine("SroLogin RC3 FIX31 - EDX Core Launch Test");
            log.AppendLine("=========================================");
            log.AppendLine($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
            log.AppendLine($"SilkroadPath: {silkroadExePath}");
            log.AppendLine($"ClientPath: {clientPath}");
            log.AppendLine($"WorkingDirectory: {gameDir}");
            log.AppendLine($"CommandLine: \"{clientPath}\" {extraArgs}");
            log.AppendLine($"CreateFlags: CREATE_SUSPENDED (0x{CREATE_SUSPENDED:X8})");
            log.AppendLine($"ClientPID: {info.dwProcessId}");
            log.AppendLine("HelperInjection: NO");
            log.AppendLine("HWID/GuardBypass: NO");
            log.AppendLine();
            log.AppendLine("Amaç: edxLoader'ın temel CreateProcess(CREATE_SUSPENDED) başlatma akışını");
            log.AppendLine("üçüncü taraf DLL enjekte etmeden ayrı olarak doğrulamaktır.");
            // The log is written while the client is still suspended, so it exists before the
            // client runs any code. When it cannot be written the suspended client is ended, as
            // below, and a failed result is returned.
            try { File.WriteAllText(logPath, log.ToString(), Encoding.UTF8); }
            catch (Exception ex)
            {
                // Kill failures are ignored so the log error is what gets reported.
                try { Process.GetProcessById((int)info.dwProcessId).Kill(); } catch { }
                return Fail($"Client oluşturuldu fakat başlatma logu yazılamadı.\n{ex.Message}");
            }

            var resumeResult = ResumeThread(info.hThread);
            // ResumeThread returns (DWORD)-1, which is uint.MaxValue, on failure, and the previous
            // suspend count otherwise.
            if (resumeResult == uint.MaxValue)
            {
                var err = Marshal.GetLastWin32Error();
                try { Process.GetProcessById((int)info.dwProcessId).Kill(); } catch { }
                return Fail($"Client oluşturuldu fakat ana thread devam ettirilemedi.\nWindows hata kodu: {err}");
            }

            return new LaunchResult
            {
                Success = true,
                ProcessId = (int)info.dwProcessId,
                LogPath = logPath,
                Message =
                    "FIX31 EDX çekirdek başlatma tamamlandı.\n\n" +
                    $"PID: {info.dwProcessId}\n" +
                    $"Komut: {extraArgs}\n\n" +
                    "Şimdi oyunda ID/PW'yi ELLE girip STFilter sonucunu gözlemleyin.\n" +
                    "Özellikle Character Select'e geçiyor mu, yoksa HWID Empty mi veriyor bakacağız.\n\n" +
                    $"Log: {logPath}"
            };
        }
        finally
        {
            // Closing the handles does not end the client; it only releases this process's
            // references to it.
            if (info.hThread != nint.Zero) CloseHandle(info.hThread);
            if (info.hProcess != nint.Zero) CloseHandle(info.hProcess);
        }
    }

    private static LaunchResult Fail(string message) => new() { Success = false, Message = message };
}
