/*
 * Holds settings for comparing two input files: their paths and labels, a positive threshold in
 * dB, a window length in periods, and SVG overlay and CSV export switches.
 */
using ToneBurst.Core;

namespace ToneBurst.Services;

public class CompareOptions
{
    public string FileA { get; set; } = "";
    public string FileB { get; set; } = "";
    public string LabelA { get; set; } = "A";
    public string LabelB { get; set; } = "B";
    public double ThresholdDb { get; set; } = 40.0;
    public int WindowPeriods { get; set; } = 16;
    public bool SvgOverlay { get; set; } = true;
    public bool CsvExport { get; set; } = false;
}
