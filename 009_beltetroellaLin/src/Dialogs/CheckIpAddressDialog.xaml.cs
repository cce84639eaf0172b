/*
 * This IP-check dialog subscribes to the shared CheckIpAddressViewModel from ViewModelLocator.
 * While it is shown, it turns state and attempt-message changes into screen-reader announcements.
 * When the check succeeds or fails it also moves focus to the secondary button, and cancelling
 * resets the view model state to None.
 */
namespace beltetro.ellaLin.Dialogs;

using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Models.Enums;
using Models.Interfaces.Dialogs;
using ViewModels;

public class CheckIpAddressDialog : BaseDialogControl<bool>, ICheckIpAddressDialog
{
    private const string BorderRootName = "BorderRoot";

    private const string CheckIpActivityId = "checkIpState";

    private Border? _borderRoot;
    /// <summary>
    /// This flag stops a repeated template application from subscribing the handler twice; the
    /// handler itself checks IsShown before doing anything.
    /// </summary>
    private bool _isSubscribed;

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        _borderRoot = GetTemplateChild(BorderRootName) as Border;

        //Вторичная кнопка закрывает диалог
        if (SecondaryButton != null)
        {
            SecondaryButton.Click += (_, _) => Dismiss();
        }

        if (!_isSubscribed)
        {
            ViewModelLocator.CheckIpAddressViewModel.PropertyChanged += OnViewModelPropertyChanged;
            _isSubscribed = true;
        }
    }

    public override void Dismiss()
    {
        base.Dismiss();
        // Cancelling resets the shared view model to None.
        ViewModelLocator.CheckIpAddressViewModel.State = CheckIpState.None;
    }

    //Пока диалог открыт, объявляем ход и результат проверки IP для экранного диктора
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!IsShown)
        {
            return;
        }

        var vm = ViewModelLocator.CheckIpAddressViewModel;
        switch (e.PropertyName)
        {
            case nameof(vm.State) when vm.State == CheckIpState.Succeeded:
                AnnounceLive(
                    $"{GetDialogResource("IpAddressVerified")} {vm.IpAddress}".Trim(),
                    CheckIpActivityId);
                MoveFocusTo(SecondaryButton);
                break;
            case nameof(vm.State) when vm.State == CheckIpState.Failed:
                // A missing resource gives null, which AnnounceLive drops silently.
                AnnounceLive(GetDialogResource("IpUnavailable"), CheckIpActivityId);
                MoveFocusTo(SecondaryButton);
                break;
            // Attempt messages are announced only during Checking, and all of them share one
            // activity id, so a newer message replaces an unspoken older one.
            case nameof(vm.AttemptMessage) when vm.State == CheckIpState.Checking && !string.IsNullOrWhiteSpace(vm.AttemptMessage):
                AnnounceLive(vm.AttemptMessage, CheckIpActivityId);
                break;
        }
    }
}
