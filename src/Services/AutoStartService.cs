using System;
using Microsoft.Win32;

namespace DeskNote.Services;

/// <summary>
/// Starts the program with Windows through the current user's Run key.
/// </summary>
public static class AutoStartService
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "DeskNote";

    /// <summary>
    /// True only when the Run value starts this very exe, so a copy that was moved shows as off
    /// and turning it on again points the value at the new place.
    /// </summary>
    public static bool IsEnabled()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunKeyPath);
        return key?.GetValue(ValueName) is string command
            && string.Equals(command, QuotedExePath(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Failures throw, so App.ToggleAutoStart can show them.
    /// </summary>
    public static void SetEnabled(bool enabled)
    {
        using var key = Registry.CurrentUser.CreateSubKey(RunKeyPath, writable: true);
        if (enabled)
            key.SetValue(ValueName, QuotedExePath());
        else
            key.DeleteValue(ValueName, throwOnMissingValue: false);
    }

    // Quoted, because the path may hold spaces.
    private static string QuotedExePath() =>
        $"\"{Environment.ProcessPath ?? throw new InvalidOperationException("无法确定程序路径")}\"";
}
