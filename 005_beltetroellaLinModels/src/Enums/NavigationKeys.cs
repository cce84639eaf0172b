namespace beltetro.ellaLin.Models.Enums;

/// <summary>
/// Keys under which the navigation services (frames) of the window are registered.
/// </summary>
public enum NavigationKeys
{
   AdvancedSettings,
   Auth,
   AuthLogin,
   AutomationKey,
   AutomationSpecificKey,
   CustomSearchText,
   HomePage,
   LeftNavigationService,
   Main,
   MainKey,
   MainNavigationKey,
   MainPages,
   MainWindow,
   MainWindowPage,
   ProtocolItem,
   RegisterPage,
   RightNavigationService,
   Root,
   RootNavigationService,
   Security,
   Select,
   Settings,
   SingleInstance,
   TunnelProtocolKey,
   VpnProtocol,
   VpnSettingsNavigation,
   VpnSettingsNavigationKey,
}
