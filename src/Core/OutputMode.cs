/*
 * Names three output modes, whose values are 0, 1 and 2 in declaration order.
 */
namespace ToneBurst.Core;

public enum OutputMode
{
    Generate,
    Image,
    Analyze
}
