// Stand-in for the Windows word breaker and stemmer, which Extractor reached through COM and which
// are not on this machine. Words are runs of letters and digits, apostrophes inside a word and at
// its end kept; the stemmer hands on each word with its English stem, from Lucene.Net's Snowball
// stemmer.
using Lucene.Net.Tartarus.Snowball.Ext;

namespace TextUtilities
{
	public delegate uint delFillTextBuffer(ref TEXT_SOURCE pTextSource);

	public struct TEXT_SOURCE
	{
		public delFillTextBuffer	pfnFillTextBuffer;
		public string				awcBuffer;
		public int					iEnd;
		public int					iCur;
	}

	public enum WORDREP_BREAK_TYPE
	{
	}

	public interface IWordSink
	{
		void PutWord(int cwc, string pwcInBuf, int cwcSrcLen, int cwcSrcPos);
		void PutAltWord(int cwc, string pwcInBuf, int cwcSrcLen, int cwcSrcPos);
		void StartAltPhrase();
		void EndAltPhrase();
		void PutBreak(WORDREP_BREAK_TYPE breakType);
	}

	public interface IPhraseSink
	{
		void PutSmallPhrase(string pwcNoun, int cwcNoun, string pwcModifier, int cwcModifier, int ulAttachmentType);
		void PutPhrase(string pwcPhrase, int cwcPhrase);
	}

	public interface IWordBreaker
	{
		void Init(bool fQuery, int maxTokenSize, out bool pfLicense);
		void BreakText(ref TEXT_SOURCE pTextSource, IWordSink pWordSink, IPhraseSink pPhraseSink);
	}

	public interface IWordFormSink
	{
		void PutAltWord(string pwcInBuf, int cwc);
		void PutWord(string pwcInBuf, int cwc);
	}

	public interface IStemmer
	{
		void Init(int ulMaxTokenSize, out bool pfLicense);
		void GenerateWordForms(string pwcInBuf, int cwc, IWordFormSink pStemSink);
	}

	public class WordBreaker : IWordBreaker
	{
		public void Init(bool fQuery, int maxTokenSize, out bool pfLicense)
		{
			pfLicense = false;
		}

		/// <summary>
		/// Hands each word from iCur to iEnd to the sink, then asks pfnFillTextBuffer for more text
		/// until it answers with an error code.
		/// </summary>
		public void BreakText(ref TEXT_SOURCE pTextSource, IWordSink pWordSink, IPhraseSink pPhraseSink)
		{
			do
			{
				string Text = pTextSource.awcBuffer;
				for (int i = pTextSource.iCur; i < pTextSource.iEnd; )
				{
					if (!char.IsLetterOrDigit(Text[i]))
					{
						i++;
						continue;
					}

					int Start = i;
					while (i < pTextSource.iEnd && (char.IsLetterOrDigit(Text[i]) || Text[i] == '\'' || Text[i] == '\x2019'))
						i++;
					pWordSink.PutWord(i - Start, Text.Substring(Start, i - Start), i - Start, Start);
				}
				pTextSource.iCur = pTextSource.iEnd;
			} while (pTextSource.pfnFillTextBuffer(ref pTextSource) == 0);
		}
	}

	public class WordBreakerVista : WordBreaker
	{
	}

	public class Stemmer : IStemmer
	{
		private readonly EnglishStemmer m_Stemmer = new EnglishStemmer();

		public void Init(int ulMaxTokenSize, out bool pfLicense)
		{
			pfLicense = false;
		}

		public void GenerateWordForms(string pwcInBuf, int cwc, IWordFormSink pStemSink)
		{
			string sWord = pwcInBuf.Substring(0, cwc);
			pStemSink.PutWord(sWord, cwc);

			m_Stemmer.SetCurrent(sWord.Replace('\x2019', '\''));
			m_Stemmer.Stem();
			pStemSink.PutAltWord(m_Stemmer.Current, m_Stemmer.Current.Length);
		}
	}

	public class StemmerVista : Stemmer
	{
	}
}
