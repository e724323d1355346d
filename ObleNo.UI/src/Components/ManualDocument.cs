namespace ObleNo.UI.Components;

/// <summary>Documento oficial del centro de ayuda.</summary>
public static class ManualDocument
{
    public const string Url = "https://downloads.example/download/Manual-de-Usuario.pdf";

    /// <summary>
    /// The seconds timestamp makes each request URL distinct, so a cached copy of the manual is not
    /// reused.
    /// </summary>
    public static string FreshUrl() => $"{Url}?v={DateTimeOffset.UtcNow.ToUnixTimeSeconds()}";
}
