using System;
using System.Collections;

namespace LangIdentifier
{
	/// <summary>
	/// Tells the language of a text sample by the share of each language's commonest words in it;
	/// Chinese, Japanese and Korean are told by their scripts. Gives a two-letter code, "en" when
	/// nothing stands out.
	/// </summary>
	public class LanguageIdentifier
	{
		private const string DEFAULT_LANGUAGE = "en";

		private static readonly string[][] COMMON_WORDS = new string[][]
		{
			new string[] { "en", "the of and to in is that for it with as was on are be this by" },
			new string[] { "de", "der die und das ist nicht ein zu den von mit sich des auf für dem" },
			new string[] { "fr", "le la les et des est un une du dans que pour qui pas sur au" },
			new string[] { "es", "el la de que y los en las del se por un una con para es" },
			new string[] { "it", "il di che la e per un una del non sono della le gli con è" },
			new string[] { "pt", "de que o a do da em um para não com os uma no se é" },
			new string[] { "nl", "de het een en van is dat op te in niet zijn met voor die" },
		};

		private static readonly LanguageIdentifier _instance = new LanguageIdentifier();
		private readonly Hashtable words = new Hashtable();

		public static LanguageIdentifier Instance
		{
			get { return _instance; }
		}

		private LanguageIdentifier()
		{
			for (int i = 0; i < COMMON_WORDS.Length; i++)
			{
				foreach (string w in COMMON_WORDS[i][1].Split(' '))
				{
					ArrayList langs = words[w] as ArrayList;
					if (langs == null)
						words[w] = langs = new ArrayList();
					langs.Add(COMMON_WORDS[i][0]);
				}
			}
		}

		public string identify(string text)
		{
			if (text == null || text.Trim().Length == 0)
				return DEFAULT_LANGUAGE;

			if (Melsatia.Utilities.Utils.isCJK(text))
			{
				string cjk = Melsatia.Utilities.Utils.getCJKLanguage(text);
				if (cjk != null && cjk.Length > 0)
					return cjk;
			}

			Hashtable score = new Hashtable();
			foreach (string token in text.ToLowerInvariant().Split(new char[] { ' ', '\t', '\r', '\n', ',', '.', ';', ':', '!', '?', '"', '(', ')' }, StringSplitOptions.RemoveEmptyEntries))
			{
				ArrayList langs = words[token] as ArrayList;
				if (langs == null)
					continue;
				foreach (string lang in langs)
					score[lang] = (score[lang] == null ? 0 : (int)score[lang]) + 1;
			}

			string best = DEFAULT_LANGUAGE;
			int bestScore = 0;
			for (int i = 0; i < COMMON_WORDS.Length; i++)
			{
				string lang = COMMON_WORDS[i][0];
				if (score[lang] != null && (int)score[lang] > bestScore)
				{
					best = lang;
					bestScore = (int)score[lang];
				}
			}
			return best;
		}
	}
}
