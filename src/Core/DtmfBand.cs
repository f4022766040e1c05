namespace ToneBurst.Core;

public class DtmfBand
{
    public string Name { get; }
    /// <summary>Low-group frequencies (one per row, 0-indexed rows 0-3)</summary>
    public double[] LowGroup { get; }
    /// <summary>High-group frequencies (one per column, 0-indexed cols 0-2)</summary>
    public double[] HighGroup { get; }
    /// <summary>Digit-to-frequency lookup table: digit index → (high, low) frequencies</summary>
    public int[][] DigitToFreqs { get; }

    public DtmfBand(string name, double[] lowGroup, double[] highGroup, int[][] digitToFreqs)
    {
        Name = name;
        LowGroup = lowGroup;
        HighGroup = highGroup;
        DigitToFreqs = digitToFreqs;
    }

}
