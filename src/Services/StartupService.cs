/*
 * Adds or removes a Metric value under the current user's Run key, so that Windows starts this
 * executable at sign-in. Registry failures are logged as warnings, not thrown.
 */
using Microsoft.Win32;

namespace Metric.Services;

/// <summary>Launch at sign-in, through the current user's Run key.</summary>
public static class StartupService
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string ValueName = "Metric";

    public static void SetEnabled(bool enabled)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The quotes keep a path with spaces intact when it is parsed as a command line.
            if (enabled) key.SetValue(ValueName, $"\"{Environment.ProcessPath}\"");
            else key.DeleteValue(ValueName, throwOnMissingValue: false);
        }
        catch (Exception ex)
        {
            Log.Warn($"Launch at sign-in not updated: {ex.Message}");
        }
    }
}
