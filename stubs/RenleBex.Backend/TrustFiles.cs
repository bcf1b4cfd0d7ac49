// Stand-in for the RenleBex backend API: writes the trust files that make a client trust this
// run's signing keys. probe-plan-trust.json (read by InstalledProbePlanTrust.Load):
// {"schema_version": 1, "signing_keys": [<base64 SPKI>], "known_nodes": [{"server_id", "host", "address"}]},
// which also maps the probe hosts to loopback. transport-profile-trust.json (read by the tunnel
// service's RealityNativeFeatureGate): {"signerSpki": <base64 SPKI>, "minimumRevision": <n>}.
using System.Text.Json;

namespace RenleBex.Backend;

public static class TrustFiles
{
    public static void WriteProbePlanTrust(string path, byte[] subjectPublicKeyInfo, IEnumerable<BackendReflector> reflectors) =>
        Write(path, "probe-plan-trust.json", new
        {
            schema_version = 1,
            signing_keys = new[] { Convert.ToBase64String(subjectPublicKeyInfo) },
            known_nodes = reflectors.Select(reflector => new
            {
                server_id = reflector.ServerId,
                host = reflector.Host,
                address = reflector.EndPoint.Address.ToString(),
            }).ToArray(),
        });

    public static void WriteTransportProfileTrust(string path, byte[] subjectPublicKeyInfo, long minimumRevision) =>
        Write(path, "transport-profile-trust.json", new { signerSpki = Convert.ToBase64String(subjectPublicKeyInfo), minimumRevision });

    // path is the file to write, or a directory (existing, or ending in a separator)
    // that receives fileName.
    private static void Write(string path, string fileName, object document)
    {
        bool directoryPath = Directory.Exists(path) || Path.EndsInDirectorySeparator(path);
        string target = Path.GetFullPath(directoryPath ? Path.Combine(path, fileName) : path);
        string? directory = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        File.WriteAllText(target, JsonSerializer.Serialize(document, new JsonSerializerOptions(BackendApi.Json) { WriteIndented = true }));
    }
}
