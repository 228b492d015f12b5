using BrivaNex.Authentication.Services;
using Xunit;

namespace BrivaNex.Tests;

public class LicenceGateTests
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task LicenceGateRefusesActivationAndLeavesNoLicenceFile(bool demo)
    {
        var licence = new LicenseFileService();
        var manager = new AuthenticationManager(licence, new ActivationService());

        var activation = await manager.ActivateAsync("user01", "secret", "1", demo);

        Assert.False(activation.IsSuccess);
        Assert.Contains("not authorised", activation.ErrorMessage);
        Assert.False(licence.LicenseFileExists());
        Assert.False((await manager.AuthenticateAsync()).IsSuccess);
    }

    [Fact]
    public void ActivationServiceRefusesAuthentication()
    {
        var service = new ActivationService();

        Assert.Contains("not authorised", service.ProductAuthentication("user01", "secret", "1").ErrorMessage);
        Assert.Contains("not authorised", service.DemoAuthentication("user01").ErrorMessage);
    }
}
