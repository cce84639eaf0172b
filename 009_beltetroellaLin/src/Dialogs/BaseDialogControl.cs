/*
 * Modal overlay dialog base: ShowAsync finds a host panel in the main window, sizes the control to
 * it, adds it as a child and awaits a TaskCompletionSource. Dismiss completes that source with
 * Cancelled and ApproveClose completes it with OK; button clicks and Escape lead to these calls.
 * After completion the control is collapsed, removed from the panel and unsubscribed from
 * resizing, and keyboard focus is returned through a chain of fallbacks. While the dialog is open
 * it keeps focus: Tab and arrow navigation cycle inside it, initial focus is set shortly after
 * Loaded, and screen-reader text is attached to the element that receives focus. OnApplyTemplate
 * requires a LayoutRoot template part.
 */
namespace beltetro.ellaLin.Dialogs;

using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using Infrastructure.Extensions;
using Models;
using Models.Enums;
using Models.Interfaces.Dialogs;

/// <summary>
/// T is the type of the ShowAsync argument; the base class never reads it, so only derived dialogs
/// give it meaning.
/// </summary>
public abstract class BaseDialogControl<T> : Control, IOverlayDialog
{
    /// <summary>
    /// These are template part names that OnApplyTemplate looks up with GetTemplateChild; a part
    /// with any other name is not wired.
    /// </summary>
    protected const string PrimaryButtonName = "PrimaryButton";

    protected const string SecondaryButtonName = "SecondaryButton";

    private const string CloseButtonName = "CloseButton";

    protected const string PopupStatesGroupName = "PopupStates";

    protected const string OpenPopupStateName = "OpenPopupState";

    protected const string ClosedPopupStateName = "ClosedPopupState";

    protected const string LayoutRootPanelName = "LayoutRoot";

    /// <summary>
    /// The panel with this name is the preferred host in GetRootPanel; without it, the first panel
    /// found in the main window is used.
    /// </summary>
    protected const string RootApplicationGrid = "RootApplicationGrid";

    protected Button? PrimaryButton;

    protected Button? SecondaryButton;

    protected Button? CloseButton;

    private Panel? _parentPanel;

    /// <summary>
    /// This is replaced by a fresh source on each showing and completed once by Dismiss or
    /// ApproveClose.
    /// </summary>
    protected TaskCompletionSource<DialogResult> DismissTaskSource = new();

    /// <summary>
    /// ShowAsync captures this when it starts, and RestorePreviousFocus reads it and clears it.
    /// </summary>
    private IInputElement? _previouslyFocusedElement;

    protected BaseDialogControl()
    {
        // The dialog stays collapsed until ShowAsync makes it visible.
        Visibility = Visibility.Collapsed;
        //Модалка сама владеет фокусом для a11y: Focusable + перехват Tab/стрелок
        Focusable = true;
        // The dialog is focusable but is not a tab stop, so Tab lands on its children rather than
        // on the overlay itself. A null focus visual means the whole overlay never draws a focus
        // rectangle.
        IsTabStop = false;
        FocusVisualStyle = null;
        // Cycle mode wraps Tab and arrow movement inside the dialog so focus never reaches the
        // page underneath.
        KeyboardNavigation.SetTabNavigation(this, KeyboardNavigationMode.Cycle);
        KeyboardNavigation.SetDirectionalNavigation(this, KeyboardNavigationMode.Cycle);
        // A preview event tunnels from the dialog down to its children, so Escape is seen here
        // even while a child such as a text box has focus.
        PreviewKeyDown += OnDialogPreviewKeyDown;
    }

    /// <summary>
    /// This is true from the start of ShowAsync until OnClosing. It blocks a second ShowAsync and
    /// gates Hide, ShowHidden and the announcements in derived dialogs.
    /// </summary>
    public bool IsShown { get; private set; }

    protected FrameworkElement? LayoutRoot { get; private set; }

