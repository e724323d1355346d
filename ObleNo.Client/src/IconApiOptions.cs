/*
 * Holds the API base URL and timeout, and checks the URL before it is used as a base address.
 */
namespace ObleNo.Client;

public sealed class IconApiOptions
{
    public string BaseUrl { get; set; } = "https://www.service.example/api/";
    public int TimeoutSeconds { get; set; } = 180;

    public Uri GetBaseAddress()
    {
        if (!Uri.TryCreate(BaseUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps || !string.IsNullOrEmpty(uri.Query) || !string.IsNullOrEmpty(uri.Fragment) || !string.IsNullOrEmpty(uri.UserInfo))
            throw new ArgumentException("La URL de la API debe ser HTTPS y no contener credenciales, consulta ni fragmento.");
        // All trailing slashes are trimmed and one is added back, so relative paths append instead
        // of replacing the last segment; e.g. ".../api//" becomes ".../api/".
        return new Uri(uri.AbsoluteUri.TrimEnd('/') + "/");
    }
}
