/*
 * Exposes the app's dialog services as static properties, each resolving its interface from one
 * shared service provider on every read. Container must be assigned before any property is read;
 * the class keeps no other state.
 */
using System;
using Microsoft.Extensions.DependencyInjection;
using beltetro.ellaLin.Models.Interfaces.Dialogs;

namespace beltetro.ellaLin.Core
{
    public class DialogLocator
    {
        /// <summary>
        /// If this is still null when a dialog property is read, the resolve call fails rather than
        /// returning null.
        /// </summary>
        public static IServiceProvider Container { get; set; }

        // Lazy اجرا می‌شود - فقط زمانی که استفاده شود resolve می‌شود
        public static INotFoundEmailDialog NotFoundEmailDialog =>
            Container.GetRequiredService<INotFoundEmailDialog>();
        /// <summary>
        /// GetRequiredService throws when the interface has no registration, so a missing dialog
        /// shows up at first use, not at startup.
        /// </summary>
        public static IUpdateAvailableDialog UpdateAvailableDialog =>
            Container.GetRequiredService<IUpdateAvailableDialog>();
        public static IAttentionDialog AttentionDialog =>
            Container.GetRequiredService<IAttentionDialog>();
        public static IListIpAddressesDialog ListIpAddressesDialog =>
            Container.GetRequiredService<IListIpAddressesDialog>();
        public static ICheckIpAddressDialog CheckIpAddressDialog =>
            Container.GetRequiredService<ICheckIpAddressDialog>();
        public static IL2TpPptpPasswordDialog L2TpPptpPasswordDialog =>
            Container.GetRequiredService<IL2TpPptpPasswordDialog>();
        public static IStatusesDialog StatusesDialog =>
            Container.GetRequiredService<IStatusesDialog>();
        public static IServerRequestDialog ServerRequestDialog =>
            Container.GetRequiredService<IServerRequestDialog>();
        public static IStatusErrorDialog StatusErrorDialog =>
            Container.GetRequiredService<IStatusErrorDialog>();
        /// <summary>
        /// Whether two reads return the same instance depends on the registered lifetime: a
        /// singleton gives one object, a transient gives a new one each time.
        /// </summary>
        public static IProgressDialog ProgressDialog =>
            Container.GetRequiredService<IProgressDialog>();
        public static ISelectServerDialog SelectServerDialog =>
            Container.GetRequiredService<ISelectServerDialog>();
        public static IKillSwitchHelpDialog KillSwitchHelpDialog =>
            Container.GetRequiredService<IKillSwitchHelpDialog>();
        public static IObfuscationHelpDialog ObfuscationHelpDialog =>
            Container.GetRequiredService<IObfuscationHelpDialog>();
        public static ISplashDialog SplashDialog =>
            Container.GetRequiredService<ISplashDialog>();
    }

}
