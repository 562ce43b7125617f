using System;
using System.Diagnostics;

namespace MiroDex.Inject
{
    /// <summary>Compatibility helpers for inject assemblies targeting .NET Framework 4.7.2.</summary>
    internal static class Compat
    {
        public static int ProcessId => Process.GetCurrentProcess().Id;

        public static string ProcessPath
        {
            get
            {
                try
                {
                    return Process.GetCurrentProcess().MainModule?.FileName;
                }
                catch (Exception)
                {
                    return null;
                }
            }
        }

        public static double Clamp(double value, double min, double max)
        {
            if (value < min) return min;
            if (value > max) return max;
            return value;
        }

        public static bool Has(string text, string value)
        {
            if (string.IsNullOrEmpty(text)) return false;
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase) >= 0;
        }
    }
}
