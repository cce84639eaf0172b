/*
 * Shows a splash dialog that reports startup status text and can switch into a finishing-setup
 * state. On Loaded it registers for StatusChangedMessage. Each message other than NotConnected
 * puts its first message line into the progress text block once the template is applied.
 * ShowFinishingSetup sets IsFinishingSetup on the synchronization context, but only while the
 * dialog is shown, and OnClosing clears it so a later showing starts without it.
 */
using System.Windows;
using System.Windows.Controls;
using CommunityToolkit.Mvvm.Messaging;
using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Models.Dialogs;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using beltetro.ellaLin.Models.Messages;
using Binding = System.Windows.Data.Binding;

namespace beltetro.ellaLin.Dialogs;

public class SplashDialog : BaseDialogControl<bool>, ISplashDialog
{
    #region Fields

    private const string ProgressTextBlockName = "PART_ProgressTextBlock";

    private readonly TaskCompletionSource<bool> _applyTemplateTaskSource = new();

    private TextBlock? _progressTextBlock;

    /// <summary>
    /// A dependency property, so the template can react to the finishing-setup state through
    /// bindings or triggers; it defaults to false.
    /// </summary>
    public static readonly DependencyProperty IsFinishingSetupProperty =
        DependencyProperty.Register(
            nameof(IsFinishingSetup),
            typeof(bool),
            typeof(SplashDialog),
            new PropertyMetadata(false));
    #endregion

    public SplashDialog()
    {
        Loaded += OnLoaded;
    }

    public bool IsFinishingSetup
    {
        get => (bool)GetValue(IsFinishingSetupProperty);
        set => SetValue(IsFinishingSetupProperty, value);
    }

    public void ShowFinishingSetup()
    {
        ProviderLocator.SynchronizationContextProvider.Run(() =>
        {
            // A call that lands after the dialog has closed is ignored, so the flag cannot be left
            // set for the next showing.
            if (!IsShown)
            {
                return;
            }

            IsFinishingSetup = true;
        });
    }

    protected override void OnClosing()
    {
        base.OnClosing();
        IsFinishingSetup = false;
    }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();
        _progressTextBlock = GetTemplateChild(ProgressTextBlockName) as TextBlock;
        _applyTemplateTaskSource.TrySetResult(true);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire again when the control reenters the visual tree, and
        // WeakReferenceMessenger throws on a second registration, hence the guard.
        if (!WeakReferenceMessenger.Default.IsRegistered<StatusChangedMessage>(this))
        {
            WeakReferenceMessenger.Default.Register<StatusChangedMessage>(this, OnStatusChanged);
        }
    }

    private async void OnStatusChanged(object recipient, StatusChangedMessage message)
    {
        if (message.Status == StatusType.NotConnected)
        {
            return;
        }

        await _applyTemplateTaskSource.Task;

        if (_progressTextBlock is not null)
        {
            ProviderLocator.SynchronizationContextProvider.Run(
                    () => { _progressTextBlock.Text = message.Messages.FirstOrDefault() ?? string.Empty; });
        }
    }
}
