/*
 * Reads the action code at the front of a desktop request, hands the rest of the buffer to the
 * matching handler, and encodes that handler's string reply as UTF-8. The log file is the one
 * exception: it goes back as raw bytes. A handler that throws is logged, and the caller then gets
 * the same code-only reply as for an unknown code.
 */
using System;
using System.Text;
using WrapperServices;
using log4net;

namespace QuaraNix
{
	/// <summary>
	/// Gives each desktop request (its first line an ApiList.DeviceInfo code, the arguments after
	/// it) to the handler that answers it and returns the reply, which starts with the same code. A
	/// request no handler takes is answered with its code alone, so the desktop always gets one
	/// reply.
	/// </summary>
	public class DesktopRequests
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(DesktopRequests));

		public byte[] Answer(byte[] buffer, int bytesRead)
		{
			int start = 0, length = 0;
			string temp = string.Empty;
			// start and length are passed by reference, and start is what each handler then gets
			// to read its own arguments from.
			int action = OwnMarshaller.getInt32(buffer, bytesRead, ref start, ref length, ref temp);
			string reply;
			try
			{
				switch ((ApiList.DeviceInfo)action)
				{
					case ApiList.DeviceInfo.GetCardInfo:
						reply = new CardInfo().ProcessRequest(buffer, bytesRead, string.Empty, start);
						break;
					case ApiList.DeviceInfo.GetAllStorageCards:
						reply = new CardInfo().getAllCards();
						break;
					case ApiList.DeviceInfo.getSubscriptions:
						reply = new CardInfo().getSubscriptions(buffer, bytesRead, start);
						break;
					case ApiList.DeviceInfo.getSubscriptionSize:
						reply = new PackageSize().getSubscriptionSize(buffer, bytesRead, start);
						break;
					case ApiList.DeviceInfo.AddSubscription:
						reply = new MiscCommands().addSubscripion(buffer, bytesRead, start);
						break;
					case ApiList.DeviceInfo.RemoveSubscription:
						reply = new MiscCommands().removeSubscription(buffer, bytesRead, start);
						break;
					case ApiList.DeviceInfo.SyncSubscription:
						reply = new MiscCommands().syncSubscription(buffer, bytesRead, start);
						break;
					case ApiList.DeviceInfo.isNewerVersion:
						reply = new MiscCommands().getVersion(buffer, bytesRead, start);
						break;
					case ApiList.DeviceInfo.getLogFile:
						int replyLength;
						// getLogFile hands back a buffer plus replyLength, and only the first
						// replyLength bytes are sent. This reply returns straight away and skips
						// the UTF-8 encoding at the end.
						byte[] log = new MiscCommands().getLogFile(buffer, bytesRead, start, out replyLength);
						byte[] sent = new byte[replyLength];
						Buffer.BlockCopy(log, 0, sent, 0, replyLength);
						return sent;
					case ApiList.DeviceInfo.deleteLogFile:
						reply = new MiscCommands().deleteLogFile(buffer, bytesRead, start);
						break;
					case ApiList.DeviceInfo.MelsatiaStop:
						reply = new MelsatiaStop().ProcessRequest(buffer, bytesRead, start);
						break;
					case ApiList.DeviceInfo.ShortcutHelper:
						reply = new ShortcutHelper().ProcessRequest();
						break;
					case ApiList.DeviceInfo.platformDetection:
						reply = PlatformDetection.ProcessRequest();
						break;
					default:
						// An unknown code is echoed with the delimiter, for example 99 gives "99"
						// plus the delimiter, so the desktop still gets a reply.
						reply = action + OwnMarshaller.DELIMITER;
						break;
				}
			}
			catch (Exception e)
			{
				// Any handler exception lands here and gets the same code-only reply as an unknown
				// action.
				LOG.Error("Error answering desktop request " + action, e);
				reply = action + OwnMarshaller.DELIMITER;
			}
			// Every string reply, including fallbacks, leaves as UTF-8 bytes.
			return Encoding.UTF8.GetBytes(reply);
		}
	}
}
