namespace TelriDex.MetaKit.AmiPlugin.Realtime
{
    /// <summary>Trạng thái lần poll realtime gần nhất.</summary>
    internal enum RealtimeState
    {
        /// <summary>
        /// First member, so it is the default value before any poll has finished.
        /// </summary>
        Idle,
        Ok,
        Unauthorized,
        Error,
    }
}