    public override void OnApplyTemplate()
    {
        base.OnApplyTemplate();

        LayoutRoot = GetTemplateChild(LayoutRootPanelName) as FrameworkElement;
        if (LayoutRoot == null)
        {
            // Any template without a LayoutRoot part makes template application throw, so every
            // derived dialog's template must provide one.
            throw new ArgumentNullException();
        }

        PrimaryButton = GetTemplateChild(PrimaryButtonName) as Button;
        SecondaryButton = GetTemplateChild(SecondaryButtonName) as Button;
        // The buttons are optional parts; a missing one stays null and gets no handler below.
        CloseButton = GetTemplateChild(CloseButtonName) as Button;

        if (PrimaryButton != null)
        {
            PrimaryButton.Click += OnPrimaryButtonClick;
        }

        if (SecondaryButton != null)
        {
            SecondaryButton.Click += OnSecondaryButtonClick;
        }

        //Крестик ведёт себя как «Отмена»
        if (CloseButton != null)
        {
            CloseButton.Click += OnSecondaryButtonClick;
        }

        // Applying the template switches the layout to the open state straight away, without
        // waiting for ShowAsync.
        VisualStateManager.GoToState(LayoutRoot, OpenPopupStateName, true);
    }

    public virtual async Task<DialogResult> ShowAsync(T parameter)
    {
        var result = new DialogResult { OperationResult = OperationResult.Cancelled };
        // A second call while the dialog is already shown returns Cancelled at once and leaves the
        // open dialog untouched.
        if (IsShown)
        {
            return result;
        }

        //Запоминаем, где был фокус до открытия: вернём по закрытию
        _previouslyFocusedElement = Keyboard.FocusedElement;

        Visibility = Visibility.Visible;
        IsShown = true;
        // The host is looked up again on every showing: RootApplicationGrid if it exists,
        // otherwise the main window's first panel.
        _parentPanel = GetRootPanel(Application.Current.MainWindow);
        if (_parentPanel is Grid gridParentPanel)
        {
            // For example, a grid with 3 rows and 2 columns gives Row 0 with RowSpan 3 and Column
            // 0 with ColumnSpan 2, so the overlay covers every cell.
            SetGridRowColumProperties(gridParentPanel);
        }
        // This sets a fixed size from the panel's current actual size; the SizeChanged handler
        // below keeps it current.
        ResizeLayoutRoot();
        // A completed TaskCompletionSource cannot be reset, so each showing needs a new one.
        DismissTaskSource = new TaskCompletionSource<DialogResult>();

        //Начальный фокус внутри диалога ставим после его загрузки
        RoutedEventHandler? loadedHandler = null;
        // The handler removes itself, so initial focus is scheduled only once per showing even if
        // Loaded fires again.
        loadedHandler = (_, _) =>
        {
            Loaded -= loadedHandler;
            ScheduleInitialFocus();
        };
        Loaded += loadedHandler;

        Application.Current.MainWindow.SizeChanged += OnMainWindowSizeChanged;
        // Adding the control to the panel puts it in the visual tree, which is what raises Loaded
        // and so starts the initial-focus step.
        _parentPanel?.Children.Add(this);
        if (LayoutRoot != null)
        {
            VisualStateManager.GoToState(LayoutRoot, OpenPopupStateName, true);
        }
        //Ждём
        result = await DismissTaskSource.Task;
        //и закрываем диалог
        OnClosing();
        // The resize subscription is undone for the closed dialog. The Loaded handler is removed
        // as well, which covers a dialog that was closed before Loaded ever fired.
        Application.Current.MainWindow.SizeChanged -= OnMainWindowSizeChanged;
        Loaded -= loadedHandler;
        _parentPanel.Children.Remove(this);
        RestorePreviousFocus();

        // With the source set to null, any Dismiss or ApproveClose call made after closing does
        // nothing until the next ShowAsync.
        DismissTaskSource = null;
        return result;
    }

    protected virtual void OnPrimaryButtonClick(object sender, RoutedEventArgs e)
    {
        ApproveClose();
    }

