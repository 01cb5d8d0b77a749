using System;
using System.Collections.Generic;
using System.Globalization;

namespace Libraries.Globalization
{
	/// <summary>
	/// Фраза с переводами на несколько языков: первый язык и текст задают фразу по умолчанию,
	/// далее идут пары "язык", "текст". Фраза регистрируется в LocalizationMan.Inst.
	/// </summary>
	public class LocalizSentence : IComparable<LocalizSentence>
	{
		private readonly string _defaultLang;
		private readonly Dictionary<string, string> _translations = new Dictionary<string, string>();

		public LocalizSentence(string lang, string text, params string[] morePairs)
		{
			_defaultLang = ToLanguageCode(lang);
			_translations[_defaultLang] = text;
			for (int i = 0; i + 1 < morePairs.Length; i += 2)
				_translations[ToLanguageCode(morePairs[i])] = morePairs[i + 1];
			LocalizationMan.Inst.AddSentences(this, _OnNewCulture);
		}

		/// <summary>
		/// Текст на текущем языке LocalizationMan; без перевода - текст по умолчанию
		/// </summary>
		public string GetTranslation()
		{
			string text;
			if (_translations.TryGetValue(LocalizationMan.CurrentCultureISOName, out text))
				return text;
			return _translations[_defaultLang];
		}

		public override string ToString()
		{
			return GetTranslation();
		}

		// сообщает о фразе, у которой нет перевода на один из учитываемых языков
		private void _OnNewCulture(string newLang, Set<string> checkExistLang, ref List<LocalizSentence> sentencesWithoutTranslation)
		{
			bool missing = !_translations.ContainsKey(newLang);
			foreach (string lang in checkExistLang)
				missing |= !_translations.ContainsKey(lang);
			if (missing)
				sentencesWithoutTranslation.Add(this);
		}

		public int CompareTo(LocalizSentence other)
		{
			int res = string.CompareOrdinal(_translations[_defaultLang], other._translations[other._defaultLang]);
			return res != 0 ? res : string.CompareOrdinal(_defaultLang, other._defaultLang);
		}

		/// <summary>
		/// Приводит имя языка к двухбуквенному коду в нижнем регистре ("en-US" -> "en")
		/// </summary>
		public static string ToLanguageCode(string lang)
		{
			lang = (lang ?? "").Trim().ToLowerInvariant();
			int sep = lang.IndexOfAny(new[] { '-', '_' });
			return sep > 0 ? lang.Substring(0, sep) : lang;
		}

		public static string ToLanguageCode(CultureInfo culture)
		{
			return ToLanguageCode(culture.TwoLetterISOLanguageName);
		}
	}
}
