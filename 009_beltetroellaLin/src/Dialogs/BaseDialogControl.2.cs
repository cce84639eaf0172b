/*
 * Base for in-window modal dialogs: the control is added to a panel inside the application's main
 * window and removed again on close, instead of opening a separate window. ShowAsync makes it
 * visible, stretches it over that panel and awaits DismissTaskSource. Dismiss completes that task
 * with Cancel and ApproveClose with Success. ShowAsync then runs OnClosing, detaches its handlers
 * and removes the control. OnApplyTemplate wires the primary, secondary and close buttons to these
 * two methods, and derived dialogs override ShowAsync, Dismiss or ApproveClose to pass data in and
 * out.
 */
#nullable enable

using beltetro.ellaLin.Core.Providers;
using beltetro.ellaLin.Infrastructure.Extensions;
using beltetro.ellaLin.Models;
using beltetro.ellaLin.Models.Enums;
using beltetro.ellaLin.Models.Interfaces.Dialogs;
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace beltetro.ellaLin.Dialogs;

public abstract class BaseDialogControl<T> : Control
{
    protected const string PrimaryButtonName = "PrimaryButton";
    protected const string SecondaryButtonName = "SecondaryButton";
    private const string CloseButtonName = "CloseButton";
    protected const string PopupStatesGroupName = "PopupStates";
    protected const string OpenPopupStateName = "OpenPopupState";
    protected const string ClosedPopupStateName = "ClosedPopupState";
    protected const string LayoutRootPanelName = "LayoutRoot";
    protected const string RootApplicationGrid = "RootApplicationGrid";

    protected Button? PrimaryButton;
    protected Button? SecondaryButton;
    protected Button? CloseButton;

    private Panel? _parentPanel;

    /// <summary>
    /// Completed by Dismiss or ApproveClose to end the current ShowAsync. It is replaced at the
    /// start of each show and set to null afterwards, so those calls do nothing while no dialog is
    /// shown.
    /// </summary>
    protected TaskCompletionSource<DialogResult>? DismissTaskSource = new();

    /// <summary>
    /// Starts collapsed so the control shows nothing until ShowAsync makes it visible.
    /// </summary>
    protected BaseDialogControl()
    {
        Visibility = Visibility.Collapsed;
    }

    public bool IsShown { get; private set; }

    protected FrameworkElement? LayoutRoot { get; private set; }

    /// <summary>
    /// A template without a LayoutRoot element throws ArgumentNullException; the three button parts
    /// are optional.
    /// </summary>
    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        LayoutRoot = GetTemplateChild(LayoutRootPanelName) as FrameworkElement;
        if (LayoutRoot is null)
            throw new ArgumentNullException();

        PrimaryButton = GetTemplateChild(PrimaryButtonName) as Button;
        SecondaryButton = GetTemplateChild(SecondaryButtonName) as Button;
        CloseButton = GetTemplateChild(CloseButtonName) as Button;

        if (PrimaryButton is not null) 
            PrimaryButton.Click += OnPrimaryButtonClick;

        if (SecondaryButton is not null)
            SecondaryButton.Click += OnSecondaryButtonClick;
        
        // The close button shares the secondary handler, so both end the dialog with Cancel.
        if (CloseButton is not null)
            CloseButton.Click += OnSecondaryButtonClick;

