// Stand-in for the RenleBex backend API: command-line start of BackendStub.
// dotnet run --project stubs/RenleBex.Backend -- --port 5080 --account user@example.com:secret
namespace RenleBex.Backend;

internal static class Program
{
    private const string Usage =
        "usage: RenleBex.Backend --port <n> --account <email:password> [--account ...] [--probe-plan-trust-out <path>] [--transport-profile-trust-out <path>]\n" +
        "       [--update-installer <path> --update-version <v> --update-signer-thumbprint <hex> [--update-notes <text>] [--update-mandatory]]";

    public static async Task<int> Main(string[] args)
    {
        BackendStubOptions options;
        try
        {
            options = Parse(args);
        }
        catch (ArgumentException exception)
        {
            Console.Error.WriteLine(exception.Message);
            Console.Error.WriteLine(Usage);
            return 2;
        }
        await using BackendStub backend = await BackendStub.StartAsync(options);
        Console.WriteLine($"RenleBex backend stand-in listening on {backend.BaseUrl}");
        if (options.ProbePlanTrustOut is not null) Console.WriteLine($"Probe-plan trust file written to {options.ProbePlanTrustOut}");
        if (options.TransportProfileTrustOut is not null) Console.WriteLine($"Transport-profile trust file written to {options.TransportProfileTrustOut}");
        await backend.WaitForShutdownAsync();
        return 0;
    }

    private static BackendStubOptions Parse(string[] args)
    {
        var options = new BackendStubOptions();
        for (int i = 0; i < args.Length; i++)
        {
            string Value() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value.");
            switch (args[i])
            {
                case "--port":
                    options.Port = int.TryParse(Value(), out int port) && port is >= 0 and <= 65535
                        ? port : throw new ArgumentException("--port must be 0..65535.");
                    break;
                case "--account":
                    string account = Value();
                    int colon = account.IndexOf(':');
                    if (colon <= 0 || colon == account.Length - 1) throw new ArgumentException("--account must be email:password.");
                    options.Accounts.Add(new BackendAccount(account[..colon], account[(colon + 1)..]));
                    break;
                case "--probe-plan-trust-out": options.ProbePlanTrustOut = Value(); break;
                case "--transport-profile-trust-out": options.TransportProfileTrustOut = Value(); break;
                case "--update-installer": options.UpdateInstallerPath = Value(); break;
                case "--update-version": options.UpdateVersion = Value(); break;
                case "--update-signer-thumbprint": options.UpdateSignerThumbprint = Value(); break;
                case "--update-notes": options.UpdateNotes = Value(); break;
                case "--update-mandatory": options.UpdateMandatory = true; break;
                default: throw new ArgumentException($"Unknown option {args[i]}.");
            }
        }
        return options;
    }
}