    protected virtual void SetGridRowColumProperties(Grid gridParentPanel)
    {
        if (gridParentPanel is not null)
        {
            // A grid with no explicit row or column definitions has one implicit cell, so its
            // attached properties are left alone.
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

    //Спрятать
    protected virtual void Hide()
    {
        // Hiding only collapses the visuals; the task stays pending and IsShown stays true, so
        // ShowHidden can bring the dialog back. Neither method acts on a dialog that is not shown.
        if (IsShown && Visibility == Visibility.Visible)
        {
            Visibility = Visibility.Collapsed;
        }
    }

    //Показать
    protected virtual void ShowHidden()
    {
        if (IsShown && Visibility == Visibility.Collapsed)
        {
            Visibility = Visibility.Visible;
        }
    }

    public virtual void Dismiss()
    {
        // TrySetResult ignores any completion after the first, so whichever of Dismiss and
        // ApproveClose runs first decides the result.
        DismissTaskSource?.TrySetResult(new DialogResult { OperationResult = OperationResult.Cancelled });
    }

    public virtual void ApproveClose()
    {
        DismissTaskSource?.TrySetResult(new DialogResult { OperationResult = OperationResult.OK });
    }

    protected virtual void OnClosing()
    {
        // Closing a dialog that is not shown counts as misuse and throws.
        if (!IsShown)
        {
            throw new InvalidOperationException("CommonResources.DialogCanNotBeClosed");
        }

        if (LayoutRoot != null)
        {
            VisualStateManager.GoToState(LayoutRoot, ClosedPopupStateName, true);
        }

        Visibility = Visibility.Collapsed;
        IsShown = false;
    }

    protected void ResizeLayoutRoot()
    {
        if (_parentPanel != null)
        {
            // Width and Height are fixed values, so the overlay only follows the panel when this
            // method is called again.
            Width = _parentPanel.ActualWidth;
            Height = _parentPanel.ActualHeight;
        }
    }

    private void OnMainWindowSizeChanged(object sender, SizeChangedEventArgs e)
    {
        ResizeLayoutRoot();
    }

    protected virtual Panel? GetRootPanel(DependencyObject dependencyObject)
    {
        // A panel named RootApplicationGrid wins wherever it sits; otherwise the first panel in
        // enumeration order is used, and the result is null if the window holds no panel.
        var panels = dependencyObject.GetDescendantsOfType<Panel>().ToList();
        return panels.FirstOrDefault(p => p.Name == RootApplicationGrid) ??
               panels.FirstOrDefault();
    }

    private void OnSecondaryButtonClick(object sender, RoutedEventArgs e)
    {
        Dismiss();
    }

    //Начальный фокус ставим с небольшой задержкой, когда диалог уже отображён
    private void ScheduleInitialFocus()
    {
        // This timer runs once: the tick stops it first, and it skips focusing if the dialog
        // became invisible during the 100 ms wait.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (!IsVisible)
            {
                return;
            }

            FocusInitialElement();
        };
        timer.Start();
    }

    /// <summary>
    /// Escape закрывает диалог как крестик (Cancel), если крестик есть и виден
    /// </summary>
    private void OnDialogPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape)
        {
            return;
        }

        var closeButton = CloseButton;
        // When Escape is ignored here it is not marked handled, so it continues down to the
        // focused child.
        if (closeButton is null || closeButton.Visibility != Visibility.Visible)
        {
            return;
        }

