using System;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;

namespace MiroDex.Inject
{
    /// <summary>
    /// Named-pipe server for one client at a time: one UTF-8 request line, one response line.
    /// </summary>
    internal sealed class TitanIpcServer : IDisposable
    {
        private readonly string _pipeName;
        private readonly TitanAttachResult _attach;
        private readonly CancellationTokenSource _stop = new CancellationTokenSource();
        private NamedPipeServerStream _pipe;

        public TitanIpcServer(string pipeName, TitanAttachResult attach)
        {
            _pipeName = pipeName;
            _attach = attach;
        }

        public void Start(Action onReady)
        {
            _pipe = new NamedPipeServerStream(
                _pipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            InjectTrace.Write("ipc", "listening", ("pipe", _pipeName));
            onReady?.Invoke();

            var thread = new Thread(Serve)
            {
                IsBackground = true,
                Name = "MiroDex.TitanIpc"
            };
            thread.Start();
        }

        private void Serve()
        {
            while (!_stop.IsCancellationRequested)
            {
                try
                {
                    _pipe.WaitForConnectionAsync(_stop.Token).GetAwaiter().GetResult();
                    InjectTrace.Write("ipc", "connected", ("pipe", _pipeName));
                    ServeClient();
                    _pipe.Disconnect();
                }
                catch (Exception) when (_stop.IsCancellationRequested)
                {
                    return;
                }
                catch (Exception ex)
                {
                    InjectTrace.Write("ipc", "error", ("error", ex.Message));
                    TryDisconnect();
                }
            }
        }

        private void ServeClient()
        {
            using (var reader = new StreamReader(_pipe, new UTF8Encoding(false), false, 1024, true))
            using (var writer = new StreamWriter(_pipe, new UTF8Encoding(false), 1024, true) { AutoFlush = true })
            {
                string line;
                while ((line = reader.ReadLine()) != null)
                    writer.WriteLine(Handle(line));
            }
        }

        private string Handle(string line)
        {
            try
            {
                InjectTrace.Write("ipc", "request", ("line", line));
                string[] parts = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                string command = parts.Length == 0 ? string.Empty : parts[0];
                if (command == "status")
                    return Status();
                if (command == "fader")
                    return Fader(parts);
                return "error unknown command: " + line;
            }
            catch (Exception ex)
            {
                InjectTrace.Write("ipc", "error", ("line", line), ("error", ex.Message));
                return "error " + ex.Message;
            }
        }

        private string Status()
        {
            return string.Format(
                "ok pid={0} stack_region={1} type={2} titan={3}",
                _attach.ProcessId,
                _attach.StackRegionFound ? "true" : "false",
                _attach.StackRegionTypeName ?? "null",
                _attach.TitanVersion ?? "unknown");
        }

        private static string Fader(string[] parts)
        {
            if (parts.Length < 3)
                return "error usage: fader <pane> <level>";
            if (!int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int pane))
                return "error bad pane: " + parts[1];
            if (!double.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out double level) || double.IsNaN(level))
                return "error bad level: " + parts[2];

            return TitanFader.Set(pane, Compat.Clamp(level, 0d, 1d));
        }

        private void TryDisconnect()
        {
            try
            {
                if (_pipe.IsConnected)
                    _pipe.Disconnect();
            }
            catch
            {
            }
        }

        public void Dispose()
        {
            _stop.Cancel();
            _pipe?.Dispose();
        }
    }
}
