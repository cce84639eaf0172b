/*
 * Code-behind for a modal overlay control that shows arbitrary content with an optional title and
 * up to two labelled buttons. Each button's label and its command are set as separate dependency
 * properties. A derived, read-only HasAnyButton flag tells the template whether to show the button
 * area. The flag is recomputed only from the two label texts, so setting a command without a label
 * leaves it false. A close command runs when the user presses the mouse on the dim backdrop
 * itself, letting the host close the modal without this control knowing how.
 */
using System.Windows;

namespace beltetro.ellaLin.Controls;

public partial class ModalHost
{
    #region Dependency properties

    /// <summary>
    /// Typed as object, so the template can present either a view model or a ready-made element.
    /// </summary>
    public static readonly DependencyProperty ModalContentProperty =
        DependencyProperty.Register(
            nameof(ModalContent),
            typeof(object),
            typeof(ModalHost),
            new PropertyMetadata(null));

    public object ModalContent
    {
        get => GetValue(ModalContentProperty);
        set => SetValue(ModalContentProperty, value);
    }

    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(ModalHost),
            new PropertyMetadata(null));

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    /// <summary>
    /// Registered with OnButtonsChanged, which keeps HasAnyButton in sync whenever this label
    /// changes.
    /// </summary>
    public static readonly DependencyProperty PrimaryButtonTextProperty =
        DependencyProperty.Register(
            nameof(PrimaryButtonText),
            typeof(string),
            typeof(ModalHost),
            new PropertyMetadata(null, OnButtonsChanged));

    public string PrimaryButtonText
    {
        get => (string)GetValue(PrimaryButtonTextProperty);
        set => SetValue(PrimaryButtonTextProperty, value);
    }

    /// <summary>
    /// Also registered with OnButtonsChanged, so either label can switch the button area on.
    /// </summary>
    public static readonly DependencyProperty SecondaryButtonTextProperty =
        DependencyProperty.Register(
            nameof(SecondaryButtonText),
            typeof(string),
            typeof(ModalHost),
            new PropertyMetadata(null, OnButtonsChanged));

    public string SecondaryButtonText
    {
        get => (string)GetValue(SecondaryButtonTextProperty);
        set => SetValue(SecondaryButtonTextProperty, value);
    }

    public static readonly DependencyProperty PrimaryButtonCommandProperty =
        DependencyProperty.Register(
            nameof(PrimaryButtonCommand),
            typeof(System.Windows.Input.ICommand),
            typeof(ModalHost),
            new PropertyMetadata(null));

    public System.Windows.Input.ICommand? PrimaryButtonCommand
    {
        get => (System.Windows.Input.ICommand?)GetValue(PrimaryButtonCommandProperty);
        set => SetValue(PrimaryButtonCommandProperty, value);
    }

    public static readonly DependencyProperty SecondaryButtonCommandProperty =
        DependencyProperty.Register(
            nameof(SecondaryButtonCommand),
            typeof(System.Windows.Input.ICommand),
            typeof(ModalHost),
            new PropertyMetadata(null));

    public System.Windows.Input.ICommand? SecondaryButtonCommand
    {
        get => (System.Windows.Input.ICommand?)GetValue(SecondaryButtonCommandProperty);
        set => SetValue(SecondaryButtonCommandProperty, value);
    }

    /// <summary>
    /// Runs on backdrop clicks through Overlay_MouseDown, so it can be used even when no close
    /// button is shown.
    /// </summary>
    public static readonly DependencyProperty CloseButtonCommandProperty =
        DependencyProperty.Register(
            nameof(CloseButtonCommand),
            typeof(System.Windows.Input.ICommand),
            typeof(ModalHost),
            new PropertyMetadata(null));

    public System.Windows.Input.ICommand? CloseButtonCommand
    {
        get => (System.Windows.Input.ICommand?)GetValue(CloseButtonCommandProperty);
        set => SetValue(CloseButtonCommandProperty, value);
    }

    /// <summary>
    /// Defaults to false, which matches both labels' null defaults, so no callback is needed before
    /// either label is set.
    /// </summary>
    public static readonly DependencyProperty HasAnyButtonProperty =
        DependencyProperty.Register(
            nameof(HasAnyButton),
            typeof(bool),
            typeof(ModalHost),
            new PropertyMetadata(false));

    public bool HasAnyButton
    {
        get => (bool)GetValue(HasAnyButtonProperty);
        // The setter is private so bindings can only read the flag, and UpdateHasAnyButton stays
        // its single writer.
        private set => SetValue(HasAnyButtonProperty, value);
    }

    /// <summary>
    /// WPF calls this for either label change; the type check guards against metadata being reused
    /// on another owner.
    /// </summary>
    private static void OnButtonsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is ModalHost host) host.UpdateHasAnyButton();
    }

    private void UpdateHasAnyButton()
    {
        // True when at least one label is non-empty; for example Primary "OK" with Secondary null
        // gives true, while both empty gives false.
        HasAnyButton = !string.IsNullOrEmpty(PrimaryButtonText) ||
                       !string.IsNullOrEmpty(SecondaryButtonText);
    }

    #endregion Dependency properties

    public ModalHost()
    {
        InitializeComponent();
    }

    private void Overlay_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Comparing OriginalSource with Overlay means presses that start inside the modal's
        // content do not close it. A null command simply does nothing.
        if (e.OriginalSource == Overlay) CloseButtonCommand?.Execute(null);
    }
}
