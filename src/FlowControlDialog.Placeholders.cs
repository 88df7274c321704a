/*
 * Shows or hides the hint text that sits over the dialog's text boxes and jump-target combo boxes
 * as their content and focus change. Each field has one Update method that shows its hint when the
 * field's Text is empty and hides it otherwise. GotFocus handlers hide the hint at once, whatever
 * the content. LostFocus, TextChanged, KeyUp and SelectionChanged handlers call the shared Update
 * method, so the hint comes back only when focus leaves an empty field. The Update methods return
 * early while their placeholder element is still null, so calls that arrive during
 * InitializeComponent do nothing instead of throwing.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using WpfColor = System.Windows.Media.Color;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfLinearGradientBrush = System.Windows.Media.LinearGradientBrush;
using WpfGradientStop = System.Windows.Media.GradientStop;
using WpfTextAlignment = System.Windows.TextAlignment;
using WpfFontWeights = System.Windows.FontWeights;
using WpfSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using WpfComboBoxItem = System.Windows.Controls.ComboBoxItem;
using WpfOpenFileDialog = Microsoft.Win32.OpenFileDialog;
using WpfFolderBrowserDialog = System.Windows.Forms.FolderBrowserDialog;

namespace 图灵点击器
{
    public partial class FlowControlDialog : Window
    {
        /// <summary>
        /// Shows the file-path hint only for an empty box and hides it otherwise. It does nothing
        /// until both the hint element and the text box exist, which lets it run early in the
        /// window's setup.
        /// </summary>
        private void UpdateExecuteFilePathPlaceholder()
        {
            if (ExecuteFilePathPlaceholder == null || ExecuteFilePathTextBox == null) return;

            // Null or "" counts as empty, but whitespace does not: a single space in the box keeps
            // the hint hidden.
            if (string.IsNullOrEmpty(ExecuteFilePathTextBox.Text))
            {
                ExecuteFilePathPlaceholder.Visibility = Visibility.Visible;
                // When the hint is shown, the text foreground is also reset to black. The
                // arguments and URL fields follow the same step.
                ExecuteFilePathTextBox.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                ExecuteFilePathPlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same rule as the file-path field, applied to the command-line arguments box. Only the
        /// hint element is null-checked here.
        /// </summary>
        private void UpdateExecuteArgumentsPlaceholder()
        {
            if (ExecuteArgumentsPlaceholder == null) return;

            if (string.IsNullOrEmpty(ExecuteArgumentsTextBox.Text))
            {
                ExecuteArgumentsPlaceholder.Visibility = Visibility.Visible;
                ExecuteArgumentsTextBox.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                ExecuteArgumentsPlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same show-when-empty rule for the URL box. It also runs from TextChanged, so text set
        /// from code, such as by SetExampleUrl, hides the hint.
        /// </summary>
        private void UpdateUrlPlaceholder()
        {
            if (UrlPlaceholder == null) return;

            if (string.IsNullOrEmpty(UrlTextBox.Text))
            {
                UrlPlaceholder.Visibility = Visibility.Visible;
                UrlTextBox.Foreground = System.Windows.Media.Brushes.Black;
            }
            else
            {
                UrlPlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Hides the hint as soon as the box gains focus, even when the box is empty, so typing
        /// starts in a clear field. LostFocus re-checks the box and shows the hint again if nothing
        /// was entered.
        /// </summary>
        private void ExecuteFilePathTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ExecuteFilePathPlaceholder.Visibility = Visibility.Collapsed;
            ExecuteFilePathTextBox.Foreground = System.Windows.Media.Brushes.Black;
        }

        private void ExecuteFilePathTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateExecuteFilePathPlaceholder();
        }

        /// <summary>
        /// TextChanged fires for user typing and for assignments from code, such as the browse
        /// button filling in a path. Either way the hint follows the new content.
        /// </summary>
        private void ExecuteFilePathTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateExecuteFilePathPlaceholder();
        }

        /// <summary>
        /// Focus hides the arguments hint straight away and sets the text colour, the same as the
        /// file-path box.
        /// </summary>
        private void ExecuteArgumentsTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            ExecuteArgumentsPlaceholder.Visibility = Visibility.Collapsed;
            ExecuteArgumentsTextBox.Foreground = System.Windows.Media.Brushes.Black;
        }

        private void ExecuteArgumentsTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateExecuteArgumentsPlaceholder();
        }

        private void ExecuteArgumentsTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateExecuteArgumentsPlaceholder();
        }

        /// <summary>
        /// Focus hides the URL hint. UpdateUrlPlaceholder brings it back on LostFocus if the box is
        /// still empty.
        /// </summary>
        private void UrlTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            UrlPlaceholder.Visibility = Visibility.Collapsed;
            UrlTextBox.Foreground = System.Windows.Media.Brushes.Black;
        }

        private void UrlTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateUrlPlaceholder();
        }

        private void UrlTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateUrlPlaceholder();
        }

        /// <summary>
        /// Show-when-empty rule for the variable-name box. Unlike the file and URL fields, it
        /// leaves the foreground colour alone.
        /// </summary>
        private void UpdateSetVariableNamePlaceholder()
        {
            if (SetVariableNamePlaceholder == null) return;

            if (string.IsNullOrEmpty(SetVariableNameTextBox.Text))
            {
                SetVariableNamePlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                SetVariableNamePlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Same rule for the variable-value box. An empty value is allowed on OK, so the hint can
        /// stay visible when the dialog is confirmed.
        /// </summary>
        private void UpdateSetVariableValuePlaceholder()
        {
            if (SetVariableValuePlaceholder == null) return;

            if (string.IsNullOrEmpty(SetVariableValueTextBox.Text))
            {
                SetVariableValuePlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                SetVariableValuePlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Focus hides the variable-name hint. LostFocus and TextChanged restore it through
        /// UpdateSetVariableNamePlaceholder.
        /// </summary>
        private void SetVariableNameTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            SetVariableNamePlaceholder.Visibility = Visibility.Collapsed;
        }

        private void SetVariableNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateSetVariableNamePlaceholder();
        }

        private void SetVariableNameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateSetVariableNamePlaceholder();
        }

        private void SetVariableValueTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            SetVariableValuePlaceholder.Visibility = Visibility.Collapsed;
        }

        private void SetVariableValueTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateSetVariableValuePlaceholder();
        }

        private void SetVariableValueTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateSetVariableValuePlaceholder();
        }

        /// <summary>
        /// Show-when-empty rule for the label-name box. TypeComboBox_SelectionChanged clears this
        /// box and then calls this method, so the hint reappears each time the Label type is
        /// chosen.
        /// </summary>
        private void UpdateLabelNamePlaceholder()
        {
            if (LabelNamePlaceholder == null) return;

            if (string.IsNullOrEmpty(LabelNameTextBox.Text))
            {
                LabelNamePlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                LabelNamePlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        private void LabelNameTextBox_GotFocus(object sender, RoutedEventArgs e)
        {
            LabelNamePlaceholder.Visibility = Visibility.Collapsed;
        }

        private void LabelNameTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateLabelNamePlaceholder();
        }

        private void LabelNameTextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateLabelNamePlaceholder();
        }

        /// <summary>
        /// For a combo box, Text holds whatever is shown in the box, typed or picked from the list.
        /// An empty Text shows the jump-target hint.
        /// </summary>
        private void UpdateJumpTargetPlaceholder()
        {
            if (JumpTargetPlaceholder == null) return;
            if (string.IsNullOrEmpty(JumpTargetComboBox.Text))
            {
                JumpTargetPlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                JumpTargetPlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Focus hides the hint even before any label is picked or typed.
        /// </summary>
        private void JumpTargetComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            JumpTargetPlaceholder.Visibility = Visibility.Collapsed;
        }

        private void JumpTargetComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateJumpTargetPlaceholder();
        }

        /// <summary>
        /// ComboBox has no TextChanged event of its own, so key releases are used to re-check the
        /// text while the user types.
        /// </summary>
        private void JumpTargetComboBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            UpdateJumpTargetPlaceholder();
        }

        /// <summary>
        /// Picking a label from the drop-down changes the selection rather than raising KeyUp, so
        /// selection changes also re-check the hint.
        /// </summary>
        private void JumpTargetComboBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            UpdateJumpTargetPlaceholder();
        }

        /// <summary>
        /// Same show-when-empty rule for the counted-jump target combo box. Its handlers below
        /// mirror the plain jump target.
        /// </summary>
        private void UpdateCountJumpTargetPlaceholder()
        {
            if (CountJumpTargetPlaceholder == null) return;
            if (string.IsNullOrEmpty(CountJumpTargetComboBox.Text))
            {
                CountJumpTargetPlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                CountJumpTargetPlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        private void CountJumpTargetComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            CountJumpTargetPlaceholder.Visibility = Visibility.Collapsed;
        }

        private void CountJumpTargetComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateCountJumpTargetPlaceholder();
        }

        private void CountJumpTargetComboBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            UpdateCountJumpTargetPlaceholder();
        }

        private void CountJumpTargetComboBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            UpdateCountJumpTargetPlaceholder();
        }

        /// <summary>
        /// Same rule for the timeout-jump target combo box. It is wired to GotFocus, LostFocus,
        /// KeyUp and SelectionChanged like the other two.
        /// </summary>
        private void UpdateTimeoutJumpTargetPlaceholder()
        {
            if (TimeoutJumpTargetPlaceholder == null) return;
            if (string.IsNullOrEmpty(TimeoutJumpTargetComboBox.Text))
            {
                TimeoutJumpTargetPlaceholder.Visibility = Visibility.Visible;
            }
            else
            {
                TimeoutJumpTargetPlaceholder.Visibility = Visibility.Collapsed;
            }
        }

        private void TimeoutJumpTargetComboBox_GotFocus(object sender, RoutedEventArgs e)
        {
            TimeoutJumpTargetPlaceholder.Visibility = Visibility.Collapsed;
        }

        private void TimeoutJumpTargetComboBox_LostFocus(object sender, RoutedEventArgs e)
        {
            UpdateTimeoutJumpTargetPlaceholder();
        }

        private void TimeoutJumpTargetComboBox_KeyUp(object sender, System.Windows.Input.KeyEventArgs e)
        {
            UpdateTimeoutJumpTargetPlaceholder();
        }

        private void TimeoutJumpTargetComboBox_SelectionChanged(object sender, WpfSelectionChangedEventArgs e)
        {
            UpdateTimeoutJumpTargetPlaceholder();
        }
    }
}
