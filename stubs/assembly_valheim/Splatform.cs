// Stand-in for the game's Splatform namespace (platform user ids).
namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        public bool IsValid => !string.IsNullOrEmpty(m_userID);
        public override string ToString() => (m_platform ?? string.Empty) + "_" + (m_userID ?? string.Empty);
    }
}
