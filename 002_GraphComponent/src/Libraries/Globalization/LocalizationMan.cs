using System;
using System.Collections.Generic;
using System.Globalization;

namespace Libraries.Globalization
{
	/// <summary>
	/// Менеджер локализации приложения
	/// </summary>
	public class LocalizationMan
	{
		private bool _inited;
		
		// общий список всех строк в приложении
		private readonly List <LocalizSentence> _allSentences = new List<LocalizSentence>(1024);

		// список событий, возникающих при изменении текущего языка
		private readonly List <NewCultureAssignDeleg> _checkList = new List<NewCultureAssignDeleg>(1024);
		
		// список языков учучтенных в приложении
		private readonly Set <string> _checkLanguages = new Set <string>();
		
		// текущий ISO имя локали
		private string _currentCultureISOName = "";

		private LocalizationMan()
		{
		}

		#region Delegates & Events 
		public delegate void NewCultureAssignDeleg(string newLang, Set <string> checkExistLang, 
												   ref List<LocalizSentence> sentencesWithoutTranslation);

		public delegate void SimpleEvent(); 
		#endregion

		public static LocalizationMan Inst = new LocalizationMan();
		public static event SimpleEvent OnCultureChanged;
		
#region Init & shutdown

		/// <summary>
		/// Инициализация менеджера
		/// </summary>
		/// <param name="setCultureTwoLetterISOName">ISO имя языка Culture.TwoLetterISOLanguageName</param>
		/// <param name="checkLanguages">
		/// Список языков, которые следует учесть (текущий выставленный язык включается автоматически)
		/// </param>
		/// <returns>удалось ли установить текущий язык</returns>
		public static bool Init(string setCultureTwoLetterISOName, string[] checkLanguages)
		{
			lock (Inst)
			{
				Inst._inited = true;
				// Every listed language is added to the tracked set before the first switch, so
				// that first broadcast already reports them.
				Inst._checkLanguages.Union(checkLanguages);
				// Runs with _inited already true, so the _CheckInited call inside it returns at
				// once instead of re-entering Init.
				return Inst._ChangeCurrentCulture(setCultureTwoLetterISOName);
			}
		}

		public static bool Init(string setCultureTwoLetterISOName)
		{
			return Init(setCultureTwoLetterISOName, new string[] {});
		}

		public static bool Init()
		{
			return Init(LocalizSentence.ToLanguageCode(CultureInfo.CurrentCulture));
		}

#endregion

		/// <summary>
		/// Текущий язык
		/// </summary>
		public static string CurrentCultureISOName
		{
			get
			{
				Inst._CheckInited();
				return Inst._currentCultureISOName;
			}
		}

		public bool ChangeCurrentCulture(CultureInfo cult)
		{
			return ChangeCurrentCulture(LocalizSentence.ToLanguageCode(cult));
		}

		/// <summary>
		/// Изменить текущий язык
		/// </summary>
		/// <param name="lang">Имя языка (Culture.TwoLetterISOLanguageName)</param>
		/// <returns>удалось ли установить текущий язык</returns>
		public static bool ChangeCurrentCulture(string lang)
		{
			// приводим к стандарту
			lang = LocalizSentence.ToLanguageCode(lang);

			// ничего не делаем, если не изменились
			if (Inst._currentCultureISOName == lang)
				return true;
			
			bool result;
			// Only the switch itself is locked; the early equality check above reads the field
			// unlocked, and the event below is raised after the lock is released.
			lock (Inst)
			{
				result = Inst._ChangeCurrentCulture(lang);
			}
			// Raised on every call that gets past the early equality check, whether or not every
			// sentence found a translation.
			if (OnCultureChanged != null)
				OnCultureChanged();
			return result;
		}

		/// <summary>
		/// Callers must hold the lock on Inst. Returns false when any registered callback added a
		/// sentence to the shared list as lacking a translation.
		/// </summary>
		private bool _ChangeCurrentCulture(string lang)
		{
			_CheckInited();

			// приводим к стандарту
			lang = LocalizSentence.ToLanguageCode(lang);
			
			// ничего не делаем, если не изменились
			if (_currentCultureISOName == lang)
				return true;

			// The current language always joins the tracked set, so callbacks are also checked
			// against it.
			_checkLanguages.Union(lang);
			_currentCultureISOName = lang;

			var sen = new List<LocalizSentence>(_checkList.Count);
			foreach (var check in _checkList)
			{
				// All callbacks share one list, so a single missing translation anywhere makes the
				// result false.
				check(lang, _checkLanguages, ref sen);
			}

			// есть фразы без перевода
			if (sen.Count > 0)
				return false;

			return true;
		}

		private void _CheckInited()
		{
			if (_inited)
				return;
			lock (this)
			{
				if (_inited)
					return;
				// Falls back to the current system culture when no language was set explicitly.
				Init();
			}
		}

		public void AddSentences(LocalizSentence sent, NewCultureAssignDeleg cultureChangeDeleg)
		{
			lock (this)
			{
				Inst._checkList.Add(cultureChangeDeleg);
				
				// вставка в сортированном виде
				var ind = Inst._allSentences.BinarySearch(sent);
				if (ind < 0)
				{
					ind = ~ind;
				}
				Inst._allSentences.Insert(ind, sent);
				var sen = new List<LocalizSentence>(1);
				// Before initialisation the callback is not invoked; the first language switch
				// will call it along with the rest.
				if (_inited)
				{
					cultureChangeDeleg(Inst._currentCultureISOName, Inst._checkLanguages, ref sen);
				}
			}
		}
	}
}
