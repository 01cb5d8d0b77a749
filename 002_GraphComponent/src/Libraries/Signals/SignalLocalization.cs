/*
 * Holds shared localized messages used when restoring signal files: errors, information lines and
 * a warning. The protected constructor fills them lazily the first time any subclass instance is
 * created. The lock on LocalizationMan.Inst and the null check on the first field make every later
 * construction skip the work.
 */
using Libraries.Globalization;

namespace Libraries.Signals
{
    public class SignalLocalization
    {
        /// <summary>
        /// Static, so all instances and subclasses share them; they are null until the first
        /// construction.
        /// </summary>
        protected static LocalizSentence localiz_RstrErr_EmptySignalFile, localiz_RstrErr_HeaderDamaged, localiz_RstrErr_InvalidDestSignal,
            localiz_RstrInf_AdditionalRestoredPointsInfo, localiz_RstrInf_NotRestorablePointsInfo, localiz_RstrInf_SignalRestored,
            localiz_RstrWrn_PartlyDamagedIndexer;
        protected SignalLocalization()
        {
            _InitializeLocalizations();
        }
        private static void _InitializeLocalizations()
        {
            lock (LocalizationMan.Inst)
            {
                // If this field is already set, an earlier construction has filled all of them.
                if (localiz_RstrErr_EmptySignalFile != null) return;
                // Each sentence takes an English text, then an array alternating a language code
                // and its translation. {0} marks the argument inserted when the message is
                // formatted.
                localiz_RstrErr_EmptySignalFile = new LocalizSentence("en", "Restored file is empty",
                    new string[] { "ru", "Восстановленный файл пуст",
                        "de", "Wiederhergestellte Datei ist leer"});
                localiz_RstrErr_HeaderDamaged = new LocalizSentence("en", "{0}: damaged header found",
                    new string[] { "ru", "{0}: заголовок файла повреждён",
                        "de", "{0}: beschädigter Header gefunden"});
                localiz_RstrErr_InvalidDestSignal = new LocalizSentence("en", "Can't restore file to signal that already contain data",
                    new string[] { "ru", "Не могу восстановить сигнал из файла: выходной сигнал уже содержит данные",
                        "de", "Datei kann nicht wiederhergestellt werden"});

                localiz_RstrInf_AdditionalRestoredPointsInfo = new LocalizSentence("en", "additional restored points count: {0}",
                    new string[] { "ru", "восстановлено точек сигнала: {0}",
                        "de", "zusätzlich wiederhergestellte Punktanzahl: {0}"});
                localiz_RstrInf_NotRestorablePointsInfo = new LocalizSentence("en", "non recoverable points count: {0}",
                    new string[] { "ru", "количество невосстановимых точек: {0}",
                        "de", "nicht wiederherstellbare Punkte: {0}"});
                localiz_RstrInf_SignalRestored = new LocalizSentence("en", "{0}: restored",
                    new string[] { "ru", "{0}: восстановлен",
                        "de", "{0}: wiederhergestellt"});

                // The warning carries the position where the file is damaged as its argument.
                localiz_RstrWrn_PartlyDamagedIndexer = new LocalizSentence("en", "Indexer file is damaged at position {0}",
                    new string[] { "ru", "Файл индекса повреждён в позиции {0}",
                        "de", "Indexer-Datei ist an Position {0} beschädigt"});
            }
        }
    }
}
