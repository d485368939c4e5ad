// Stand-in for BepInEx's PluginInfo: what the Chainloader knows of one loaded plug-in.
namespace BepInEx
{
    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }

        public BaseUnityPlugin Instance { get; internal set; }

        public string Location { get; internal set; }

        public override string ToString()
        {
            return Metadata == null ? "(unknown plug-in)" : Metadata.Name + " " + Metadata.Version;
        }
    }
}
