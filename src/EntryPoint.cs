using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;

namespace MiroDex.Inject
{
    public static class EntryPoint
    {
        private static TitanIpcServer _server;
        private static int _started;
        private static int _handlersRegistered;

        private static string IpcReadyPath(int pid) =>
            Path.Combine(Path.GetTempPath(), string.Format("MiroDex.IpcReady.{0}.flag", pid));

        /// <summary>
        /// Loader entry: run attach on the WPF dispatcher or a dedicated STA thread.
        /// </summary>
        public static void Execute()
        {
            if (_server != null)
            {
                TryWriteIpcReady(Compat.ProcessId);
                InjectTrace.Write("boot", "already_running", ("pid", Compat.ProcessId));
                return;
            }

            if (Interlocked.Exchange(ref _started, 1) != 0)
                return;

            EnsureBootstrapHandlers();

            try
            {
                InjectTrace.Reset("managed bootstrap");
                InjectTrace.Write("boot", "dispatch", ("pid", Compat.ProcessId));
                TryDeleteIpcReady(Compat.ProcessId);
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _started, 0);
                InjectTrace.Write("boot", "fail", ("error", ex.Message));
                return;
            }

            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.HasShutdownStarted && !dispatcher.HasShutdownFinished)
            {
                if (dispatcher.CheckAccess())
                {
                    InjectTrace.Write("boot", "schedule", ("via", "dispatcher_sync"));
                    ExecuteCore();
                    return;
                }

                InjectTrace.Write("boot", "schedule", ("via", "dispatcher"));
                var ready = new ManualResetEventSlim(false);
                dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    try
                    {
                        ExecuteCore();
                    }
                    finally
                    {
                        ready.Set();
                    }
                }));

                if (!ready.Wait(TimeSpan.FromSeconds(20)))
                    InjectTrace.Write("boot", "fail", ("error", "dispatcher ExecuteCore timeout"));
                return;
            }

            InjectTrace.Write("boot", "schedule", ("via", "sta_thread"));
            var thread = new Thread(ExecuteCore)
            {
                IsBackground = true,
                Name = "MiroDex.EntryPoint"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
        }

        private static void ExecuteCore()
        {
            int pid = Compat.ProcessId;
            InjectTrace.Write("boot", "begin", ("pid", pid));
            TryDeleteIpcReady(pid);
            try
            {
                var pipeName = TitanPipeNames.ForProcess(pid);
                var attach = ProbeAttach();
                _server?.Dispose();
                _server = new TitanIpcServer(pipeName, attach);
                _server.Start(() => File.WriteAllText(IpcReadyPath(pid), "1"));
                InjectTrace.Write(
                    "attach",
                    attach.StackRegionFound ? "stack_region_found" : "stack_region_missing",
                    ("type", attach.StackRegionTypeName ?? "null"),
                    ("titan", attach.TitanVersion ?? "unknown"));
            }
            catch (Exception ex)
            {
                Interlocked.Exchange(ref _started, 0);
                InjectTrace.Write("boot", "fail", ("error", ex.Message));
                TryWriteBootstrapError(ex);
            }
        }

        private static TitanAttachResult ProbeAttach()
        {
            Dispatcher dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && dispatcher.CheckAccess())
                return TitanAttach.Probe();

            return RunStaAttach();
        }

        private static void EnsureBootstrapHandlers()
        {
            if (Interlocked.Exchange(ref _handlersRegistered, 1) != 0)
                return;

            AppDomain.CurrentDomain.AssemblyResolve += OnAssemblyResolve;
            AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            {
                try
                {
                    string detail = args.ExceptionObject?.ToString() ?? "null";
                    InjectTrace.Write("boot", "unhandled", ("error", detail));
                }
                catch
                {
                }
            };
        }

        private static Assembly OnAssemblyResolve(object sender, ResolveEventArgs args)
        {
            try
            {
                var name = new AssemblyName(args.Name).Name;
                if (string.IsNullOrWhiteSpace(name))
                    return null;

                var dir = Path.GetDirectoryName(typeof(EntryPoint).Assembly.Location);
                if (string.IsNullOrWhiteSpace(dir))
                    return null;

                var candidate = Path.Combine(dir, name + ".dll");
                if (!File.Exists(candidate))
                    return null;

                return Assembly.LoadFrom(candidate);
            }
            catch
            {
                return null;
            }
        }

        private static void TryWriteIpcReady(int pid)
        {
            try
            {
                File.WriteAllText(IpcReadyPath(pid), "1");
            }
            catch
            {
            }
        }

        private static void TryDeleteIpcReady(int pid)
        {
            try
            {
                var path = IpcReadyPath(pid);
                if (File.Exists(path))
                    File.Delete(path);
            }
            catch
            {
            }
        }

        private static void TryWriteBootstrapError(Exception ex)
        {
            try
            {
                string detail = ex.InnerException == null
                    ? ex.Message
                    : ex.Message + " (" + ex.InnerException.GetType().Name + ": " + ex.InnerException.Message + ")";
                InjectTrace.Write("boot", "error", ("detail", detail));
            }
            catch
            {
            }
        }

        private static TitanAttachResult RunStaAttach()
        {
            TitanAttachResult result = null;
            using (var ready = new ManualResetEventSlim(false))
            {
                var thread = new Thread(() =>
                {
                    try
                    {
                        result = TitanAttach.Probe();
                    }
                    finally
                    {
                        ready.Set();
                    }
                })
                {
                    IsBackground = true,
                    Name = "MiroDex.TitanAttach"
                };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                if (!ready.Wait(TimeSpan.FromSeconds(15)))
                    return new TitanAttachResult(Compat.ProcessId, false, null, null);
                return result ?? new TitanAttachResult(Compat.ProcessId, false, null, null);
            }
        }
    }
}
