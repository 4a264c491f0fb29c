/*
 * Loads translations by layering an XML file over the app configuration and looks up texts by key
 * and language, falling back to English. Keys have the form "texts:{key}:{language}" or
 * "error:{key}:{language}". For example, GetText("play") with language "de" reads texts:play:de if
 * that key exists. Otherwise it reads texts:play:en, passing defaultText to GetValue.
 */
using Downloader.Configuration;
using Downloader.Logging;
using Serilog;
using System;
using ILogger = Downloader.Logging.ILogger;

namespace ZentaTro.Scripts.Localization
{
    public class LocalizationService
    {
        public string DefaultLanguage { get; private set; } = "en";
        public IConfiguration Localization { get; private set; }
        public string Language { get; private set; }

        public LocalizationService(string translationPath, IConfiguration configuration, ILogger logger)
        {
            // Language comes from the main configuration before the file is loaded, so it is set
            // even when loading fails.
            Language = configuration.GetValue("language", "en");
            try
            {
                Localization = new ConfigurationBuilder(logger)
                  .AppendConfiguration(configuration)
                  .AppendXmlFile(translationPath, true, "")
                  .BuildConfiguration(false);
            }
            catch (Exception ex)
            {
                logger.Error("Localization: failed to load " + translationPath, ex);

                // On failure an empty configuration is used, so Localization is never left null.
                Localization = new ConfigurationBuilder(logger).BuildConfiguration(false);
            }
        }

        public string GetText(string key, string defaultText = null)
        {
            // The current language is used only when its key exists; otherwise English is tried.
            // Both lookups pass the same defaultText.
            if (Localization.ContainsKey("texts:" + key + ":" + Language))
                return Localization.GetValue("texts:" + key + ":" + Language, defaultText);
            return Localization.GetValue("texts:" + key + ":" + DefaultLanguage, defaultText);
        }

        public string GetErrorText(string key, string defaultText = null)
        {
            if(Localization.ContainsKey("error:" + key + ":" + Language))
                return Localization.GetValue("error:" + key + ":" + Language, defaultText);
            return Localization.GetValue("error:" + key + ":" + DefaultLanguage, defaultText);
        }
    }
}
