/*
 * Provides a WPF overlay canvas that shows short-lived notification cards stacked in its
 * bottom-right corner. Show switches to the UI dispatcher, builds a card with BuildToast, inserts
 * it at the top of the stack and runs AnimateIn. It then starts a one-shot timer for that card,
 * whose tick runs AnimateOut and removes the card once the fade ends. Each card owns its own timer
 * and animations; the only shared state is the stack panel. The canvas ignores hit testing, so its
 * cards never intercept input.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Media.Effects;
#nullable enable

namespace Bradaza.Shared
{
    public class ToastHost : Canvas
    {
        /// <summary>
        /// The one vertical stack holding every live toast. Index 0 is the top, so the newest card
        /// appears above the older ones.
        /// </summary>
        private readonly StackPanel _stack;

        public ToastHost()
        {
            IsHitTestVisible = false;
            _stack = new StackPanel
            {
                Orientation = Orientation.Vertical,
            };
            // The stack is pinned 24 units from the canvas's bottom and right edges, so its
            // placement depends on the size the canvas is given.
            SetBottom(_stack, 24);
            SetRight(_stack, 24);
            Children.Add(_stack);
        }

        /// <summary>
        /// Invoke runs synchronously on the UI thread, so Show can be called from any thread. If
        /// there is no current Application, nothing is shown. durationMs is counted from insertion
        /// and includes the 220 ms entrance; the 180 ms exit comes after it.
        /// </summary>
        public void Show(string message, ToastType type = ToastType.Info, int durationMs = 4000)
        {
            Application.Current?.Dispatcher.Invoke(() =>
            {
                var toast = BuildToast(message, type);
                _stack.Children.Insert(0, toast);

                AnimateIn(toast);

                var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(durationMs) };
                timer.Tick += (_, _) =>
                {
                    // Stopping on the first tick makes the timer fire only once per toast.
                    timer.Stop();
                    // Removal waits for the fade to finish so the card does not vanish
                    // mid-animation.
                    AnimateOut(toast, () => _stack.Children.Remove(toast));
                };
                timer.Start();
            });
        }

        private static Border BuildToast(string message, ToastType type)
        {
            // Info and any other value use the blue default.
            var (accent, icon) = type switch
            {
                ToastType.Success => (Color.FromRgb(0, 208, 132), "✓"),
                ToastType.Warning => (Color.FromRgb(245, 158, 11), "⚠"),
                ToastType.Error => (Color.FromRgb(255, 79, 106), "✕"),
                _ => (Color.FromRgb(79, 110, 247), "ℹ"),
            };

            var iconText = new TextBlock
            {
                Text = icon,
                Foreground = new SolidColorBrush(accent),
                FontSize = 14,
                FontWeight = FontWeights.Bold,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, 1, 10, 0),
            };

            var messageText = new TextBlock
            {
                Text = message,
                Foreground = new SolidColorBrush(Color.FromRgb(240, 244, 255)),
                FontSize = 13,
                FontFamily = new FontFamily("Segoe UI Variable, Segoe UI, sans-serif"),
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 320,
                VerticalAlignment = VerticalAlignment.Center,
            };

            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            row.Children.Add(iconText);
            row.Children.Add(messageText);

            var accentBar = new Border
            {
                Width = 3,
                Background = new SolidColorBrush(accent),
                CornerRadius = new CornerRadius(2, 0, 0, 2),
                Margin = new Thickness(0, 0, 14, 0),
            };

            var inner = new StackPanel { Orientation = Orientation.Horizontal };
            inner.Children.Add(accentBar);
            inner.Children.Add(row);

            // Opacity 0 and a Y offset of 16 match AnimateIn's start values, so the card does not
            // flash in place before animating. The TranslateTransform must stay, because both
            // animation methods cast RenderTransform to it.
            return new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(15, 22, 41)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(30, 42, 69)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(0, 12, 16, 12),
                MinWidth = 260,
                MaxWidth = 380,
                Margin = new Thickness(0, 6, 0, 0),
                Child = inner,
                Opacity = 0,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    BlurRadius = 20,
                    ShadowDepth = 4,
                    Opacity = 0.6,
                },
                RenderTransform = new TranslateTransform(0, 16),
                RenderTransformOrigin = new Point(0.5, 0.5),
            };
        }

        /// <summary>
        /// Over 220 ms, fades opacity from 0 to 1 and slides Y from 16 to 0; only the slide uses
        /// the ease-out curve.
        /// </summary>
        private static void AnimateIn(Border toast)
        {
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220));
            var slideIn = new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(220));
            slideIn.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };

            toast.BeginAnimation(OpacityProperty, fadeIn);
            ((TranslateTransform)toast.RenderTransform).BeginAnimation(TranslateTransform.YProperty, slideIn);
        }

        /// <summary>
        /// Over 180 ms, fades to 0 while sliding down 8 units. Both animations last equally long,
        /// so completion is taken from the fade alone.
        /// </summary>
        private static void AnimateOut(Border toast, Action onComplete)
        {
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(180));
            var slideOut = new DoubleAnimation(0, 8, TimeSpan.FromMilliseconds(180));

            fadeOut.Completed += (_, _) => onComplete();

            toast.BeginAnimation(OpacityProperty, fadeOut);
            ((TranslateTransform)toast.RenderTransform).BeginAnimation(TranslateTransform.YProperty, slideOut);
        }
    }
}
