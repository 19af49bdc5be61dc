using System;

namespace VelbeTo.Core
{
    public static class Config
    {
        /// <summary>Yama sunucusunun config.xml adresi.</summary>
        public const string ConfigUrl = "https://portal.example/patch/config.xml";

        /// <summary>HEGEMONYA2_CONFIG_URL doluysa o adres kullanılır (başka bir yama sunucusu, testler).</summary>
        public static string EffectiveConfigUrl
        {
            get
            {
                string? url = Environment.GetEnvironmentVariable("HEGEMONYA2_CONFIG_URL");
                return string.IsNullOrEmpty(url) ? ConfigUrl : url;
            }
        }

        /// <summary>Launcher kendini güncellesin mi.</summary>
        public const bool SelfUpdateActive = true;
    }
}
