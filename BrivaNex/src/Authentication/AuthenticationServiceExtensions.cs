/*
 * Registers the license file, activation and authentication manager services as singletons, so
 * every consumer resolved from the container shares one instance of each.
 */
using Microsoft.Extensions.DependencyInjection;
using BrivaNex.Authentication.Services;

namespace BrivaNex.Authentication
{
    /// <summary>
    /// Extension methods for registering authentication services
    /// </summary>
    public static class AuthenticationServiceExtensions
    {
        public static IServiceCollection AddAuthentication(this IServiceCollection services)
        {
            // Register authentication services
            services.AddSingleton<ILicenseFileService, LicenseFileService>();
            services.AddSingleton<IActivationService, ActivationService>();
            services.AddSingleton<IAuthenticationManager, AuthenticationManager>();
            
            // Returns the same collection so registration calls can be chained.
            return services;
        }
    }
}
