/*
 * Checks that a LocalizSentence, built from language and text pairs, returns the text for the
 * current culture's language (de-DE takes de), and restores English afterwards.
 */
using Libraries.Globalization;
using Xunit;

namespace GraphComponent.Tests
{
	public class LocalizationTests
	{
		[Fact]
		public void SentenceFollowsTheCurrentLanguage()
		{
			var sentence = new LocalizSentence("en", "Yes", "ru", "Да", "de", "Ja");
			try
			{
				LocalizationMan.ChangeCurrentCulture("de-DE");
				Assert.Equal("Ja", sentence.GetTranslation());
				// a language without a translation falls back to the first one
				LocalizationMan.ChangeCurrentCulture("fr");
				Assert.Equal("Yes", sentence.GetTranslation());
			}
			finally
			{
				LocalizationMan.ChangeCurrentCulture("en");
			}
		}
	}
}
