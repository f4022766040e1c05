/*
 * Compares two audio analysis files and writes their results as one overlay chart, and optionally
 * a CSV for sweeps. The filename decides whether both files go through sweep or burst analysis.
 * Each file gets its own analyzer, and both analyzers share a logger that discards messages, so
 * only this class's progress reaches the user. The decoded DTMF digits of the two files must match
 * before any output is produced. If neither or only one file decodes, the comparison continues
 * with a warning. Output names are built from both input names through the shared
 * DirectoryManager.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using ToneBurst.Core;

namespace ToneBurst.Services;

/// <summary>
/// Holds no state beyond its two injected services, so one instance can run Compare any number of
/// times.
/// </summary>
public class CompareService
{
    /// <summary>
    /// Resolves the user's input names to real paths and builds every output path.
    /// </summary>
    private readonly DirectoryManager _dirs;
    /// <summary>
    /// Receives user-facing progress and errors, while the analyzers it creates report to a
    /// SilentLogger instead.
    /// </summary>
    private readonly ILogger _log;

    public CompareService(DirectoryManager dirs, ILogger log)
    {
        _dirs = dirs;
        _log = log;
    }

    /// <summary>
    /// Detects if a file is a sweep file by checking for "sweep" in the filename.
    /// </summary>
    private bool IsSweepFile(string path)
    {
        // Matches case-insensitively on the file name without its extension, so "Room_SWEEP.wav"
        // counts as a sweep and a folder named "sweep" does not.
        return Path.GetFileNameWithoutExtension(path).ToLowerInvariant().Contains("sweep");
    }

    /// <summary>
    /// Compares two files and generates an overlay visualization.
    /// Auto-detects file type (burst vs sweep) and routes to appropriate comparison.
    /// </summary>
    public void Compare(CompareOptions opts)
    {
        // Both names are resolved before the existence checks, so the exception message shows the
        // resolved path rather than the raw argument.
        var pathA = _dirs.ResolveInputPath(opts.FileA);
        var pathB = _dirs.ResolveInputPath(opts.FileB);

        // A missing input throws to the caller, while a type mismatch further down is only logged.
        if (!File.Exists(pathA))
            throw new FileNotFoundException($"File A not found: {pathA}");
        if (!File.Exists(pathB))
            throw new FileNotFoundException($"File B not found: {pathB}");

        var isSweepA = IsSweepFile(pathA);
        var isSweepB = IsSweepFile(pathB);

        // Two sweeps go to the sweep path and two non-sweeps to the burst path. A mixed pair logs
        // an error and returns without writing anything or throwing.
        if (isSweepA && isSweepB)
        {
            CompareSweeps(pathA, pathB, opts);
        }
        else if (!isSweepA && !isSweepB)
        {
            CompareBursts(pathA, pathB, opts);
        }
        else
        {
            _log.Error("Cannot compare a burst file with a sweep file. Both files must be the same type.");
        }
    }

    /// <summary>
    /// Compares two sweep analysis files and overlays their frequency response curves.
    /// </summary>
    private void CompareSweeps(string pathA, string pathB, CompareOptions opts)
    {
        _log.Info("");
        _log.Info("A/B Sweep Comparison");
        _log.Info("====================");
        _log.Info($"  File A ({opts.LabelA}): {Path.GetFileName(pathA)}");
        _log.Info($"  File B ({opts.LabelB}): {Path.GetFileName(pathB)}");
        _log.Info("");

        // One SilentLogger serves both analyzers because it keeps no state.
        var silentLog = new SilentLogger();
        _log.Info("Analyzing File A...");
        var analyzerA = new SweepAnalyzer(_dirs, silentLog);
        // A and B are both analyzed before either result is checked, so File B is still processed
        // even when File A has failed.
        var resultA = AnalyzeSweepForCompare(analyzerA, pathA, opts);
        
        _log.Info("Analyzing File B...");
        var analyzerB = new SweepAnalyzer(_dirs, silentLog);
        var resultB = AnalyzeSweepForCompare(analyzerB, pathB, opts);

        // A null result means AnalyzeSweepForCompare caught an exception. A result with no bursts
        // is refused in the same way, because it leaves nothing to plot.
        if (resultA == null || resultA.Bursts.Count == 0)
        {
            _log.Error("Failed to analyze File A.");
            return;
        }
        
        if (resultB == null || resultB.Bursts.Count == 0)
        {
            _log.Error("Failed to analyze File B.");
            return;
        }

        // Validate DTMF parameters match - sweeps should have been generated with same parameters
        if (resultA.DtmfDecoded && resultB.DtmfDecoded)
        {
            _log.Info($"  DTMF A: '{resultA.DtmfDigits}' [{resultA.DtmfBandUsed} band]");
            _log.Info($"  DTMF B: '{resultB.DtmfDigits}' [{resultB.DtmfBandUsed} band]");
            
            // Compare the DTMF digits to ensure same parameters
            if (resultA.DtmfDigits != resultB.DtmfDigits)
            {
                // For the error message only, the digits after the leading '2' are read as a 5-digit
                // start frequency, a 5-digit end, a 2-digit octave fraction and a 4-digit interval.
                // Any field that does not fit the string's length prints as "?".
                var aStart = resultA.DtmfDigits.Length >= 6 ? resultA.DtmfDigits.Substring(1, 5) : "?";
                var bStart = resultB.DtmfDigits.Length >= 6 ? resultB.DtmfDigits.Substring(1, 5) : "?";
                // For example, a 14-character string yields a start field and an octave field, but
                // its interval prints as "?" because 14 is below 17.
                var aOct = resultA.DtmfDigits.Length >= 13 ? resultA.DtmfDigits.Substring(11, 2) : "?";
                var bOct = resultB.DtmfDigits.Length >= 13 ? resultB.DtmfDigits.Substring(11, 2) : "?";
                var aInterval = resultA.DtmfDigits.Length >= 17 ? resultA.DtmfDigits.Substring(13, 4) : "?";
                var bInterval = resultB.DtmfDigits.Length >= 17 ? resultB.DtmfDigits.Substring(13, 4) : "?";
                
                // Equality is tested on the whole digit string, so a difference in the
                // end-frequency field also stops the comparison, even though the message does not
                // print that field. Returning here means no SVG or CSV is written.
                _log.Error("DTMF parameters do not match between files!");
                _log.Error($"  File A: Start={aStart}Hz, Oct=1/{aOct}, Interval={aInterval}ms");
                _log.Error($"  File B: Start={bStart}Hz, Oct=1/{bOct}, Interval={bInterval}ms");
                _log.Error("Both sweep files must use the same generation parameters for a valid comparison.");
                return;
            }
            _log.Info("  DTMF parameters match ✓");
        }
        else if (!resultA.DtmfDecoded && !resultB.DtmfDecoded)
        {
            // Neither file carries readable DTMF, so the curves are compared without checking that
            // they were generated alike.
            _log.Warning("Could not decode DTMF from either file. Proceeding without parameter validation.");
        }
        else
        {
            // Exactly one file decoded, and a single code gives nothing to compare against.
            _log.Warning("Could not decode DTMF from one file. Proceeding without parameter validation.");
        }

        _log.Info("");

        var resultsA = resultA.Bursts;
        var resultsB = resultB.Bursts;

        _log.Info($"  File A: {resultsA.Count} bursts analyzed");
        _log.Info($"  File B: {resultsB.Count} bursts analyzed");

        // Generate overlay SVG
        if (opts.SvgOverlay)
        {
            var svg = RenderSweepOverlaySvg(resultsA, resultsB, opts);
            // The name combines both input names, so "a.wav" and "b.wav" give "compare_a_vs_b" and
            // a later run on the same pair targets the same name.
            var baseName = $"compare_{Path.GetFileNameWithoutExtension(pathA)}_vs_{Path.GetFileNameWithoutExtension(pathB)}";
            var path = _dirs.GetOutputPath(baseName, ".svg", OutputMode.Image);
            File.WriteAllText(path, svg);
            _log.Info($"  Overlay SVG: {path}");
        }

        // Generate CSV data
        if (opts.CsvExport)
        {
            // The CSV reuses the SVG's base name with a .csv extension and the same output mode.
            var csvPath = ExportComparisonCsv(resultsA, resultsB, pathA, pathB, opts);
            _log.Info($"  CSV Export: {csvPath}");
        }

        _log.Info("");
        _log.Info("Comparison complete.");
    }

    /// <summary>
    /// Analyzes a sweep file silently and returns the results including DTMF decode info.
    /// </summary>
    private SweepAnalysisResult? AnalyzeSweepForCompare(SweepAnalyzer analyzer, string path, CompareOptions opts)
    {
        // Any exception from analysis is logged with its message and turned into null, which
        // CompareSweeps reports as a failed file.
        try
        {
            // Every SVG and PNG option is switched off, so the analyzer only returns its result
            // object and writes no images of its own.
            var analyzeOpts = new SweepAnalyzeOptions
            {
                InputPath = path,
                ThresholdDb = opts.ThresholdDb,
                WindowPeriods = opts.WindowPeriods,
                SvgSweep = false,
                SvgMini = false,
                SvgDiscrete = false,
                PngSweep = false,
                PngMini = false,
                PngDiscrete = false
            };
            return analyzer.AnalyzeForResults(analyzeOpts);
        }
        catch (Exception ex)
        {
            _log.Error($"Analysis failed: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Compares two burst analysis files and overlays their ring-down curves.
    /// </summary>
    private void CompareBursts(string pathA, string pathB, CompareOptions opts)
    {
        _log.Info("");
        _log.Info("A/B Burst Comparison");
        _log.Info("====================");
        _log.Info($"  File A ({opts.LabelA}): {Path.GetFileName(pathA)}");
        _log.Info($"  File B ({opts.LabelB}): {Path.GetFileName(pathB)}");
        _log.Info("");

        var silentLog = new SilentLogger();
        var analyzerA = new BurstAnalyzer(_dirs, silentLog);
        var analyzerB = new BurstAnalyzer(_dirs, silentLog);

        _log.Info("Analyzing File A...");
        // Analyze is not wrapped in a try/catch here, so an exception from either burst analysis
        // propagates out of Compare.
        var resultA = analyzerA.Analyze(new BurstAnalyzeOptions
        {
            InputPath = pathA,
            ThresholdDb = opts.ThresholdDb,
            WindowPeriods = opts.WindowPeriods,
            OutputSvg = false,
            OutputPng = false
        });

        _log.Info("Analyzing File B...");
        var resultB = analyzerB.Analyze(new BurstAnalyzeOptions
        {
            InputPath = pathB,
            ThresholdDb = opts.ThresholdDb,
            WindowPeriods = opts.WindowPeriods,
            OutputSvg = false,
            OutputPng = false
        });

        // Only null is rejected for bursts; there is no burst-count check as on the sweep path.
        if (resultA == null || resultB == null)
        {
            _log.Error("Failed to analyze one or both files.");
            return;
        }

        // Validate DTMF frequencies match
        if (resultA.DtmfDecoded && resultB.DtmfDecoded)
        {
            _log.Info($"  DTMF A: '{resultA.DtmfDigits}' ({resultA.DtmfDecodedFreq} Hz) [{resultA.DtmfBandUsed} band]");
            _log.Info($"  DTMF B: '{resultB.DtmfDigits}' ({resultB.DtmfDecodedFreq} Hz) [{resultB.DtmfBandUsed} band]");
            
            // The digits decide the match, but the error message prints the decoded frequencies so
            // the user can see how they differ.
            if (resultA.DtmfDigits != resultB.DtmfDigits)
            {
                _log.Error("DTMF parameters do not match between files!");
                _log.Error($"  File A frequency: {resultA.DtmfDecodedFreq} Hz");
                _log.Error($"  File B frequency: {resultB.DtmfDecodedFreq} Hz");
                _log.Error("Both burst files must be generated at the same frequency for a valid comparison.");
                return;
            }
            _log.Info("  DTMF parameters match ✓");
        }
        else if (!resultA.DtmfDecoded && !resultB.DtmfDecoded)
        {
            _log.Warning("Could not decode DTMF from either file. Proceeding without parameter validation.");
        }
        else
        {
            _log.Warning("Could not decode DTMF from one file. Proceeding without parameter validation.");
        }

        _log.Info("");
        _log.Info($"  File A: {resultA.Frequency:F0} Hz, analyzed");
        _log.Info($"  File B: {resultB.Frequency:F0} Hz, analyzed");

        // Generate overlay using SvgRenderer.RenderEtcCompare
        if (opts.SvgOverlay)
        {
            var renderer = new SvgRenderer();
            // A positive ThresholdDb is negated, so 50 gives -50 dB. Zero or a negative value
            // falls back to -40 dB.
            double noiseThreshold = opts.ThresholdDb > 0 ? -opts.ThresholdDb : -40.0;
            // Only File A's sample rate, frequency and reference samples are passed, so File B's
            // samples are drawn on A's time and level scale.
            var svg = renderer.RenderEtcCompare(
                resultA.Samples, resultB.Samples,
                resultA.SampleRate, resultA.Frequency,
                resultA.ReferenceSamples, noiseThreshold,
                opts.LabelA, opts.LabelB, _log);

            var baseName = $"compare_{Path.GetFileNameWithoutExtension(pathA)}_vs_{Path.GetFileNameWithoutExtension(pathB)}";
            var path = _dirs.GetOutputPath(baseName, ".svg", OutputMode.Image);
            File.WriteAllText(path, svg);
            _log.Info($"  Overlay SVG: {path}");
        }

        _log.Info("");
        _log.Info("Comparison complete.");
    }

    /// <summary>
    /// Renders an SVG overlay of two sweep frequency response curves.
    /// </summary>
    private string RenderSweepOverlaySvg(List<BurstResult> resultsA, List<BurstResult> resultsB, CompareOptions opts)
    {
        // Invariant formatting keeps a dot as the decimal separator in coordinates, which SVG
        // needs whatever the machine's locale.
        var ci = CultureInfo.InvariantCulture;
        int w = 1200, h = 800;
        int mL = 80, mR = 40, mT = 60, mB = 80;
        // The plot area is 1200-80-40 = 1080 pixels wide and 800-60-80 = 660 pixels high.
        int pW = w - mL - mR, pH = h - mT - mB;

        // Find data ranges
        double minFreq = double.MaxValue, maxFreq = 0;
        double minRatio = double.MaxValue, maxRatio = 0;

        // The ranges span both result sets, so the two curves share one pair of axes. The callers
        // only pass lists that are not empty, so the sentinel start values are always replaced.
        foreach (var r in resultsA)
        {
            if (r.Frequency < minFreq) minFreq = r.Frequency;
            if (r.Frequency > maxFreq) maxFreq = r.Frequency;
            if (r.RatioPercent < minRatio) minRatio = r.RatioPercent;
            if (r.RatioPercent > maxRatio) maxRatio = r.RatioPercent;
        }
        foreach (var r in resultsB)
        {
            if (r.Frequency < minFreq) minFreq = r.Frequency;
            if (r.Frequency > maxFreq) maxFreq = r.Frequency;
            if (r.RatioPercent < minRatio) minRatio = r.RatioPercent;
            if (r.RatioPercent > maxRatio) maxRatio = r.RatioPercent;
        }

        // Enforce a minimum range
        var yRange = maxRatio - minRatio;
        // A floor of 0.5 % keeps near-flat data from being stretched over the full plot height.
        if (yRange < 0.5) yRange = 0.5;

        // Calculate nice scale
        double rough = yRange / 12;
        // The step is the smallest of 0.1, 0.2, 0.5, 1, 2, 5, 10 or 20 that is at least a twelfth
        // of the range. Ratios from 1.3 to 7.9 give 6.6 / 12 = 0.55, so the step is 1 and the axis
        // runs from 1 to 8.
        double step = rough <= 0.1 ? 0.1 : rough <= 0.2 ? 0.2 : rough <= 0.5 ? 0.5 : rough <= 1 ? 1 : rough <= 2 ? 2 : rough <= 5 ? 5 : rough <= 10 ? 10 : 20;

        minRatio = Math.Floor(minRatio / step) * step;
        maxRatio = Math.Ceiling(maxRatio / step) * step;
        // The axis never starts below 0 %, and it always spans at least one step.
        if (minRatio < 0) minRatio = 0;
        if (maxRatio - minRatio < step) maxRatio = minRatio + step;

        var yTotal = maxRatio - minRatio;

        // The x axis is logarithmic. Bursts that all share one frequency get one decade around it.
        double logMin = Math.Log10(minFreq);
        double logMax = Math.Log10(maxFreq);
        double logRange = logMax - logMin;
        // When every burst has the same frequency, the axis is widened to one decade starting half
        // a decade below, so the points land at the horizontal centre instead of dividing by zero.
        if (logRange == 0) { logMin -= 0.5; logRange = 1; }

        var sb = new StringBuilder(16384);
        sb.AppendLine("<?xml version='1.0' encoding='UTF-8'?>");
        sb.AppendLine($"<svg width='{w}' height='{h}' xmlns='http://www.w3.org/2000/svg'>");
        sb.AppendLine("<rect width='100%' height='100%' fill='#0d0d0d'/>");

        // Title
        sb.AppendLine($"<text x='{w / 2}' y='30' font-family='Arial' font-size='22' font-weight='bold' text-anchor='middle' fill='#5FBDBD'>A/B Sweep Comparison - Frequency vs |Diff| %</text>");

        // Legend at top center
        int legendY = mT - 12;
        // A's legend entry sits left of centre in magenta and B's sits right of centre in blue,
        // matching the curve colours used below.
        sb.AppendLine($"<line x1='{w / 2 - 180}' y1='{legendY - 3}' x2='{w / 2 - 150}' y2='{legendY - 3}' stroke='#D02090' stroke-width='2'/>");
        sb.AppendLine($"<circle cx='{w / 2 - 165}' cy='{legendY - 3}' r='3' fill='#D02090'/>");
        sb.AppendLine($"<text x='{w / 2 - 145}' y='{legendY}' font-family='Arial' font-size='12' fill='#D02090'>{EscapeXml(opts.LabelA)}</text>");
        
        sb.AppendLine($"<line x1='{w / 2 + 20}' y1='{legendY - 3}' x2='{w / 2 + 50}' y2='{legendY - 3}' stroke='#4169E1' stroke-width='2'/>");
        sb.AppendLine($"<circle cx='{w / 2 + 35}' cy='{legendY - 3}' r='3' fill='#4169E1'/>");
        sb.AppendLine($"<text x='{w / 2 + 55}' y='{legendY}' font-family='Arial' font-size='12' fill='#4169E1'>{EscapeXml(opts.LabelB)}</text>");

        // Plot area
        sb.AppendLine($"<rect x='{mL}' y='{mT}' width='{pW}' height='{pH}' fill='#1a1a1a' stroke='#888888' stroke-width='2'/>");

        // Y grid and labels
        var yFmt = step < 1 ? "F1" : "F0";
        // The 0.001 tolerance keeps rounding in the repeated additions from dropping the top
        // gridline. Labels use one decimal only when the step is below 1.
        for (double r = minRatio; r <= maxRatio + 0.001; r += step)
        {
            // SVG y grows downward, so the value is subtracted from the plot bottom and minRatio
            // sits on the lower edge.
            var py = mT + pH - ((r - minRatio) / yTotal) * pH;
            sb.AppendLine($"<line x1='{mL}' y1='{py.ToString("F1", ci)}' x2='{mL + pW}' y2='{py.ToString("F1", ci)}' stroke='#404040' stroke-width='0.5'/>");
            sb.AppendLine($"<text x='{mL - 10}' y='{(py + 4).ToString("F1", ci)}' font-family='Arial' font-size='11' text-anchor='end' fill='#aaaaaa'>{r.ToString(yFmt, ci)}%</text>");
        }

        // X grid and labels (log frequency)
        var decades = new[] { 10, 100, 1000, 10000 };
        // Unlabelled minor gridlines are placed at 1 to 9 times each decade from 10 to 90000, and
        // only where they fall inside the data's frequency span.
        foreach (var decade in decades)
        {
            for (int m = 1; m <= 9; m++)
            {
                var freq = decade * m;
                if (freq >= minFreq && freq <= maxFreq)
                {
                    var px = mL + ((Math.Log10(freq) - logMin) / logRange) * pW;
                    sb.AppendLine($"<line x1='{px.ToString("F1", ci)}' y1='{mT}' x2='{px.ToString("F1", ci)}' y2='{mT + pH}' stroke='#404040' stroke-width='0.5'/>");
                }
            }
        }

        // Marked frequencies
        var markedFreqs = new[] { 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000 };
        foreach (var freq in markedFreqs)
        {
            if (freq >= minFreq && freq <= maxFreq)
            {
                var px = mL + ((Math.Log10(freq) - logMin) / logRange) * pW;
                // Integer division gives the kilo label, so 2000 becomes "2k" and 20000 becomes
                // "20k".
                var label = freq >= 1000 ? $"{freq / 1000}k" : $"{freq}";
                sb.AppendLine($"<text x='{px.ToString("F1", ci)}' y='{mT + pH + 20}' font-family='Arial' font-size='12' text-anchor='middle' fill='#ffffff'>{label}</text>");
            }
        }

        // Axis titles
        sb.AppendLine($"<text x='{w / 2}' y='{h - 20}' font-family='Arial' font-size='14' text-anchor='middle' fill='#ffffff'>Frequency (Hz)</text>");
        sb.AppendLine($"<text x='20' y='{h / 2}' font-family='Arial' font-size='14' text-anchor='middle' fill='#ffffff' transform='rotate(-90, 20, {h / 2})'>|Diff| %</text>");

        // Draw spline curves
        RenderSplineCurve(sb, resultsA, mL, mT, pW, pH, minRatio, yTotal, logMin, logRange, "#D02090", 2, ci);
        RenderSplineCurve(sb, resultsB, mL, mT, pW, pH, minRatio, yTotal, logMin, logRange, "#4169E1", 2, ci);

        // Draw data points for A
        foreach (var r in resultsA)
        {
            var px = mL + ((Math.Log10(r.Frequency) - logMin) / logRange) * pW;
            var py = mT + pH - ((r.RatioPercent - minRatio) / yTotal) * pH;
            sb.AppendLine($"<circle cx='{px.ToString("F2", ci)}' cy='{py.ToString("F2", ci)}' r='3' fill='#D02090' stroke='#ffffff' stroke-width='0.5'/>");
        }

        // Draw data points for B
        foreach (var r in resultsB)
        {
            var px = mL + ((Math.Log10(r.Frequency) - logMin) / logRange) * pW;
            var py = mT + pH - ((r.RatioPercent - minRatio) / yTotal) * pH;
            sb.AppendLine($"<circle cx='{px.ToString("F2", ci)}' cy='{py.ToString("F2", ci)}' r='3' fill='#4169E1' stroke='#ffffff' stroke-width='0.5'/>");
        }

        // Border
        sb.AppendLine($"<rect x='{mL}' y='{mT}' width='{pW}' height='{pH}' fill='none' stroke='#888888' stroke-width='3'/>");

        sb.AppendLine("</svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Renders a spline curve for a set of results.
    /// </summary>
    private void RenderSplineCurve(StringBuilder sb, List<BurstResult> results, int mL, int mT, int pW, int pH,
        double minRatio, double yRange, double logMin, double logRange, string color, double width, CultureInfo ci)
    {
        // Each point uses the same log-x and inverted-y mapping as the dots the caller draws, so
        // the curve passes through them.
        var points = new List<(double px, double py)>();
        foreach (var r in results)
        {
            var px = mL + ((Math.Log10(r.Frequency) - logMin) / logRange) * pW;
            var py = mT + pH - ((r.RatioPercent - minRatio) / yRange) * pH;
            points.Add((px, py));
        }

        // With fewer than two points no path is emitted, and a lone point is still shown as the
        // caller's dot.
        if (points.Count < 2) return;

        // Catmull-Rom to Bezier
        var path = new StringBuilder();
        path.Append($"M {points[0].px.ToString("F2", ci)},{points[0].py.ToString("F2", ci)}");

        // Each segment runs from p1 to p2. At the ends the missing neighbour is replaced by the
        // end point itself.
        for (int i = 0; i < points.Count - 1; i++)
        {
            var p0 = i > 0 ? points[i - 1] : points[0];
            var p1 = points[i];
            var p2 = points[i + 1];
            var p3 = i + 2 < points.Count ? points[i + 2] : points[points.Count - 1];

            // Control points are offset by neighbour span × 0.2 / 3. For example, if p0.px is 100
            // and p2.px is 250, cp1x is p1.px + 10.
            var tension = 0.2;
            var cp1x = p1.px + (p2.px - p0.px) * tension / 3;
            var cp1y = p1.py + (p2.py - p0.py) * tension / 3;
            var cp2x = p2.px - (p3.px - p1.px) * tension / 3;
            var cp2y = p2.py - (p3.py - p1.py) * tension / 3;

            path.Append($" C {cp1x.ToString("F2", ci)},{cp1y.ToString("F2", ci)} {cp2x.ToString("F2", ci)},{cp2y.ToString("F2", ci)} {p2.px.ToString("F2", ci)},{p2.py.ToString("F2", ci)}");
        }

        // The path is unfilled and takes the caller's colour and stroke width.
        sb.AppendLine($"<path d='{path}' fill='none' stroke='{color}' stroke-width='{width.ToString("F1", ci)}'/>");
    }

    /// <summary>
    /// Exports comparison data to CSV.
    /// </summary>
    private string ExportComparisonCsv(List<BurstResult> resultsA, List<BurstResult> resultsB, 
        string pathA, string pathB, CompareOptions opts)
    {
        // Lines starting with "#" carry the labels and file names ahead of the column header row.
        var sb = new StringBuilder();
        sb.AppendLine($"# A/B Sweep Comparison");
        sb.AppendLine($"# File A ({opts.LabelA}): {Path.GetFileName(pathA)}");
        sb.AppendLine($"# File B ({opts.LabelB}): {Path.GetFileName(pathB)}");
        sb.AppendLine("Frequency (Hz),|Diff| A (%),|Diff| B (%),Delta (B-A) (%)");

        // Merge results by frequency
        var dictB = new Dictionary<double, BurstResult>();
        // Keys are frequencies rounded to two decimals. If two B bursts round to the same key, the
        // later one wins.
        foreach (var r in resultsB)
        {
            dictB[Math.Round(r.Frequency, 2)] = r;
        }

        // Rows follow A's order. When B has no burst at the same rounded frequency, its ratio and
        // delta stay blank. Delta is B minus A, so 3.10 for A and 3.45 for B gives 0.35.
        foreach (var r in resultsA)
        {
            var freqKey = Math.Round(r.Frequency, 2);
            var ratioB = "";
            var delta = "";

            if (dictB.TryGetValue(freqKey, out var rb))
            {
                ratioB = rb.RatioPercent.ToString("F2", CultureInfo.InvariantCulture);
                delta = (rb.RatioPercent - r.RatioPercent).ToString("F2", CultureInfo.InvariantCulture);
            }

            sb.AppendLine($"{r.Frequency.ToString("F2", CultureInfo.InvariantCulture)},{r.RatioPercent.ToString("F2", CultureInfo.InvariantCulture)},{ratioB},{delta}");
        }

        // Add any frequencies only in B
        var freqsA = new HashSet<double>(resultsA.ConvertAll(r => Math.Round(r.Frequency, 2)));
        // Frequencies present only in B are appended after all of A's rows, with the A and delta
        // columns left empty.
        foreach (var r in resultsB)
        {
            if (!freqsA.Contains(Math.Round(r.Frequency, 2)))
            {
                sb.AppendLine($"{r.Frequency.ToString("F2", CultureInfo.InvariantCulture)},,{r.RatioPercent.ToString("F2", CultureInfo.InvariantCulture)},");
            }
        }

        var baseName = $"compare_{Path.GetFileNameWithoutExtension(pathA)}_vs_{Path.GetFileNameWithoutExtension(pathB)}";
        // The CSV uses the same output mode as the images, so it is written beside the SVG.
        var path = _dirs.GetOutputPath(baseName, ".csv", OutputMode.Image);
        File.WriteAllText(path, sb.ToString());
        return path;
    }

    /// <summary>
    /// The ampersand is replaced first so the ampersands of the entities added afterwards are not
    /// escaped a second time.
    /// </summary>
    private static string EscapeXml(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("'", "&apos;");
}

/// <summary>
/// A silent logger that discards all messages - used for internal analysis without console output.
/// </summary>
internal class SilentLogger : ILogger
{
    /// <summary>
    /// Every method ignores its message, so analyzers given this logger produce no output.
    /// </summary>
    public void Info(string message) { }
    public void Warning(string message) { }
    public void Error(string message) { }
}
