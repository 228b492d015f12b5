/*
 * Checks, with and without the demo flag, that activation through a provider built like the app's
 * is refused with "not authorised", writes no licence file, and leaves a later authentication
 * failing.
 */
using BrivaNex.Authentication;
using BrivaNex.Authentication.Services;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace BrivaNex.Tests;

public class LicenceGateTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LicenceGateRefusesActivationAndLeavesNoLicenceFile(bool demo)
    {
        // Resolved as App.OnStartup does: AddAuthentication, then IAuthenticationManager.
        var services = new ServiceCollection().AddAuthentication().BuildServiceProvider();
        var licence = services.GetRequiredService<ILicenseFileService>();
        var manager = services.GetRequiredService<IAuthenticationManager>();
        // The gate is switched on before activating, so both calls below run with it enabled.
        manager.IsEnabled = true;

        var activation = await manager.ActivateAsync("user01", "secret", "1", demo);

        Assert.False(activation.IsSuccess);
        Assert.Contains("not authorised", activation.ErrorMessage);
        Assert.False(licence.LicenseFileExists());
        Assert.False((await manager.AuthenticateAsync()).IsSuccess);
    }
}
