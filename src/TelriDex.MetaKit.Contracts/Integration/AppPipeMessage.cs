/*
 * One command sent over the app pipe. Command defaults to the activate command, and AppLauncher
 * leaves unset properties out of the JSON.
 */
namespace TelriDex.MetaKit.Contracts.Integration
{
    public sealed class AppPipeMessage
    {
        public string Command { get; set; } = AppPipe.Activate;
        public string Symbol { get; set; }
        public string Text { get; set; }
        public string Path { get; set; }
        public string Source { get; set; }
    }
}
