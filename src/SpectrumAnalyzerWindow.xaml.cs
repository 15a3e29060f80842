/*
 * Code-behind for a window that shows a 32-bar spectrum display and an 11-slider equalizer, both
 * built in code at construction. UpdateSpectrum resamples incoming bins onto the bars. Slider
 * moves are reported as rounded dB through EqualizerBandChanged, and the ON button toggle is
 * reported through EqualizerEnabledChanged. Sliders store negated dB, so every read and write
 * flips the sign. ApplyEqualizerSettings loads saved values while _isApplyingSettings suppresses
 * the band event, whereas the auto curve and reset paths do fire it for each slider whose value
 * changes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalvaVan;

public partial class SpectrumAnalyzerWindow : Window
{
    public SpectrumAnalyzerWindow()
    {
        InitializeComponent();
        // Both builders must run after InitializeComponent, because they fill the named panels and
        // set the XAML buttons' states. Every later member indexes _bars and _eqSliders, which
        // only these calls populate.
        BuildBars();
        BuildEqualizer();
    }

    private const int BarCount = 32;
    /// <summary>
    /// The length sets the slider count at 11: index 0 is the preamp and 1 to 10 are bands.
    /// ApplyEqualizerSettings reads settings.Bands at each of these indices, so Bands must hold at
    /// least this many values after Normalize.
    /// </summary>
    private static readonly string[] EqLabels = ["PREAMP", "60", "170", "310", "600", "1K", "3K", "6K", "12K", "14K", "16K"];
    private readonly Rectangle[] _bars = new Rectangle[BarCount];
    private readonly Slider[] _eqSliders = new Slider[EqLabels.Length];
    private bool _eqOn = true;
    private bool _eqAuto;
    /// <summary>
    /// True only while ApplyEqualizerSettings writes slider values, so those writes update tooltips
    /// but are not reported as user edits.
    /// </summary>
    private bool _isApplyingSettings;

    /// <summary>
    /// Fires with (slider index, dB) whenever the user moves an equalizer slider.
    /// </summary>
    public event Action<int, double>? EqualizerBandChanged;

    /// <summary>
    /// Raised only by the ON button; loading settings changes _eqOn without raising it.
    /// </summary>
    public event Action<bool>? EqualizerEnabledChanged;

    public void ApplyEqualizerSettings(EqualizerSettings settings)
    {
        settings.Normalize();
        // The flag must be set before the slider writes, because each write synchronously runs
        // EqSlider_ValueChanged. The readout it sets is then replaced by "EQ LOADED".
        _isApplyingSettings = true;
        _eqOn = settings.Enabled;
        // Loaded values replace any auto curve, so the AUTO button is shown inactive.
        _eqAuto = false;

        for (var i = 0; i < _eqSliders.Length; i++)
        {
            // The sign is flipped: a stored +3 dB becomes slider value -3, which sits above centre
            // because the direction is reversed.
            _eqSliders[i].Value = -settings.Bands[i];
        }

        _isApplyingSettings = false;
        EqReadout.Text = "EQ LOADED";
        ApplyEqButtonStates();
    }

    public void UpdateSpectrum(IReadOnlyList<double> bins)
    {
        // An empty frame leaves the previous bars and status untouched.
        if (bins.Count == 0)
        {
            return;
        }

        StatusText.Text = "Live audio analyzer";
        for (var i = 0; i < _bars.Length; i++)
        {
            // Spreads the bins evenly over the bars. With 64 bins, bar 0 reads bin 0, bar 16 reads
            // bin round(32.52) = 33, and bar 31 reads bin 63. With one bin, every bar reads bin 0.
            var sourceIndex = Math.Min(bins.Count - 1, (int)Math.Round((double)i / (_bars.Length - 1) * (bins.Count - 1)));
            // Bins are scaled as 0 to 255. The floor of 0.04 keeps silent bars visible, and values
            // above 255 clip to 1. A bin of 128 gives about 0.502, so a height of about 58.2 and
            // an opacity of about 0.69.
            var value = Math.Clamp(bins[sourceIndex] / 255.0, 0.04, 1.0);
            _bars[i].Height = 10 + (value * 96);
            _bars[i].Opacity = 0.38 + (value * 0.62);
        }
    }

    public void SetStatus(string status)
    {
        StatusText.Text = status;
    }

    private void BuildBars()
    {
        // One column per bar keeps the 32 bars evenly spaced.
        BarsPanel.Columns = BarCount;
        for (var i = 0; i < BarCount; i++)
        {
            var bar = new Rectangle
            {
                Width = 6,
                Height = 10,
                RadiusX = 2,
                RadiusY = 2,
                VerticalAlignment = VerticalAlignment.Bottom,
                HorizontalAlignment = HorizontalAlignment.Center,
                Fill = new LinearGradientBrush(Color.FromRgb(230, 230, 235), Color.FromRgb(255, 105, 180), 90)
            };

            _bars[i] = bar;
            BarsPanel.Children.Add(bar);
        }
    }

    private void BuildEqualizer()
    {
        EqPanel.ColumnDefinitions.Clear();
        EqPanel.Children.Clear();

        for (var i = 0; i < EqLabels.Length; i++)
        {
            var column = new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) };
            EqPanel.ColumnDefinitions.Add(column);

            var container = new Grid();
            container.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            container.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            var sliderHost = new Grid { Margin = new Thickness(0, 0, 0, 5) };
            sliderHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            sliderHost.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            sliderHost.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            sliderHost.Children.Add(new Line
            {
                X1 = 0,
                Y1 = 0,
                X2 = 22,
                Y2 = 0,
                Stroke = new SolidColorBrush(Color.FromRgb(210, 210, 216)),
                StrokeThickness = 1.5,
                Opacity = 0.85,
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center
            });

            var slider = new Slider
            {
                Orientation = Orientation.Vertical,
                // Values are negated dB, so the top end (Minimum) is +12 dB.
                IsDirectionReversed = true,
                Minimum = -12,
                Maximum = 12,
                Value = 0,
                Height = 88,
                Width = 25,
                TickFrequency = 1,
                IsSnapToTickEnabled = false,
                Style = (Style)FindResource("EqSliderStyle"),
                VerticalAlignment = VerticalAlignment.Center,
                HorizontalAlignment = HorizontalAlignment.Center,
                ToolTip = $"{EqLabels[i]}: 0 dB"
            };

            // The handler is subscribed after the initializer sets Value, so building the sliders
            // raises no band events.
            slider.ValueChanged += EqSlider_ValueChanged;

            Grid.SetRow(slider, 1);
            sliderHost.Children.Add(slider);
            // The slider's array position matches its label index, and the handler recovers the
            // index from this position.
            _eqSliders[i] = slider;
            Grid.SetRow(sliderHost, 0);
            container.Children.Add(sliderHost);

            var label = new TextBlock
            {
                Text = EqLabels[i],
                Foreground = new SolidColorBrush(Color.FromRgb(175, 175, 184)),
                FontSize = 8,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = HorizontalAlignment.Center,
                TextAlignment = TextAlignment.Center
            };
            Grid.SetRow(label, 1);
            container.Children.Add(label);

            Grid.SetColumn(container, i);
            EqPanel.Children.Add(container);
        }

        ApplyEqButtonStates();
    }

    private void EqSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (sender is not Slider slider)
        {
            return;
        }

        // Finds the slider by reference. A slider that is not in the array returns -1 and is
        // ignored.
        var index = Array.IndexOf(_eqSliders, slider);
        if (index < 0)
        {
            return;
        }

        // Snapping is off, so values can be fractional. A slider at -2.6 becomes 2.6 and rounds to
        // 3, shown as "+3 dB". The format prints a sign except for zero, and listeners receive the
        // rounded value.
        var value = Math.Round(-slider.Value);
        slider.ToolTip = $"{EqLabels[index]}: {value:+0;-0;0} dB";
        EqReadout.Text = $"{EqLabels[index]} {value:+0;-0;0} dB";

        if (!_isApplyingSettings)
        {
            EqualizerBandChanged?.Invoke(index, value);
        }
    }

    private void EqOn_Click(object sender, RoutedEventArgs e)
    {
        // Only the state and the button change; slider values stay as they are. The event carries
        // the new state.
        _eqOn = !_eqOn;
        ApplyEqButtonStates();
        EqualizerEnabledChanged?.Invoke(_eqOn);
    }

    private void EqAuto_Click(object sender, RoutedEventArgs e)
    {
        // Turning auto off leaves the curve's values in place. Turning it on writes the curve, and
        // each slider that moves raises EqualizerBandChanged because the suppression flag is not
        // set.
        _eqAuto = !_eqAuto;
        if (_eqAuto)
        {
            ApplyAutoCurve();
        }

        ApplyEqButtonStates();
    }

    private void EqReset_Click(object sender, RoutedEventArgs e)
    {
        _eqAuto = false;
        // Each slider that was not already at 0 fires ValueChanged and so reports 0 dB. The
        // readout those calls set is then overwritten below.
        foreach (var slider in _eqSliders)
        {
            slider.Value = 0;
        }

        EqReadout.Text = "RESET 0 dB";
        ApplyEqButtonStates();
    }

    private void ApplyAutoCurve()
    {
        // Bass boost, low-mid smoothing and soft top-end presence.
        int[] targetBoosts = [0, 2, 1, -1, -2, -1, 1, 2, 3, 3, 2];
        // targetBoosts has one entry per slider, with the preamp at index 0 held at 0 dB. Values
        // are negated like every other slider write.
        for (var i = 0; i < _eqSliders.Length; i++)
        {
            _eqSliders[i].Value = -targetBoosts[i];
        }
    }

    private void ApplyEqButtonStates()
    {
        ApplyEqButtonState(EqOnButton, _eqOn);
        ApplyEqButtonState(EqAutoButton, _eqAuto);
    }

    private static void ApplyEqButtonState(Button button, bool active)
    {
        // New brushes are created on each call, one per state change.
        button.Foreground = Brushes.White;
        button.Background = active
            ? new SolidColorBrush(Color.FromRgb(255, 20, 147))
            : new SolidColorBrush(Color.FromRgb(5, 5, 6));
        button.BorderBrush = active
            ? new SolidColorBrush(Color.FromRgb(255, 184, 218))
            : new SolidColorBrush(Color.FromArgb(153, 255, 20, 147));
        button.Opacity = active ? 1.0 : 0.72;
        // The label is chosen by the button's Name: only "EqOnButton" switches between ON and OFF,
        // and every other button shows AUTO.
        button.Content = button.Name == "EqOnButton"
            ? active ? "ON" : "OFF"
            : "AUTO";
    }
    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (e.ButtonState == MouseButtonState.Pressed)
        {
            // Lets the window be dragged by pressing the left button anywhere on its surface.
            DragMove();
        }
    }
}