        VisualStateManager.GoToState(LayoutRoot, OpenPopupStateName, true);
    }

    /// <summary>
    /// A second call while a dialog is shown returns Cancel at once without touching the running
    /// dialog. The result comes from whichever of Dismiss or ApproveClose completes
    /// DismissTaskSource first; TrySetResult ignores later calls.
    /// </summary>
    public virtual async Task<DialogResult> ShowAsync(T parameter)
    {
        var dialogResult = new DialogResult { OperationResult = OperationResult.Cancel };

        if (IsShown)
            return dialogResult;

        Visibility = Visibility.Visible;
        IsShown = true;

        if (LayoutRoot is not null)
            VisualStateManager.GoToState(LayoutRoot, OpenPopupStateName, true);

        _parentPanel = GetRootPanel(Application.Current.MainWindow);
        if (_parentPanel is Grid gridParentPanel)
            SetGridRowColumProperties(gridParentPanel);

        ResizeLayoutRoot();

        // A fresh source for each show, so a result left from an earlier show cannot complete this
        // one.
        DismissTaskSource = new TaskCompletionSource<DialogResult>();
        
        // The handler removes itself after its first run, so focus is taken once per show; it is
        // also removed after closing in case Loaded never fired.
        RoutedEventHandler? loadedHandler = null;
        loadedHandler = (_, _) =>
        {
            Focus();
            Loaded -= loadedHandler;
        };
        
        Loaded += loadedHandler;
        
        Application.Current.MainWindow.SizeChanged += OnMainWindowSizeChanged;
        
        _parentPanel?.Children.Add(this);
        dialogResult = await DismissTaskSource.Task;
        // OnClosing must run first, while IsShown is still true, because it throws when the dialog
        // is not shown.
        OnClosing();
        Application.Current.MainWindow.SizeChanged -= OnMainWindowSizeChanged;
        Loaded -= loadedHandler;
        _parentPanel?.Children.Remove(this);
        DismissTaskSource = null;
        
        return dialogResult;
    }

    protected virtual void OnPrimaryButtonClick(object sender, RoutedEventArgs e)
    {
        ApproveClose();
    }

    /// <summary>
    /// Makes the dialog cover every cell of a Grid parent. For example, a grid with 3 rows and 2
    /// columns gives Row 0, RowSpan 3, Column 0 and ColumnSpan 2; a grid with no row or column
    /// definitions is a single cell and gets no spans.
    /// </summary>
    protected virtual void SetGridRowColumProperties(System.Windows.Controls.Grid gridParentPanel)
    {
        if (gridParentPanel is not null)
        {
            if (gridParentPanel.RowDefinitions.Count > 0)
            {
                SetValue(Grid.RowProperty, 0);
                SetValue(Grid.RowSpanProperty, gridParentPanel.RowDefinitions.Count);
            }

            if (gridParentPanel.ColumnDefinitions.Count > 0)
            {
                SetValue(Grid.ColumnProperty, 0);
                SetValue(Grid.ColumnSpanProperty, gridParentPanel.ColumnDefinitions.Count);
            }
        }
    }

    /// <summary>
    /// Hide and ShowHidden switch the visibility of a dialog that is still open without ending it.
    /// Both do nothing when no dialog is shown or the visibility already matches the target.
    /// </summary>
    protected virtual void Hide()
    {
        if (!IsShown)
            return;

        if (Visibility != Visibility.Visible)
            return;

        Visibility = Visibility.Collapsed;
    }

    protected virtual void ShowHidden()
    {
        if (!IsShown)
            return;

        if (Visibility != Visibility.Collapsed)
            return;

        Visibility = Visibility.Visible;
    }

    public virtual void Dismiss()
    {
        DismissTaskSource?.TrySetResult(new DialogResult { OperationResult = OperationResult.Cancel });
    }

    public virtual void ApproveClose()
    {
        DismissTaskSource?.TrySetResult(new DialogResult { OperationResult = OperationResult.Success });
    }

    /// <summary>
    /// Throws if the dialog is not shown. Otherwise it moves the layout to the closed visual state,
    /// collapses the control and clears IsShown so ShowAsync can run again.
    /// </summary>
    protected virtual void OnClosing()
    {
        if (!IsShown)
            throw new InvalidOperationException("CommonResources.DialogCanNotBeClosed");

        if (LayoutRoot is not null)
            VisualStateManager.GoToState(LayoutRoot, ClosedPopupStateName, true);

        Visibility = Visibility.Collapsed;

        IsShown = false;
    }

    /// <summary>
    /// Matches the control's size to the panel's current rendered size; before the panel's first
    /// layout pass, ActualWidth and ActualHeight are 0.
    /// </summary>
    protected void ResizeLayoutRoot()
    {
        if (_parentPanel is not null)
        {
            Width = _parentPanel.ActualWidth;
            Height = _parentPanel.ActualHeight;
        }
    }

    private void OnMainWindowSizeChanged(object? sender, SizeChangedEventArgs e)
    {
        ResizeLayoutRoot();
    }

    /// <summary>
    /// Searches the panels below the given element, preferring one named RootApplicationGrid and
    /// falling back to the first panel found; returns null when there is none.
    /// </summary>
    protected virtual Panel? GetRootPanel(DependencyObject dependencyObject)
    {
        var panels = dependencyObject.GetDescendantsOfType<Panel>().ToList();
        return panels.FirstOrDefault(p => p.Name == RootApplicationGrid) ?? panels.FirstOrDefault();
    }

    private void OnSecondaryButtonClick(object sender, RoutedEventArgs e)
    {
        Dismiss();
    }
}
