using System;
using System.Configuration;

namespace vs.com.dalbero.evdalor.telrerel.dci.ped.util
{
    public static class DCIConfigurationHelper
    {
        /// <summary>
        /// The running program's own .exe.config, opened afresh on each call, so what was saved is
        /// read (and decrypted) again.
        /// </summary>
        public static Configuration ProgramConfiguration
        {
            get { return ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None); }
        }

        /// <summary>
        /// Protects the section with the default protected-configuration provider unless it is
        /// protected already; saves the configuration when asked.
        /// </summary>
        public static void encryptConfigValue(Configuration cfg, String sSection, bool bSave)
        {
            SectionInformation si = cfg.GetSection(sSection).SectionInformation;
            if (!si.IsProtected) si.ProtectSection(ProtectedConfiguration.DefaultProvider);
            if (bSave) cfg.Save();
        }
    }
}
