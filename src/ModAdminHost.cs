namespace BoplAnimePack
{
    /// <summary>
    /// Access check for the admin-only tools (audit HUD, test buttons). No admin is named, so
    /// nobody passes it.
    /// </summary>
    public static class ModAdminHost
    {
        public static bool IsAuthorizedAdmin() => false;
    }
}
