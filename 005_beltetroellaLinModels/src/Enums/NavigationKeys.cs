namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Keys under which the navigation services of the window are registered. The program names each
/// of its four navigation hosts in several ways; the names of one host share its value, so each
/// finds the service that host registered.
/// </summary>
public enum NavigationKeys
{
   // the window's frame (splash, main and onboarding pages) and the onboarding host's content
   MainKey,
   Root = MainKey, RootNavigationService = MainKey, Auth = MainKey, AuthLogin = MainKey,
   MainNavigationKey = MainKey, RegisterPage = MainKey, SingleInstance = MainKey,
   MainWindowPage = MainKey, Settings = MainKey, HomePage = MainKey,

   // the main page's content: servers and settings
   Main,
   MainWindow = Main, LeftNavigationService = Main, BaseKey = Main,
   ProtocolItem = Main, Security = Main,

   // the settings page's content: its sections
   MainPages,
   SettingsKey = MainPages, RightNavigationService = MainPages, VpnSettingsNavigation = MainPages,
   AdvancedSettings = MainPages,

   // the VPN settings page's content: its protocol and automation sections
   VpnSettingsNavigationKey,
   VpnProtocol = VpnSettingsNavigationKey,
}
