using System;
using System.Diagnostics;
using System.Windows;

namespace MiroDex.Inject
{
    /// <summary>Probe the host's open windows for the stack region.</summary>
    internal static class TitanAttach
    {
        public static TitanAttachResult Probe()
        {
            var region = FindStackRegion();
            return new TitanAttachResult(Compat.ProcessId, region != null, region?.GetType().Name, ReadVersion());
        }

        public static DependencyObject FindStackRegion()
        {
            var app = Application.Current;
            if (app == null || !app.CheckAccess())
                return null;

            foreach (Window window in app.Windows)
            {
                foreach (var node in InjectTrace.Walk(window))
                {
                    if (Compat.Has(node.GetType().Name, "StackRegion"))
                        return node;
                }
            }

            return null;
        }

        static string ReadVersion()
        {
            try
            {
                string path = Compat.ProcessPath;
                return path == null ? null : FileVersionInfo.GetVersionInfo(path).FileVersion;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
