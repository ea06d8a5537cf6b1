namespace ZenviVio.Configuration
{
    using System;
    using System.IO;
    using Tomlyn;
    using Tomlyn.Model;

    public class RepoConfig : ConfigurationBase
    {
        public const string ServerSection = "server";
        public const string PublisherSection = "publisher";
        public string RpcAddress { get; private set; } = "";
        public string BroadcastAddress { get; private set; } = "";

        public override string FileName => "run.toml";
        
        public long Pid { get; private set; }
        public string TcpRpcAddress
        {
            get => $"tcp://{RpcAddress}:{RpcPort}";
        }
        public string TcpBroadcastAddress
        {
            get => $"tcp://{BroadcastAddress}:{BroadcastPort}";
        }
        public int RpcPort { get; private set; }
        public int BroadcastPort { get; private set; }
        public bool Exists => File.Exists(CreateFullUserPath(FileName));

        public override void Load()
        {
            string fContent = "";
            // The wide FileShare flags let the read go ahead while another handle still has the
            // file open for writing or deletion.
            using (var file = new FileStream(CreateFullUserPath(this.FileName), FileMode.Open, FileAccess.Read,
                       FileShare.Read | FileShare.Write | FileShare.Delete))
            using (StreamReader reader = new StreamReader(file))
            {
                fContent = reader.ReadToEnd();
            }

            // Unlike ZenviVioConfig.Load, parse and cast errors propagate to the caller.
            var model = Toml.ToModel(Toml.Parse(fContent));

            var serverTbl = (TomlTable)model[ServerSection];
            this.Pid = (long)serverTbl["pid"];
            this.RpcAddress = (string)serverTbl["ip"];
            // TOML integers come back boxed as long, so the value is unboxed as long before it is
            // narrowed to int; unboxing straight to int would throw.
            this.RpcPort = (int)(long)serverTbl["port"];

            var publisherTbl = (TomlTable)model[PublisherSection];
            this.BroadcastAddress = (string)publisherTbl["ip"];
            this.BroadcastPort = (int)(long)publisherTbl["port"];
        }

        public override void Save()
        {
            throw new NotImplementedException("Save");
        }

        public void Delete()
        {
            File.Delete(CreateFullUserPath(FileName));
        }
    }
}
