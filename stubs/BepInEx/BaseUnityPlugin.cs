// Stand-in for BepInEx's BaseUnityPlugin: the base class of a plug-in, a MonoBehaviour with its own config file and log source.
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        // The Chainloader prepares the plug-in's info, config file and log source before it adds
        // the component, so they are ready when Awake runs.
        protected BaseUnityPlugin()
        {
            Chainloader.PluginBeingCreated pending = Chainloader.TakePending(GetType());
            if (pending != null)
            {
                Info = pending.Info;
                Config = pending.Config;
                Logger = pending.Logger;
                Info.Instance = this;
            }
            else
            {
                // Created outside the Chainloader: read the attribute and bind a config of its own.
                BepInPlugin meta = MetadataHelper.GetMetadata(GetType());
                string guid = meta != null ? meta.GUID : GetType().FullName;
                Info = new PluginInfo { Metadata = meta, Instance = this, Location = GetType().Assembly.Location };
                Config = new ConfigFile(System.IO.Path.Combine(Paths.ConfigPath, guid + ".cfg"), false, meta);
                Logger = BepInEx.Logging.Logger.CreateLogSource(meta != null ? meta.Name : GetType().Name);
            }
        }

        public PluginInfo Info { get; }

        public ConfigFile Config { get; }

        protected ManualLogSource Logger { get; }
    }
}
