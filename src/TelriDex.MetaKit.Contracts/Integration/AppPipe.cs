/*
 * Holds names shared through the contracts: the pipe name is the prefix followed by the value
 * passed to Name. The string constants are the commands a message can carry.
 */
namespace TelriDex.MetaKit.Contracts.Integration
{
    public static class AppPipe
    {
        public const string Prefix = "TelriDex.MetaKit6.App.";
        public const string Activate = "activate";
        public const string OpenAiStudio = "openAiStudio";
        public const string AskAboutSymbol = "askAboutSymbol";
        public const string OpenDataCenter = "openDataCenter";

        public const string OpenSymbolChart = "openSymbolChart";

        public static string Name(string userSid) => Prefix + userSid;
    }
}
