/*
 * Checks two rules of the static TelemetryEventBroker events: a throwing subscriber does not stop
 * later ones, and a handler added twice and removed once stays subscribed once. Each test removes
 * its handlers afterwards so that other tests in the collection do not receive them.
 */
using PaceMateApp.Models;
using Xunit;

namespace PaceMateApp.Tests;

[Collection("Gemeinsamer Zustand")]
public class TelemetryEventBrokerTests
{
    [Fact]
    public void EinWerfenderAbonnentHaeltDieUebrigenNichtAuf()
    {
        int erhalten = 0;
        Action<SessionInfoMessage> wirft = _ => throw new InvalidOperationException("kaputt");
        Action<SessionInfoMessage> zaehlt = _ => erhalten++;
        // The throwing handler is added first, so zaehlt only counts if the broker goes on past
        // the exception.
        TelemetryEventBroker.SessionInfoUpdated += wirft;
        TelemetryEventBroker.SessionInfoUpdated += zaehlt;
        try
        {
            TelemetryEventBroker.InvokeSessionInfo(new SessionInfoMessage());
            TelemetryEventBroker.InvokeSessionInfo(new SessionInfoMessage());
        }
        finally
        {
            TelemetryEventBroker.SessionInfoUpdated -= wirft;
            TelemetryEventBroker.SessionInfoUpdated -= zaehlt;
        }
        // Two invocations, each reaching zaehlt once.
        Assert.Equal(2, erhalten);
    }

    [Fact]
    public void DoppeltAngemeldetUndEinmalAbgemeldetBleibtEinmalAngemeldet()
    {
        int erhalten = 0;
        Action<TelemetryUpdateMessage> zaehlt = _ => erhalten++;
        TelemetryEventBroker.TelemetryUpdated += zaehlt;
        TelemetryEventBroker.TelemetryUpdated += zaehlt;
        // Removing once takes off only one of the two identical entries.
        TelemetryEventBroker.TelemetryUpdated -= zaehlt;
        TelemetryEventBroker.InvokeTelemetry(new TelemetryUpdateMessage());
        Assert.Equal(1, erhalten);

        // Removing a handler that is no longer subscribed changes nothing, so the count stays at
        // 1.
        TelemetryEventBroker.TelemetryUpdated -= zaehlt;
        TelemetryEventBroker.InvokeTelemetry(new TelemetryUpdateMessage());
        Assert.Equal(1, erhalten);
    }
}
