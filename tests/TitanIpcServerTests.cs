using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using Xunit;

namespace MiroDex.Inject.Tests
{
    public class TitanIpcServerTests
    {
        static readonly int Pid = Environment.ProcessId;

        sealed class Client : IDisposable
        {
            readonly NamedPipeClientStream _pipe;
            readonly StreamReader _reader;
            readonly StreamWriter _writer;

            public Client(string pipeName)
            {
                _pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut);
                _pipe.Connect(5000);
                _reader = new StreamReader(_pipe, new UTF8Encoding(false));
                _writer = new StreamWriter(_pipe, new UTF8Encoding(false)) { AutoFlush = true };
            }

            public string Ask(string line)
            {
                _writer.WriteLine(line);
                return _reader.ReadLine();
            }

            public void Dispose() => _pipe.Dispose();
        }

        [Fact]
        public void StatusAnswersTheAttachResultOnceReady()
        {
            string pipeName = TitanPipeNames.ForProcess(Pid);
            string readyPath = Path.Combine(Path.GetTempPath(), $"MiroDex.IpcReady.{Pid}.flag");
            File.Delete(readyPath);
            using (var server = new TitanIpcServer(pipeName, new TitanAttachResult(Pid, true, "StackRegionView", "2.5.1.0")))
            {
                server.Start(() => File.WriteAllText(readyPath, "1"));
                Assert.True(File.Exists(readyPath));

                using (var client = new Client($"MiroDex.TitanIpc.{Pid}"))
                    Assert.Equal($"ok pid={Pid} stack_region=true type=StackRegionView titan=2.5.1.0", client.Ask("status"));
            }
            File.Delete(readyPath);
        }

        [Fact]
        public void BadRequestsAnswerErrorsAndTheServerGoesOn()
        {
            string pipeName = TitanPipeNames.ForProcess(Pid);
            using (var server = new TitanIpcServer(pipeName, new TitanAttachResult(Pid, false, null, null)))
            {
                server.Start(null);
                using (var client = new Client(pipeName))
                {
                    Assert.Equal("error unknown command: jump 3", client.Ask("jump 3"));
                    Assert.Equal("error usage: fader <pane> <level>", client.Ask("fader 0"));
                    Assert.Equal("error bad pane: x", client.Ask("fader x 0.5"));
                    Assert.Equal("error bad pane: -1", client.Ask("fader -1 0.5"));
                    Assert.Equal("error bad level: 0,5", client.Ask("fader 0 0,5"));
                    Assert.Equal("error bad level: NaN", client.Ask("fader 0 NaN"));
                    Assert.Equal($"ok pid={Pid} stack_region=false type=null titan=unknown", client.Ask("status"));
                }
            }
        }

        [Fact]
        public void ServesTheNextClientAndRestartsOnTheSameName()
        {
            string pipeName = TitanPipeNames.ForProcess(Pid);
            var attach = new TitanAttachResult(Pid, false, null, null);
            using (var server = new TitanIpcServer(pipeName, attach))
            {
                server.Start(null);
                using (var first = new Client(pipeName))
                    Assert.StartsWith("ok ", first.Ask("status"));
                using (var second = new Client(pipeName))
                    Assert.StartsWith("ok ", second.Ask("status"));
            }

            using (var again = new TitanIpcServer(pipeName, attach))
            {
                again.Start(null);
                using (var client = new Client(pipeName))
                    Assert.StartsWith("ok ", client.Ask("status"));
            }
        }
    }
}
