/*
 * Tests the deposit service client against local servers: RefusingServer answers every call with a
 * refusal and counts the requests, while FileHost serves a fixed file. The tests check that an
 * unregistered status needs no request, that refusals become ServiceException with the service's
 * message and HTTP status, and that fiscal codes are checked before sending. They also cover
 * status parsing and the download of a signed update, which is confined to the downloads folder.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using Resources2;

namespace Agenda.Tests;

public class DepositClientTests
{
    [Fact]
    public async Task UnregisteredClientIsNotAllowedWithoutAsking()
    {
        using var server = new RefusingServer();
        var client = new DepositClient(server.Url, Temp.Folder(), "");

        // The status comes from local state, which the zero request count below confirms.
        var status = await client.GetStatusAsync();

        Assert.False(client.Registrato);
        Assert.False(status.Consentito);
        Assert.Equal(Texts.ay(), status.Stato);
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public async Task RefusalCarriesTheServiceMessageAndStatus()
    {
        using var server = new RefusingServer();
        var client = new DepositClient(server.Url, Temp.Folder(), "");

        // A refusal raises ServiceException carrying the server's message and status 403.
        var error = await Assert.ThrowsAsync<ServiceException>(client.FetchDictionaryAsync);

        Assert.Equal(RefusingServer.Refusal, error.Message);
        Assert.Equal(403, error.Status);
        // The other two calls turn the refusal into null and false instead of throwing, and only
        // two requests reach the server across the three calls.
        Assert.Null(await client.FetchByIdAsync("1.2.3"));
        Assert.False(await client.CheckSubscriptionAsync());
        Assert.Equal(2, server.Requests);
    }

    [Fact]
    public async Task InvalidFiscalCodeIsRefusedBeforeSending()
    {
        using var server = new RefusingServer();
        var client = new DepositClient(server.Url, Temp.Folder(), "");

        var error = await Assert.ThrowsAsync<ServiceException>(() => client.RegisterAsync(
            new ActivationRequest("Mario", "Rossi", "m@r.it", "RSSMRA85T10A562T", "12345678903", "Studio", "", "Via Roma 1", true, true, "00100", "Roma", "RM", "segreta1")));

        Assert.Equal(0, error.Status);
        Assert.Equal(0, server.Requests);
    }

    [Fact]
    public void StatusParsingSeparatesActiveTrialAndRefused()
    {
        // Active needs a count of 1, and trial needs a flag; each message is built from fixed
        // texts.
        var active = DepositClient.ParseStatus(new JsonObject { [Texts.fv()] = Texts.m(), [Texts.Gx()] = 1 });
        var trial = DepositClient.ParseStatus(new JsonObject { [Texts.fv()] = Texts.cU(), [Texts.Gz()] = true });
        // Any other state value is refused and mapped to the Texts.GW() state.
        var refused = DepositClient.ParseStatus(new JsonObject { [Texts.fv()] = "scaduto" });

        Assert.True(active.Consentito);
        Assert.Equal(Texts.GY() + Texts.GZ() + Texts.Cj(), active.Messaggio);
        Assert.True(trial.Consentito);
        Assert.Equal(Texts.gB(), trial.Messaggio);
        Assert.False(refused.Consentito);
        Assert.Equal(Texts.GW(), refused.Stato);
    }

    [Fact]
    public async Task SignedUpdateIsSavedInTheDownloadsFolderWhateverItsIdentifierHolds()
    {
        byte[] file = Encoding.ASCII.GetBytes("installatore");
        using var host = new FileHost(file);
        string folder = Temp.Folder();
        var client = new DepositClient(host.Url, folder, "");
        // The helper returns a public key and a function that signs bytes with the matching
        // private key.
        var (publicKey, sign) = Ed25519Signer.Create();
        // The update's hash is the lowercase hex SHA-256 of the file, and its ASCII bytes are what
        // gets signed.
        string hash = Convert.ToHexString(SHA256.HashData(file)).ToLowerInvariant();
        var update = new JsonObject
        {
            [Texts.oi()] = "/aggiornamento", [Texts.oQ()] = hash, [Texts.oD()] = Convert.ToBase64String(sign(Encoding.ASCII.GetBytes(hash))), [Texts.MU()] = "/../../../fuori"
        };

        string path = await client.DownloadDocumentAsync(update, Convert.ToBase64String(publicKey));

        // GetFullPath resolves any ".." first, so the comparison proves the file sits directly in
        // the downloads subfolder.
        Assert.Equal(Path.Combine(folder, Texts.oR()), Path.GetDirectoryName(Path.GetFullPath(path)));
        Assert.Equal(file, File.ReadAllBytes(path));
    }
}
