/*
 * Provides static entry points for starting a torrent download and for building a .torrent file.
 * All Download overloads end in the one that checks the destination, supplies default Parameters
 * and returns a new TorrentInfo. SaveTorrent fetches a torrent over the web, first with the URL's
 * extension swapped to "wtorr", then to "torrent" if that attempt fails. The full MakeTorrent
 * overload collects the files and reads them as one continuous byte range through MultiStorage. It
 * stores a 20-byte hash for each piece, bencodes the resulting dictionary and writes it to the
 * target path.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Text;

using BitTorrent;
namespace BitTorrent
{
	public sealed class Torrent
	{
		/// <summary>
		/// Piece length is 2 raised to this exponent, so 18 gives 262144-byte pieces.
		/// </summary>
		private const int DEFAULTPIECEEXP = 18;

		/// <summary>
		/// Everything here is static, and a private constructor keeps instances from being created.
		/// </summary>
		private Torrent ()
		{
		}

		public static TorrentInfo Download (string path, string destination)
		{
			return Download (path, destination, null);
		}
		
		public static TorrentFile SaveTorrent (string torrentUrl, string destination, System.Net.WebProxy proxy)
		{
			string fileName = String.Empty;
			// GetTorrentFile returns String.Empty on any failure, and that empty result is what
			// triggers the second attempt with the "torrent" extension.
			fileName = GetTorrentFile (false, torrentUrl, destination, proxy);

			if (fileName == String.Empty)
				fileName = GetTorrentFile (true, torrentUrl, destination, proxy);

			return new TorrentFile (fileName);
		}

		private static string GetTorrentFile (bool fallback, string torrentUrl, string destination, System.Net.WebProxy proxy)
		{
			if (!fallback)
				torrentUrl = AdjustTorrentUrl (torrentUrl, "wtorr");
			else
				torrentUrl = AdjustTorrentUrl (torrentUrl, "torrent");

			byte[] buffer;
			FileStream fsOut = null;
			WebResponse res = null;
			// The saved name is the last URL segment with its extension forced to "torrent", so
			// ".../movie.wtorr" is saved as "movie.torrent" under destination.
			string fileName = torrentUrl.Substring (torrentUrl.LastIndexOf ('/') + 1);
			if (fileName.Substring (fileName.LastIndexOf ('.') + 1) != "torrent")
				fileName = fileName.Substring (0, fileName.LastIndexOf ('.') + 1) + "torrent";

			string filePath = Path.Combine (destination, fileName);
			try{
				WebRequest wrq = WebRequest.Create (torrentUrl);
				wrq.Proxy = proxy;
				res = wrq.GetResponse ();
				Stream strmTor = res.GetResponseStream ();
				fsOut = new FileStream (filePath, FileMode.Create);
				buffer = new byte[81920];
				long lTotalRead = 0;
				int iBytesRead = 0;
	  
				while ((iBytesRead = strmTor.Read (buffer, 0, buffer.Length)) > 0) {
				  fsOut.Write (buffer, 0, iBytesRead);
				  lTotalRead += iBytesRead;
				}

				// ContentLength is negative when the server sends no length, so the completeness
				// check only runs when a length was reported.
				if (res.ContentLength >= 0 && lTotalRead != res.ContentLength)
					throw new IOException ("The torrent file was not received completely.");

				res.Close();
				fsOut.Close ();
			}
			catch (Exception) {
				// Any failure, including the incomplete-transfer exception above, is reported to
				// the caller only as an empty path.
				filePath = String.Empty;
			}
			finally{
				// The finally block closes the response and file stream on the error path as well.
				if (res != null)
					res.Close ();
				if (fsOut != null)
					fsOut.Close();
			}
			return filePath;
		}

		private static string AdjustTorrentUrl (string url, string extnToReplace)
		{
			// The extension is compared trimmed and lowercased, so "a.TORRENT" counts as already
			// ending in "torrent" and is left unchanged.
			string extn = url.Substring (url.LastIndexOf (".") + 1).Trim().ToLower ();
			if (extn != extnToReplace){
				url = url.Substring (0, url.LastIndexOf (".") + 1);
				url += extnToReplace;
			}
			return url;
		}

		public static TorrentInfo Download (string path, string destination, Parameters parameters)
		{
			return (Download (new TorrentFile (path), destination, parameters));
		}

		public static TorrentInfo Download (Uri uri, string destination)
		{
			return Download (uri, destination, null);
		}

		public static TorrentInfo Download (Uri uri, string destination, Parameters parameters)
		{
			// A proxy is passed to TorrentFile only when parameters are supplied.
			return Download (new TorrentFile (uri, parameters != null ? parameters.proxy : null), destination, parameters);
		}

		public static TorrentInfo Download (TorrentFile file, string destination)
		{
			return Download (file, destination, null);
		}

		public static TorrentInfo Download (TorrentFile file, string destination, Parameters parameters)
		{
			return Download (file, destination, parameters, null, false);
		}

		public static TorrentInfo Download (TorrentFile file, string destination, Parameters parameters, 
						    string [] rooSeedUrls, bool dontUseP2P)
		{
			if (destination == null || destination.Length == 0)
				throw new ArgumentNullException ("destination", "desination cannot be null or zero length.");

			if (!Directory.Exists (destination))
				throw new ArgumentException ("The path specified by destination does not exist.", "destination");

			if (parameters == null)
				parameters = new Parameters ();

			// Every Download overload arrives here, so destination is checked for existence
			// exactly once before the TorrentInfo is built.
			return (new TorrentInfo (file, destination, parameters, rooSeedUrls, dontUseP2P));
		}

		public static void MakeTorrent (string path, string trackerurl, TorrentProgress progress)
		{
			MakeTorrent (path, trackerurl, progress, null, null, DEFAULTPIECEEXP);
		}

		public static void MakeTorrent (string path, string trackerurl, TorrentProgress progress, string[] rooseedurls)
		{
			MakeTorrent (path, trackerurl, progress, null, null, DEFAULTPIECEEXP, null, rooseedurls);
		}
		
		public static void MakeTorrent (string path, string trackerurl, TorrentProgress progress, string comment)
		{
			MakeTorrent (path, trackerurl, progress, comment, null, DEFAULTPIECEEXP);
		}

		public static void MakeTorrent (string path, string trackerurl, TorrentProgress progress, string comment, string target)
		{
			MakeTorrent (path, trackerurl, progress, comment, target, DEFAULTPIECEEXP);
		}

		public static void MakeTorrent (string path, string trackerurl, TorrentProgress progress,
						string comment, string target, int piece_len_exp)
		{
			MakeTorrent (path, trackerurl, progress, comment, target, piece_len_exp, null, null);
		}

		public static void MakeTorrent (string path, string trackerurl, TorrentProgress progress,
						string comment, string target, int piece_len_exp, Encoding encoding, 
						string[] rooseedurls)
		{
			
			if (path == null || path.Length == 0)
				throw new ArgumentException ("path cannot be null or an empty string", "path");

			bool is_single_file = File.Exists (path);
			if (!is_single_file) {
				if (!Directory.Exists (path))
					throw new ArgumentException ("path must be a valid file or directory", "path");

				path = Path.GetFullPath (path);
				// A directory path gets a trailing separator, which BuildSubFiles relies on to cut
				// exact relative paths and GetDirectoryName relies on to find the last segment.
				path = AppendSlashToPathIfNeeded (path);
			}

			if (trackerurl == null || trackerurl.Length == 0)
				throw new ArgumentException ("trackerurl cannot be null or an empty string", "trackerurl");

			int piece_length = (int) Math.Pow (2, piece_len_exp);

			if (target == null) {
				// By default a file "a.bin" produces "a.bin.torrent", and a directory "/d/music/"
				// produces "/d/music.torrent" beside it.
				if (is_single_file)
					target = path + ".torrent";
				else
					target = Path.GetDirectoryName (path) + ".torrent";
			}
			
			Hashtable dict = new Hashtable ();
			dict.Add ("created by", "BitTorrent.Net 0.5.0.0");
			dict.Add ("announce", trackerurl);
			// The creation date is stored in whole seconds, as returned by SecondsFromEpoch.
			dict.Add ("creation date", SecondsFromEpoch ());

			if (rooseedurls != null) {
				Hashtable rooSeedDict = new Hashtable ();
				// Root seed URLs are stored in a dictionary keyed by their index as a string: "0",
				// "1" and so on.
				for (int i = 0; i < rooseedurls.Length; i++)
					rooSeedDict.Add (Convert.ToString (i), rooseedurls [i]);
				dict.Add ("rooseed", rooSeedDict);
			}

			Hashtable info = new Hashtable ();
			info.Add ("piece length", piece_length);
			BitFile[] bitfiles;
			if (!is_single_file) {
				info.Add ("name", GetDirectoryName (path));

				bitfiles = BuildSubFiles (path);
				ArrayList files = new ArrayList ();
				for (int i = 0; i < bitfiles.Length; i++) {
					Hashtable file = new Hashtable ();
					file.Add ("length", bitfiles[i].Length);
					// Each relative path is stored as a list of its components, so "sub/a.txt"
					// becomes ["sub", "a.txt"].
					string[] str_arr = bitfiles[i].File.Split (new char[] {Path.DirectorySeparatorChar});
					file.Add ("path", new ArrayList (str_arr));
					files.Add (file);
				}
				info.Add ("files", files);
			} else {
				FileInfo fi = new FileInfo (path);
				info.Add ("name", fi.Name);
				info.Add ("length", fi.Length);
				bitfiles = new BitFile[] {new BitFile (fi.Name,
									 (int) fi.Length)};
				// For a single file, path becomes its parent directory so that MultiStorage can
				// find the file by fi.Name.
				path = Path.GetDirectoryName (path);
			}

			MultiStorage ms = new MultiStorage (new BitFileCollection (bitfiles), path);
			long total_length = ms.TotalLength;
			// Rounds up, so 600000 bytes at 262144 per piece gives 3 pieces.
			int num_pieces = GetNumPieces (total_length, piece_length);

			byte[] pieces = new byte[20 * num_pieces];
			long offset = 0;
			for (int i = 0; i < num_pieces; i++) {
				
				int read = piece_length;
				// Only the final piece is shorter: with 600000 bytes, i = 2 reads 600000 - 524288
				// = 75856 bytes.
				if (i == num_pieces - 1)
					read = (int) (total_length - ((long) i * (long) piece_length));

				byte[] arr = new byte[read];
				// The offset runs across file boundaries, so a piece may span the end of one file
				// and the start of the next, in bitfiles order.
				ms.Read (arr, offset, 0, read);

				Hash hash = new Hash (arr);

				// Each piece's hash occupies its own 20-byte slot at index i * 20 in pieces.
				Buffer.BlockCopy ((byte[]) hash, 0, pieces, i * 20, 20);
				offset += piece_length;
			}

			info.Add ("pieces", pieces);
			BTFormats.check_info (info);
			dict.Add ("info", info);

			if (comment != null && comment.Length > 0)
				dict.Add ("comment", comment);

			// The pieces buffer is reused here to hold the whole bencoded torrent that gets
			// written out.
			pieces = BEncode.Encode (dict);

			FileStream fs = new FileStream (target, FileMode.Create,
							FileAccess.Write, FileShare.None);
			fs.Write (pieces, 0, pieces.Length);
			fs.Close ();
		}

		private static int GetNumPieces (long totalLength, long pieceLength)
		{
			// A total length of zero gives zero pieces.
			return ((int) Math.Ceiling ((double) totalLength / (double) pieceLength));
		}

		private static BitFile[] BuildSubFiles (string directory)
		{
			ArrayList result = new ArrayList ();
			ArrayList dirs = new ArrayList ();
			dirs.Add (new DirectoryInfo (directory));

			// Subdirectories are pushed to the front of the list in GetDirectories order, which
			// walks the tree depth-first with each directory's files before its subdirectories;
			// piece hashes depend on this order.
			while (dirs.Count > 0) {
				DirectoryInfo curDir = (DirectoryInfo) dirs [0];
				dirs.RemoveAt (0);

				foreach (FileInfo fi in curDir.GetFiles ()) {
					// Because directory ends with a separator, stripping its length leaves a
					// relative path such as "sub/a.txt".
					string file = fi.FullName.Substring (directory.Length);
					BitFile bf = new BitFile (file, (int) fi.Length);
					result.Add (bf);
				}

				DirectoryInfo[] subdirs = curDir.GetDirectories ();
				for (int i = 0; i < subdirs.Length; i++)
					dirs.Insert (i, subdirs[i]);
			}

			return (BitFile[]) result.ToArray (typeof (BitFile));
		}

		private static string GetDirectoryName (string path)
		{
			path = AppendSlashToPathIfNeeded (path);
			// The search starts before the trailing separator: for "/d/music/", index is 2, and
			// the substring of length 9 - 2 - 2 = 5 from position 3 gives "music".
			int index = path.LastIndexOf (Path.DirectorySeparatorChar, path.Length - 2);
			return path.Substring (index + 1, path.Length - index - 2); 
		}
		
		private static string AppendSlashToPathIfNeeded(string path)
		{
			if (path == null)
				return null;
			
			int len = path.Length;
			// Only append if path isn't empty
			if (len > 0 && path[len-1] != Path.DirectorySeparatorChar)
				path = path + Path.DirectorySeparatorChar;

			return path;
		}

		private static int SecondsFromEpoch ()
		{
			DateTime start = new DateTime (1970, 1, 1, 0, 0, 0);
			TimeSpan span = DateTime.Now.Subtract (start);
			// Since DateTime.Now is local time, the count of seconds is measured on the local
			// clock.
			return (int) span.TotalSeconds;
		}
	}
}
