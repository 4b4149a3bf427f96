/*
 * Shows native Windows message boxes with no owner window, using MB_TOPMOST and MB_SETFOREGROUND
 * so they appear above other windows, for information, warnings and yes/no questions.
 */
using System;
using System.Runtime.InteropServices;

namespace SroLogin;

/// <summary>
/// Bağımlılıksız native MessageBox ile en üstte ve ön planda gösterilen
/// bilgi, uyarı ve evet/hayır bildirimleri.
/// </summary>
internal static class ForegroundNotice
{
    const uint MB_OK = 0x00000000;
    const uint MB_ICONINFORMATION = 0x00000040;
    const uint MB_ICONWARNING = 0x00000030;
    const uint MB_YESNO = 0x00000004;
    const int IDYES = 6;
    const uint MB_TOPMOST = 0x00040000;
    const uint MB_SETFOREGROUND = 0x00010000;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int MessageBoxW(nint hWnd, string lpText, string lpCaption, uint uType);

    internal static void Info(string text, string caption)
    {
        MessageBoxW(nint.Zero, text, caption, MB_OK | MB_ICONINFORMATION | MB_TOPMOST | MB_SETFOREGROUND);
    }

    internal static void Warning(string text, string caption)
    {
        MessageBoxW(nint.Zero, text, caption, MB_OK | MB_ICONWARNING | MB_TOPMOST | MB_SETFOREGROUND);
    }

    /// <summary>
    /// Returns true only when the user picks Yes; No, or a zero result when the box cannot be
    /// shown, gives false.
    /// </summary>
    internal static bool AskYesNo(string text, string caption)
    {
        return MessageBoxW(nint.Zero, text, caption, MB_YESNO | MB_ICONWARNING | MB_TOPMOST | MB_SETFOREGROUND) == IDYES;
    }
}
