/*
 * Popup window for the tray icon that uses the given view model as its data context. It closes
 * itself when it loses activation or when the view model raises ButtonClicked.
 */
using System;
using System.Windows;
using System.Windows.Input;
using beltetro.ellaLin.ViewModels;

namespace beltetro.ellaLin.Controls;

public partial class TrayContextMenu : Window
{
    private TrayContextMenuViewModel _viewModel;

    public TrayContextMenu(TrayContextMenuViewModel viewModel)
    {
        this._viewModel = viewModel;

        this.InitializeComponent();

        this.DataContext = this._viewModel;

        this._viewModel.ButtonClicked += this.ButtonClicked;

        this.Deactivated += (_, _) =>
        {
            try
            {
                this.Close();
            }
            catch { }
        };

        this.Loaded += (_, _) =>
        {
            // Takes keyboard focus once shown so key input goes to the menu.
            Keyboard.Focus(this);
            this.Focus();
        };
    }

    private void ButtonClicked(object sender, EventArgs e)
    {
        try
        {
            this.Close();
        }
        catch { }
    }
}
