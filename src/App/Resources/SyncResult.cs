namespace App.Resources;

/// <summary>Esito di un invio degli eventi a Google Calendar.</summary>
public sealed record SyncResult(int Creati, int Aggiornati, int Invariati, int Rimossi, List<string> Errori)
{
    /// <summary>Il riepilogo mostrato nella barra di stato e nel messaggio dopo l'invio.</summary>
    public override string ToString() =>
        $"{Creati} creati, {Aggiornati} aggiornati, {Invariati} invariati, {Rimossi} rimossi"
        + (Errori.Count > 0 ? $", {Errori.Count} errori: " + string.Join("; ", Errori.Take(3)) : "");
}
