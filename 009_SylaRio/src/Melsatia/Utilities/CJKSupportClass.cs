/*
 * Maps a single UTF-16 char to a named range by scanning three parallel arrays: lower bounds,
 * upper bounds and a name for each index. BlockOf walks the pairs in order and wraps the first
 * matching name in a new UnicodeSetSupport. The only state that object holds is the name, and its
 * ToString returns it. A list of static readonly instances offers the same kind of named values
 * ready-made. They are built through the private constructor, so no code outside this class can
 * create more. The outer class exists only to hold the two nested types.
 */
using System;

namespace Melsatia.Utilities
{
	/// <summary>
	/// Has no members of its own; it only contains the nested types below.
	/// </summary>
	public class CJKSupportClass
		{
			/// <summary>
			/// Base type that carries an immutable display name. Its constructor is protected, so
			/// instances come only through derived types.
			/// </summary>
			public class SubUnicodeSetSupport
			{
				/// <summary>
				/// Assigned once in the constructor and never changed afterwards.
				/// </summary>
				string name;
				protected SubUnicodeSetSupport(string name)
				{
					this.name = name;
				}

				public override String ToString()
				{
					return name;
				}
				
			}
			/// <summary>
			/// Sealed and privately constructed, so every value comes either from the static fields
			/// below or from BlockOf.
			/// </summary>
			public sealed class UnicodeSetSupport : SubUnicodeSetSupport
			{
				/// <summary>
				/// Only BlockOf and the static field initialisers in this class can call it.
				/// </summary>
				UnicodeSetSupport(String name) : base(name)
				{
				}
				
				/// <summary>
				/// Tests low[i] &lt;= c &lt;= high[i], inclusive at both ends, for i from 0 to 65,
				/// and returns on the first hit. For 'A' (0x0041), index 0 matches 0x0000..0x007F
				/// and the result is named "BasicLatin". Each call constructs a fresh object, so
				/// the result is never the same reference as any static field. Compare results by
				/// ToString instead.
				/// </summary>
				public static UnicodeSetSupport BlockOf(char unicodechar)
				{
					// 66 is the length of each of the three arrays. Adding or removing a range
					// means editing low, high, UniNames and this bound together.
					for (int i = 0; i < 66; i++)
					{
						if (unicodechar <= high[i] && unicodechar >= low[i])
							return new UnicodeSetSupport(UniNames[i]);
					}
					// Reached when the char falls in a gap between ranges. For example, 0x0700
					// lies after high 0x06FF and before low 0x0900, so callers must handle null.
					return null;
				}

				/// <summary>
				/// Ascending lower bounds. Index i pairs with high[i] and UniNames[i].
				/// </summary>
				static int[] low = new int[]{0x0000, 0x0080, 0x0100, 0x0180, 0x0250, 0x02B0, 0x0300, 0x0370, 0x0400, 0x0530, 0x0590, 0x0600, 0x0900, 0x0980, 0x0A00, 0x0A80, 0x0B00, 0x0B80, 0x0C00, 0x0C80, 0x0D00, 0x0E00, 0x0E80, 0x0F00, 0x10A0, 0x1100, 0x1E00, 0x1F00, 0x2000, 0x2070, 0x20A0, 0x20D0, 0x2100, 0x2150, 0x2190, 0x2200, 0x2300, 0x2400, 0x2440, 0x2460, 0x2500, 0x2580, 0x25A0, 0x2600, 0x2700, 0x3000, 0x3040, 0x30A0, 0x3100, 0x3130, 0x3190, 0x3200, 0x3300, 0x4E00, 0xAC00, 0xD800, 0xE000, 0xF900, 0xFB00, 0xFB50, 0xFE20, 0xFE30, 0xFE50, 0xFE70, 0xFF00, 0xFFF0};
				/// <summary>
				/// Inclusive upper bounds. Each one is below the next lower bound, so ranges never
				/// overlap and at most one index matches. The last is 0xFFFF, the largest char
				/// value.
				/// </summary>
				static int[] high = new int[]{0x007F, 0x00FF, 0x017F, 0x024F, 0x02AF, 0x02FF, 0x036F, 0x03FF, 0x04FF, 0x058F, 0x05FF, 0x06FF, 0x097F, 0x09FF, 0x0A7F, 0x0AFF, 0x0B7F, 0x0BFF, 0x0C7F, 0x0CFF, 0x0D7F, 0x0E7F, 0x0EFF, 0x0FBF, 0x10FF, 0x11FF, 0x1EFF, 0x1FFF, 0x206F, 0x209F, 0x20CF, 0x20FF, 0x214F, 0x218F, 0x21FF, 0x22FF, 0x23FF, 0x243F, 0x245F, 0x24FF, 0x257F, 0x259F, 0x25FF, 0x26FF, 0x27BF, 0x303F, 0x309F, 0x30FF, 0x312F, 0x318F, 0x319F, 0x32FF, 0x33FF, 0x9FFF, 0xD7A3, 0xDFFF, 0xF8FF, 0xFAFF, 0xFB4F, 0xFDFF, 0xFE2F, 0xFE4F, 0xFE6F, 0xFEFF, 0xFFEF, 0xFFFF};
				
