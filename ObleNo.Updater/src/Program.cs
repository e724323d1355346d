/*
 * Runs the updater with one HttpClient and returns UpdateEngine's exit code.
 */
namespace ObleNo.Updater;

internal static class Program
{
    private static async Task<int> Main(string[] args)
    {
        using var http = new HttpClient();
        return await UpdateEngine.RunAsync(args, http);
    }
}
