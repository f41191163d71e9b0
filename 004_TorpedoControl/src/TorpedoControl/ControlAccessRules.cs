namespace TorpedoControl
{
    /// <summary>Keeps single-player isolated from another player's control lease.</summary>
    public static class ControlAccessRules
    {
        /// <summary>
        /// Both flags must be true. Either false disables offline training.
        /// </summary>
        public static bool OfflineTraining(bool server,bool offline)=>server&&offline;
    }
}
