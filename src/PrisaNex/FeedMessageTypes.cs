namespace PrisaNex
{
    /// <summary>
    /// Message types sent by the feed server.
    /// </summary>
    public enum MsgToFeedType
    {
        Auth,
        Quotes,
        QuotesList,
        InvalidLogin,
        ConnectionsLimitReached
    }

    /// <summary>
    /// Message types the receiver answers with.
    /// </summary>
    public enum MsgFromFeedType
    {
        Nothing,
        Auth,
        Logs
    }
}
