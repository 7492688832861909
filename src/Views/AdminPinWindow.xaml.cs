/*
 * Collects a PIN from on-screen buttons and shows progress as a row of dots. The entry is compared
 * with the expected PIN once it fills every dot. A match colors all dots green-state and closes
 * with a true result after a brief delay. A mismatch shows the error color, a message and a shake,
 * then clears the entry after a longer delay. The close button returns false.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Windows.Media.Animation;

namespace Elmevik.Views;

public partial class AdminPinWindow : Window
{
    /// <summary>
    /// Digits typed so far. Never longer than _pinLength.
    /// </summary>
    private string _entered = "";
    private readonly string _targetPin;
    private readonly int _pinLength;
    private readonly List<Ellipse> _dots = new();

    public AdminPinWindow(string adminPin)
    {
        InitializeComponent();
        // A null or empty argument falls back to a built-in PIN.
        _targetPin = string.IsNullOrEmpty(adminPin) ? "1894" : adminPin;
        // At least four dots. A longer PIN sets the count, e.g. "123456" gives six dots and is
        // checked after the sixth digit.
        _pinLength = System.Math.Max(4, _targetPin.Length);
        Owner = Application.Current.MainWindow;
        BuildDots();
    }

    private void BuildDots()
    {
        // Both the visual children and the list are cleared so indexes in _dots match the
        // displayed dots.
        PinDotsContainer.Children.Clear();
        _dots.Clear();
        for (int i = 0; i < _pinLength; i++)
        {
            var e = new Ellipse
            {
                Width = 14,
                Height = 14,
                Margin = new Thickness(6, 0, 6, 0),
                Fill = new SolidColorBrush(Color.FromRgb(0x33, 0x41, 0x55))
            };
            PinDotsContainer.Children.Add(e);
            _dots.Add(e);
        }
    }

    /// <summary>
    /// SUCCESS or ERROR colors every dot alike. Otherwise the first _entered.Length dots are filled
    /// and the rest stay dim.
    /// </summary>
    private void UpdateDots(string state = "NORMAL")
    {
        for (int i = 0; i < _dots.Count; i++)
        {
            Color color;
            if (state == "SUCCESS") color = Color.FromRgb(0x34, 0xD3, 0x99);
            else if (state == "ERROR") color = Color.FromRgb(0xF8, 0x71, 0x71);
            else
                color = (i < _entered.Length) ? Color.FromRgb(0x38, 0xBD, 0xF8) : Color.FromRgb(0x33, 0x41, 0x55);
            _dots[i].Fill = new SolidColorBrush(color);
        }
    }

    private void OnDigit(object sender, RoutedEventArgs e)
    {
        // Each button carries its key in Tag: "C" clears, "B" deletes the last digit, and any
        // other string is appended as typed.
        if (sender is not Button btn || btn.Tag is not string key) return;
        TvPinError.Visibility = Visibility.Collapsed;

        if (key == "C")
        {
            _entered = "";
            UpdateDots();
        }
        else if (key == "B")
        {
            if (_entered.Length > 0) _entered = _entered[..^1];
            UpdateDots();
        }
        else
        {
            // While the entry is full, including during the result delay, further digits are
            // ignored.
            if (_entered.Length < _pinLength)
            {
                _entered += key;
                UpdateDots();
                if (_entered.Length == _pinLength)
                    CheckPin();
            }
        }
    }

    private void CheckPin()
    {
        if (_entered == _targetPin)
        {
            UpdateDots("SUCCESS");
            // The short delay lets the success color show before the dialog closes.
            var timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(180) };
            timer.Tick += (_, _) =>
            {
                // Stopping inside the handler makes the timer fire only once.
                timer.Stop();
                DialogResult = true;
                Close();
            };
            timer.Start();
        }
        else
        {
            UpdateDots("ERROR");
            TvPinError.Visibility = Visibility.Visible;
            Shake();
            // The error state stays visible for 650 ms, then the entry and dots reset for a new
            // attempt.
            var timer = new DispatcherTimer { Interval = System.TimeSpan.FromMilliseconds(650) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                _entered = "";
                TvPinError.Visibility = Visibility.Collapsed;
                UpdateDots();
            };
            timer.Start();
        }
    }

    private void Shake()
    {
        var animation = new DoubleAnimation
        {
            From = 0,
            To = 10,
            Duration = System.TimeSpan.FromMilliseconds(60),
            AutoReverse = true,
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };
        // A fresh transform per shake. AutoReverse moves X from 0 to 10 and back, 120 ms in total.
        RenderTransform = new TranslateTransform();
        RenderTransform.BeginAnimation(TranslateTransform.XProperty, animation);
    }

    private void OnClose(object sender, RoutedEventArgs e)
    {
        // ShowDialog returns false to the caller, unlike a correct PIN.
        DialogResult = false;
        Close();
    }
}
