namespace Shared.Base.Stream.Interfaces;

/// <summary>
/// Opens a text message channel to the gateway of a site.
/// </summary>
public interface ITextMessageCommunicationFactory
{
    ITextMessageCommunication Create(string siteId);
}
