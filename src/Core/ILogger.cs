/*
 * Logs messages to the console. Info prints them plainly, while Warning and Error add a prefix and
 * a colour, then reset the colour so later output is not tinted.
 */
namespace ToneBurst.Core;

public interface ILogger
{
    void Info(string message);
    void Warning(string message);
    void Error(string message);
}

public class ConsoleLogger : ILogger
{
    public void Info(string message) => Console.WriteLine(message);

    public void Warning(string message)
    {
        Console.ForegroundColor = ConsoleColor.Yellow;
        Console.WriteLine("WARNING: " + message);
        Console.ResetColor();
    }

    public void Error(string message)
    {
        Console.ForegroundColor = ConsoleColor.Red;
        Console.WriteLine("ERROR: " + message);
        Console.ResetColor();
    }
}
