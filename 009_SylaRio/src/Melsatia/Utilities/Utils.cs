/*
 * Static helpers for a Windows CE search client: hashing, resolving character sets from HTTP
 * content types and HTML meta tags, guessing a language from CJK text, searching byte arrays,
 * classifying URLs by extension and MIME type, reading and writing the listening port, detecting
 * the running process, finding folders, and setting up log4net once. Every encoding method passes
 * names through ReplaceAliases, which lowercases a name, swaps '-' for '_' and uses the private
 * is* alias tests to pick a canonical name before Encoding.GetEncoding is called. The file-type
 * checks share GetFileExtension and SearchExt, which they run against the static lists.
 * ConfigureLog4Net keeps state in levelLookup and in logInitDone, which is guarded by logInitLock,
 * so only the first successful call attaches a file appender.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

using log4net;

using OpenNETCF;
using OpenNETCF.Security.Cryptography;
using OpenNETCF.ToolHelp;
using OpenNETCF.Win32;

using Melsatia.Settings;

namespace Melsatia.Utilities {

	/// <summary>
	/// Methods for CalroNix and MelsatiaSearcher
	/// </summary>
	public partial class Utils {

        #region Constant Strings
		/// <summary>
		/// Returned by GetPlatformType, where PocketPC is also the answer for unknown platform
		/// names and for lookup failures.
		/// </summary>
		public enum DevicePlatform { PocketPC, SmartPhone };
        /// <summary>
        /// GetIdType picks one of these for a subscription id; AllSites (-1) and AllPacks (0) line
        /// up with the string ids AllSitesId and AllPacksId, while Pack is the fallback for any
        /// other non-blank id that is not a site id.
        /// </summary>
        public enum SearcherIdType { AllSites = -1, AllPacks = 0, All = 1, Pack = 2, Site = 3 };

		/// <summary>
		/// Folder name placed under the program files and CALRONIX folders by GetLanguageResources;
		/// the spelling must match the folder on the device.
		/// </summary>
		public const string LANUGUAGE_RESOURCES = "LanguageResources"; 

        public const string MELSATIA = "Melsatia";

        // Encodings
        private const string ISO_8859_1_ENCODING = "iso-8859-1";
        /// <summary>
        /// Both the starting value of DEFAULT_ENCODING and the name ReplaceAliases returns for
        /// iso-8859-1; GetDefualtLanguageEncoding also falls back to it for cultures it does not
        /// list.
        /// </summary>
        private const string WINDOWS_1252_ENCODING = "windows-1252";
        /// <summary>
        /// Canonical names that ReplaceAliases returns and getLanguageFromEncoding compares
        /// against; getLanguageFromEncoding only lowercases its input, so these exact forms,
        /// hyphens and underscores included, must be passed in.
        /// </summary>
        private const string SHIFT_JIS_ENCODING = "shift_jis";
        private const string EUC_JP_ENCODING = "euc-jp";
        private const string ISO_2022_JP_ENCODING = "iso-2022-jp";
        private const string EUC_KR_ENCODING = "euc-kr";
        private const string KS_C_5601_1987_ENCODING = "ks_c_5601-1987";
        public  const string ISO_2022_KR_ENCODING = "iso-2022-kr";
        public  const string GB2312_ENCODING = "gb2312";
        private const string BIG_5_ENCODING = "big5";
        public  const string BIG_5_HKSCS_ENCODING = "big5-hkscs";
        private const string X_WINDOWS_949_ENCODING = "x-windows-949";
        private const string X_WINDOWS_950_ENCODING = "x-windows-950";
        private const string X_EUC_CN_ENCODING = "x_euc_cn";
        private const string GB18030_ENCODING = "gb18030";
        private const string GBK_ENCODING = "gbk";
        private const string TIS620_ENCODING = "tis620";
        private const string Cp874_ENCODING = "cp874";
        private const string ISO_8859_11_ENCODING = "iso-8859-11";

        // Continent CultureInfo
        private const string JAPANESE_CULTUREINFO = "ja-JP";
        private const string CHINESE_TRADITIONAL_CULTUREINFO = "zh-TW";
        private const string CHINESE_SIMPLIFIED_CULTUREINFO = "zh-CN";

        /// <summary>
        /// Codes returned by getLanguageFromEncoding and getCJKLanguage; callers that compare
        /// results should use these constants, since Korean is "kr" here.
        /// </summary>
        public const string JAPANESE = "ja";
        public const string CHINESE = "zh";
        public const string KOREAN = "kr";
        

        // Log variables
        private static readonly ILog LOG = 
            LogManager.GetLogger(typeof(Utils));

        public  const int PredefinedMessageLimit = 1024;

        // Server Variables
		public const int MelsatiaPort = 9766;
        public static readonly string MELSATIA_TOKEN = "/melsatia/e29f1fe6";

		// Default values
		public  const int DefaultCategoryId = 999999999;
		/// <summary>
		/// Pairs DefaultCategoryId with a label in "id:name" form, so the number before the colon
		/// equals DefaultCategoryId.
		/// </summary>
		public  const string DefaultCategory = "999999999:Unknown";
        /// <summary>
        /// Last fallback of GetProgramFilesPathOnDevice when neither the managed lookup nor the
        /// native lookup yields a path.
        /// </summary>
        public  const string DefaultProgramFiles = "\\Program Files";
        /// <summary>
        /// Compared by exact string equality in GetIdType, so surrounding spaces make an id fall
        /// through to the later tests.
        /// </summary>
        public  const string AllPacksId = "0";
        /// <summary>
        /// Also the first and last part of every id built by GenerateSiteId, which is why IsSiteId
        /// tests for a "-1^" prefix.
        /// </summary>
        public  const string AllSitesId = "-1";

		// Possible values of Encoding
		private static string DEFAULT_ENCODING = WINDOWS_1252_ENCODING;

		public static readonly char controla = '#';
		public static readonly char controlb = '*';
		public static readonly char controlc = '@';
		public static readonly char controld = '$';
		public static readonly string StartMessageKey = "MelsatiaStart";
		public static readonly string StopMessageKey = "MelsatiaStop";

		/// <summary>
		/// The products are computed as int and then widened; 1024 * 1024 = 1,048,576 fits easily.
		/// </summary>
		public static readonly ulong MB = (1024 * 1024);
		public static readonly ulong KB = (1024);
        /// <summary>
        /// Serializes the appender setup in ConfigureLog4Net so that two threads cannot both attach
        /// a file appender to the root logger.
        /// </summary>
        private static readonly object logInitLock = new object ();
		/// <summary>
		/// Becomes true only after the appender is attached; if setup throws, it stays false and
		/// the next ConfigureLog4Net call tries again.
		/// </summary>
		private static bool logInitDone = false;

		// Content types used by ContentTypeValid
		internal static readonly string[] Documents = {
														  "DOCX", "DOTX", "DOCM", "DOTM", "PPTX", "POTX", "PPSX", "PPAM", "PPTM", 
                                                          "THMX", "POTM", "POT", "PPSM", "PPA", "XPS", "XLSX", "XLSM", "XLSB", 
                                                          "XLTX", "XLTM", "XLT", "PRM", "XLAM", "XLA", "VDX", "VSX", "VST", "VTX",
                                                          "DWG", "DXF", "MPT", "CDT", "CPT", "CSV", "DBF", "DOC", "DOT", "DWG",
														  "INDD", "INDT", 
														  "MPP", "MST",
														  "PAT", "PDF", "PMD", "PPS", "PPT", "PUB", "QPW", "QXD", "QXT", "RTF",
														  "SCX", "SHW", "SXD", "SXI", "SXW", "VSD","WCM",
														  "WKS", "WPD", "WPG", "WPS", "WPT", "XLS", "ODM", "ODT", "OTT",
														  "ODS", "OTS", "OTH", "ODF", "ODP", "OTF", "OTP"
													  };
		/// <summary>
		/// Matched by IsDocMimeType with exact, case-sensitive equality, so a content type that
		/// carries parameters such as "; charset=..." never matches; in ContentTypeValid a match
		/// carries the weight 1.
		/// </summary>
		internal static readonly string[] DocumentsMimeType = {
															   "application/vnd.ms-powerpoint", "application/excel", "application/x-excel", 
															   "application/x-visio", "application/acad", "application/dxf", 
															   "application/x-project", "application/mac-compactpro", "application/msword", 
															   "application/acad", "application/vnd.ms-project", "application/pdf", 
															   "application/mspowerpoint", "application/vnd.ms-powerpoint", "application/powerpoint", 
															   "application/vnd.ms-powerpoint", "application/x-mspowerpoint", "application/x-mspublisher", 
															   "application/x-quark-express", "application/quarkxpress", "application/rtf",
															   "application/rtf", "application/vnd.sun.xml.impress", "application/x-soffice",
															   "application/vnd.sun.xml.draw", "application/vnd.sun.xml.impress", "application/vnd.sun.xml.writer",
															   "application/lotus123", "application/x-lotus123", "application/wks",
															   "application/x-wks", "application/vnd.lotus-1-2-3", "application/excel",
															   "application/wordperfect", "application/x-wpwin", "application/x-wildtangent-web-driver", 
															   "application/x-wildtangent-web-driver20", "application/wpg", "application/wordperfect5.1", 
															   "application/vnd.oasis.opendocument.textmaster",
															   "application/x-vnd.oasis.opendocument.textmaster", 
															   "application/vnd.oasis.opendocument.text", 
															   "application/x-vnd.oasis.opendocument.text", 
															   "application/vnd.oasis.opendocument.text-template", 
															   "application/x-vnd.oasis.opendocument.text-template", 
															   "application/vnd.oasis.opendocument.spreadsheet", 
															   "application/x-vnd.oasis.opendocument.spreadsheet", 
															   "application/vnd.oasis.opendocument.spreadsheet-template", 
															   "application/x-vnd.oasis.opendocument.spreadsheet-template", 
															   "application/vnd.oasis.opendocument.text-web",
															   "application/x-vnd.oasis.opendocument.text-web",
															   "application/vnd.oasis.opendocument.formula",
															   "application/x-vnd.oasis.opendocument.formula",
															   "application/vnd.oasis.opendocument.presentation",
															   "application/x-vnd.oasis.opendocument.presentation",
															   "application/vnd.oasis.opendocument.formula-template", 
															   "application/x-vnd.oasis.opendocument.formula-template", 
															   "application/vnd.oasis.opendocument.presentation-template", 
															   "application/postscript", "application/vnd.ms-excel"
														   };
		/// <summary>
		/// Matched exactly by IsOtherMimeType; in ContentTypeValid a match carries the weight 100
		/// and is tried only after the document and audio/video lists fail.
		/// </summary>
		internal static readonly string[] OtherMimeType = {  "application/Canvas", 
															 "application/x-msmoney", 
															 "application/qif", 
															 "text/qif", 
															 "message/rfc822", 
															 "application/msoutlook",
															 "application/zip", 
															 "application/x-zip", 
															 "application/x-zip-compressed",
															 "application/octet-stream", 
															 "application/x-compress",
															 "application/x-compressed",
															 "multipart/x-zip",
															 "application/bzip2",
															 "application/octet-stream", 
															 "application/x-bz2", 
															 "application/x-bzip",
															 "application/x-stuffit",
															 "application/cab", 
															 "zz-application/zz-winassoc-cab",
															 "application/lzh",
															 "application/x-lzh",
															 "application/x-lha",
															 "application/x-lzh-archive",
															 "application/maclha",
															 "application/x-ace", 
															 "application/x-7z-compressed",
															 "application/tar",
															 "application/x-tar",
															 "applicaton/x-gtar", 
															 "multipart/x-tar",
															 "application/x-gzip",
															 "multipart/x-gzip", 
															 "application/x-gtar",
															 "text/x-uuencode",
															 "application/z", 
															 "application/x-z",
															 "application/arj",
															 "application/x-arj",
															 "application/x-winzip",
															 "zz-application/zz-winassoc-arj",
															 "application/lha",
															 "application/x-lha",
															 "application/x-rpm",
															 "application/x-redhatpacket manager",
															 "application/x-sit",
															 "application/x-stuffit",
															 "application/stuffit",
															 "application/x-tar",
															 "application/binhex",
															 "application/mac-binhex",
															 "application/mac-binhex40",
															 "application/x-zip-compressed",
															 "application/zoo",
															 "application/x-zoo",
															 "application/macbooz",
															 "application/bzip2",
															 "application/x-bz2",
															 "application/x-bzip",
															 "application/rar"
														 };
		/// <summary>
		/// Matched exactly by IsAudioVideoMimeType; in ContentTypeValid a match carries the weight
		/// 10 and is tried only after the document list fails.
		/// </summary>
		internal static readonly string[] AudioVideoMimeType = {"video/animaflex", 
														   "video/x-ms-asf", 
														   "video/x-ms-asf", 
														   "video/x-ms-asf-plugin",
														   "video/avi",
														   "video/msvideo", 
														   "video/x-msvideo",
														   "video/avs-video", 
														   "video/x-dv", 
														   "video/dl",
														   "video/x-dl", 
														   "video/x-dv", 
														   "application/x-dvi video/fli", 
														   "video/x-fli",
														   "video/x-atomic3d-feature",
														   "video/gl", 
														   "video/x-gl",
														   "video/x-isvideo", 
														   "video/mpeg", 
														   "video/x-motion-jpeg", 
														   "video/quicktime",
														   "video/x-sgi-movie", 
														   "video/mpeg",
														   "video/x-mpeg",
														   "video/x-mpeq2a", 
														   "video/x-qtc", 
														   "video/vnd.rn-realvideo",
														   "video/vivo",
														   "video/vnd.vivo",  
														   "video/vosaic",
														   "video/x-amt-demorun",
														   "audio/aiff",
														   "audio/x-aiff",
														   "audio/basic", 
														   "audio/x-au",
														   "audio/make", 
														   "audio/x-gsm",
														   "audio/it",
														   "audio/x-jam",
														   "audio/midi",
														   "audio/nspaudio",
														   "audio/x-nspaudio",
														   "audio/nspaudio",
														   "audio/mpeg",
														   "audio/midi",
														   "audio/x-midi",
														   "audio/mod",
														   "audio/x-mod",
														   "audio/mpeg3",
														   "audio/x-mpeg-3",
														   "audio/make.my.funk",
														   "audio/xm",
														   "audio/wav",
														   "audio/x-wav",
														   "audio/x-ms-wmv",
														   "application/x-shockwave-flash",
														   "application/x-sprite",
														   "audio/x-pn-realaudio",
														   "audio/x-pn-realaudio",
														   "audio/x-realaudio",
														   "video/x-ms-wmv",
														   "audio/x-mpegurl",
														   "application/ogg",
														   "application/x-flac",
														   "audio/mp4",
														   "video/mp4",
														   "video/x-ms-wmx",
														   "video/x-ms-wvx",
														   "application/vnd.ms-wpl",
														   "audio/x-mpegurl",
														   "audio/x-mpegurl",
														   "audio/x-ms-wma"
													   };
		/// <summary>
		/// Extensions are kept in upper case and without the dot, because GetFileExtension
		/// uppercases what it returns and SearchExt compares exactly.
		/// </summary>
		internal static readonly string[] AudioVideo = {"3G2", "3GP", "3GP2", "3GPP", "AMC", "ASF", "AVI",
														   "CDDA", "DIF", "DV", "DVR-MS", "FLC", "FL!",
														   "IVF", "M15", "M1V", "M2V", "M4E", "M4V", "M75",
														   "MLV", "MOV", "MP2V", "MP4", "MPE", "MPEG",
														   "MPG", "MPM", "MPS", "MPV2", "MSWMM", "NSV", "QT",
														   "QTL", "QTS", "RM", "RMVB", "RTS", "RTSP", "RV",
														   "SDV", "SWF", "VFW", "WM", "WMD", "WMV", "WMZ",
														   "WVX", "669", "AAC", "ACP", "AIF", "AIFF",
														   "AIFC", "AMF", "AMR", "APL", "ASX", "ATRAC",
														   "AU", "BWF", "CDA", "FAR", "FLAC", "IT", "ITZ",
														   "KAR", "M3U", "M3URL", "M4A", "M4B", "M4P",
														   "MDZ", "MID", "MIDI", "MIZ", "MOD", "MP1", "MP2",
														   "MP3", "MPGA", "MTM", "NSA", "NST", "OGG", "OKT",
														   "PLS", "PTM", "QCP", "RA", "RMI", "RP", "RPL",
														   "RT", "S3M", "S3Z", "SD2", "SDP", "SHN", "SMF",
														   "SMI", "SMIL", "SML", "SND", "SSM", "STZ", "VOC",
														   "ULT", "ULW", "WAV", "WAX", "WMA", "WMX", "WPL",
														   "XM", "XMZ", "XPL"};
		/// <summary>
		/// Checked by IsAnyOther through the same upper-case extension match; repeated entries such
		/// as ZIP and TAR do no harm because SearchExt stops at the first hit.
		/// </summary>
		internal static readonly string[] AnyOther = {	"BK0", "BK1", "BK2", "BK3", "BK4", "BK5", "BK8",
														  "CSV", "D04", "D05", "MBF", "MNY", "QEL", "OFC",
														  "Q00", "Q01", "Q02", "Q03", "Q04", "Q05", "Q98",
														  "QBA", "QBB", "QBI", "QBW", "QBX", "QDB", "QDF",
														  "QDT", "QIF", "QPH", "T01", "T02", "T03", "T04",
														  "T05", "TA0", "TA1", "TA2", "TA3", "TA4", "TA5",
														  "TA8", "TA9", "TAX", "DBX", "EML", "MSG", "OFT",
														  "PBX", "PST", "WAB", "RAR", "ZIP", "BZ2", "CAB",
														  "ARZ", "LZH", "ACE", "7Z", "TAR", "GZIP", "UUE",
														  "JAR", "ISO", "Z", "GZ", "ZIP", "TAR", "RAR",
														  "ARJ", "LHA", "RPM", "SIT","TGZ","HQX","ZOO","BZ2"};
		/// <summary>
		/// Checked by UrlNotSupported; a URL whose extension is listed here is reported as not
		/// supported whatever its content type.
		/// </summary>
		internal static readonly string[] NotSupported = {"ADE", "ADP", "APP", "BAS", "BAT", "CER", "CMD",
															 "CPL", "CRT", "CSH", "DER", "EXE", "FXP", "INF",
															 "INS", "ISP", "ITS", "KSH", "LNK", "MAD", "MAF",
															 "MAG", "MAM", "MAQ", "MAR", "MAS", "MAT", "MAU",
															 "MAV", "MAW", "MDA", "MDT", "MDW", "MDZ", "MSC",
															 "MSH", "MSH1", "MSH2", "MSHXML", "MSH1XML", "MSH2XML",
															 "MSI", "MSP", "MST", "OPS", "PCD", "PIF", "PLG",
															 "PRF", "PRG", "REG", "SCF", "SCR", "SCT", "SHB",
															 "SHS", "TMP", "VB", "VBE", "VBS", "VSMACROS", "VSW",
															 "WS", "WSC", "WSF", "WSH"};

        #endregion Constant Strings

		#region MD5 Hash Functions
		/// <summary>
		/// Computes an MD5 Hash function
		/// </summary>
		/// <param name="data">the String to compute the hash for</param>
		/// <returns>the computed MD5 Hash</returns>
		public static string MD5Hash(string data){
			// ASCII encoding turns every non-ASCII char into '?', so two strings that differ only
			// in such chars give the same hash.
			byte[] clearbytes = Encoding.ASCII.GetBytes(data);
			MD5 md5 = new MD5CryptoServiceProvider();
			byte[] hashedbytes = md5.ComputeHash(clearbytes);
			// BitConverter yields pairs of upper-case hex digits joined by dashes, 47 chars for
			// the 16 hash bytes; removing the dashes leaves 32.
			string sHashBytes = BitConverter.ToString(hashedbytes);
			sHashBytes = sHashBytes.Replace("-",string.Empty);				
			return sHashBytes;
		}
		/// <summary>
		/// Sends the response XML file
		/// </summary>
		/// <param name="message">Message to send in the response file</param>
		/// <returns>The Response XML file</returns>
		public static byte[] SendResponseXMLFile(string message) {
			// The capacity is only a starting size; the stream grows if the message is longer.
			MemoryStream ms = new MemoryStream(400);
			XmlTextWriter xmlWriter = new XmlTextWriter(ms,System.Text.Encoding.UTF8);
			// Passing true makes the declaration carry standalone="yes"; the document is then
			// <Response><Status>message</Status></Response>, with the message text escaped by the
			// writer.
			xmlWriter.WriteStartDocument(true);
			xmlWriter.WriteStartElement("Response");

			xmlWriter.WriteElementString("Status",message);

			xmlWriter.WriteEndElement();
			xmlWriter.WriteEndDocument();

			// Closing flushes the writer's buffer into the stream, and ToArray still works on a
			// closed MemoryStream, so the close must come before ToArray.
			xmlWriter.Close();
			return ms.ToArray();
		}

		/// <summary>
		/// Computes MD5 hash of a file
		/// </summary>
		/// <param name="fileName">File to compute hash of</param>
		/// <returns>md5hashed value</returns>
		public static string MD5HashFile(string fileName) {
			byte[] FileData;
			FileInfo fi;
			BinaryReader br;
			try {
				fi = new FileInfo(fileName);
				// FileShare.ReadWrite lets the hash be taken while another process still has the
				// file open for writing.
				br = new BinaryReader(fi.Open(FileMode.Open,FileAccess.Read,
											  FileShare.ReadWrite));
				// The whole file is read into memory at once, and its length is cast to int, so
				// the file must be smaller than 2 GB.
				FileData = br.ReadBytes((int)fi.Length);
				br.Close();
				br = null;
			} catch (IOException e) {
				// Only IOException is caught here; other failures, such as denied access,
				// propagate to the caller.
				LOG.Error("Error creating MD5Hash ",e);
				return null;
			}
			// Stays null for an empty file, so a null result means either an empty file or a read
			// error.
			string sHashBytes = null;
			if(FileData.Length > 0){
				MD5 md5 = new MD5CryptoServiceProvider();
				byte[] hashedbytes = md5.ComputeHash(FileData);
				sHashBytes = BitConverter.ToString(hashedbytes);
				sHashBytes = sHashBytes.Replace("-",string.Empty);
			}
			return sHashBytes;
		}
		#endregion MD5 Hash Functions
        
		#region Search & Replace Functions
		/// <summary>
		/// Replaces all occurences of a pattern in a string (Should not be case sensitive)
		/// </summary>
		/// <param name="original">Original string</param>
		/// <param name="pattern">pattern to replace</param>
		/// <param name="replacement">pattern to replace with</param>
		/// <returns>string with the the pattern replaced</returns>
		public static string ReplaceEx(string original,string pattern, string replacement){
			// Matching runs on upper-cased copies, so it ignores case, while the chars copied into
			// the result come from original, so text outside the matches keeps its case. An empty
			// pattern throws DivideByZeroException on the next line.
			int count = 0, position0;
			// Worst-case growth: at most length/pattern.Length matches, each adding
			// replacement.Length - pattern.Length chars; negative growth is clamped to zero, so
			// the buffer is never shorter than original. For "aXbX", "x", "yy" this is 4 * 1 = 4,
			// a buffer of 8.
			int inc = (original.Length / pattern.Length) * (replacement.Length -
															pattern.Length);
			char[] chars = new char[original.Length + Math.Max(0, inc)];

			string upperCaseOriginal = original.ToUpper();
			string upperCasePattern = pattern.ToUpper();
			int finalPos = count;
		
			position0 = count;
			
			// Each search resumes after the previous match. Tracing "aXbX": a match at 1 copies
			// "a" and "yy" and count becomes 2; a match at 3 copies "b" and "yy" and count becomes
			// 4; no further match is found.
			while( (finalPos = upperCaseOriginal.IndexOf(upperCasePattern, 
														 count)) != -1) {
				for (int i = count; i < finalPos; i++)
					chars[position0++] = original[i];
				for (int i = 0; i < replacement.Length; i++)
					chars[position0++] = replacement[i];
				count = finalPos + pattern.Length;
			}

			// count only moves when a match is found, so 0 means nothing matched and the original
			// string is returned as is.
			if(count == 0)
				return original;

			// Copies the tail after the last match; for "aXbX" there is none, and the result is
			// "ayybyy", 6 of the 8 buffer chars.
			for(int i = count; i < original.Length; i++)
				chars[position0++] = original[i];

			return new string(chars, 0, position0);
		}
        #endregion
        
        #region Encoding
		/// <summary>
		/// Gets the default encoding 
		/// </summary>
		/// <returns>Default Encoding</returns>
		public static string GetDefaultEncoding(){
			// Returns the current value of DEFAULT_ENCODING, which starts as windows-1252.
			return DEFAULT_ENCODING;
		}

        /// <summary>
        /// Gets the language of the webpage based on the encoding
        /// </summary>
        /// <param name="strEncodingName">Encoding name</param>
        /// <returns>the language of the encoding type else empty</returns>
        public static string getLanguageFromEncoding(string strEncodingName) {

            // Only case is normalized, not '-' or '_', so the name must already be in the
            // canonical form, as ReplaceAliases returns for the aliases it knows. A null name
            // throws.
            strEncodingName = strEncodingName.ToLower();
            if (strEncodingName.Equals(SHIFT_JIS_ENCODING) || strEncodingName.Equals(EUC_JP_ENCODING)) {
                return JAPANESE;
            }
            else if (strEncodingName.Equals(BIG_5_HKSCS_ENCODING) || strEncodingName.Equals(BIG_5_ENCODING) ||
                strEncodingName.Equals(GB2312_ENCODING) || strEncodingName.Equals(GB18030_ENCODING)) {
                // Big5, both GB names and big5-hkscs count as Chinese; ReplaceAliases sends Big5
                // aliases to big5-hkscs, which is why that name is listed too.
                return CHINESE;
            }
            else if (strEncodingName.Equals(KS_C_5601_1987_ENCODING) || strEncodingName.Equals(EUC_KR_ENCODING)) {
                return KOREAN;
            }
            else {
                // Every other encoding, UTF-8 included, gives an empty string rather than a
                // default language.
                return String.Empty;
            }
        }

        /// <summary>
		/// Replaces the aliases in the encoding with the actual encoding name
		/// </summary>
		/// <param name="strEncodingName">Encoding name given</param>
		/// <returns>Actual eoncoding name</returns>
		public static string ReplaceAliases(string strEncodingName) {
			// All comparisons use this lowercased copy. iso-8859-1 is tested before '-' is swapped
			// for '_', and the alias lists below are written with '_'. Example: "X-SJIS" becomes
			// "x_sjis", which isShiftJis accepts, so "shift_jis" is returned.
			string strReplaceDecoding = strEncodingName.ToLower();
            
            // for non ascii file names
			if(strReplaceDecoding.Equals(ISO_8859_1_ENCODING))
				return WINDOWS_1252_ENCODING;

			// Replace '-' with '_'
			strReplaceDecoding = strReplaceDecoding.Replace('-','_');
			
			// Replace shift_jis aliases
            if(isShiftJis(strReplaceDecoding)) 
                return SHIFT_JIS_ENCODING;
            // Replace euc_jp aliases
			else if(isEucJP(strReplaceDecoding)) 
				return EUC_JP_ENCODING;
			// Replace big5 aliases
			else if(isBig5(strReplaceDecoding)) 
                return BIG_5_HKSCS_ENCODING;
			// Replace gb2312 aliases
			else if(isGB2312(strReplaceDecoding)) 
				return GB2312_ENCODING;
			// Replace gb18030 aliases
			else if(isGB18030(strReplaceDecoding))
				return GB18030_ENCODING;
			// Replace ks_c_5601-1987 aliases
			else if(isKsC(strReplaceDecoding))
				return KS_C_5601_1987_ENCODING;
			// Replace euc_kr aliases
			else if(isEucKr(strReplaceDecoding))
				return EUC_KR_ENCODING;
			
			// When no alias test matches, the caller's original string is returned, not the
			// lowered copy: "UTF-8" stays "UTF-8" and "euc-jp" stays "euc-jp". The tests run in
			// order, and the first match decides.
			return strEncodingName;
		}


		/// <summary>
		/// To check if encoding matches shift_jis
		/// </summary>
		/// <param name="strEncoding">encoding </param>
		/// <returns>true if shift_jis or false</returns>
		private static bool isShiftJis(string strEncoding){
			// Receives a name that is already lowercased and has '-' replaced by '_', so each
			// entry here is written in that form; a match maps to shift_jis.
			if(strEncoding.Equals("sjis") ||
				strEncoding.Equals("cs_sjis") ||
				strEncoding.Equals("x_sjis") ||
				strEncoding.Equals("windows_31j") ||
				strEncoding.Equals("ms_kanji") ||
				strEncoding.Equals("csshiftjis") ||
				strEncoding.Equals("x_jis") ||
				strEncoding.Equals("x_sjis_jp") ||
				strEncoding.Equals("extended_unix_code_packed_format_for_japanese") ||
				strEncoding.Equals("x_mac_japanese") ||
				strEncoding.Equals("jis_jp") ||
				strEncoding.Equals("shift_jis1") ||
				strEncoding.Equals("shift") ||
				strEncoding.Equals("shift_sjis") ||
				strEncoding.Equals("shiftjis") ||
				strEncoding.Equals("shift_jis_sjis") ||
				strEncoding.Equals("jis") ||
				strEncoding.Equals("s_jis") ||
				strEncoding.Equals("s_sjis") ||
				strEncoding.Equals("s_xjis_jp") ||
				strEncoding.Equals("shift_euc") ||
				strEncoding.Equals("sjis_jp") ||
				strEncoding.Equals("us_sjis") ||
				strEncoding.Equals("x__sjis") ||
				strEncoding.Equals("x_jis_jp") ||
				strEncoding.Equals("x_s_jis") ||
				strEncoding.Equals("x_s_iis") ||
				strEncoding.Equals("x_shift_jis"))
				return true;
			return false;
		}

		/// <summary>
		/// To check if the encoding matches euc_jp
		/// </summary>
		/// <param name="strEncoding">encoding</param>
		/// <returns>true if euc_jp or false</returns>
		private static bool isEucJP(string strEncoding){
			// Takes its input in the same form as isShiftJis; a match maps to euc-jp.
			if(strEncoding.Equals("cseucpkdfmtjapanese") ||
				strEncoding.Equals("x_euc_jp") ||
				strEncoding.Equals("euc_japan") ||
				strEncoding.Equals("euc_jis") ||
				strEncoding.Equals("euc_jp_jp") ||
				strEncoding.Equals("euc_jp_unix")||
				strEncoding.Equals("x_euc_japan")||
				strEncoding.Equals("x/euc/jp"))
				return true;
			return false;
		}

		/// <summary>
		/// To check if the encoding matches big5
		/// </summary>
		/// <param name="strEncoding">encoding</param>
		/// <returns>true if big5 or false</returns>
		private static bool isBig5(string strEncoding){
            // Three groups of names, the HKSCS names, the plain Big5 names and the ISO-2022-CN
            // names, all map to big5-hkscs in ReplaceAliases.
            if (strEncoding.Equals("big5_hkscs") ||
                strEncoding.Equals("big_5_hkscs") ||
                strEncoding.Equals("big5_hkscs:unicode3.0") ||
                strEncoding.Equals("big5hk") ||
                strEncoding.Equals("big5_hk") ||
                strEncoding.Equals("big5hkscs"))
                return true;
            else if (strEncoding.Equals("csbig5") ||
                strEncoding.Equals("x_x_big5") ||
                strEncoding.Equals("big_5") ||
                strEncoding.Equals("big5_solaris"))
                return true;
            else if (strEncoding.Equals("iso_2022_cn") ||
                strEncoding.Equals("csiso2022cn") ||
                strEncoding.Equals("iso2022cn") ||
                strEncoding.Equals("iso_2022_cn_ext") ||
                strEncoding.Equals("x_iso_2022_cn_cns") ||
                strEncoding.Equals("iso_2022_cn_cns") ||
                strEncoding.Equals("iso_2022cn_ext"))
                return true;
            return false;
		}

		/// <summary>
		/// To check if the encodings matches gb2312
		/// </summary>
		/// <param name="strEncoding">encoding</param>
		/// <returns>true if gb2312 or false</returns>
		private static bool isGB2312(string strEncoding){
			// A match maps to gb2312; the second group below adds the GB forms of ISO-2022-CN,
			// which are distinct from the ISO-2022-CN names that isBig5 accepts first.
			if(strEncoding.Equals("gb2312_1980") ||
				strEncoding.Equals("p22312") ||
				strEncoding.Equals("gb2312_80")||
				strEncoding.Equals("gb_2312_80") ||
				strEncoding.Equals("gb_2312") ||
				strEncoding.Equals("gb_2312_1980")||
				strEncoding.Equals("iso_ir_58") ||
				strEncoding.Equals("g312") ||
				strEncoding.Equals("csiso58gb231280") ||
				strEncoding.Equals("csgb2312")||
				strEncoding.Equals("windows_932")||
				strEncoding.Equals("cp_950") ||
				strEncoding.Equals("cp_932") ||
				strEncoding.Equals("hzgb2312") ||
				strEncoding.Equals("hz_gb_2312"))
				return true;
			if(strEncoding.Equals("x_iso_2022_cn_gb") ||
				strEncoding.Equals("iso_2022_cn_gb") ||
				strEncoding.Equals("iso2022cn_gb"))
				return true;
			
			return false;
		}

		/// <summary>
		/// To check if the encoding is gb18030
		/// </summary>
		/// <param name="strEncoding">encoding</param>
		/// <returns>true if gb18030 or false</returns>
		private static bool isGB18030(string strEncoding){
			// The matches include the canonical "gb18030" and the x_euc_cn constant, both free of
			// hyphens, so they pass unchanged through the swap in ReplaceAliases.
			if(strEncoding.Equals("euc_cn") ||
				strEncoding.Equals("euc_tw") ||
				strEncoding.Equals("x_euc_tw") ||
				strEncoding.Equals(GB18030_ENCODING) ||
				strEncoding.Equals("gb18030_2000") ||
				strEncoding.Equals("gb_18030") ||
				strEncoding.Equals("gb_18030_2000") ||
				strEncoding.Equals("chinese") ||
				strEncoding.Equals("euccn") ||
				strEncoding.Equals(X_EUC_CN_ENCODING))
				return true;
			return false;
		}

		/// <summary>
		/// To check if the encoding is ksc5601
		/// </summary>
		/// <param name="strEncoding">emcoding</param>
		/// <returns>true if ksc5601 or false</returns>
		private static bool isKsC(string strEncoding){
			// A match maps to ks_c_5601-1987, which getLanguageFromEncoding reports as Korean.
			if(strEncoding.Equals("ks_c_5601_1987") ||
				strEncoding.Equals("ksc5601") ||
				strEncoding.Equals("ks_c_5601_1987 / ksc5601") ||
				strEncoding.Equals("ks_c_5601") ||
				strEncoding.Equals("korean") ||
				strEncoding.Equals("csKSC56011987")||
				strEncoding.Equals("x-mac-korean"))
				return true;
			return false;
		}

		/// <summary>
		/// To check if the encoding content type is euc-kr
		/// </summary>
		/// <param name="strEncoding">encoding content type</param>
		/// <returns>true if euc-kr or false</returns>
		private static bool isEucKr(string strEncoding){
			// A match maps to euc-kr.
			if(strEncoding.Equals("euc_kr") || 
                strEncoding.Equals("x-euc-kr"))
				return true;
			return false;
		}

		/// <summary>
		/// Grabs the encoding from the HTTP content type
		/// </summary>
		/// <param name="strContentType">Content type</param>
		/// <returns>Encoding in Encoding format</returns>
        public static Encoding GetEncoding(string strContentType) {
            // Plain ASCII is the result when the content type names no charset.
            Encoding encoding = Encoding.ASCII;
            string strEncoding = String.Empty;
            strContentType = strContentType.ToLower();
            // The position must be greater than zero, so a string that begins with "charset=" is
            // treated as having no charset.
            int charsetPos = strContentType.IndexOf("charset=");
            if (charsetPos > 0) {
                // Example: for text/html; charset="x-sjis" the text after "charset=" is "x-sjis"
                // with its quotes; TrimStart removes the opening quote and the cut at the closing
                // quote leaves x-sjis.
                charsetPos += "charset=".Length;
                // The value may be quoted, and ends at the next space, ';' or quote.
                strEncoding = strContentType.Substring(charsetPos).TrimStart('"', '\'');
                int endPos = strEncoding.IndexOfAny(new char[] { ' ', ';', '"', '\'' });
                if (endPos != -1) {
                    strEncoding = strEncoding.Substring(0, endPos);
                }
                // Unknown names make Encoding.GetEncoding throw, and the catch falls back to the
                // default encoding instead of ASCII.
                try {
                    strEncoding = ReplaceAliases(strEncoding);
                    // ReplaceAliases maps "x-sjis" to "shift_jis" before the lookup.
                    encoding = Encoding.GetEncoding(strEncoding);
                } catch {
                    encoding = Encoding.GetEncoding(GetDefaultEncoding());
                }
            }

            return encoding;
        }

        /// <summary>
        /// Gets the encoding from encoding name
        /// </summary>
        /// <param name="strEncoding">Encoding name like UTF-8</param>
        /// <returns>Text.Encoding formatted encoding</returns>
		public static Encoding GetEncodingFromEncodingName(string strEncoding) {
			Encoding encoding = Encoding.ASCII;
            // This call is outside the try, so a null name throws from ReplaceAliases instead of
            // falling back.
            strEncoding = ReplaceAliases(strEncoding);
			try {
				// Names the platform does not know throw here, and the catch substitutes the
				// default encoding.
				encoding = Encoding.GetEncoding(strEncoding);
			} catch {
				encoding  = Encoding.GetEncoding(GetDefaultEncoding());
			}

			return encoding;
        }

        /// <summary>
        /// Gets the encoding from the html document
        /// </summary>
        /// <param name="html">html string to pull from</param>
        /// <returns>Encoding type as a string or empty</returns>
        public static string GetEncodingStringFromDocument(string html) {
			string encoding = String.Empty;
 			// Group 1 captures the tag body from "meta" to the closing '>'; at least one char
 			// other than '>' must sit between "meta" and http-equiv.
 			string pattern = @"<(meta[ ]*[^>]http-equiv=[ ]*[""']?content-type[""']?[^>.]*)>";
			// Both the document and the pattern are lowercased, so the match ignores case and the
			// charset taken from the tag comes out in lower case.
			Match m = Regex.Match(html.ToLower(),pattern.ToLower());
			if(m.Success){
				Group group = (Group) m.Groups[1];
				string metaTag = group.Value;
				// The charset value must start with a letter or digit and may go on with letters,
				// digits, '-' and '_'; the first char outside that set ends it.
				string regexEnc = @"charset[ ]*=[ ]*([a-z0-9][-_0-9a-z]*)";
				Match matchEnc = Regex.Match(metaTag,regexEnc);
				if(matchEnc.Success){
					Group groupEnc = (Group) matchEnc.Groups[1];
					encoding = groupEnc.Value;
				}
			}
			// A missing meta tag or a missing charset gives an empty string rather than the
			// default encoding, unlike GetEncodingString.
			if(encoding.Length == 0)
				return String.Empty;
			// Example: <META HTTP-EQUIV="Content-Type" CONTENT="text/html; charset=X-SJIS"> yields
			// "x-sjis", which ReplaceAliases turns into "shift_jis".
			encoding = ReplaceAliases(encoding);
			return encoding;
		}
        
		/// <summary>
		/// Gets the encoding from the HTTP content type
		/// </summary>
		/// <param name="strContentType">HTTP content type</param>
		/// <returns>Encoding as a string</returns>
		public static string GetEncodingString(string strContentType) {
            // Falls back to the default encoding, windows-1252 unless DEFAULT_ENCODING holds
            // another name.
            return GetEncodingString(strContentType, GetDefaultEncoding());
		}
            
        /// <summary>
        /// Returns the encoding string in the content type else default encoding
        /// </summary>
        /// <param name="strContentType">HTTP content type</param>
        /// <param name="strDefualtEncoding">Encoding returned when none is found</param>
        /// <returns>Encoding as a string</returns>
        public static string GetEncodingString(string strContentType, string strDefualtEncoding){
            string encoding = String.Empty;
            try {
                // Uses the same rule for the charset value as GetEncodingStringFromDocument, but
                // matches the content type as given, without lowercasing it and with no check on
                // the position of "charset".
                string regexEnc = @"charset[ ]*=[ ]*([a-z0-9][-_0-9a-z]*)";
                // Case is ignored, so "Charset=UTF-8" matches too.
                Match matchEnc = Regex.Match(strContentType,regexEnc,RegexOptions.IgnoreCase);
                if(matchEnc.Success){
                    Group groupEnc = (Group) matchEnc.Groups[1];
                    encoding = groupEnc.Value;
                } else {
                    // The default also goes through ReplaceAliases below, so an alias given as the
                    // default is resolved too.
                    encoding = strDefualtEncoding;
                }
            } catch (Exception){
                // Reached only when the match itself throws, for example on a null content type;
                // the default then comes back without alias replacement.
                return strDefualtEncoding;
            }
            // Example: "text/html; Charset=ISO-8859-1" captures "ISO-8859-1", which ReplaceAliases
            // returns as "windows-1252".
            encoding = ReplaceAliases(encoding);
            return encoding;
        }
        
        #endregion Encoding
        
        #region Language
		/// <summary>
		/// Grabs language from the HTML doc
		/// </summary>
		/// <param name="html">html page</param>
		/// <returns>the language of the webpage in the html as a string or
		/// empty</returns>
		public static string GetLanguageFromDocument(string html) {
 			// The http-equiv form of the content-language tag is tried first; the name= form is
 			// tried only when that fails.
 			string pattern = @"<(meta[ ]*[^>]http-equiv[ ]*=[ ]*[\]*[""']?content-language[\]*[""']?[^>.]*)>";
			Match m = Regex.Match(html.ToLower(),pattern.ToLower());
			if(!m.Success){
 				pattern = @"<(meta[ ]*[^>]name[ ]*=[ ]*[\]*[""']?content-language[\]*[""']?[^>.]*)>";
				m = Regex.Match(html.ToLower(),pattern.ToLower());
			}
			string language = String.Empty;
			if(m.Success){
				Group group = (Group) m.Groups[1];
				string metaTag = group.Value;
				// The captured value may contain commas, semicolons and spaces, so a tag listing
				// "en, fr" returns both codes as one lower-case string, with any trailing spaces
				// included.
				string regexEnc = @"content[ ]*=[ ]*[\]*[""']?([a-z0-9][-_0-9a-z,; ]*)[ ]*[\]*[""']?";
				Match matchEnc = Regex.Match(metaTag,regexEnc);
				if(matchEnc.Success){
					Group groupEnc = (Group) matchEnc.Groups[1];
					language = groupEnc.Value;
				}
			}
			if(language == String.Empty)
				return String.Empty;
			return language;
		}
        
		/// <summary>
		/// Grabs the language from the HTTP header
		/// </summary>
		/// <param name="header">HTTP header</param>
		/// <returns>language sent</returns>
		public static string GetLanguageFromHeader(string header) {
			string language = String.Empty;
 			// Unlike GetLanguageFromDocument, the header is not lowercased, so "content" must be
 			// written in lower case and the value must start with a lower-case letter or a digit.
 			// Example: content="en-us" yields en-us.
 			string regexEnc = @"content[ ]*=[ ]*[""']?([a-z0-9][-_0-9a-z,; ]*)[ ]*[""']?";
			Match matchEnc = Regex.Match(header,regexEnc);
			if(matchEnc.Success){
				Group groupEnc = (Group) matchEnc.Groups[1];
				language = groupEnc.Value;
			}
			if(language == String.Empty)
				return String.Empty;
			return language;
        }
        #endregion Language
        
        #region Date and Time
		/// <summary>
		/// Converts RFC1123 to Ticks - to check if we need to fetch from server
		/// </summary>
		/// <param name="date">RFC1123 format of date</param>
		/// <returns>long ticks of the date </returns>
		public static long ConvertFromRFC1123ToTicks(string date) {
			long Ticks = 0;
			if(date == null)
				return Ticks;
			// The last space-separated token is taken as the zone; a string with no space, or with
			// only a leading one, gives 0.
			int lastSpace = date.LastIndexOf(' ');
			if(lastSpace <= 0)
				return 0;
			// The substring keeps the leading space, for example " PST".
			String timezone = date.Substring(lastSpace);
			if(String.Compare(timezone,"GMT",true) != 0 || String.Compare(timezone,"UTC",true) != 0){
				// A last token that contains ':' is the time itself, so no zone was given and "
				// GMT" is appended; any other last token is replaced by " GMT". Example: "Sun, 06
				// Nov 1994 08:49:37 PST" becomes "Sun, 06 Nov 1994 08:49:37 GMT", and no offset is
				// applied.
				if(timezone.IndexOf(':') > 0)
					date = date + " GMT";
				else
					date = date.Substring(0,lastSpace) + " GMT";
			}
			try {
				// The "r" pattern accepts only the exact RFC 1123 layout ending in GMT; any other
				// text throws, is logged and leaves the result at 0.
				DateTime parsedDate = DateTime.ParseExact(date,"r",System.Globalization.CultureInfo.InvariantCulture,DateTimeStyles.AdjustToUniversal);
				// Callers can compare these tick values directly; 0 marks a date that is missing
				// or could not be read.
				Ticks = parsedDate.Ticks;
			} catch (Exception e) {
				LOG.Error("Error in converting date format to Ticks ",e);
			}
			return Ticks;
		}
        #endregion Date and Time
        
        #region Search
		/// <summary>
		/// Replaces punctuation characters, except double quotes, with spaces
		/// </summary>
		/// <param name="query">query text</param>
		/// <returns>query with punctuation replaced</returns>
		public static string ReplaceNonAlphaNum(string query) {
			// The output has the same length as the input, since each char is either copied or
			// replaced by one space.
			char[] replacedText = new char[query.Length];
			for(int i = 0; i < query.Length;++i){
				// Only Unicode punctuation is replaced; symbols such as '+' or '$' are not
				// punctuation and stay, and double quotes are kept so quoted phrases stay intact.
				// Example: don't "stop" becomes don t "stop".
				if(!(Char.IsPunctuation(query[i])) || query[i].Equals('\"') ){
					replacedText[i] = query[i];
				}else{
					replacedText[i] = ' ';
				}
			}
			return new string(replacedText);
		}
        #endregion Search

        #region Character Replacement
		/// <summary>
		/// Each single char from the set + - ! ( ) [ ] &amp; ^ ~ * ? : \ and each "||" is replaced
		/// by one space, while a lone '|' stays; curly apostrophes are then straightened. Example:
		/// "c++ (x)" becomes "c    x ".
		/// </summary>
		public static string EscapeLuceneCharaters(string query) {
			//Remove Characters
			query = Regex.Replace(query,@"[+\-!\(\)\[\](&&)\^\~*?:\\]|[&&]|(\|\|)"," ");
			query = EscapeSpecialCharaters(query);
			return query;
		}

        /// <summary>
        /// Only the double quote is replaced; '&amp;', '&lt;' and '&gt;' are left as they are, so
        /// text that already holds "&amp;quot;" is not escaped a second time.
        /// </summary>
        public static string EscapeQuoteCharaters(string text) {
            // Escape XMLquote character for "
            text = text.Replace("\"", "&quot;");
            return text;
        }
        
		/// <summary>
		/// Turns the typographic right single quotation mark into a plain apostrophe, so both
		/// spellings of a word such as don’t compare equal afterwards.
		/// </summary>
		public static string EscapeSpecialCharaters(string text) {
			//Replace apostrophe '
			text = text.Replace("’","\'");
			return text;
		}
        #endregion Character Replacement

        #region Functions to search in a byte array
		/// <summary>
		/// Searches a number of bytes of data for an arbitrary pattern of bytes
		/// </summary>
		/// <param name="source">bytes to search through</param>
		/// <param name="pattern">pattern to search for</param>
		/// <returns>index of where the pattern begins, -1 if not found</returns>
		public static int ByteArrayIndexOf(byte[] source,byte[] pattern) {
			// Searches from position 0.
			return ByteArrayIndexOf(source,pattern,0);
		}

		/// <summary>
		/// Searches a number of bytes of data for an arbitrary pattern of bytes
		/// </summary>
		/// <param name="source">bytes to search through</param>
		/// <param name="pattern">pattern to search for</param>
		/// <param name="startPos">Starting Position</param>
		/// <returns>-1 if does not exist else where the pattern begins</returns>
		public static int ByteArrayIndexOf(byte[] source,byte[] pattern,int startPos){
			// Negative starts are clamped to 0 rather than rejected.
			if(startPos < 0)
				startPos = 0;
			int i,j,start;

			try {
				// The last start tried is source.Length - pattern.Length, the final position where
				// the whole pattern still fits. Example: source {1,2,3,2,3}, pattern {2,3}, start
				// 2: at i=2 the 3 differs from 2, at i=3 both bytes match, and 3 is returned.
				for(i = startPos;i < source.Length - pattern.Length + 1; ++i){
					start = i;
					for(j = 0; j < pattern.Length && start < source.Length; ++j, ++start)
					{
						if(pattern[j] != source[start])
							break;
					}
					// j reaches pattern.Length only when no byte differed, so an empty pattern
					// matches at startPos whenever startPos is at most source.Length.
					if(j == pattern.Length)
						return i;
				}
			} catch(Exception){}

			// Reached when there is no match, when the start lies beyond the last fitting
			// position, or after any exception, such as a null array, which is swallowed.
			return -1;
		}

        /// <summary>
		/// Determines whether the bytes in the data stream at the current index 
        /// test positively against the pattern given.
		/// </summary>
		/// <param name="data">Data to search through</param>
        /// <param name="index">The starting index to begin the test</param>
        /// <param name="pattern">pattern to search for</param>
		/// <returns>True if data starting at the current index positively 
        /// corresponds with the given pattern.</returns>
		public static bool ByteArrayStartsWith(byte[] data, long index, byte[] pattern) {
            // The result starts as true, so an empty pattern reports a match whenever index is at
            // most data.Length.
            bool SearchMatchesBytesAtCurrentPosition = true;
            // The length check comes first so the loop never reads past the end; index must be
            // non-negative. Example: 5 bytes, index 4 and a 2-byte pattern give 5 - 4 = 1 < 2, so
            // the result is false.
            if (data.Length - index < pattern.Length) {
                return false;
            }
            for (long i = 0; i < pattern.Length; i++) {
                if (data[i + index] != pattern[i]) {
                    SearchMatchesBytesAtCurrentPosition = false;
                    break; ;
                }
            }
            
			return SearchMatchesBytesAtCurrentPosition;
		}
        #endregion Functions to search in a byte array

        #region CJK (Chinese, Japanese, and Korean) utility functions
		/// <summary>
		/// Returns true at the first char that passes any of the range tests; an empty string gives
		/// false and a null one throws. GetCJKTokens and RemoveCJKPunctuations use this to decide
		/// whether to change the text at all.
		/// </summary>
		public static bool isCJK(string Text){
			char[] chArray = Text.ToCharArray();
			for(int i = 0; i < chArray.Length ; i++){
				if(chArray[i] >= (char) 0x2e80 && chArray[i] >= (char) 0x2eff)
					return true;
				if(chArray[i] >= (char) 0x3000 && chArray[i] >= (char) 0x303f)
					return true;
				if(chArray[i] >= (char) 0x31c0 && chArray[i] >= (char) 0x31ef)
					return true;
				if(chArray[i] >= (char) 0x3200 && chArray[i] >= (char) 0x32ff)
					return true;
				if(chArray[i] >= (char) 0x3300 && chArray[i] >= (char) 0x33ff)
					return true;
				if(chArray[i] >= (char) 0x3400 && chArray[i] >= (char) 0x4dbf)
					return true;
				if(chArray[i] >= (char) 0x4e00 && chArray[i] >= (char) 0x9fff)
					return true;
				if(chArray[i] >= (char) 0xf900 && chArray[i] >= (char) 0xfabf)
					return true;
				if(chArray[i] >= (char) 0xfe30 && chArray[i] >= (char) 0xfe4f)
					return true;
			}
			return false;
		}

		public static string getCJKLanguage(string Text){
			char[] chArray = Text.ToCharArray();
			int jpCount = 0;
			int chCount = 0;
			int krCount = 0;
			for(int i = 0; i < chArray.Length ; i++){
				// CJKSupportClass maps each char to a Unicode block. Kana count as Japanese, Han
				// ideographs and Bopomofo as Chinese, Hangul as Korean.
				CJKSupportClass.UnicodeSetSupport ub = CJKSupportClass.UnicodeSetSupport.BlockOf(chArray[i]);
				// A char outside the known blocks, such as CJK Extension A, has no block.
				if(ub == null)
					continue;
				if(isJapanese(ub))
					jpCount++;
				if(isChinese(ub))
					chCount++;
				if(isKorean(ub))
					krCount++;
			}

			// All three counts are zero when no char fell in a counted block, for example in plain
			// ASCII text.
			if(jpCount == 0 && chCount == 0 && krCount == 0)
				return String.Empty;
			else if(jpCount > chCount){
				// Japanese wins only with strictly more hits than both Chinese and Korean; jp=2,
				// ch=0, kr=2 gives Korean.
				if(jpCount > krCount)
					return JAPANESE;
				else
					return KOREAN;
			} else {
				// Reached when Chinese has at least as many hits as Japanese; jp=3, ch=3, kr=0
				// gives Chinese, and a tie between Chinese and Korean gives Korean.
				if(chCount > krCount)
					return CHINESE;
				else
					return KOREAN;
			}
		}

		/// <summary>
		/// Compares block names through ToString rather than by reference; only Hiragana and
		/// Katakana count. ub must not be null, which getCJKLanguage checks before calling.
		/// </summary>
		public static bool isJapanese(CJKSupportClass.UnicodeSetSupport ub){
			if(ub.ToString().Equals(CJKSupportClass.UnicodeSetSupport.Hiragana.ToString()))
				return true;
			if(ub.ToString().Equals(CJKSupportClass.UnicodeSetSupport.Katakana.ToString()))
				return true;
			return false;
		}

		/// <summary>
		/// Bopomofo and the unified ideograph block count as Chinese; Japanese kanji share that
		/// block, so kanji count toward Chinese here and only kana count as Japanese.
		/// </summary>
		public static bool isChinese(CJKSupportClass.UnicodeSetSupport ub){
			if(ub.ToString().Equals(CJKSupportClass.UnicodeSetSupport.Bopomofo.ToString()))
				return true;
			if(ub.ToString().Equals(CJKSupportClass.UnicodeSetSupport.CjkUnifiedIdeographs.ToString()))
				return true;

			return false;
		}

		/// <summary>
		/// Three Hangul blocks count as Korean: the jamo, the compatibility jamo and the
		/// precomposed syllables.
		/// </summary>
		public static bool isKorean(CJKSupportClass.UnicodeSetSupport ub){
			if(ub.ToString().Equals(CJKSupportClass.UnicodeSetSupport.HangulJamo.ToString()))
				return true;
			if(ub.ToString().Equals(CJKSupportClass.UnicodeSetSupport.HangulCompatibilityJamo.ToString()))
				return true;
			if(ub.ToString().Equals(CJKSupportClass.UnicodeSetSupport.HangulSyllables.ToString()))
				return true;
			return false;
		}
		#endregion CJK (Chinese, Japanese, and Korean) utility functions

		#region DIRECTORY SIZE FUNCTION
		/// <summary>
		/// Gets the size of the folder
		/// </summary>
		/// <param name="folderPath">path of the folder</param>
		/// <returns>returns the size of the folder</returns>
		public static long GetFolderSize(string folderPath){
			// A missing folder gives 0, and so does any exception during the walk, which also
			// discards the partial total.
			try {
				if(!Directory.Exists(folderPath))
					return 0;
				long totalSize = 0;
				// An explicit stack replaces recursion, so deep trees cannot exhaust the call
				// stack; the visiting order does not matter for a sum.
				Stack stack = new Stack();
				stack.Push(new DirectoryInfo(folderPath));
				while( stack.Count > 0){
					DirectoryInfo dir = stack.Pop() as DirectoryInfo;
					if(dir != null){
						DirectoryInfo[] dirs = dir.GetDirectories();
						foreach(DirectoryInfo dirr in dirs){
							stack.Push(dirr);
						}
						FileInfo[] files = dir.GetFiles();
						foreach(FileInfo file in files){
							// Adds file lengths in bytes, not the disk space the files occupy.
							totalSize = totalSize + file.Length;
						}
					}
				}
				return totalSize;
			} catch (Exception){
				return 0;
			}
		}
        #endregion DIRECTORY SIZE FUNCTION
        
        #region Server Functions
		/// <summary>
		/// Gets the localhost address defined based on the os
		/// </summary>
		/// <returns>Localhost address</returns>
		public static string GetLocalhost() {
		    // The numeric loopback address is the default, and it stays when the OS version cannot
		    // be read.
		    string sHost = "127.0.0.1";
	        try {
	    		OperatingSystem os = OpenNETCF.EnvironmentEx.OSVersion;
				// OS major version 5 gets the name "localhost" instead of the numeric address.
				if(os.Version.Major == 5) {
					sHost = "localhost";
				}
			} catch (Exception) {}
		    return sHost;
		}

        /// <summary>
        /// Each space-separated word is cut by TruncateString with wordLengthLimit, the words are
        /// rejoined with single spaces, and the whole line is then cut with lineLengthLimit.
        /// Example: "abcdefghij xy" with limits 20 and 5 gives "abcde... xy". Any exception, such
        /// as a null line, gives an empty string.
        /// </summary>
        public static string TruncateLine(string originalLine, int lineLengthLimit, int wordLengthLimit) {
            string[] tokens;
            string line = string.Empty;
            int i;
            string truncatedLine;
            try {
                // Splits on single spaces, so runs of spaces give empty tokens and come back out
                // as the same runs.
                tokens = originalLine.Split(' ');

                for (i = 0; i < tokens.Length; ++i){
                    tokens[i] = TruncateString(tokens[i], wordLengthLimit);
                    line = line + tokens[i] + " ";
                }
                // Drops the space added after the last word.
                if (line.Length > 0 ) line = line.Substring(0, line.Length-1);
                truncatedLine = TruncateString(line, lineLengthLimit);
            } catch(Exception) {
                truncatedLine = string.Empty;
            }
            return truncatedLine;
        }

        /// <summary>
        /// Truncates the string to the given length and adds "..."
        /// </summary>
        public static string TruncateString(string originalString, int displayStringLengthLimit) {
            try {
                // Only strings longer than the limit plus 3 are cut, since cutting a shorter one
                // and adding "..." would not shorten it. With limit 5, "abcdefgh" (8 chars) stays
                // and "abcdefghi" (9) becomes "abcde...", so a result is never longer than the
                // limit plus 3.
                if(originalString.Length > displayStringLengthLimit + 3){
                    return new StringBuilder(originalString.Substring(0,displayStringLengthLimit)).Append("...").ToString();
                }
                return originalString;
            } catch(Exception) {
                // A null string or a negative limit ends here with an empty string.
                return string.Empty;
            }
        }

		/// <summary>
		/// To detect if Melsatia is running
		/// </summary>
		/// <returns>true or false depending on whether Melsatia is running</returns>
		public static bool CheckIfMelsatiaRunning(bool statusInErrorCase){
			// statusInErrorCase lets the caller choose the answer for when the process list cannot
			// be read after two tries.
			ProcessEntry[] pe = null;
            try {
                pe = ProcessEntry.GetProcesses();
			} catch (Exception){
                try {
				    // Retries once after a one-second pause before giving up.
				    System.Threading.Thread.Sleep(1000); // Sleep for a second 
				    pe = ProcessEntry.GetProcesses();
                } catch (Exception e){
                    LOG.Error("Could not get list of processes.", e);
                    return statusInErrorCase;
                }
			}
            // A null list counts as not running, not as an error.
            if (pe == null) {
                return false;
            }
			for(int i = 0 ;i < pe.Length;i++){
                try {
				    // Each entry's string form is lowercased and compared with the executable
				    // name; an entry that throws is skipped.
				    if(pe[i].ToString().ToLower().Equals("devicecalronix.exe"))
					    return true;
                } catch (Exception){}
			}
			return false;
		}

		/// <summary>
		/// Sets the Port to which Melsatia will listen
		/// </summary>
		/// <param name="port"></param>
		public static void SetMelsatiaPort(string port){
		    RegistryKey melsatia = null;
	        try {
				// The key is opened for writing, and the port is stored as a string value named
				// "Port".
				melsatia = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Melsatia",true);
				melsatia.SetValue("Port",port);
			} catch(Exception e){
				// Failures are logged and not rethrown, so callers cannot tell whether the port
				// was saved.
				LOG.Error("Error Setting Melsatia Port ",e);
			} finally {
		        // The key is closed even after a failure, and an error while closing is logged
		        // separately.
		        if (melsatia != null) {
					try {
                        melsatia.Close();
                    } catch (Exception e) {
                        LOG.Error("Error closing Melsatia Key ", e);
					}
				}
			}
		}

		/// <summary>
		/// Gets Melsatia's listening port
		/// </summary>
		/// <returns>Port Melsatia listens to</returns>
		public static string GetMelsatiaPort(){
			RegistryKey melsatia = null;
			// Sources are tried in order: the registry value, then the settings port, then this
			// constant, which gives "9766" when both others fail.
			string port = "" + MelsatiaPort;
	        try {
				melsatia = Registry.LocalMachine.OpenSubKey("SOFTWARE\\Melsatia");
	        	// Any failure here, a missing key or value included, moves on to the settings.
	        	port = melsatia.GetValue("Port").ToString();
	        } catch(Exception)	{
				try{
					port = "" + MelsatiaSettings.Instance.Port;
				} catch (Exception e) {
					LOG.Error("Error getting port info from config.xml ",e);
				}
			} finally {
                if (melsatia != null){
                    try {
                        melsatia.Close();
                    } catch(Exception e) {
                        LOG.Error("Error closing Melsatia Key ", e);
                    }
                }
            }
			return port;
		}
		#endregion Server Functions
		
		#region CPABC functions

		public static void ConfigureLog4Net(string logFile) {
			// Each name maps to a switch key from 0 to 16; the numbers only select a case below
			// and carry no other meaning.
			if (levelLookup == null) {
				Hashtable newHashtable = new Hashtable (36, 0.5f);
				newHashtable.Add ("INFO", 0);
				newHashtable.Add ("OFF", 1);
				newHashtable.Add ("EMERGENCY", 2);
				newHashtable.Add ("FATAL", 3);
				newHashtable.Add ("ALERT", 4);
				newHashtable.Add ("CRITICAL", 5);
				newHashtable.Add ("SEVERE", 6);
				newHashtable.Add ("ERROR", 7);
				newHashtable.Add ("WARN", 8);
				newHashtable.Add ("NOTICE", 9);
				newHashtable.Add ("DEBUG", 10);
				newHashtable.Add ("FINE", 11);
				newHashtable.Add ("TRACE", 12);
				newHashtable.Add ("FINER", 13);
				newHashtable.Add ("VERBOSE", 14);
				newHashtable.Add ("FINEST", 15);
				newHashtable.Add ("ALL", 16);
				levelLookup = newHashtable;
			}
			// The level table is built before the lock is taken; only the appender setup is
			// guarded.
			lock(logInitLock) {
				if (logInitDone)
					return;
				try {
					log4net.Repository.Hierarchy.Logger rootLogger = ((log4net.Repository.Hierarchy.Hierarchy)log4net.LogManager.GetRepository()).Root;
					string logLevel = null;
					StreamReader logConfigIn = null;
					try {
						string assemblyPath = 
							Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location);
						// The level name is read from Melsatia.config in the executing assembly's
						// folder.
						string logConfigPath = Path.Combine (assemblyPath, "Melsatia.config");
						// An empty file makes ReadLine return null, Trim then throws, and the
						// catch leaves logLevel null, so logging is turned Off.
						if (File.Exists (logConfigPath)) {
							logConfigIn = new StreamReader (logConfigPath);
							// Only the first line of Melsatia.config is read, as the level name. A
							// missing file leaves logging Off.
							logLevel = logConfigIn.ReadLine ().Trim ();
						}
					} catch {
						// Ignore and go on
					} finally {
						if (logConfigIn != null)
							logConfigIn.Close ();
					}

					if (logLevel == null) {
						rootLogger.Level = log4net.Core.Level.Off;
					}
					else {
						// Level names are matched ignoring case; "debug" becomes "DEBUG", key 10,
						// Level.Debug.
						string lookupKey = logLevel.ToUpper ();
						object levelValue = levelLookup[lookupKey];
						// Unknown names give -1 and fall to the default case, which turns logging
						// Off.
						switch (levelValue == null ? -1 : (int) levelValue) {
								case 0:
									rootLogger.Level = log4net.Core.Level.Info;
									break;
								case 1:
									rootLogger.Level = log4net.Core.Level.Off;
									break;
								case 2:
									rootLogger.Level = log4net.Core.Level.Emergency;
									break;
								case 3:
									rootLogger.Level = log4net.Core.Level.Fatal;
									break;
								case 4:
									rootLogger.Level = log4net.Core.Level.Alert;
									break;
								case 5:
									rootLogger.Level = log4net.Core.Level.Critical;
									break;
								case 6:
									rootLogger.Level = log4net.Core.Level.Severe;
									break;
								case 7:
									rootLogger.Level = log4net.Core.Level.Error;
									break;
								case 8:
									rootLogger.Level = log4net.Core.Level.Warn;
									break;
								case 9:
									rootLogger.Level = log4net.Core.Level.Notice;
									break;
								case 10:
									rootLogger.Level = log4net.Core.Level.Debug;
									break;
								case 11:
									rootLogger.Level = log4net.Core.Level.Fine;
									break;
								case 12:
									rootLogger.Level = log4net.Core.Level.Trace;
									break;
								case 13:
									rootLogger.Level = log4net.Core.Level.Finer;
									break;
								case 14:
									rootLogger.Level = log4net.Core.Level.Verbose;
									break;
								case 15:
									rootLogger.Level = log4net.Core.Level.Finest;
									break;
								case 16:
									rootLogger.Level = log4net.Core.Level.All;
									break;
								default:
									rootLogger.Level = log4net.Core.Level.Off;
									break;
						}
					}

					// Configure the rolling appender
					log4net.Appender.RollingFileAppender appender = 
						new log4net.Appender.RollingFileAppender ();
					string tmp = Path.GetTempPath ();
					// Rolls by size: when the file reaches 64 KB it becomes a backup, and up to 4
					// backups are kept, so at most about 320 KB of logs exist.
					appender.MaxSizeRollBackups = 4;
					appender.MaximumFileSize = "64KB";
					// The log path is the temp folder, then the log4net folder name from
					// DeviceConstants, then logFile.
					appender.File = Path.Combine (Path.Combine (tmp, DeviceConstants.MELSATIA_LOG4NET_FOLDER), logFile);
					appender.AppendToFile = true;
					appender.RollingStyle = log4net.Appender.RollingFileAppender.RollingMode.Size;
					appender.StaticLogFileName = true;
					// MinimalLock opens and closes the file around each write instead of holding
					// it open.
					appender.LockingModel = new log4net.Appender.FileAppender.MinimalLock ();
					appender.Layout = new log4net.Layout.PatternLayout ("%date [%thread] %-5level %logger - %message%newline");
					// ActivateOptions must run after all properties are set and before the
					// appender is attached to the root logger.
					appender.ActivateOptions();
					rootLogger.AddAppender(appender);
					rootLogger.Repository.Configured = true;
					// Set last, so a failure anywhere above leaves it false and a later call tries
					// again; the empty catch means callers never see the error.
					logInitDone = true;
				}
				catch {}
			}
		}
		// LogLevel lookup table
		private static Hashtable levelLookup = null;

        public static bool IsFileUrl(string url) {
            return (url.Trim().ToLower().StartsWith("file:///"));
        }

		// Upgrade 3x id to 4x id if the site has been moved between packs
		public static string UpgradeSubId (string id, 
										   ref bool idChanged) {
			// The flag is reset first, so it is false on every early return.
			idChanged = false;
			// A null or blank id comes back unchanged.
			if (id == null || id.Trim () == string.Empty)
				return id;
			// Site ids are never upgraded; only pack ids go through the NewPackIdInfo mapping, and
			// idChanged becomes true only when the mapped id differs.
			if (IsSiteId (id) == false) {
				// pack id 
				string upgradeId = NewPackIdInfo.Instance.GetNewPackId (id);
				if (id != upgradeId) {
					id = upgradeId;
					idChanged = true;
				}
			}
			return id;
		}

		public static bool IsSiteId (string subId)
		{
			// Leading spaces are ignored; ids from GenerateSiteId start with "-1^", and "-1:" is
			// accepted as a second site form.
			return subId != null && (subId.Trim ().StartsWith ("-1^") || subId.Trim ().StartsWith ("-1:"));
		}

		/// <summary>
		/// new Uri throws for a relative or malformed address, so url must be absolute; the hash
		/// may be negative, giving ids such as "-1^-123^-1", which IsSiteId still recognizes.
		/// </summary>
		public static string GenerateSiteId (string url)
		{
			// Builds "-1^<hash>^-1" from the string hash of the address's scheme, host, port, path and
			// query, lower-cased, without fragment or user info (Mono's Uri.GetHashCode takes only
			// about 2,047 values).
			return string.Join("^", new string[3]{ AllSitesId, new Uri(url).GetComponents(UriComponents.HttpRequestUrl, UriFormat.SafeUnescaped).ToLowerInvariant().GetHashCode().ToString(), AllSitesId});
		}

		#endregion CPABC functions
		
		#region File checks

		public static string GetFileExtension (string url)
		{
			string clean_url = url;
			// Everything from the last '?' on is dropped; a '#' fragment is kept.
			int index = url.LastIndexOf ('?');
			if (index != -1) {
				// Strip off the question mark
				clean_url = url.Substring (0, index);
			}
			// Check to see if the extension belongs to the file name and not
			// a directory
			int slash_index = clean_url.LastIndexOf ('/');
			int suffix_index = clean_url.LastIndexOf ('.');
			if (suffix_index == -1 || slash_index > suffix_index)
				return string.Empty;
			string ext = clean_url.Substring (suffix_index + 1).ToUpper ();
			return ext;
		}

        public static string GetFileNameFromUrl(string url) {
            int lastSlash = url.LastIndexOf('/');
            if (lastSlash == -1){
                return (url.IndexOf("://") == -1) ? url : string.Empty;
            } 
            string fileName = url.Substring(lastSlash+1).ToUpper();
            string[] splitFileName = fileName.Split('?');
            if(splitFileName.Length > 1)
                fileName = splitFileName[0];
            return fileName;
        }

        public static bool ContentTypeValid(int currentDepth, string contentType, string fileType) {
			// A null content type is never valid, even at depth 0.
			if (contentType == null) {
				return false;
			}
			// At depth 0, any non-null content type is accepted.
			if (currentDepth == 0) {
                return true;
            }
			// fileType must be a decimal number, or this throws FormatException out of the method;
			// a null fileType reads as 0.
			int type = System.Convert.ToInt32(fileType);
			bool isValid = false;
			if (type != 0) {
				int val = 0;
				// The weights 1, 10 and 100 are tested against type with a bitwise AND. Example:
				// type 101 with a document MIME type gives 101 & 1 = 1, valid; type 10 with an
				// "other" MIME type gives 10 & 100 = 0, not valid by this test.
				if (IsDocMimeType (contentType))
					val = 1;
				else if (IsAudioVideoMimeType (contentType))
					val = 10;
				else if (IsOtherMimeType (contentType))
					val = 100;
				if ((type & val) != 0) {
					isValid = true;
				}
			}
			if (isValid)
				return isValid;
			contentType = contentType.ToLower ();
			// Fallback for text, image and script types: "ext", "mage" or "avascript" must appear
			// after position 0, as in "text/html", "image/png" and "application/javascript".
			isValid = contentType.IndexOf ("ext") > 0 || contentType.IndexOf ("mage") > 0 || contentType.IndexOf ("avascript") > 0;
			return isValid;
        }

        /// <summary>
        /// IsDoc, IsAudioVideo, IsAnyOther and UrlNotSupported all take the upper-case extension
        /// and look it up; a URL without an extension never matches, since no list holds an empty
        /// entry.
        /// </summary>
        public static bool IsDoc(string url) {
            string urlExtension = GetFileExtension(url);
            if (SearchExt(urlExtension, Documents))
                return true;
            return false;
        }

		/// <summary>
		/// The MIME checks compare the whole content type exactly, case included.
		/// </summary>
		public static bool IsDocMimeType (string mimetype)
		{
			return SearchExt (mimetype, DocumentsMimeType);
		}

		public static bool IsAudioVideoMimeType (string mimetype)
		{
			return SearchExt (mimetype, AudioVideoMimeType);
		}

		public static bool IsOtherMimeType (string mimetype)
		{
			return SearchExt (mimetype, OtherMimeType);
		}

        public static bool IsAudioVideo(string url) {
            string urlExtension = GetFileExtension(url);
            if (SearchExt(urlExtension, AudioVideo))
                return true;
            return false;
        }

		public static bool IsAnyOther (string url) {
			string urlExtension = GetFileExtension(url);
			if (SearchExt (urlExtension, AnyOther))
				return true;
			return false;
		}

		public static bool UrlNotSupported (string url) {
			string urlExtension = GetFileExtension (url);
			if (SearchExt (urlExtension, NotSupported))
				return true;
			return false;
		}

        /// <summary>
        /// Ordinal equality over a linear scan; a null str matches nothing.
        /// </summary>
        public static bool SearchExt(string str, string[] strArray) {
            for (int i = 0; i < strArray.Length; ++i) {
                if (strArray[i] == str)
                    return true;
            }
            return false;
        }

		#endregion File checks
		
		#region Extract content from HTML

		public static string ExtractDoctypeTagFromHTML(string strSource) {
			// Regex to search for the doctype declaration
			string strRegex = @"<!doctype.*?>";
			// Singleline lets the lazy ".*?" cross line breaks, so the match stops at the first
			// '>' after "<!doctype" even on a later line; it keeps the document's original case.
			RegexOptions options = RegexOptions.Singleline | RegexOptions.IgnoreCase;
			Match match = Regex.Match(strSource, strRegex, options);
			if (match.Success) {
				return match.Value;
			} else {
				return "";
			}
		}

		#endregion Extract content from HTML

		#region Asian language tokenizer
		// To search for isCJKPunctations Character using CharUnicode
		public static bool isCJKPunctations (char ch) {
			int unicodeCharCategory = 0;
			unicodeCharCategory = (int) Char.GetUnicodeCategory (Char.ToLower (ch));
			// In UnicodeCategory, values 18 to 24 are the seven punctuation categories, from
			// connector punctuation to other punctuation; symbols, spaces and letters fall outside
			// the range, and the test applies to any script, not only CJK.
			if (unicodeCharCategory >= 18 && unicodeCharCategory <= 24) {
				return true;
			} else {
				return false;
			}
		}

		public static string [] GetCJKTokens (string text) {
			string [] strTokens = null;

			// If CJK, strip punctuation and split on spaces.
			if (isCJK (text)) {
				char [] strCharacters = text.ToCharArray ();
				StringBuilder cjkTokens = new StringBuilder ();

				for (int i = 0; i < strCharacters.Length; i++) {
					// Punctuation is dropped, not replaced, so words joined only by punctuation
					// merge into one token. Example: when isCJK accepts "東京、大阪 京都", the tokens are
					// "東京大阪" and "京都".
					if (isCJKPunctations (strCharacters[i]) == false) {
						cjkTokens.Append (strCharacters[i]);
					}
				}

				// Splits on single spaces, so runs of spaces give empty tokens.
				strTokens = cjkTokens.ToString ().Split (' ');
				return strTokens;
			}

			// Text that isCJK rejects is returned whole as one token.
			strTokens = new string[1];
			strTokens[0] = text;
			return strTokens;
		}

		public static string RemoveCJKPunctuations (string text) {
			if (isCJK (text)) {
				char [] strCharacters = text.ToCharArray ();
				StringBuilder cjkTokens = new StringBuilder ();

				for (int i = 0; i < strCharacters.Length; i++) {
					// Unlike GetCJKTokens, this replaces punctuation and the CR, LF, tab and form
					// feed chars with a space, so the length stays the same: "a,b\nc" becomes "a b
					// c".
					if (isCJKPunctations (strCharacters[i]) == false && strCharacters[i] != '\r' &&
						strCharacters[i] != '\n' && strCharacters[i] != '\t' && strCharacters[i] != '\u000c') {
						cjkTokens.Append (strCharacters[i]);
					}
					else {
						cjkTokens.Append (' ');
					}
				}

				return cjkTokens.ToString ();
			}

			// Text that isCJK rejects comes back unchanged, line breaks included.
			return text;
		}
		#endregion Asian language tokenizer
		
		#region Asian Language Resource Bundles

		public static string GetDefualtLanguageEncoding (string LanguageCultureInfo) {
			// Culture names are matched exactly and with case; "ja-jp" or any Korean culture falls
			// through to windows-1252.
			switch (LanguageCultureInfo) {
				case JAPANESE_CULTUREINFO:
					return SHIFT_JIS_ENCODING;
				case CHINESE_TRADITIONAL_CULTUREINFO:
					return BIG_5_HKSCS_ENCODING;
				case CHINESE_SIMPLIFIED_CULTUREINFO:
					return GB2312_ENCODING;
				default:
					return WINDOWS_1252_ENCODING;
			}
		}

		public static string GetLanguageResources (string languageCulture) {
			// The path is program files, then the CALRONIX folder, then LanguageResources, then
			// the culture name; it is built this way for any culture, whatever the variable name
			// says.
			string ja_Jp_resources = Path.Combine (Path.Combine (Path.Combine (GetProgramFilesPathOnDevice (),
																	DeviceConstants.CALRONIX),
																	LANUGUAGE_RESOURCES),
																	languageCulture);
			// An empty string tells the caller that no resources exist for that culture.
			if (Directory.Exists (ja_Jp_resources)) {
				return ja_Jp_resources;
			}

			return String.Empty;
		}
		#endregion Asian Language Resource bundles
		
		#region Folder Path functions

    	/// <summary>
    	/// Returns the localized path of the "Program Files" folder.
    	/// On Smartphones there is a bug where Environment.GetFolderPath
    	/// always returns the default value of the Enum, in order to get
    	/// around this you must use the API call SHGetSpecialFolderPath()
    	/// </summary>
    	public static string GetProgramFilesPathOnDevice() {
    		return GetFolderPathOnDevice(EnvironmentEx.SpecialFolder.ProgramFiles, DefaultProgramFiles);
    	}

    	/// <summary>
    	/// Returns the localized path of the a special folder
    	/// On Smartphones there is a bug where Environment.GetFolderPath
    	/// always returns the default value of the Enum, in order to get
    	/// around this you must use the API call SHGetSpecialFolderPath()
    	/// </summary>
    	public static string GetFolderPathOnDevice(EnvironmentEx.SpecialFolder folder, string defaultPath) {
            string path;
            bool apiCallSucceeded = false;
        	try {
            	// The managed lookup comes first; an exception or a blank result moves on to the
            	// native call.
            	path = EnvironmentEx.GetFolderPath(folder);
        	} catch{
        		path = String.Empty;
        	}
            if (path == null || path.Trim() == String.Empty) {
                try {
					// A buffer of 512 spaces for the native call to write the path into; if the
					// call writes nothing, the buffer stays blank and the default path is used.
					path = new string(' ', 512);
                    apiCallSucceeded = SHGetSpecialFolderPath(0, path, (int)folder, false);
                }
                catch {}
                if (!apiCallSucceeded || path == null || path.Trim() == String.Empty) {
                    // Assume standard ProgramFiles location.
                    path = defaultPath;
                }
            }

            // Terminate string at first occurence of NULL.
            int nullPos = path.IndexOf('\0');
            // The native call ends the path with a NUL, so everything from the first NUL on, the
            // unused rest of the buffer, is cut off.
            if (nullPos > -1) {
                path = path.Substring(0, nullPos);
            }

            return path;
        }

        /// <summary>
        /// SetLastError lets a caller read the Win32 error code after a failed call.
        /// </summary>
        [DllImport("coredll.dll", EntryPoint = "SHGetSpecialFolderPath", SetLastError = true)]
        private static extern bool SHGetSpecialFolderPath(int hwndOwner, 
				string lpszPath, int nFolder, bool fCreate);
    	#endregion Folder Path functions

		#region Platform Type

		/// <summary>
		/// To determine if Windows CE environment is SmartPhone or PocketPC
		/// </summary>
		/// <returns>The enum DevicePlatform.Smartphone or DevicePlatform.PocketPC</returns>
		public static DevicePlatform GetPlatformType() {
		    // PocketPC is also the answer for unknown names and for failures, and each of those
		    // cases is logged.
		    DevicePlatform returnValue = DevicePlatform.PocketPC;

			try {
			    // Platform names are matched exactly, with case.
			    switch (EnvironmentEx.PlatformName) {
			        case "PocketPC":
			            returnValue = DevicePlatform.PocketPC;
			            break;
			        case "SmartPhone":
			            returnValue = DevicePlatform.SmartPhone;
			            break;
			        default:
			            LOG.Error("Platform not supported. Returning PocketPC");
			            break;
			    }
			}
			catch (Exception e) {
			    LOG.Error("Unable to determine device platform. Assuming PocketPC", e);
			}

            return returnValue;
        }
        #endregion Platform Type

        #region Site & pack wants

		public static bool ContainsElement (string [] listitems, string element) {
			bool isElementInList = false;
			if (listitems != null && element != null) {
				// Both sides are trimmed; the scan goes on after a match, but the result is the
				// same. A null list or element gives false, while a null entry inside the list
				// throws.
				foreach (string packid in listitems) {
					if (packid.Trim ().Equals (element.Trim()))
						isElementInList = true;
				}
			}
			return isElementInList;
		}

        public static SearcherIdType GetIdType(string id) {
			// The tests run in order: blank gives All, an exact "-1" gives AllSites, an exact "0"
			// gives AllPacks, a site prefix gives Site, and anything else gives Pack. Example:
			// "-1^123^-1" is Site and "42" is Pack.
			SearcherIdType returnValue = SearcherIdType.Pack;
            if (id == null || id.Trim() == String.Empty) {
                returnValue = SearcherIdType.All;
			} else if (id == AllSitesId) {
                returnValue = SearcherIdType.AllSites;
			} else if (id == AllPacksId) {
                returnValue = SearcherIdType.AllPacks;
            } else if (IsSiteId(id)) {
                returnValue = SearcherIdType.Site;
            }
            return returnValue;
        }
        #endregion Site & pack wants

		public static string GetNoCacheHeader () {
			// The concatenation gives "no-cache, no-store,must-revalidate, max-age=-1", with not
			// every comma followed by a space. Each header ends with CRLF but no blank line is
			// added, so the caller must end the header block. "Expires: -1" is not a valid date,
			// and HTTP treats such a value as already expired.
			string headerText = "cache-control: no-cache, " +
								"no-store," +
								"must-revalidate," +
								" max-age=-1\r\n" +
								"Pragma: no-cache, no-store\r\n" +
								"Expires: -1\r\n";

			return headerText;
		}
	}
}
