namespace ObleNo.Contracts;

/// <summary>
/// Values of ApiReply.Exito; 1 is the success value every caller checks for.
/// </summary>
public static class APISTATUS
{
    public const int OK = 1;
}
