namespace App2;

/// <summary>
/// Fonte dei fascicoli di LocalStore: l'elenco salvato o i dati della demo.
/// </summary>
public interface IDataSource
{
    /// <summary>Vero per la fonte dei dati di esempio.</summary>
    bool Demo { get; }

    List<CaseFile> GetCases();

    void SetCases(List<CaseFile> fascicoli);
}
