/*
 * Builds one dependency-injection container from the app service and view model registrations and
 * exposes it through a static property.
 */
using beltetro.ellaLin.Infrastructure.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace beltetro.ellaLin.Infrastructure.Providers;

public static class AppServiceProvider
{
    /// <summary>
    /// Null until Initialize runs, so resolving services before that call fails.
    /// </summary>
    public static ServiceProvider Provider { get; private set; } = null!;

    public static void Initialize()
    {
        var services = new ServiceCollection();

        services.ConfigureAppServices();
        services.ConfigureViewModels();
        Provider = services.BuildServiceProvider();
    }
}
