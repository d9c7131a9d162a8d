using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;

namespace ValtaRia
{
    // The two idols trade places with a button between them. Its word is added to the game's
    // localization whenever the language is set up.
    [HarmonyPatch(typeof(Localization), "SetupLanguage")]
    internal static class ForgeSwapWordPatch
    {
        /// <summary>
        /// Looked up as "$goodtential_swap". Text treats any result still containing this key as
        /// unregistered.
        /// </summary>
        internal const string Key = "goodtential_swap";

        // The game's language names, each with its word.
        private static readonly Dictionary<string, string> Words = new Dictionary<string, string>
        {
            {"English", "Swap"},
            {"Swedish", "Byt"},
            {"French", "Changer"},
            {"Italian", "Scambia"},
            {"German", "Wechseln"},
            {"Spanish", "Cambiar"},
            {"Russian", "Сменить"},
            {"Romanian", "Schimbă"},
            {"Bulgarian", "Смени"},
            {"Macedonian", "Смени"},
            {"Finnish", "Vaihda"},
            {"Danish", "Skift"},
            {"Norwegian", "Bytt"},
            {"Icelandic", "Skipta"},
            {"Turkish", "Değiştir"},
            {"Lithuanian", "Keisti"},
            {"Czech", "Přepnout"},
            {"Hungarian", "Csere"},
            {"Slovak", "Prepnúť"},
            {"Polish", "Zmień"},
            {"Dutch", "Wissel"},
            {"Portuguese_European", "Trocar"},
            {"Portuguese_Brazilian", "Trocar"},
            {"Chinese", "切换"},
            {"Chinese_Trad", "切換"},
            {"Japanese", "切替"},
            {"Korean", "변경"},
            {"Thai", "สลับ"},
            {"Croatian", "Promijeni"},
            {"Georgian", "შეცვლა"},
            {"Greek", "Αλλαγή"},
            {"Ukrainian", "Змінити"}
        };

        private static string _language;
        private static string _text;

        /// <summary>
        /// Found by name. If it is missing, the postfix adds nothing and Text falls back to the
        /// English word.
        /// </summary>
        private static readonly MethodInfo AddWord =
            AccessTools.Method(typeof(Localization), "AddWord");

        [HarmonyPostfix]
        private static void Postfix(Localization __instance, string language)
        {
            if (AddWord == null)
            {
                return;
            }
            // a language without its own word falls back to English
            if (!Words.TryGetValue(language ?? "", out var word))
            {
                word = Words["English"];
            }
            AddWord.Invoke(__instance, new object[] { Key, word });
            // drop the cached text so the next call reads the new word
            _text = null;
        }

        // If the word is not registered yet for the current language, register it before reading it.
        internal static string Text()
        {
            var l = Localization.instance;
            if (l == null)
            {
                return Words["English"];
            }
            var language = l.GetSelectedLanguage();
            // Cached per language, so switching languages reads the word again.
            if (_text != null && language == _language)
            {
                return _text;
            }
            var translated = l.Localize("$" + Key);
            // An unregistered key comes back with the key in its text, which is how a missing word
            // is detected here.
            if (translated.Contains(Key))
            {
                // Calling the postfix directly registers the word for this language. It also
                // clears _text, which is set again just below.
                Postfix(l, language);
                translated = l.Localize("$" + Key);
            }
            _language = language;
            // still not there means the word could not be added, so the English word is used
            _text = translated.Contains(Key) ? Words["English"] : translated;
            return _text;
        }
    }
}
