/*
 * Shows a small, borderless, always-on-top strip that stays out of the taskbar while a sharing
 * session is active. Its button runs the caller's stop callback. Dragging the text panel moves the
 * window. Once loaded, it places itself near the bottom-right corner of the work area.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Zalvivio.Remote.Windows;

public sealed class SessionBanner : Window
{
    public SessionBanner(Action stop)
    {
        Title = "Zalvivio Remote — Compartilhamento ativo";
        Width = 470; Height = 92; Topmost = true; ShowInTaskbar = false;
        WindowStyle = WindowStyle.None; ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(156, 41, 60));
        var root = new DockPanel { Margin = new Thickness(14) };
        var button = new Button { Content = "Encerrar", Background = Brushes.White, Foreground = Background, VerticalAlignment = VerticalAlignment.Center };
        button.Click += (_, _) => stop();
        DockPanel.SetDock(button, Dock.Right);
        root.Children.Add(button);
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(new TextBlock { Text = "ZALVIVIO · SESSÃO ATIVA", Foreground = Brushes.White, FontWeight = FontWeights.Bold });
        panel.Children.Add(new TextBlock { Text = "Tela e controle compartilhados\nCtrl + Alt + Shift + F10 encerra", Foreground = Brushes.White, FontSize = 11, Margin = new Thickness(0,5,10,0) });
        panel.MouseLeftButtonDown += (_, _) => DragMove();
        root.Children.Add(panel);
        Content = root;
        // Placement waits for Loaded and uses the fixed 470×92 size with a 16-unit gap from the
        // work area's right and bottom edges.
        Loaded += (_, _) => { Left = SystemParameters.WorkArea.Right - Width - 16; Top = SystemParameters.WorkArea.Bottom - Height - 16; };
    }
}
