using System.Windows.Controls;
using System.Windows.Input;
using beltetro.ellaLin.ViewModels;

namespace beltetro.ellaLin.Pages.SettingsPages;

public partial class AppSettingsPage : UserControl
{
    /// <summary>
    /// Language, theme and auto-update settings; holding the version down unlocks developer mode.
    /// </summary>
    public AppSettingsPage()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Starts the unlock countdown; it completes only if the version is held for the whole interval.
    /// </summary>
    private void Version_Pressed(object sender, MouseButtonEventArgs e)
        => ViewModelLocator.DeveloperViewModel.PressUnlockDeveloperModeCommand.Execute(null);

    /// <summary>
    /// Releasing the button or leaving the version stops the countdown.
    /// </summary>
    private void Version_Released(object sender, MouseEventArgs e)
        => ViewModelLocator.DeveloperViewModel.ReleaseUnlockDeveloperModeCommand.Execute(null);
}
