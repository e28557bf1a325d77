namespace PaceMateApp.Services;

/// <summary>The signed-in session of this run.</summary>
public static class SessionState
{
    /// <summary>The session this run was started with, null while signed out.</summary>
    private static StoredSession? _aktuell;

    /// <summary>Set when this run is carried by an offline pass instead of the server.</summary>
    private static OfflineGrant? _offline;

    /// <summary>Takes over a session the server confirmed; <paramref name="speichern"/> keeps it for the next start.</summary>
    public static void Uebernehmen(StoredSession session, bool speichern)
    {
        _aktuell = session;
        _offline = null;
        if (speichern && !SessionStore.Save(session))
            Log.Warn("[SessionState] Sitzung gilt nur fuer diesen Lauf.");
    }

    /// <summary>Runs on the stored session without the server, for as long as the grant allows.</summary>
    public static void OfflineUebernehmen(OfflineGrant grant, StoredSession stand)
    {
        _aktuell = stand;
        _offline = grant;
    }

    /// <summary>Forgets the session and removes it from the store, so the next start asks for a sign-in.</summary>
    public static void Verwerfen()
    {
        _aktuell = null;
        _offline = null;
        SessionStore.Clear();
    }
}
