/*
 * Shows log messages as lines in a WPF RichTextBox, with warnings yellow and errors red. Every
 * call goes through Append, which moves to the control's dispatcher thread if needed, then adds a
 * Run to the document's last paragraph and scrolls to the end.
 */
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using ToneBurst.Core;
using WpfThickness = System.Windows.Thickness;

namespace ToneBurst.UI;

public class GuiLogger : ILogger
{
    private readonly RichTextBox _console;

    public GuiLogger(RichTextBox console)
    {
        _console = console;
    }

    public void Info(string message)
    {
        Append(message, null);
    }

    public void Warning(string message)
    {
        Append($"WARNING: {message}", Brushes.Yellow);
    }

    public void Error(string message)
    {
        Append($"ERROR: {message}", Brushes.Red);
    }

    private void Append(string text, SolidColorBrush? color)
    {
        // Off the UI thread, Invoke blocks the caller until the line is added, so log lines keep
        // their call order.
        if (_console.Dispatcher.CheckAccess())
        {
            AppendColored(text, color);
            return;
        }

        _console.Dispatcher.Invoke(() => AppendColored(text, color));
    }

    private void AppendColored(string text, SolidColorBrush? color)
    {
        var paragraph = _console.Document.Blocks.LastBlock as Paragraph;

        // A new margin-free Paragraph is made if the document is empty or its last block is not a
        // Paragraph.
        if (paragraph == null)
        {
            paragraph = new Paragraph { Margin = new WpfThickness(0) };
            _console.Document.Blocks.Add(paragraph);
        }

        var run = new Run(text + "\r\n");
        // A null color, as Info passes, lets the Run inherit the control's foreground.
        if (color != null)
        {
            run.Foreground = color;
        }

        paragraph.Inlines.Add(run);
        _console.ScrollToEnd();
    }
}
