/*
 * A control for choosing a position string. Hovering its preview opens a popup of buttons whose
 * string Tags are positions. Clicking one stores that Tag in SelectedPosition and closes the
 * popup. SelectedPosition binds two-way by default and starts as "center middle". The buttons are
 * recolored on load, on every value change and whenever the popup opens, so the one matching the
 * current value stands out.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace CalvaVan;

public partial class PromptPositionPicker : UserControl
{
    public static readonly DependencyProperty SelectedPositionProperty =
        DependencyProperty.Register(
            nameof(SelectedPosition),
            typeof(string),
            typeof(PromptPositionPicker),
            new FrameworkPropertyMetadata("center middle", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedPositionChanged));

    public PromptPositionPicker()
    {
        InitializeComponent();
        // Recolors once the control has loaded, so the starting value is highlighted.
        Loaded += (_, _) => RefreshButtons();
    }

    public string SelectedPosition
    {
        get => (string)GetValue(SelectedPositionProperty);
        set => SetValue(SelectedPositionProperty, value);
    }

    private static void OnSelectedPositionChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is PromptPositionPicker picker)
        {
            picker.RefreshButtons();
        }
    }

    private void Position_Click(object sender, RoutedEventArgs e)
    {
        // Buttons without a string Tag are ignored.
        if (sender is Button button && button.Tag is string value)
        {
            SelectedPosition = value;
            PickerPopup.IsOpen = false;
        }
    }

    private void PreviewRoot_MouseEnter(object sender, MouseEventArgs e)
    {
        PickerPopup.IsOpen = true;
        // Recolors after opening, so the highlight matches a value that may have changed while the
        // popup was closed.
        RefreshButtons();
    }

    private void PickerPopup_MouseLeave(object sender, MouseEventArgs e)
    {
        PickerPopup.IsOpen = false;
    }

    private void RefreshButtons()
    {
        foreach (var button in FindButtons(PickerPopup.Child))
        {
            // The match ignores case, so a value of "Center Middle" still highlights the button
            // tagged "center middle".
            var selected = string.Equals(button.Tag as string, SelectedPosition, StringComparison.OrdinalIgnoreCase);
            // The selected button gets a solid pink fill and border. The others get a near-white
            // fill and a pink border at alpha 136 of 255.
            button.Background = selected
                ? new SolidColorBrush(Color.FromRgb(255, 20, 147))
                : new SolidColorBrush(Color.FromRgb(248, 248, 248));
            button.BorderBrush = selected
                ? new SolidColorBrush(Color.FromRgb(255, 20, 147))
                : new SolidColorBrush(Color.FromArgb(136, 255, 20, 147));
        }
    }

    /// <summary>
    /// Lazy depth-first walk that yields every Button under parent, including buttons nested inside
    /// other buttons.
    /// </summary>
    private static IEnumerable<Button> FindButtons(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is Button button)
            {
                yield return button;
            }

            foreach (var nested in FindButtons(child))
            {
                yield return nested;
            }
        }
    }
}
