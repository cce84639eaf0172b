/*
 * Builds the app's one dependency container by registering app services and view models on a
 * single collection, then building it; Provider stays null until Initialize runs.
 */
using beltetro.ellaLin.Infrastructure.Extensions;
using Microsoft.Extensions.DependencyInjection;

namespace beltetro.ellaLin.Infrastructure.Providers
{
    public static class AppServiceProvider
    {
        public static ServiceProvider Provider { get; private set; }

        public static void Initialize()
        {
            var services = new ServiceCollection();
            services.ConfigureAppServices();
            services.ConfigureViewModels();
            Provider = services.BuildServiceProvider();
        }
    }
}
