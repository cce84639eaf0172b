/*
 * Keeps one shared navigation service per key in a static dictionary, so callers asking for the
 * same key get the same instance. CreateOrGet and Register add entries, Get and TryGet read them,
 * and Clear empties the map so later calls build or register afresh.
 */
using beltetro.ellaLin.Infrastructure.Interfaces;
using beltetro.ellaLin.Models.Enums;
using System.Collections.Generic;

namespace beltetro.ellaLin.Services
{
    public static class NavigationServiceFactory
    {
        private static readonly Dictionary<NavigationKeys, INavigationService> _navigationServices = new();

        /// <summary>
        /// The first service stored for a key wins: a service passed on later calls is ignored and
        /// the stored one is returned.
        /// </summary>
        public static INavigationService CreateOrGet(NavigationKeys key, INavigationService navigationService = null)
        {
            if (_navigationServices.TryGetValue(key, out var existing))
                return existing;

            var service = navigationService ?? new NavigationService();
            _navigationServices[key] = service;

            return service;
        }

        public static void Register(NavigationKeys key, INavigationService service)
        {
            // Unlike CreateOrGet, this returns nothing and never replaces an existing entry.
            if (!_navigationServices.ContainsKey(key))
                _navigationServices[key] = service;
        }

        public static INavigationService Get(NavigationKeys key = NavigationKeys.MainKey)
        {
            // Returns null when the key was never registered. Without a key: the window's service.
            return _navigationServices.GetValueOrDefault(key);
        }

        public static bool TryGet(NavigationKeys key, out INavigationService service)
        {
            return _navigationServices.TryGetValue(key, out service);
        }

        public static void Clear()
        {
            _navigationServices.Clear();
        }
    }
}
