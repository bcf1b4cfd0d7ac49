// Stand-in for the RenleBex backend API (issue 6): writes the installed probe-plan trust
// file (format: /work/team/probe-plan-trust.md, read by InstalledProbePlanTrust.Load) that
// makes a client trust this run's signing key and maps its probe hosts to loopback.
using System.Text.Json;

namespace RenleBex.Backend;

internal static class ProbePlanTrustFile
{
    public const string FileName = "probe-plan-trust.json";

    // path is the file to write, or a directory (existing, or ending in a separator)
    // that receives probe-plan-trust.json.
    public static string Write(string path, byte[] subjectPublicKeyInfo, IEnumerable<BackendReflector> reflectors)
    {
        bool directoryPath = Directory.Exists(path) || Path.EndsInDirectorySeparator(path);
        string target = Path.GetFullPath(directoryPath ? Path.Combine(path, FileName) : path);
        string? directory = Path.GetDirectoryName(target);
        if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
        var document = new
        {
            schema_version = 1,
            signing_keys = new[] { Convert.ToBase64String(subjectPublicKeyInfo) },
            known_nodes = reflectors.Select(reflector => new
            {
                server_id = reflector.ServerId,
                host = reflector.Host,
                address = reflector.EndPoint.Address.ToString(),
            }).ToArray(),
        };
        File.WriteAllText(target, JsonSerializer.Serialize(document, new JsonSerializerOptions(BackendApi.Json) { WriteIndented = true }));
        return target;
    }
}
