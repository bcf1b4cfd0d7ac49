/*
 * Checks that every ConnectionState and AccessRequirement value has presentation text, and that
 * TrafficPolicy validation and production activation agree. Only the full-VPN default policy is
 * accepted for production, and each malformed policy must both fail Validate and be refused for
 * activation.
 */
using RenleBex.Core;

namespace RenleBex.Tests.Core;

public sealed class PresentationAndPolicyTests
{
    [Fact]
    public void Every_connection_state_and_access_requirement_presents()
    {
        // Enum.GetValues yields every declared member, so adding a state without a presentation
        // makes this loop fail.
        foreach (var state in Enum.GetValues<ConnectionState>())
        {
            var presentation = state.Present();
            Assert.False(string.IsNullOrWhiteSpace(presentation.Label));
            // A state counts as busy exactly when its action is Cancel. Disconnecting is the one
            // state that is busy whatever its action.
            Assert.Equal(presentation.Action == ConnectionAction.Cancel || state == ConnectionState.Disconnecting, presentation.IsBusy);
        }
        Assert.Equal(ConnectionAction.Connect, ConnectionState.Disconnected.Present().Action);
        Assert.Equal(ConnectionAction.Retry, ConnectionState.Error.Present().Action);

        foreach (var requirement in Enum.GetValues<AccessRequirement>())
        {
            var presentation = requirement.Present();
            // Only None maps to a null presentation; every other requirement must produce one.
            Assert.Equal(requirement == AccessRequirement.None, presentation is null);
        }
        Assert.Equal("Sign in", AccessRequirement.AuthenticationRequired.Present()!.ActionLabel);
    }

    [Fact]
    public void Traffic_policy_validates_and_only_full_vpn_activates_in_production()
    {
        var app = new ApplicationIdentity("windows", "game.exe", "CN=Vendor");
        // A valid IncludeListed policy with one application. It passes Validate but is still not
        // production-supported.
        var included = new TrafficPolicy(TrafficPolicy.CurrentSchemaVersion, 2, TrafficMode.IncludeListed, [app]);
        included.Validate();

        Assert.True(TrafficPolicyActivation.IsProductionSupported(TrafficPolicy.FullVpnDefault));
        Assert.False(TrafficPolicyActivation.IsProductionSupported(included));

        // Each entry changes one aspect of a valid policy. The last entry repeats the application
        // with different casing and added spaces, and it is still expected to be rejected.
        TrafficPolicy[] invalid =
        [
            TrafficPolicy.FullVpnDefault with { SchemaVersion = 2 },
            TrafficPolicy.FullVpnDefault with { Revision = 0 },
            TrafficPolicy.FullVpnDefault with { Mode = (TrafficMode)99 },
            TrafficPolicy.FullVpnDefault with { Applications = [app] },
            included with { Mode = TrafficMode.ExcludeListed, Applications = [] },
            included with { Applications = [app with { SignerIdentity = " " }] },
            included with { Applications = [app, new(" WINDOWS", "GAME.EXE ", "cn=vendor")] },
        ];
        foreach (var policy in invalid)
        {
            Assert.ThrowsAny<ArgumentException>(policy.Validate);
            Assert.False(TrafficPolicyActivation.IsProductionSupported(policy));
        }
    }
}
