/*
 * Declares the contract of the central message router and the set of message kinds it routes by.
 * ServiceController implements the interface, and its routing keys are built from the name of a
 * MessageType member.
 */
using MelsaTia.Configurations;
using log4net;
using MelsaTia.Services;

namespace SylaRio
{
    public interface IServiceController
    {
        bool Register(IService service, string serviceId);

        bool Unregister(string serviceId);

        IService GetService(string serviceId);

        IMessageService GetMessageService(string serviceId);

        bool Subscribe(IMessageService subscriber, IMessage message);

        bool Subscribe(IMessageService subscriber, IMessage[] messages);

        bool Subscribe(IMessageService subscriber, IMessageService publisher);

       

        bool Send(IMessage message);
    }

    /// <summary>
    /// The member name, not its number, goes into subscription keys, so renaming a member changes
    /// which subscriptions match.
    /// </summary>
    public enum MessageType
    {
        QueryMsg,
        RewriteMsg,
        PageMsg,
        EditorPickMsg,
        TopicMsg,
        TopicResultMsg,
        TabClickedMsg,
        MelsatiaStartMsg,
        MelsatiaStopMsg,
        PackUpdateMsg,
        SiteUpdateMsg,
        PackageUpdateMsg,

        UpdateSettingsMsg,
        DeviceStatusMsg,
        SyncMsg,
        MySiteClickMsg,
        InternalClickThroughMsg,
        PackClickedMsg,
        TopicClickedMsg,
        SubsDeleteMsg

        


    }
}
