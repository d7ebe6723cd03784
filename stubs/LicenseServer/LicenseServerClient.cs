// Stand-in for the client of the TORDAREX LABS licence server, which cannot be had here. It always
// refuses, the way SignedLicenseService handles a licence server that cannot be reached: no licence
// and no online lease is ever handed out. It is compiled into CalneFen.Desktop.
using CalneFen.Desktop.Models;

namespace CalneFen.Desktop.Services;

public sealed class LicenseServerClient
{
    public Task<string> RetrieveLicenseAsync(string email, string requestCode, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromException<string>(new HttpRequestException("Der Lizenzserver von TORDAREX LABS ist nicht erreichbar."));
    }

    public Task<string> FetchLeaseAsync(CommercialLicensePayload license, string requestCode, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromException<string>(new HttpRequestException("Der Lizenzserver von TORDAREX LABS ist nicht erreichbar."));
    }
}
