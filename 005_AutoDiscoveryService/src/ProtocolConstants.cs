/*
 * Holds the request text and reply key strings shared by client and daemon.
 */
namespace AutoDiscoveryService {
public class ProtocolConstants{
    public static string[] Request = {"Wherearoo?\r\n"};
    public static string[] Reply = {"port: ", "salt: ", "clientid: "};
    public static string EndOfLine = "\r\n";
}
}
