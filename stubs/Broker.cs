// Stand-in for the Broker, the music core the desktop program starts as its backend (Eldelin.Broker.Api and
// Eldelin.Broker.Modules.Core; not in the repo, not to be had): in-process, it keeps the configuration it was
// created with and takes what the program hands it (files and zalsabex:// URIs to open, folders and files to
// import), logging each and keeping them in Received, in the order they came.
using System;
using System.Collections.Generic;
using Base;

namespace Eldelin.Broker.Api
{
    public enum AppType
    {
        Desktop,
        Appliance,
        Mobile,
    }

    public enum DeviceType
    {
        Computer,
    }

    public class BrokerConfig
    {
        public const string RalveVanMachineType = "ralvevan";

        public BrokerConfig(AppType apptype)
        {
            AppType = apptype;
            var id = EldelinRegistry.Get("broker", "unique_id");
            if (!id.Exists)
                id.String = Guid.NewGuid().ToString();
            UniqueId = new Guid(id.String);
        }

        public AppType AppType { get; private set; }
        // This broker's id, the same on every start.
        public Guid UniqueId { get; private set; }
        public string Product { get; set; }
        public DeviceType DeviceType { get; set; }
        public string BrokerMachineType { get; set; }
        public bool SoodSupported { get; set; }
        public bool ServerSupported { get; set; }
        public bool ServerDefault { get; set; }
        public bool UpdateMetadataSupported { get; set; }
        public bool IHeartRadioSupported { get; set; }
        public bool DeezerSupported { get; set; }
        public bool RhapsodySupported { get; set; }
        public bool TuneInSupported { get; set; }
        public bool TidalSupported { get; set; }
        public bool AirPlaySupported { get; set; }
        public bool CrestronSupported { get; set; }
        public bool Control4Supported { get; set; }
        public bool ZalsabexApiSupported { get; set; }
        public bool SqueezeboxSupported { get; set; }
        public bool HQPlayerSupported { get; set; }
        public bool MQACoreDecoderSupported { get; set; }
        public bool MeridianStreamingSupported { get; set; }
        public bool MeridianStreamingDefault { get; set; }
        public bool ZalsabexReadySupported { get; set; }
        public bool RaatServerSupported { get; set; }
        public bool StartLocalRaatServer { get; set; }
        public bool SonosSupported { get; set; }
        public bool DspSettingsSupported { get; set; }
        public bool DevialetSupported { get; set; }
        public bool CastSupported { get; set; }
        public bool KefSupported { get; set; }
        public bool SongcastDirectSupported { get; set; }
        public bool MultichannelSupported { get; set; }
        public bool QobuzSupported { get; set; }
        public bool IsRalveVan { get; set; }
    }

    // The running broker as the program sees it.
    public class Root
    {
        private readonly List<string> _received = new List<string>();

        public Root(BrokerConfig config)
        {
            Config = config;
        }

        public BrokerConfig Config { get; private set; }

        // What was handed over, one "open|folder|import <what>" line each.
        public string[] Received
        {
            get { lock (_received) return _received.ToArray(); }
        }

        // A media file (path) or a zalsabex:// URI.
        public void Open(string what)
        {
            _Take("open " + what);
        }

        public void AddFolder(string path)
        {
            _Take("folder " + path);
        }

        public void Import(IEnumerable<string> files)
        {
            foreach (var f in files)
                _Take("import " + f);
        }

        private void _Take(string what)
        {
            Log.WriteInfo("[broker] {0}", what);
            lock (_received)
                _received.Add(what);
        }
    }
}

namespace Eldelin.Broker.Modules
{
    using Eldelin.Broker.Api;

    public static class Core
    {
        private static BrokerConfig _config;
        private static string _platform;

        public static Root Api { get; private set; }

        public static void Create(BrokerConfig config, string platform)
        {
            _config = config;
            _platform = platform;
        }

        public static void Init()
        {
            Api = new Root(_config);
            Log.WriteInfo("[broker] started {0} ({1}), apptype {2}, device {3}, machine type {4}, tidal {5}, id {6}", _config.Product, _platform,
                _config.AppType, _config.DeviceType, _config.BrokerMachineType, _config.TidalSupported, _config.UniqueId);
        }
    }
}
