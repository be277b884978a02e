/*
 * Plain data record for one mod user: Steam id, name, version, achievements, badge, scene, error
 * count, last seen, lobby presence.
 */
namespace BoplAnimePack
{
    public sealed class ModUserRecord
    {
        public string SteamId;
        public string Name;
        public string Version;
        public string Achievements;
        public string BadgeId;
        public string SceneName;
        public int ErrorCount;
        public string LastSeen;
        public bool OnlineInLobby;
    }
}
