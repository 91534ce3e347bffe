using System;

namespace CardsWithMe
{
    public static class Config
    {
        public const bool Staging = false;
        // CWM_SERVER_URL points the app at another server (the replacement in stubs/WalletServer).
        public static readonly String ServerUrl = Environment.GetEnvironmentVariable("CWM_SERVER_URL") ?? "https://walletserver.example";
    }
}
