using System;
using System.Collections.Concurrent;
using System.IO;
using System.ServiceModel;
using Xunit;
using ZOOMService.Database;
using ZOOMService.Server;
using ZOOMService.Server.Indexer;

namespace ZOOM.Tests
{
    /// <summary>
    /// The service in this process as Go.OnStart joins it after the licences: the WCF host,
    /// ServerService.GoInstance and watcher.GoAndWatch(), on a roaming folder of its own that
    /// configures one watched folder and one that is gone. A deck indexed in an earlier run and
    /// deleted while the service was down is in the database before it starts. The desktop
    /// program's endpoints on ports 8000 and 8002 are hosted here and note what they are told.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public readonly string Roaming = Host.NewFolder();
        public readonly string Watched, Gone, DeletedWhileDown;
        public readonly ChannelFactory<ISeekAFileServer> Commands = new ChannelFactory<ISeekAFileServer>(new BasicHttpBinding(), "http://localhost:8001/ServiceModelServer/service/");
        public readonly PPTDatabaseAccess Database = new PPTDatabaseAccess();
        private readonly ServiceHost serviceHost;
        private ServiceHost desktopProgram;

        public ServiceFixture()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Roaming);
            Watched = Path.Combine(Roaming, "watched");
            Gone = Path.Combine(Roaming, "gone");
            DeletedWhileDown = Path.Combine(Watched, "deleted.pptx");
            Deck.Write(Path.Combine(Watched, "first.pptx"), "Alpha", "Shared text", "Gamma");
            Host.Write(Path.Combine(Roaming, "ZOOMPPT/Data/ZConfig.xml"), "<IndexConfig><Items><string>" + Watched + "</string><string>" + Gone + "</string></Items><CPUSpeed>1</CPUSpeed></IndexConfig>");
            Database.InsertPPT(DeletedWhileDown, "", DateTime.Now, 1, false);
            Database.InsertPPT(Path.Combine(Gone, "kept.pptx"), "", DateTime.Now, 1, false);

            OpenDesktopProgram();
            ZOOMService.Server.Logging.Log.EchoEnabled = true;
            serviceHost = new ServiceHost(typeof(ServerService));
            serviceHost.Open(new TimeSpan(0, 0, 10));
            Go go = new Go();
            ServerService.GoInstance = go;
            go.watcher.GoAndWatch();
        }

        public void OpenDesktopProgram()
        {
            desktopProgram = new ServiceHost(typeof(DesktopProgram));
            desktopProgram.AddServiceEndpoint(typeof(ISeekAFileCB), new BasicHttpBinding(), "http://localhost:8000/ServiceModelCB/service/");
            desktopProgram.AddServiceEndpoint(typeof(IMonitorFileCB), new BasicHttpBinding(), "http://localhost:8002/MonitorFileCB/service/");
            desktopProgram.Open();
        }

        public void CloseDesktopProgram()
        {
            desktopProgram.Close();
        }

        public ISeekAFileServer Server
        {
            get { return Commands.CreateChannel(); }
        }

        public string Log
        {
            get { return File.ReadAllText(ZOOMService.Server.Logging.Log.EchoPath); }
        }

        public PPTInfo DeckAt(string path)
        {
            return Database.GetPPTFromID(path);
        }

        public void Dispose()
        {
            IndexerQueue.Stop();
            IndexerQueue.WaitUntilStopped();
            serviceHost.Close();
            desktopProgram.Close();
        }
    }

    /// <summary>
    /// The desktop program's side: what the service tells it, one line a call.
    /// </summary>
    public class DesktopProgram : ISeekAFileCB, IMonitorFileCB
    {
        public static readonly ConcurrentQueue<string> Told = new ConcurrentQueue<string>();

        public void AddTVPPTItemViewModel(string fullname, int id, int countSlides)
        {
            Told.Enqueue("Add " + fullname + " " + id + " " + countSlides);
        }

        public void DelTVPPTItemViewModel(string fullname, int id)
        {
            Told.Enqueue("Del " + fullname + " " + id);
        }

        public void RenameTVPPTItemViewModel(string OldName, string NewName)
        {
            Told.Enqueue("Rename " + OldName + " " + NewName);
        }

        public void Start()
        {
            Told.Enqueue("Start");
        }

        public void End()
        {
            Told.Enqueue("End");
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }
}
