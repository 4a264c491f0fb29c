/*
 * Splits a "key default text" argument into a lowercased key and a fallback text, then looks the
 * text up through the LocalizationService registered with AvaloniaLocator.
 */
using System;
using Avalonia;
using ZentaTro.Scripts.Localization;

namespace ZentaTro.Converters
{
    public class StaticTranslator
    {
        public string Key { get; set; }
        public string DefaultText { get; set; }

        public StaticTranslator()
        {
        } 

        /// <summary>
        /// With no space, a leading space or a trailing one, the whole argument becomes Key
        /// unchanged; otherwise "Play Start now" gives Key "play" (lowercased) and DefaultText
        /// "Start now" (case kept).
        /// </summary>
        public StaticTranslator(string arguments)
        {
            var lower = arguments.ToLowerInvariant();
            var spaceIndex = lower.IndexOf(' ');
            if (spaceIndex < 1 || spaceIndex == lower.Length - 1)
            {
                Key = arguments;
                return;
            }

            Key = lower.Substring(0, spaceIndex);
            DefaultText = arguments.Substring(spaceIndex + 1, lower.Length - 1 - spaceIndex);
        }

        public object ProvideValue(IServiceProvider serviceProvider)
        {
            var svc = AvaloniaLocator.CurrentMutable.GetService<LocalizationService>();
            // When the service returns null, the key itself is shown.
            return svc.GetText(Key, DefaultText) ?? Key;
        }
    }
}
