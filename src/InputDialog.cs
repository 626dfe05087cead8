/*
 * A modal prompt that collects one line of text, starting with a given value fully selected. OK
 * accepts only non-blank input and sets DialogResult to true; Cancel closes through IsCancel. The
 * caller reads the entered text from InputText after the dialog closes.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace ExplorerGrid;

/// <summary>保存名などを入力する簡易ダイアログ。</summary>
public sealed class InputDialog : Window
{
    private readonly TextBox _box;

    /// <summary>
    /// Surrounding whitespace is removed here, so "  abc " is returned as "abc". The OK check below
    /// still tests the untrimmed text.
    /// </summary>
    public string InputText => _box.Text.Trim();

    public InputDialog(string title, string prompt, string current)
    {
        Title = title;
        Width = 380;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        Background = new SolidColorBrush(Color.FromRgb(0xF3, 0xF3, 0xF3));

        var panel = new StackPanel { Margin = new Thickness(16) };
        panel.Children.Add(new TextBlock
        {
            Text = prompt,
            Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
            Margin = new Thickness(0, 0, 0, 6),
        });
        _box = new TextBox
        {
            Text = current,
            Padding = new Thickness(6, 4, 6, 4),
            Foreground = new SolidColorBrush(Color.FromRgb(0x1A, 0x1A, 0x1A)),
            Background = Brushes.White,
        };
        // Selecting in the constructor alone can be lost when the window loads, so the Loaded
        // handler focuses the box and selects again.
        _box.SelectAll();
        panel.Children.Add(_box);

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(0, 14, 0, 0),
        };
        var ok = new Button { Content = "OK", Width = 80, Height = 28, IsDefault = true, Margin = new Thickness(0, 0, 8, 0) };
        ok.Click += (_, _) =>
        {
            // Empty or whitespace-only text keeps the dialog open and returns focus to the box, so
            // the caller never receives a blank value through OK.
            if (string.IsNullOrWhiteSpace(_box.Text))
            {
                _box.Focus();
                return;
            }
            // Assigning DialogResult closes a window opened with ShowDialog, which then returns
            // true.
            DialogResult = true;
        };
        var cancel = new Button { Content = "キャンセル", Width = 80, Height = 28, IsCancel = true };
        buttons.Children.Add(ok);
        buttons.Children.Add(cancel);
        panel.Children.Add(buttons);
        Content = panel;

        Loaded += (_, _) =>
        {
            _box.Focus();
            _box.SelectAll();
        };
    }
}
