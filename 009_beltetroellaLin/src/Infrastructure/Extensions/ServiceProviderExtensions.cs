/*
 * Shortcut that resolves the WatcherService singleton and throws when the provider has none
 * registered.
 */
using Microsoft.Extensions.DependencyInjection;
using beltetro.ellaLin.Services;

namespace beltetro.ellaLin.Infrastructure.Extensions;

public static class ServiceProviderExtensions
{
    public static WatcherService GetWatcherService(this ServiceProvider provider)
    {
        return provider.GetRequiredService<WatcherService>();
    }
}
