// Stands in for the vendor's update host: serves the update packages kept in the data folder's
// updates/ and records the acknowledgements the updater (ObleNo.Updater, ObleNo.Maintenance) posts.
using StandIn.Store;

namespace StandIn.Api;

public static class Updates
{
    public static void Map(IEndpointRouteBuilder app)
    {
        app.MapGet("updates/{name}", (string name, CfdiStore s) =>
            Path.Combine(s.DataFolder, "updates", Path.GetFileName(name)) is var path && File.Exists(path)
                ? Results.File(path, "application/zip")
                : Results.NotFound());
        app.MapPost("updates/ack", (UpdateAck ack, ILogger<UpdateAck> log) =>
        {
            log.LogWarning("Actualización confirmada: equipo {Device}, versión {Version}", ack.DeviceId, ack.TargetVersion);
            return Results.Ok();
        });
    }
}

public sealed record UpdateAck(string DeviceId, string TargetVersion);
