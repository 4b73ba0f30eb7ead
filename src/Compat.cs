using System.Net;

namespace BirthdayReminder;

/// <summary>Framework members the code calls that net48 and Mono lack and Polyfill does not cover.</summary>
internal static class Compat
{
    extension(string text)
    {
        /// <summary>Replaces every occurrence of oldValue, compared with the given rules.</summary>
        public string Replace(string oldValue, string? newValue, StringComparison comparison)
        {
            if (oldValue.Length == 0) throw new ArgumentException("String cannot be of zero length.", nameof(oldValue));
            var sb = new System.Text.StringBuilder(text.Length);
            int start = 0, index;
            while ((index = text.IndexOf(oldValue, start, comparison)) >= 0)
            {
                sb.Append(text, start, index - start).Append(newValue);
                start = index + oldValue.Length;
            }
            return sb.Append(text, start, text.Length - start).ToString();
        }
    }

    extension(DecompressionMethods)
    {
        /// <summary>Every method net48 can decode.</summary>
        public static DecompressionMethods All => DecompressionMethods.GZip | DecompressionMethods.Deflate;
    }

    /// <summary>
    /// The screen DPI a Graphics reports, read once; Mono has no Control.DeviceDpi and throws
    /// MissingMethodException when it is read.
    /// </summary>
    internal static int ScreenDpi => LazyScreenDpi.Value;

    private static readonly Lazy<int> LazyScreenDpi = new(() =>
    {
        try
        {
            using var graphics = Graphics.FromHwnd(IntPtr.Zero);
            return (int)Math.Round(graphics.DpiX);
        }
        catch { return 96; }
    });
}

/// <summary>What the SDK generates for .NET 6+ Windows Forms apps, written out for net48.</summary>
internal static class ApplicationConfiguration
{
    public static void Initialize()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
    }
}

public partial class MainForm
{
    new int DeviceDpi => Compat.ScreenDpi;
}
