using System.Text.Json;
using WelneLia.Enterprise.Collectors;

// Usage: dotnet run --project 001_WelneLiaEnterpriseCollectors/example -- "Mein PC"
// Prints one snapshot of this machine as the camelCase JSON the fleet server reads.
var deviceId = FleetSnapshotBuilder.ResolveStableDeviceId();
var snapshot = FleetSnapshotBuilder.Build(deviceId, args.Length > 0 ? args[0] : null);

var options = new JsonSerializerOptions
{
    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
    WriteIndented = true
};
Console.WriteLine(JsonSerializer.Serialize(snapshot, options));
