// Stand-in for Jotunn's SynchronizationManager: whether the local player has admin rights on the server.
namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static SynchronizationManager Instance { get; } = new SynchronizationManager();

        private SynchronizationManager() { }

        // Asked of the game's network: the host, or a player on the server's admin list.
        public bool PlayerIsAdmin
        {
            get { return ZNet.instance != null && ZNet.instance.LocalPlayerIsAdminOrHost(); }
        }
    }
}