				/// <summary>
				/// Names that BlockOf results carry. They are separate strings from those passed to
				/// the static fields below, so the two lists match only where their text is
				/// identical.
				/// </summary>
				static string[] UniNames = new string[]{"BasicLatin", "Latin1Supplement", "LatinExtendedA", "LatinExtendedB", "IpaExtensions", "SpacingModifierLetters", "CombiningDiacriticalMarks", "Greek", "Cyrillic", "Armenian", "Hebrew", "Arabic", "Devanagari", "Bengali", "Gurmukhi", "Gujararti", "Oriya", "Tamil", "Telugu", "Kannada", "Malayalam", "Thai", "Lao", "Tibetan", "Georgian", "HangulJamo", "LatinExtendedAdditional", "GreekExtended", "GeneralPuntuaction", "SuperScriptsAndSubScripts", "CurrencySymbols", "CombiningMarksForSymbols", "LetterLikeSymbols", "NumberForms", "Arrows", "MathematicalOperations", "MiscellaneousTechinal", "ControlPictures", "OpticalCharacterRecognition", "EnclosedAlphaNumerics", "BoxDrawing", "BlockElements", "GeometricShapes", "MiscellaneousSymbols", "DingBats", "CjkSymbolsAndPunctuation", "Hiragana", "Katakana", "Bopomofo", "HangulCompatibilityJamo", "Kanbun", "EnclosedCjkLettersAndMonths", "CjkCompatibility", "CjkUnifiedIdeographs", "HangulSyllables", "SurrogatesArea", "PrivateUseArea", "CjkCompatibilityIdeographs", "AlphabeticPresentationForms", "ArabicPresentationFormsA", "CombiningHalfMarks", "CjkCompatibilityForms", "SmallFormVariants", "ArabicPresentationFormsB", "HalfWidthAndFullWidthForms", "Specials"};

