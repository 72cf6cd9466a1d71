namespace Agenda;

/// <summary>
/// Errore riferito dal servizio di deposito; Status è il codice HTTP, 0 per gli errori rilevati in locale.
/// </summary>
public sealed class ServiceException : Exception
{
    public ServiceException(string message, int status) : base(message)
    {
        Status = status;
    }

    public int Status { get; }
}