        Dismiss();
        e.Handled = true;
    }

    /// <summary>
    /// false — при входе в диалог не объявлять весь его текст
    /// </summary>
    protected virtual bool AnnouncesFullContent => true;

    //Первый фокус: переопределённый элемент, иначе видимый крестик,
    //иначе первый фокусируемый элемент диалога
    protected virtual UIElement? GetInitialFocusOverride() => null;

    private void FocusInitialElement()
    {
        var preferred = GetInitialFocusOverride()
            ?? (CloseButton is { IsVisible: true } ? CloseButton : FindFirstFocusable(this));
        var target = preferred;
        // The nearest rounded Border above the target is marked as the dialog for UI Automation;
        // if there is no such Border, the whole control is marked instead.
        FrameworkElement? dialogBox = target != null ? FindDialogBox(target) : null;
        dialogBox ??= this;
        AutomationProperties.SetIsDialog(dialogBox, true);

        //Полный анонс при входе: для крестика — как его имя, для остальных — как подсказка
        if (AnnouncesFullContent && target is not null)
        {
            // For example, two visible text blocks reading "Title" and "Body" produce "Title.
            // Body".
            var announcement = BuildAnnouncementText(dialogBox);
            if (!string.IsNullOrWhiteSpace(announcement))
            {
                if (target == CloseButton)
                {
                    AutomationProperties.SetName(target, announcement);
                }
                else
                {
                    AutomationProperties.SetHelpText(target, announcement);
                }
            }
        }

        if (target != null)
        {
            // If no candidate was found, nothing is focused and focus stays where it was.
            target.Focus();
            Keyboard.Focus(target);
        }
    }

    //Внешняя рамка диалога — ближайший предок с закруглённым углом
    private static Border? FindDialogBox(DependencyObject fromChild)
    {
        for (var node = VisualTreeHelper.GetParent(fromChild); node != null; node = VisualTreeHelper.GetParent(node))
        {
            // Only the top-left radius is checked, so a Border rounded on other corners only is
            // passed over.
            if (node is Border border && border.CornerRadius.TopLeft > 0)
            {
                return border;
            }
        }

        return null;
    }

    private static UIElement? FindFirstFocusable(DependencyObject root)
    {
        foreach (var descendant in root.GetDescendants())
        {
            // The first match in GetDescendants order wins; hidden, disabled or non-focusable
            // elements are skipped, and the result is null when none qualify.
            if (descendant is UIElement element && element.Focusable && element.IsVisible && element.IsEnabled)
            {
                return element;
            }
        }

        return null;
    }

    /// <summary>
    /// Текст объявления при входе: по умолчанию весь видимый текст диалога,
    /// кроме текста кнопок. Конкретный диалог может переопределить.
    /// </summary>
    protected virtual string? BuildAnnouncementText(FrameworkElement box) => CollectDialogText(box);

    private string? CollectDialogText(DependencyObject root)
    {
        // Text blocks are kept in descendant order, with surrounding whitespace trimmed.
        var texts = root.GetDescendantsOfType<TextBlock>()
            .Where(tb => tb.IsVisible && !string.IsNullOrWhiteSpace(tb.Text) && !HasButtonAncestor(tb))
            .Select(static tb => tb.Text.Trim());
        var combined = string.Join(". ", texts);
        // The method returns null instead of an empty string when nothing is found, so the caller
        // skips the announcement.
        return string.IsNullOrWhiteSpace(combined) ? null : combined;
    }

    //Текст кнопок не включаем
    private bool HasButtonAncestor(DependencyObject node)
    {
        // The walk stops at the dialog itself, so a button that contains the whole dialog is not
        // counted.
        for (DependencyObject? parent = VisualTreeHelper.GetParent(node);
             parent != null && !ReferenceEquals(parent, this);
             parent = VisualTreeHelper.GetParent(parent))
        {
            if (parent is ButtonBase)
            {
                return true;
            }
        }

        return false;
    }

    //Возврат фокуса после закрытия: сначала туда, где он был при открытии,
    //затем на цель-хинт (DialogReturnFocusHint), затем в другой открытый диалог,
    //иначе на первый фокусируемый элемент MainFrame или главного окна
    private void RestorePreviousFocus()
    {
        // The stored target is taken and cleared right away, so a later showing cannot reuse a
        // stale target.
        var target = _previouslyFocusedElement;
        _previouslyFocusedElement = null;

        // The work is queued at Input priority instead of running inline; a hint that is set
        // before the callback runs is still used.
        Dispatcher.BeginInvoke(() =>
        {
            var hintTarget = DialogReturnFocusHint.Target;
            // The hint is cleared even if it goes unused, so it applies to one closing only.
            DialogReturnFocusHint.Target = null;

            // A saved target counts only if it is still visible, enabled, focusable and not a
            // Window. For example, a button that was hidden while the dialog was open fails
            // IsVisible, and the hint is tried next.
            if (target is FrameworkElement element && element.IsVisible && element.IsEnabled
                && element.Focusable && element is not Window)
            {
                element.Focus();
                Keyboard.Focus(element);
                return;
            }

            if (hintTarget is FrameworkElement hintElement && hintElement.IsVisible && hintElement.IsEnabled
                && hintElement.Focusable && hintElement is not Window)
            {
                hintElement.Focus();
                Keyboard.Focus(hintElement);
                return;
            }

            // With nested dialogs, focus goes to the last other dialog that is still shown, in
            // descendant order.
            var parentDialog = Application.Current?.MainWindow?.GetDescendants()
                .OfType<IOverlayDialog>()
                .LastOrDefault(d => d.IsShown && !ReferenceEquals(d, this));
            if (parentDialog != null)
            {
                parentDialog.FocusSelf();
                return;
            }

            // This prefers a Frame named MainFrame and otherwise uses the whole main window; if
            // nothing focusable is found, focus is left as it is.
            var container = Application.Current?.MainWindow?.GetDescendantsOfType<Frame>()
                                .FirstOrDefault(f => f.Name == "MainFrame") as DependencyObject
                            ?? Application.Current?.MainWindow;
            var fallback = container == null ? null : FindFirstFocusable(container);
            if (fallback != null)
            {
                fallback.Focus();
                Keyboard.Focus(fallback);
            }
        }, DispatcherPriority.Input);
    }

    //Динамическое объявление для экранного диктора через AutomationPeer диалога, фокус не трогает
    protected void AnnounceLive(string message, string activityId)
    {
        if (string.IsNullOrWhiteSpace(message))
        {
            return;
        }

        // A call from another thread is re-posted to the dispatcher, since the automation peer
        // must be used on the UI thread.
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(() => AnnounceLive(message, activityId));
            return;
        }

        try
        {
            var peer = UIElementAutomationPeer.FromElement(this)
                ?? UIElementAutomationPeer.CreatePeerForElement(this);
            // ImportantMostRecent with a shared activityId lets a newer message for the same
            // activity replace one that has not been spoken yet.
            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                AutomationNotificationProcessing.ImportantMostRecent,
                message,
                activityId);
        }
        catch
        {
            //Объявление просто не будет озвучено
        }
    }

    //Отложенное перемещение фокуса на элемент внутри открытого диалога
    protected void MoveFocusTo(UIElement? element)
    {
        if (element == null)
        {
            return;
        }

        Dispatcher.BeginInvoke((System.Action)(() =>
        {
            // These checks run again when the callback fires, because the dialog may have closed
            // or the element may have changed state in the meantime.
            if (!IsShown || element == null || !element.IsVisible || !element.IsEnabled || !element.Focusable)
            {
                return;
            }

            element.Focus();
            Keyboard.Focus(element);
        }), DispatcherPriority.Input);
    }

    //Локализованная строка из ресурсов приложения для динамических объявлений
    protected static string? GetDialogResource(string key)
    {
        var app = Application.Current;
        if (app == null)
        {
            return null;
        }

        // A missing key yields null; a resource that is not a string is returned as its ToString
        // text.
        var value = app.TryFindResource(key);
        return value?.ToString();
    }

    //Фокус на диалог, если он сейчас отображён
    public void FocusSelf()
    {
        // A closing dialog calls this to hand focus to an overlay that is still open. It uses the
        // same candidate order as the initial focus and does nothing if the dialog is invisible or
        // has nothing focusable.
        if (!IsVisible)
        {
            return;
        }

        var preferred = GetInitialFocusOverride()
            ?? (CloseButton is { IsVisible: true } ? CloseButton : FindFirstFocusable(this));
        if (preferred == null)
        {
            return;
        }

        preferred.Focus();
        Keyboard.Focus(preferred);
    }
}

/// <summary>
/// Цель возврата фокуса после закрытия диалога.
/// Используется один раз и обнуляется при возврате фокуса.
/// </summary>
public static class DialogReturnFocusHint
{
    /// <summary>
    /// This is static and shared by the whole process, so the next dialog to close consumes it,
    /// whichever dialog that is.
    /// </summary>
    public static IInputElement? Target
    {
        get;
        set;
    }
}