				/// <summary>
				/// Created once during static initialisation, after the three arrays above. Each
				/// instance's name is its own string literal.
				/// </summary>
				public static readonly UnicodeSetSupport BasicLatin = new UnicodeSetSupport("BasicLatin");
				public static readonly UnicodeSetSupport Latin1Supplement = new UnicodeSetSupport("Latin1Supplement");
				public static readonly UnicodeSetSupport LatinExtendedA = new UnicodeSetSupport("LatinExtendedA");
				public static readonly UnicodeSetSupport LatinExtendedB = new UnicodeSetSupport("LatinExtendedB");
				public static readonly UnicodeSetSupport IpaExtensions = new UnicodeSetSupport("IpaExtensions");
				public static readonly UnicodeSetSupport SpacingModifierLetters = new UnicodeSetSupport("SpacingModifierLetters");
				public static readonly UnicodeSetSupport CombiningDiacriticalMarks = new UnicodeSetSupport("CombiningDiacriticalMarks");
				public static readonly UnicodeSetSupport Greek = new UnicodeSetSupport("Greek");
				public static readonly UnicodeSetSupport Cyrillic = new UnicodeSetSupport("Cyrillic");
				public static readonly UnicodeSetSupport Armenian = new UnicodeSetSupport("Armenian");
				public static readonly UnicodeSetSupport Hebrew = new UnicodeSetSupport("Hebrew");
				public static readonly UnicodeSetSupport Arabic = new UnicodeSetSupport("Arabic");
				public static readonly UnicodeSetSupport Devanagari = new UnicodeSetSupport("Devanagari");
				public static readonly UnicodeSetSupport Bengali = new UnicodeSetSupport("Bengali");
				public static readonly UnicodeSetSupport Gurmukhi = new UnicodeSetSupport("Gurmukhi");
				public static readonly UnicodeSetSupport Gujarati = new UnicodeSetSupport("Gujarati");
				public static readonly UnicodeSetSupport Oriya = new UnicodeSetSupport("Oriya");
				public static readonly UnicodeSetSupport Tamil = new UnicodeSetSupport("Tamil");
				public static readonly UnicodeSetSupport Telugu = new UnicodeSetSupport("Telugu");
				public static readonly UnicodeSetSupport Kannada = new UnicodeSetSupport("Kannada");
				public static readonly UnicodeSetSupport Malayalam = new UnicodeSetSupport("Malayalam");
				public static readonly UnicodeSetSupport Thai = new UnicodeSetSupport("Thai");
				public static readonly UnicodeSetSupport Lao = new UnicodeSetSupport("Lao");
				public static readonly UnicodeSetSupport Tibetan = new UnicodeSetSupport("Tibetan");
				public static readonly UnicodeSetSupport Georgian = new UnicodeSetSupport("Georgian");
				public static readonly UnicodeSetSupport HangulJamo = new UnicodeSetSupport("HangulJamo");
				public static readonly UnicodeSetSupport LatinExtendedAdditional = new UnicodeSetSupport("LatinExtendedAdditional");
				public static readonly UnicodeSetSupport GreekExtended = new UnicodeSetSupport("GreekExtended");
				public static readonly UnicodeSetSupport GeneralPunctuation = new UnicodeSetSupport("GeneralPunctuation");
				public static readonly UnicodeSetSupport SuperScriptsAndSubScripts = new UnicodeSetSupport("SuperScriptsAndSubScripts");
				public static readonly UnicodeSetSupport CurrencySymbols = new UnicodeSetSupport("CurrencySymbols");
				public static readonly UnicodeSetSupport CombiningMarksForSymbols = new UnicodeSetSupport("CombiningMarksForSymbols");
				public static readonly UnicodeSetSupport LetterLikeSymbols = new UnicodeSetSupport("LetterLikeSymbols");
				public static readonly UnicodeSetSupport NumberForms = new UnicodeSetSupport("NumberForms");
				public static readonly UnicodeSetSupport Arrows = new UnicodeSetSupport("Arrows");
				public static readonly UnicodeSetSupport MathematicalOperators = new UnicodeSetSupport("MathematicalOperators");
				public static readonly UnicodeSetSupport MiscellaneousTechnical = new UnicodeSetSupport("MiscellaneousTechnical");
				public static readonly UnicodeSetSupport ControlPictures = new UnicodeSetSupport("ControlPictures");
				public static readonly UnicodeSetSupport OpticalCharacterRecognition = new UnicodeSetSupport("OpticalCharacterRecognition");
				public static readonly UnicodeSetSupport EnclosedAlphaNumerics = new UnicodeSetSupport("EnclosedAlphaNumerics");
				public static readonly UnicodeSetSupport BoxDrawing = new UnicodeSetSupport("BoxDrawing");
				public static readonly UnicodeSetSupport BlockElements = new UnicodeSetSupport("BlockElements");
				public static readonly UnicodeSetSupport GeometricShapes = new UnicodeSetSupport("GeometricShapes");
				public static readonly UnicodeSetSupport MiscellaneousSymbols = new UnicodeSetSupport("MiscellaneousSymbols");
				public static readonly UnicodeSetSupport DingBats = new UnicodeSetSupport("DingBats");
				public static readonly UnicodeSetSupport CjkSymbolsAndPunctuation = new UnicodeSetSupport("CjkSymbolsAndPunctuation");
				public static readonly UnicodeSetSupport Hiragana = new UnicodeSetSupport("Hiragana");
				public static readonly UnicodeSetSupport Katakana = new UnicodeSetSupport("Katakana");
				public static readonly UnicodeSetSupport Bopomofo = new UnicodeSetSupport("Bopomofo");
				public static readonly UnicodeSetSupport HangulCompatibilityJamo = new UnicodeSetSupport("HangulCompatibilityJamo");
				public static readonly UnicodeSetSupport Kanbun = new UnicodeSetSupport("Kanbun");
				public static readonly UnicodeSetSupport EnclosedCjkLettersAndMonths = new UnicodeSetSupport("EnclosedCjkLettersAndMonths");
				public static readonly UnicodeSetSupport CjkCompatibility = new UnicodeSetSupport("CjkCompatibility");
				/// <summary>
				/// BlockOf yields this name for chars from 0x4E00 to 0x9FFF, which is index 53 in
				/// the tables.
				/// </summary>
				public static readonly UnicodeSetSupport CjkUnifiedIdeographs = new UnicodeSetSupport("CjkUnifiedIdeographs");
				/// <summary>
				/// The table's range for this name ends at 0xD7A3 and the next starts at 0xD800.
				/// Chars from 0xD7A4 to 0xD7FF therefore get null from BlockOf.
				/// </summary>
				public static readonly UnicodeSetSupport HangulSyllables = new UnicodeSetSupport("HangulSyllables");
				/// <summary>
				/// BlockOf takes one char, so each half of a surrogate pair is classified on its
				/// own and lands in the 0xD800..0xDFFF range.
				/// </summary>
				public static readonly UnicodeSetSupport SurrogatesArea = new UnicodeSetSupport("SurrogatesArea");
				public static readonly UnicodeSetSupport PrivateUseArea = new UnicodeSetSupport("PrivateUseArea");
				public static readonly UnicodeSetSupport CjkCompatibilityIdeographs = new UnicodeSetSupport("CjkCompatibilityIdeographs");
				public static readonly UnicodeSetSupport AlphabeticPresentationForms = new UnicodeSetSupport("AlphabeticPresentationForms");
				public static readonly UnicodeSetSupport ArabicPresentationFormsA = new UnicodeSetSupport("ArabicPresentationFormsA");
				public static readonly UnicodeSetSupport CombiningHalfMarks = new UnicodeSetSupport("CombiningHalfMarks");
				public static readonly UnicodeSetSupport CjkCompatibilityForms = new UnicodeSetSupport("CjkCompatibilityForms");
				public static readonly UnicodeSetSupport SmallFormVariants = new UnicodeSetSupport("SmallFormVariants");
				public static readonly UnicodeSetSupport ArabicPresentationFormsB = new UnicodeSetSupport("ArabicPresentationFormsB");
				public static readonly UnicodeSetSupport HalfWidthAndFullWidthForms = new UnicodeSetSupport("HalfWidthAndFullWidthForms");
				/// <summary>
				/// Index 65, 0xFFF0..0xFFFF: the last range, ending at the top of the char range.
				/// </summary>
				public static readonly UnicodeSetSupport Specials = new UnicodeSetSupport("Specials");

			}
		}
}
