/*
 * Keeps one value per language for a region, in a Hashtable keyed by language abbreviation, and
 * tracks which language is current. Subclasses show a value through LanguageChange, which
 * ShowTranslationValue calls after switching the current language, then the region is laid out
 * again, redrawn and onValueLanguageChanged is raised. SetCurrentValue picks the best stored
 * language and RemoveCurrentValue drops the current one and picks again.
 */
using System;
using System.Collections.Generic;
using TalviMex.Manager;
using System.Collections;

namespace TalviMex.Control
{
    public abstract class RegionTranslatable : RegionBase
    {
        /// <summary>
        /// Maps a language abbreviation to the value stored for it; keys are matched exactly,
        /// unlike the case-insensitive checks in SetCurrentValue.
        /// </summary>
        private Hashtable Translations { get; set; }
        public string CurrentLanguage { get; private set; }

        internal event ValueLanguageChanged onValueLanguageChanged;

        public RegionTranslatable(SessionProfile sessionProfile)
            : base(sessionProfile)
        {
            Translations = new Hashtable();
            CurrentLanguage = sessionProfile.CurrentLanguage.Abbr;
        }

        public RegionTranslatable(RegionTranslatable region)
            : base(region)
        {
            // The copy takes its translations from the source through CopyTranslations.
            region.CopyTranslations(this);
        }

        /// <summary>
        /// Fills the given region with a new table holding this region's entries for the available
        /// languages only, storing the same value references. Keys that are not available languages
        /// are left out. The target's current language is also set.
        /// </summary>
        public void CopyTranslations(RegionTranslatable region)
        {
            region.Translations = new Hashtable();
            for (var i = GlobalProfile.AvailableLanguages.GetLength(0) - 1; i >= 0; i--)
            {
                if (Translations.ContainsKey(GlobalProfile.AvailableLanguages[i].Abbr))
                {
                    region.Translations.Add(GlobalProfile.AvailableLanguages[i].Abbr, Translations[GlobalProfile.AvailableLanguages[i].Abbr]);
                }
            }
            region.CurrentLanguage = this.CurrentLanguage;
        }

        public void SetTranslationValue(object value)
        {
            if (Translations.ContainsKey(CurrentLanguage))
            {
                Translations[CurrentLanguage] = value;
                return;
            }
            // Adds an entry for the current language, or replaces the one already there.
            Translations.Add(CurrentLanguage, value);
        }

        public void SetTranslationValue(object value, string lang)
        {
            // Switching CurrentLanguage here is kept after the call, so later single-argument
            // calls also write to this language.
            CurrentLanguage = lang;
            SetTranslationValue(value);
        }

        public object GetTranslationValue(string lang)
        {
            return Translations.ContainsKey(lang) ? Translations[lang] : null;
        }

        public void ShowTranslationValue(string lang)
        {
            CurrentLanguage = lang;
            if (Translations.ContainsKey(CurrentLanguage))
            {
                LanguageChange(Translations[CurrentLanguage]);
            }
            else
            {
                // A language with no stored value is shown as an empty string.
                LanguageChange(string.Empty);
            }
            PrePainter();
            Invalidate();

            if (onValueLanguageChanged != null)
                onValueLanguageChanged(this, true);
        }

        public void SetCurrentValue()
        {
            string tmpCurLang;
            if (SessionProfile == null)
                tmpCurLang = CurrentLanguage;
            else tmpCurLang = SessionProfile.CurrentLanguage.Abbr;

            int EngIndex = -1;
            int CurLangIndex = -1;
            int lastSetTranslation = -1;

            // The scan runs from the last available language down to index 0, so
            // lastSetTranslation ends on the lowest-index language that has a value.
            for (var i = GlobalProfile.AvailableLanguages.GetLength(0) - 1; i >= 0; i--)
            {
                if (Translations.ContainsKey(GlobalProfile.AvailableLanguages[i].Abbr))
                {
                    lastSetTranslation = i;
                    if (GlobalProfile.AvailableLanguages[i].Abbr.Equals("ENG", StringComparison.OrdinalIgnoreCase))
                    {
                        EngIndex = i;
                    }
                    if (GlobalProfile.AvailableLanguages[i].Abbr.Equals(tmpCurLang, StringComparison.OrdinalIgnoreCase))
                    {
                        CurLangIndex = i;
                    }

                }
            }
            string valLang;
            // Order of choice: the session's language, else ENG, else the lowest-index language
            // with a value, else "ENG" when nothing is stored, else the first key the table
            // enumerates.
            if (CurLangIndex != -1)
                valLang = GlobalProfile.AvailableLanguages[CurLangIndex].Abbr;
            else if (EngIndex != -1)
                valLang = GlobalProfile.AvailableLanguages[EngIndex].Abbr;
            else if (lastSetTranslation != -1)
                valLang = GlobalProfile.AvailableLanguages[lastSetTranslation].Abbr;
            else if (Translations.Count == 0)
                valLang = "ENG";
            else
            {
                var iter = Translations.GetEnumerator();
                iter.MoveNext();
                valLang = iter.Key.ToString();
            }
            ShowTranslationValue(valLang);
        }

        public bool ContainsTranslationValue(string lang)
        {
            return Translations.ContainsKey(lang);
        }

        public bool RemoveCurrentValue()
        {
            if (Translations.Count != 0)
            {
                // The last remaining value is kept when it belongs to the current language.
                // Otherwise the current entry is removed (if there is one) and another language is
                // chosen.
                if (Translations.Count > 1 || !Translations.ContainsKey(CurrentLanguage))
                {
                    Translations.Remove(CurrentLanguage);
                    SetCurrentValue();
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Subclasses show the given value; a missing translation arrives as an empty string.
        /// </summary>
        protected abstract void LanguageChange(object value);

        public override string ToString()
        {
            // A language with no value gives an empty string, since Convert.ToString turns null
            // into one.
            return Convert.ToString(GetTranslationValue(CurrentLanguage));
        }
    }
}
