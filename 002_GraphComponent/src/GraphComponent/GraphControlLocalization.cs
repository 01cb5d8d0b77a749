/*
 * Holds shared localized texts for the graph control: a loading message, a file-read error, a menu
 * caption and the seconds unit, each given in English, Russian and German. InitializeLocalizations
 * creates them once under a lock. Callers must run it before reading any of these fields, because
 * the fields stay null until then.
 */
using Libraries.Globalization;

namespace GraphComponent
    {

    /// <summary> Localization texts used by Graph control. </summary>
    internal static class GraphControlLocalization
        {
        public static LocalizSentence localiz_LoadingData;
        public static LocalizSentence localiz_LoadFileFault;
        public static LocalizSentence localiz_Menu_ShowXAxisMeasTool_Text;
        public static LocalizSentence localiz_TimeAxisUnits_Seconds;
        #region Localization

        internal static void InitializeLocalizations()
            {
            // The time axis locks the same instance when it creates its own unit sentences, so the
            // two initializations never interleave.
            lock (LocalizationMan.Inst)
                {
                // All four fields are assigned together in this block, so testing the first one
                // stands for all of them, and repeat calls do nothing.
                if (localiz_LoadingData == null)
                    {
                    localiz_LoadingData = new LocalizSentence(
                         "en", "Loading...",
                         "ru", "Загрузка данных...",
                         "de", "Laden...");
                    localiz_LoadFileFault = new LocalizSentence(
                         "en", "Can't read signal file",
                         "ru", "Ошибка чтения файла сигнала",
                         "de", "Fehler beim lesen da Signaldatei");
                    localiz_Menu_ShowXAxisMeasTool_Text = new LocalizSentence(
                         "en", "Show X-axis measure tool",
                         "ru", "Отображать панель измерений",
                         "de", "Messwerkzeug für X-Achse anzeigen");
                    // The time axis prefixes this suffix to build its millisecond through
                    // picosecond unit names.
                    localiz_TimeAxisUnits_Seconds = new LocalizSentence(
                         "en", "s",
                         "ru", "с",
                         "de", "s");
                    }
                }
            }
        #endregion
        }
    }
