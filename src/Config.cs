using System;

namespace CardsWithMe
{
    public static class Config
    {
        public const bool Staging = false;
        public static readonly String ServerUrl = "https://walletserver.example";
    }
}
