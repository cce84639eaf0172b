/*
 * Hosts a tray menu window bound to its view model. The window closes when it loses activation or
 * when the view model reports a button click, and any exception from Close is swallowed on both
 * paths.
 */
using System.Windows;
using System.Windows.Input;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.ViewModels;

namespace beltetro.ellaLin.Controls;

public partial class TrayContextMenu : Window
{
    private TrayContextMenuViewModel _viewModel;

    public TrayContextMenu(TrayContextMenuViewModel viewModel)
    {
        _viewModel = viewModel;

        InitializeComponent();

        Language = ProviderLocator.LanguageProvider.CurrentCulture;
        DataContext = _viewModel;

        _viewModel.ButtonClicked += ButtonClicked;

        Deactivated += (_, _) =>
        {
            try { Close(); }
            catch { }
        };

        Loaded += (_, _) =>
        {
            // Keyboard focus is taken on load so the window can become active, and later
            // deactivation then closes it.
            Keyboard.Focus(this);
            Focus();
        };
    }

    private void ButtonClicked(object sender, EventArgs e)
    {
        try { Close(); }
        catch { }
    }
}
