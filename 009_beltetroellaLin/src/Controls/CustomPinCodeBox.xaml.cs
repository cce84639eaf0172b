/*
 * Builds a row of single-digit TextBoxes, one per Length, and manages them as one PIN entry.
 * RenderInputs creates the boxes and wires every handler. Typed digits always go into the first
 * unfilled box, and Backspace always clears the last filled one. Unfilled boxes show a "•"
 * placeholder that is removed on focus and restored on blur, so emptiness checks test both "" and
 * "•". Paste, by Ctrl+V or the paste command, fills boxes from the targeted one onward. When every
 * box holds a digit, CodeCompleted is raised with the joined code and keyboard focus is cleared.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace beltetro.ellaLin.Controls
{
    public partial class CustomPinCodeBox : UserControl
    {
        /// <summary>
        /// Defaults to 4; every change discards and rebuilds all boxes through OnLengthChanged, so
        /// any entered digits are lost.
        /// </summary>
        public static readonly DependencyProperty LengthProperty =
            DependencyProperty.Register(nameof(Length), typeof(int), typeof(CustomPinCodeBox),
                new PropertyMetadata(4, OnLengthChanged));
        public int Length
        {
            get => (int)GetValue(LengthProperty);
            set => SetValue(LengthProperty, value);
        }

        /// <summary>
        /// A change recolors every border through OnHasErrorChanged; while true, the hover and
        /// focus handlers leave borders alone so the alert color stays.
        /// </summary>
        public static readonly DependencyProperty HasErrorProperty =
            DependencyProperty.Register(nameof(HasError), typeof(bool), typeof(CustomPinCodeBox),
                new PropertyMetadata(false, OnHasErrorChanged));
        public bool HasError
        {
            get => (bool)GetValue(HasErrorProperty);
            set => SetValue(HasErrorProperty, value);
        }

        /// <summary>
        /// Raised only from the Backspace and paste paths each time they reset HasError, not when
        /// HasError is set from outside.
        /// </summary>
        public event EventHandler HasErrorChanged;

        /// <summary>
        /// Looked up on every access, and bgBrush hands out a fresh copy each time rather than the
        /// resource instance itself.
        /// </summary>
        private SolidColorBrush bgBrushRes => FindResource("InputBorderHover") as SolidColorBrush;
        private SolidColorBrush bgBrush => bgBrushRes.Clone();

        /// <summary>
        /// Kept in digit order and in step with DigitPanel.Children; each box's Tag holds its index
        /// into this list.
        /// </summary>
        private List<TextBox> _textBoxes = new();

        /// <summary>
        /// Joins every box's current text, so it is a pure digit string only once all boxes are
        /// filled, which is when CodeCompleted reads it; four unfocused boxes holding 1, 2, •, •
        /// yield "12••".
        /// </summary>
        public string Code => string.Join("", _textBoxes.Select(tb => tb.Text));
        public event EventHandler<string> CodeCompleted;

        public CustomPinCodeBox()
        {
            // Boxes are built at once from the default Length; a Length set later from markup
            // rebuilds them.
            InitializeComponent();
            RenderInputs();
        }

        /// <summary>
        /// Does nothing when there are no boxes; focusing the first box runs GotFocus, which clears
        /// its placeholder.
        /// </summary>
        public void FocusFirstCell()
        {
            if (_textBoxes.Count > 0)
            {
                _textBoxes[0].Focus();
                Keyboard.Focus(_textBoxes[0]);
            }
        }

        /// <summary>
        /// Every box returns to the placeholder, then the first one is focused and its GotFocus
        /// removes that placeholder again.
        /// </summary>
        public void Clear()
        {
            foreach (var textBox in _textBoxes)
                textBox.Text = "•";

            // Assumes at least one box exists; with Length 0 this indexing throws.
            _textBoxes[0].Focus();

            // Setting HasError recolors only when the value changes, so the explicit call also
            // resets borders left in a hover or focus color while HasError was already false.
            HasError = false;
            UpdateErrorVisuals();
        }

        private static void OnLengthChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomPinCodeBox control)
            {
                control.RenderInputs();
            }
        }

        private void DummyFocus_Loaded(object sender, RoutedEventArgs e)
        {
            Keyboard.Focus((Border)sender);
        }

        private void RenderInputs()
        {
            // Both the panel and the list are emptied so old boxes vanish from the view and from
            // every lookup.
            DigitPanel.Children.Clear();
            _textBoxes.Clear();

            for (int i = 0; i < Length; i++)
            {
                // Tag records the box's position; typing, paste and focus moves read it to find
                // the next box or the start point.
                var tb = new TextBox()
                {
                    Width = 46,
                    Height = 56,
                    FontSize = 16,
                    MaxLength = 1,
                    TextAlignment = TextAlignment.Center,
                    VerticalContentAlignment = VerticalAlignment.Center,
                    Margin = new Thickness(0, 0, 10, 0),
                    Tag = i
                };

                // The last box drops its right margin so the row has no trailing gap, e.g. four
                // boxes give three 10-pixel gaps.
                if (Length - 1 == i)
                {
                    tb.Margin = new Thickness(0, 0, 0, 0);
                }
                tb.Style = (Style)FindResource("DigitBoxStyle");

                tb.MouseEnter += DigitPanel_MouseEnter;

                tb.MouseLeave += DigitPanel_MouseLeave;

                // 占位符
                tb.Text = "•";

                // GotFocus 和 LostFocus 用于处理占位符显示逻辑
                tb.GotFocus += TextBox_GotFocus;
                tb.LostFocus += TextBox_LostFocus;

                // 处理数字输入
                tb.PreviewTextInput += TextBox_PreviewTextInput;
                tb.PreviewKeyDown += TextBox_PreviewKeyDown;
                tb.PreviewMouseDown += TextBox_PreviewMouseDown;
                // Covers paste routes such as the context menu; Ctrl+V is intercepted earlier in
                // TextBox_PreviewKeyDown.
                DataObject.AddPastingHandler(tb, TextBox_OnPaste);

                _textBoxes.Add(tb);
                DigitPanel.Children.Add(tb);
            }
            // New boxes get the alert or neutral border here, since the HasError callback does not
            // run on a rebuild.
            UpdateErrorVisuals();
        }
        private void TextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // 如果当前是占位符，则清空文本
                if (tb.Text == "•")
                    tb.Text = string.Empty;

                // 聚焦时显示活动状态颜色
                if (!HasError) 
                    tb.BorderBrush = bgBrush;

                // 将光标移动到末尾
                tb.CaretIndex = tb.Text.Length;
            }
        }

        private void TextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is TextBox tb)
            {
                // 如果文本为空，则恢复占位符
                if (string.IsNullOrEmpty(tb.Text))
                    tb.Text = "•";

                // 失去焦点后恢复默认颜色
                if (!HasError)
                    tb.BorderBrush = (SolidColorBrush)FindResource("InputBorder");
            }
        }
        /// <summary>
        /// Ignores which box received the keystroke and marks the input handled so the TextBox
        /// never inserts it itself. Example: boxes 1, •, •, • with the fourth focused (now empty)
        /// and 5 typed: the second box gets 5, focus moves to the third, and the fourth restores
        /// its placeholder on losing focus.
        /// </summary>
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (!char.IsDigit(e.Text[0]))
            {
                e.Handled = true;
                return;
            }
            var firstEmptyBox = _textBoxes.FirstOrDefault(tb => tb.Text == string.Empty || tb.Text == "•");
            // Once every box is filled, further digits are dropped.
            if (firstEmptyBox == null)
            {
                e.Handled = true;
                return;
            }

            firstEmptyBox.Text = e.Text;
            firstEmptyBox.CaretIndex = 1;
            e.Handled = true;

            int index = (int)firstEmptyBox.Tag;
            // The last box has no successor, so focus stays there until completion clears it.
            if (index < Length - 1)
            {
                _textBoxes[index + 1].Focus();
            }

            // The event fires before focus is cleared; the last box is already filled, so its
            // LostFocus keeps the digit.
            if (_textBoxes.All(t => t.Text is not ("" or "•")))
            {
                CodeCompleted?.Invoke(this, Code);
                Keyboard.ClearFocus();
            }
        }

        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Backspace removes the last filled digit whichever box has focus, so deletion always
            // works from the right end; it also clears HasError and raises HasErrorChanged on
            // every press, even when nothing was filled.
            if (e.Key == Key.Back)
            {
                // 倒退删除：将上一个非空TextBox的值恢复为占位符
                var lastFilledBox = _textBoxes.LastOrDefault(tb => tb.Text is not ("" or "•"));
                if (lastFilledBox != null)
                {
                    lastFilledBox.Clear();
                    lastFilledBox.Text = "•";
                    lastFilledBox.Focus();
                }
                HasError = false;
                e.Handled = true;
                HasErrorChanged?.Invoke(this, EventArgs.Empty);
                return;
            }

            // Handling Ctrl+V here keeps the TextBox's own paste from running, so the digits come
            // straight from the clipboard and the pasting handler does not run as well.
            if ((Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control && e.Key == Key.V)
            {
                HandlePasteFromClipboard(sender as TextBox);
                e.Handled = true;
            }
        }

        private void DigitPanel_MouseEnter(object sender, MouseEventArgs e)
        {
            if (HasError)
                return;

            if (sender is TextBox tb)
                tb.BorderBrush = bgBrush;
        }

        private void DigitPanel_MouseLeave(object sender, MouseEventArgs e)
        {
            if (HasError)
                return;

            // A focused box keeps its active color when the pointer leaves.
            if (sender is TextBox tb && !tb.IsFocused)
                tb.BorderBrush = (SolidColorBrush)FindResource("InputBorder");
        }

        /// <summary>
        /// Handling the press suppresses the TextBox's own caret placement and selection, so a
        /// click only focuses the box and puts the caret after its single character.
        /// </summary>
        private void TextBox_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            if (sender is TextBox tb)
            {
                e.Handled = true; // 阻止默认行为
                tb.Focus();
                tb.CaretIndex = tb.Text.Length;
            }
        }


        private static void OnHasErrorChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is CustomPinCodeBox control)
            {
                control.UpdateErrorVisuals();
            }
        }

        /// <summary>
        /// Overrides any hover or focus color: every box gets Alert while HasError is true,
        /// otherwise Neutral.
        /// </summary>
        private void UpdateErrorVisuals()
        {
            var alertBrush = (SolidColorBrush)FindResource("Alert");
            var neutralBrush = (SolidColorBrush)FindResource("Neutral");
            foreach (var tb in _textBoxes)
            {
                tb.BorderBrush = HasError ? alertBrush : neutralBrush;
            }
        }

        private void TextBox_OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Non-text data is ignored, yet the paste is still cancelled, so no paste inserts text
            // directly.
            if (e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string pastedText = e.DataObject.GetData(DataFormats.Text) as string ?? string.Empty;
                PasteCode(pastedText, sender as TextBox);
            }
            e.CancelCommand(); // 阻止默认逐字符插入
            e.Handled = true;
        }

        // 如果是 Ctrl+V 的键盘触发，可以从剪贴板取值
        private void HandlePasteFromClipboard(TextBox startTextBox)
        {
            // Exceptions from clipboard access are swallowed, so a failed read leaves the boxes
            // unchanged.
            try
            {
                if (Clipboard.ContainsText())
                {
                    string clipboardText = Clipboard.GetText();
                    PasteCode(clipboardText, startTextBox);
                }
            }
            catch { }
        }

        /// <summary>
        /// Unlike typing, paste starts at the box it targeted, not the first unfilled one; a null
        /// start box means index 0. Example: Length 4, "12-34" pasted into the box with Tag 1 gives
        /// digits 1234; boxes 1 to 3 get 1, 2 and 3, the 4 is dropped, and focus goes to box min(1
        /// + 4, 3) = 3.
        /// </summary>
        private void PasteCode(string input, TextBox startTextBox)
        {
            if (string.IsNullOrEmpty(input))
                return;

            // 过滤掉非数字字符
            string digitsOnly = new string(input.Where(char.IsDigit).ToArray());
            // Input with no digits at all changes nothing.
            if (string.IsNullOrEmpty(digitsOnly))
                return;

            int startIndex = 0;
            if (startTextBox != null && startTextBox.Tag is int index)
            {
                startIndex = index;
            }

            // 从当前TextBox的位置开始，填充验证码
            for (int i = 0; i < digitsOnly.Length && startIndex + i < Length; i++)
            {
                var targetBox = _textBoxes[startIndex + i];
                targetBox.Text = digitsOnly[i].ToString();
                targetBox.CaretIndex = targetBox.Text.Length;
            }

            // 最后光标移动到合适的位置
            int newIndex = Math.Min(startIndex + digitsOnly.Length, Length - 1);
            if (newIndex < Length)
            {
                _textBoxes[newIndex].Focus();
            }
            HasError = false;
            HasErrorChanged?.Invoke(this, EventArgs.Empty);

            // Boxes before the start index are not touched by the paste, so completion fires only
            // if they already held digits.
            if (_textBoxes.All(t => t.Text is not ("" or "•")))
            {
                CodeCompleted?.Invoke(this, Code);
                Keyboard.ClearFocus();
            }
        }
    }
}
