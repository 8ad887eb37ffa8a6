/*
 * Connection states, and the callbacks a receiver implements to get quotes, state changes, a quote
 * stop and the symbol list.
 */
using LMaxFeeder;
using LMaxFeeder.Models;
using System.Collections.Generic;

namespace PrisaNex
{
    public enum DorvevikReceiverState
    {
        Disconnected,
        Connecting,
        Connected,
        Reconnecting
    }

    public interface IDorvevikEventReceiver
    {
        void QuoteReceived(int instrumentId, decimal bid, decimal ask);

        void StateChanged(DorvevikReceiverState state);

        void QuoteStop();

        void QuotesList(List<SymbolModel> symbols);
    }
}
