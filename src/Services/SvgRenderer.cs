/*
 * Turns tone-burst recordings into SVG charts of the energy-time curve in dB. A chart shows either
 * one device under test against an optional reference burst, or two DUT recordings against one
 * shared reference. Each entry point gets envelopes from HilbertTransform, resamples them onto a
 * common master grid near 768 kHz, refines their peaks, and shifts each DUT curve so its left -3
 * dB edge lands on the reference's. The aligned arrays, a shared start index xStartSample and the
 * master rate then go to the private render helpers. These map time and dB to pixels through the
 * same plot constants and append SVG text to one StringBuilder. The differences between curves are
 * summed as trapezoid areas and printed below the plot, and SavePng rasterises a saved SVG file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using ToneBurst.Core;

namespace ToneBurst.Services;

/// <summary>
/// Holds no state apart from constants, so one instance can render any number of charts; each
/// public method builds its output in a local StringBuilder.
/// </summary>
public class SvgRenderer
{
    /// <summary>
    /// Used for the numbers written into the SVG and its labels, so decimals use a '.' separator
    /// whatever the process culture is; SVG coordinate attributes would not parse with a comma.
    /// </summary>
    static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

    // Size profile (12x8 at 100 dpi)
    const int W = 1200;
    /// <summary>
    /// Every pixel coordinate below is derived from W, H and the four margins, so changing the
    /// canvas size only needs these constants.
    /// </summary>
    const int H = 800;

    // Plot area margins (pixel coords within the SVG)
    const int ML = 55, MR = 55, MT = 60, MB = 80;
    const int PW = W - ML - MR;  // 1090
    const int PH = H - MT - MB;  // 660

    // Y axis: -60 dB at bottom, 5 dB at top (65 dB range)
    const double YMin = -60.0;
    /// <summary>
    /// YToScreen does not clamp, so values outside YMin..YMax map above or below the plot
    /// rectangle.
    /// </summary>
    const double YMax = 5.0;
    const double YRange = YMax - YMin; // 65

    /// <summary>
    /// Produces the single-DUT ETC chart as an SVG string. The steps run in a fixed order:
    /// envelopes and alignment first, then xStartSample and xMax, then drawing from background to
    /// border, because later SVG elements paint over earlier ones. thresholdDB sets the shading
    /// floor, the area threshold and the dashed line. Noise-floor and marker drawing are opt-in
    /// through their flags.
    /// </summary>
    public string RenderEtc(int[] samples, int sampleRate, double freq,
                            int[]? refSamples = null,
                            double thresholdDB = -40.0,
                            bool showNoiseFloor = false, double noiseFloorDb = -96.0,
                            bool thresholdFromNoise = false,
                            bool etcMarkers = false,
                            ILogger? log = null)
    {
        // Compute envelope to find peak, area and threshold crossings, then 
        // do the alignment, shading and area accumulation on the oversampled master curve.
        double areaMs2, refArea = 0.0;
        // areaMs2 and dutPeak come back from the envelope step; the code treats dutPeak as an
        // index at the input rate, which is why it is scaled by oversample below.
        double[] envelope = HilbertTransform.ComputeEnvelope(samples, sampleRate, freq, thresholdDB, 
            out areaMs2, out int dutPeak, out _, out _);
        
        // The envelope is resampled onto a fixed 768 kHz master grid. Integer division means a
        // rate that does not divide 768000 evenly gives a master rate below 768000; 48000 gives
        // 16x, 44100 gives 17x, so masterRate is 749700.
        int masterSr = 768000;
        int oversample = masterSr / sampleRate;
        // masterRate is the effective oversampled rate in samples per second and is used as the time
        // base everywhere downstream.
        int masterRate = sampleRate * oversample;

        // etcDB is the dB curve on the master grid; every later index, including dutPeak and
        // xStartSample, refers to this array or one shifted from it.
        double[] etcDB = DSPHelper.OversampleEnvelope(envelope, oversample, YMin);
        
        int dutLen = etcDB.Length;
        // The coarse peak is scaled to the master grid and then refined by scanning one
        // input-sample span either side. For example, a peak at index 1000 with oversample 16
        // becomes 16000, and the scan covers 15984 to 16016, keeping the first highest value. The
        // Math.Max and Math.Min bounds keep the scan inside the array.
        dutPeak *= oversample;
        int best = dutPeak;
        for (int i = Math.Max(0, best - oversample); i <= Math.Min(dutLen - 1, best + oversample); i++)
            if (etcDB[i] > etcDB[best]) best = i;
        dutPeak = best;

        double[]? refEtcDB = null;
        int refPeak = 0, xStartSample = 0;

        if (refSamples != null && refSamples.Length > 0)
        {
            // The reference uses the same rate, frequency, threshold and oversample factor as the
            // DUT, so both arrays share one index-to-time mapping. Its linear area becomes
            // refArea, the denominator of the percentage.
            refEtcDB = DSPHelper.OversampleEnvelope(HilbertTransform.ComputeEnvelope(refSamples, sampleRate, freq, thresholdDB, out refArea, out refPeak, out _, out _), oversample, YMin);
            // Same scaling and one-input-sample refinement as for the DUT, applied to the
            // reference peak.
            refPeak *= oversample;
            int bestRef = refPeak;
            for (int i = Math.Max(0, bestRef - oversample); i <= Math.Min(refEtcDB.Length - 1, bestRef + oversample); i++)
                if (refEtcDB[i] > refEtcDB[bestRef]) bestRef = i;
            refPeak = bestRef;

            // Align via fractional -3dB point to fix t=0 anchor offset
            double dutLeftMinus3 = FindMinus3dBIndex(etcDB, dutPeak, searchLeft: true);
            double dutRightMinus3 = FindMinus3dBIndex(etcDB, dutPeak, searchLeft: false);
            double refLeftMinus3 = FindMinus3dBIndex(refEtcDB, refPeak, searchLeft: true);
            double refRightMinus3 = FindMinus3dBIndex(refEtcDB, refPeak, searchLeft: false);

            if (dutLeftMinus3 >= 0 && refLeftMinus3 >= 0)
            {
                // A positive shiftL means the reference edge is later, so the DUT curve moves
                // later by that many master samples. For example, a reference left edge of 16002.4
                // and a DUT left edge of 16000.1 give a shift of 2.3.
                double shiftL = refLeftMinus3 - dutLeftMinus3;
                // Shifts of 0.01 master samples or less are skipped, leaving etcDB untouched.
                if (Math.Abs(shiftL) > 0.01)
                {
                    etcDB = DSPHelper.FractionalShift(etcDB, shiftL, YMin);
                    // The rounded shift only seeds the scan; the loop then checks every interior
                    // index, so dutPeak ends on the largest interior value in etcDB rather than
                    // only near the old peak.
                    dutPeak += (int)Math.Round(shiftL);
                    for (int i = 1; i < etcDB.Length - 1; i++)
                        if (etcDB[i] > etcDB[dutPeak]) dutPeak = i;
                }

                // Recomputed after the shift so the logged DUT edges and width describe the
                // shifted curve.
                dutLeftMinus3 = FindMinus3dBIndex(etcDB, dutPeak, searchLeft: true);
                dutRightMinus3 = FindMinus3dBIndex(etcDB, dutPeak, searchLeft: false);
                
                if (log != null)
                {
                    // index / masterRate * 1000 gives milliseconds. For example, 384000 / 768000 *
                    // 1000 = 500 ms.
                    log.Info($"    ETC Align  - left -3dB shift: {shiftL:F2} samples at {masterRate / 1000}kHz");
                    log.Info($"    ETC Peak   - DUT idx: {dutPeak}  REF idx: {refPeak}");
                    // Any edge that was not found shows as N/A, and a width is printed only when
                    // both of its edges exist.
                    log.Info($"    ETC -3dB   - DUT L: {(dutLeftMinus3 >= 0 ? $"{(dutLeftMinus3 / masterRate * 1000):F4}" : "N/A")} ms  R: {(dutRightMinus3 >= 0 ? $"{(dutRightMinus3 / masterRate * 1000):F4}" : "N/A")} ms  W: {(dutLeftMinus3 >= 0 && dutRightMinus3 >= 0 ? $"{((dutRightMinus3 - dutLeftMinus3) / masterRate * 1000):F4}" : "N/A")} ms");
                    log.Info($"    ETC -3dB   - REF L: {(refLeftMinus3 >= 0 ? $"{(refLeftMinus3 / masterRate * 1000):F4}" : "N/A")} ms  R: {(refRightMinus3 >= 0 ? $"{(refRightMinus3 / masterRate * 1000):F4}" : "N/A")} ms  W: {(refLeftMinus3 >= 0 && refRightMinus3 >= 0 ? $"{((refRightMinus3 - refLeftMinus3) / masterRate * 1000):F4}" : "N/A")} ms");
                }
            }
            else
            {
                // Fallback to simple peak alignment if -3dB points not found
                if (log != null) log.Info("    ETC Align  - Could not find -3dB crossings, falling back to peak alignment");
                // The integer shift makes the DUT peak index equal the reference peak index. For
                // example, refPeak 16010 and dutPeak 16000 give a shift of 10: etcDB[0] moves to
                // aligned[10], aligned[0..9] stay at YMin and the last ten samples fall off the
                // end.
                int shift = refPeak - dutPeak;
                if (shift != 0)
                {
                    var aligned = new double[etcDB.Length];
                    // Pre-filling with YMin means any gap opened by the shift reads as the chart
                    // floor.
                    for (int i = 0; i < aligned.Length; i++) aligned[i] = YMin;
                    for (int i = 0; i < etcDB.Length; i++)
                    {
                        int newIdx = i + shift;
                        if (newIdx >= 0 && newIdx < aligned.Length)
                            aligned[newIdx] = etcDB[i];
                    }
                    etcDB = aligned;
                    dutPeak = refPeak;
                }
            }

            // Recompute x-axis start index based on aligned reference threshold
            for (int i = 0; i < refEtcDB.Length; i++)
                if (refEtcDB[i] > -54.9) { xStartSample = i; break; }
        }
        else
        {
            // As in the reference branch, xStartSample is the first index above -54.9 dB, just
            // above the -60 dB floor; with a reference it comes from refEtcDB so both curves share
            // one time origin. If no sample qualifies, it stays 0 and the plot starts at the
            // array's beginning.
            for (int i = 0; i < etcDB.Length; i++)
                if (etcDB[i] > -54.9) { xStartSample = i; break; }
        }
        
        // The window spans 16 periods of the burst frequency, rounded to a tidy value. At 1000 Hz
        // it is 16 ms, rounded to 20; 100 Hz gives 160; 5000 Hz gives 3.2, rounded to 3; 40000 Hz
        // gives 0.4, rounded to 0 and raised to the 1 ms minimum. Math.Round uses banker's
        // rounding, so 6400 Hz (exactly 2.5 ms) becomes 2.
        double xMax = 1000.0 / freq * 16; // 16 cycles in ms
        if (xMax >= 10)
            xMax = Math.Round(xMax / 10.0) * 10.0;
        else
            xMax = Math.Round(xMax);
        if (xMax < 1) xMax = 1;

        // This is only the initial capacity. The builder grows when the polylines, which hold one
        // point per master sample in the window, need more room.
        var sb = new StringBuilder(32768);

        // SVG header
        sb.AppendLine($"<?xml version='1.0' encoding='UTF-8'?>");
        // The canvas is W by H with no viewBox, so the pixel constants are used directly as user
        // units.
        sb.AppendLine($"<svg width='{W}' height='{H}' xmlns='http://www.w3.org/2000/svg'>");

        // Crosshatch pattern for DUT excess (gold) and DUT deficit (blue)
        sb.AppendLine($"<defs>");
        // userSpaceOnUse ties the 8-pixel tiles to the canvas, so hatching lines up across
        // neighbouring polygons.
        sb.AppendLine($"<pattern id='crosshatch' patternUnits='userSpaceOnUse' width='8' height='8'>");
        sb.AppendLine($"<path d='M0,0 L8,8 M8,0 L0,8' stroke='#FFD700' stroke-width='1' opacity='0.6'/>");
        sb.AppendLine($"</pattern>");
        sb.AppendLine($"<pattern id='crosshatchBlue' patternUnits='userSpaceOnUse' width='8' height='8'>");
        sb.AppendLine($"<path d='M0,0 L8,8 M8,0 L0,8' stroke='#4488FF' stroke-width='1' opacity='0.6'/>");
        sb.AppendLine($"</pattern>");
        sb.AppendLine($"</defs>");

        // Background
        sb.AppendLine($"<rect width='100%' height='100%' fill='#0d0d0d'/>");

        // Dark-cyan title
        sb.AppendLine($"<text x='{W / 2}' y='35' font-family='Arial' font-size='28' font-weight='bold' text-anchor='middle' fill='#5FBDBD'>ETC (Energy vs. Time Curve) - {freq:F1} Hz</text>");

        // Plot area with solid border
        sb.AppendLine($"<rect x='{ML}' y='{MT}' width='{PW}' height='{PH}' fill='#1a1a1a' stroke='#888888' stroke-width='2'/>");

        // Horizontal grid lines every 5 dB (from -60 to 5)
        for (int db = -60; db <= 5; db += 5)
        {
            // Same mapping as YToScreen: -60 dB lands at 720 (plot bottom) and 5 dB at 60 (plot
            // top).
            double py = MT + PH - (db - YMin) / YRange * PH;
            string pyStr = F(py);
            sb.AppendLine($"<line x1='{ML}' y1='{pyStr}' x2='{ML + PW}' y2='{pyStr}' stroke='#505050' stroke-width='0.5'/>");
            // Y labels right-aligned at ML-10, at left of plot area
            sb.AppendLine($"<text x='{ML - 10}' y='{F(py + 5)}' font-family='Arial' font-size='12' text-anchor='end' fill='#ffffff'>{db}</text>");
        }

        // Vertical grid lines
        double xStep = GetXStep(xMax);
        // The small tolerance lets the final tick at xMax be drawn even when repeated addition of
        // xStep drifts slightly past it. Rounding to six places then removes that drift from both
        // position and label.
        for (double val = 0; val <= xMax + xStep * 0.001; val += xStep)
        {
            double currentVal = Math.Round(val, 6);
            double px = ML + currentVal / xMax * PW;
            sb.AppendLine($"<line x1='{F(px)}' y1='{MT}' x2='{F(px)}' y2='{MT + PH}' stroke='#606060' stroke-width='0.5'/>");
            string valStr = FormatXLabel(currentVal);
            sb.AppendLine($"<text x='{F(px)}' y='{MT + PH + 20}' font-family='Arial' font-size='12' text-anchor='middle' fill='#ffffff'>{valStr}</text>");
        }

        // Threshold line (dark-yellow dashed) with right margin labels
        double pyThresh = YToScreen(thresholdDB);
        // pyThresh is also passed on as the fill floor of the gold shading. For example, -40 dB
        // maps to 720 - 20/65*660, about 516.92.
        sb.AppendLine($"<line x1='{ML}' y1='{F(pyThresh)}' x2='{ML + PW}' y2='{F(pyThresh)}' stroke='#AAAA00' stroke-width='1.5' stroke-dasharray='8,4'/>");
        sb.AppendLine($"<text x='{ML + PW + 5}' y='{F(pyThresh - 2)}' font-family='Arial' font-size='11' fill='#AAAA00'>Thresh</text>");
        sb.AppendLine($"<text x='{ML + PW + 5}' y='{F(pyThresh + 10)}' font-family='Arial' font-size='11' fill='#AAAA00'>({(int)thresholdDB} dB)</text>");

        // Noise floor line (orange dashed) with right margin label
        if (showNoiseFloor && noiseFloorDb > -96 && noiseFloorDb > YMin && noiseFloorDb < YMax)
        {
            // Reached only when the flag is set and the level is above the -96 default and
            // strictly inside the -60 to 5 dB axis, so a default or out-of-range value draws
            // nothing.
            double pyNoise = YToScreen(noiseFloorDb);
            sb.AppendLine($"<line x1='{ML}' y1='{F(pyNoise)}' x2='{ML + PW}' y2='{F(pyNoise)}' stroke='#FF8C00' stroke-width='1.5' stroke-dasharray='4,4'/>");
            sb.AppendLine($"<text x='{ML + PW + 5}' y='{F(pyNoise + 4)}' font-family='Arial' font-size='11' fill='#FF8C00'>Noise Peak ({noiseFloorDb:F0} dB)</text>");
        }

        // DUT Gold shaded area (fill between etcDB and threshold when above threshold)
        RenderDutShadedArea(sb, etcDB, dutLen, masterRate, xMax, thresholdDB, xStartSample, pyThresh);

        // Reference curve (blue) if provided
        if (refEtcDB != null && refEtcDB.Length > 0)
        {
            // The reference uses the same xStartSample as the DUT, so index i on screen corresponds to
            // the same master sample in both arrays.
            RenderReferenceCurve(sb, refEtcDB, masterRate, xMax, xStartSample);

            // Crosshatch gold (DUT excess) and blue (DUT deficit)
            RenderCrosshatchDifferences(sb, etcDB, dutLen, refEtcDB, masterRate, xMax, thresholdDB, xStartSample);
        }

        // DUT ETC curve (red-purple / magenta) plotted last so it is on top of area fills
        RenderDutCurve(sb, etcDB, dutLen, masterRate, xMax, xStartSample);

        // ETC alignment markers (peak lines and -3dB crossing lines)
        if (etcMarkers)
            RenderEtcMarkers(sb, etcDB, dutLen, masterRate, xMax, xStartSample,
                             refEtcDB, "#D02090", "#4488FF");

        // Legend (top right inside plot)
        int legendX = ML + PW - 160;
        // The legend, including its marker rows, appears only when a reference is present; a
        // DUT-only chart has no legend.
        if (refEtcDB != null)
        {
            // Legend rows step 15 pixels down from y 70, with each label's baseline 4 pixels below
            // the top of its swatch.
            sb.AppendLine($"<rect x='{legendX}' y='{70}' width='15' height='3' fill='#D02090'/>");
            sb.AppendLine($"<text x='{legendX + 20}' y='{74}' font-family='Arial' font-size='11' fill='#ffffff'>DUT Response</text>");
            sb.AppendLine($"<rect x='{legendX}' y='{85}' width='15' height='3' fill='#4488FF'/>");
            sb.AppendLine($"<text x='{legendX + 20}' y='{89}' font-family='Arial' font-size='11' fill='#ffffff'>Reference (4-cycle burst)</text>");

            sb.AppendLine($"<rect x='{legendX}' y='{100}' width='15' height='10' fill='url(#crosshatch)'/>");
            sb.AppendLine($"<text x='{legendX + 20}' y='{108}' font-family='Arial' font-size='11' fill='#ffffff'>DUT Excess (ringing)</text>");

            sb.AppendLine($"<rect x='{legendX}' y='{115}' width='15' height='10' fill='url(#crosshatchBlue)'/>");
            sb.AppendLine($"<text x='{legendX + 20}' y='{123}' font-family='Arial' font-size='11' fill='#ffffff'>DUT Deficit</text>");
            // The two marker rows are added only when the marker lines themselves are drawn.
            if (etcMarkers)
            {
                sb.AppendLine($"<line x1='{legendX}' y1='{133}' x2='{legendX + 15}' y2='{133}' stroke='#D02090' stroke-width='1.5' stroke-dasharray='4,3'/>");
                sb.AppendLine($"<text x='{legendX + 20}' y='{137}' font-family='Arial' font-size='11' fill='#ffffff'>DUT Peak / -3dB</text>");
                sb.AppendLine($"<line x1='{legendX}' y1='{147}' x2='{legendX + 15}' y2='{147}' stroke='#4488FF' stroke-width='1.5' stroke-dasharray='4,3'/>");
                sb.AppendLine($"<text x='{legendX + 20}' y='{151}' font-family='Arial' font-size='11' fill='#ffffff'>Ref Peak / -3dB</text>");
            }
        }

        // Bottom row: Ref area, DUT area, absolute and percentage difference
        if (refEtcDB != null)
        {
            // The threshold is turned from dB into a linear amplitude ratio at 20 dB per decade,
            // so -40 dB gives 0.01.
            double linearThresholdRatio = Math.Pow(10.0, thresholdDB / 20.0);
            double totalOverlappingAreaMs2 = 0;
            // Multiplying the seconds per master sample by 1000 in the sum converts it to
            // milliseconds.
            double secondsPerSample = 1.0 / masterRate;
            
            // Only indices present in both arrays are compared; after alignment they share one
            // index-to-time mapping.
            int minLen = Math.Min(etcDB.Length, refEtcDB.Length);
            for (int i = 0; i < minLen - 1; i++)
            {
                double linDutI = Math.Pow(10.0, etcDB[i] / 20.0), linDutI1 = Math.Pow(10.0, etcDB[i + 1] / 20.0);
                double linRefI = Math.Pow(10.0, refEtcDB[i] / 20.0), linRefI1 = Math.Pow(10.0, refEtcDB[i + 1] / 20.0);
                
                // An interval counts when either curve's left endpoint reaches the threshold, so
                // DUT ringing where the reference has already died away is still included.
                if (linDutI >= linearThresholdRatio || linRefI >= linearThresholdRatio)
                {
                    double diffIMs2 = Math.Abs(linDutI - linRefI) * 1000.0;
                    double diffI1Ms2 = Math.Abs(linDutI1 - linRefI1) * 1000.0;
                    // Trapezoid rule on the absolute linear difference: the mean of the two
                    // endpoint differences times the sample duration. At 768000 Hz, endpoint
                    // differences of 0.2 and 0.4 become 200 and 400, and their mean of 300 times
                    // 1/768000 s times 1000 adds 0.390625 to the total.
                    totalOverlappingAreaMs2 += 0.5 * (diffIMs2 + diffI1Ms2) * secondsPerSample * 1000.0;
                }
            }
            // The summed difference is expressed as a share of the reference's own area; a zero or
            // negative refArea yields 0 instead of a division.
            double percentDiff = refArea > 0 ? (totalOverlappingAreaMs2 / refArea) * 100.0 : 0;
            
            // Fixed x positions 330 to 870 spread the four summary values across the bottom
            // margin, below the axis labels.
            sb.AppendLine($"<text x='{330}' y='{785}' font-family='Arial' font-size='14' font-weight='bold' text-anchor='middle' fill='#4488FF'>{string.Format(Inv, "Ref: {0:F2} ms²", refArea)}</text>");
            sb.AppendLine($"<text x='{510}' y='{785}' font-family='Arial' font-size='14' font-weight='bold' text-anchor='middle' fill='#D02090'>{string.Format(Inv, "DUT: {0:F2} ms²", areaMs2)}</text>");
            sb.AppendLine($"<text x='{690}' y='{785}' font-family='Arial' font-size='14' font-weight='bold' text-anchor='middle' fill='#FFD700'>{string.Format(Inv, "|Diff|: {0:F2} ms²", totalOverlappingAreaMs2)}</text>");
            sb.AppendLine($"<text x='{870}' y='{785}' font-family='Arial' font-size='14' font-weight='bold' text-anchor='middle' fill='#00FF88'>{string.Format(Inv, "|Diff|: {0:F1}%", percentDiff)}</text>");
        }
        else
        {
            // The (int) cast truncates toward zero, so a threshold of -40.5 shows as -40.
            string areaStr = string.Format(Inv, "Linear Area (to {0}dB): {1:F2} ms^2", (int)thresholdDB, areaMs2);
            sb.AppendLine($"<text x='{W / 2}' y='{785}' font-family='Arial' font-size='16' font-weight='bold' text-anchor='middle' fill='#FFD700'>{areaStr}</text>");
        }

        // Border last — on top of everything
        sb.AppendLine($"<rect x='{ML}' y='{MT}' width='{PW}' height='{PH}' fill='none' stroke='#888888' stroke-width='3'/></svg>");

        // The closing border rect also carries the </svg> tag, so nothing may be appended after
        // it.
        return sb.ToString();
    }

    /// <summary>Gold fill where DUT is above threshold</summary>
    void RenderDutShadedArea(StringBuilder sb, double[] etcDB, int N, int sr,
                              double xMax, double thresholdDB, int xStartSample,
                              double pyThreshClip)
    {
        // Fill from pyThreshClip (threshold line) down to the curve where curve > threshold
        var polyPoints = new List<string>();
        // inShading tracks whether a polygon is open; startPx remembers its left edge so the
        // polygon can be closed back along the threshold line.
        bool inShading = false;
        double startPx = 0;
        // len is the number of master samples in the window. For example, xMax 20 ms at 768000 Hz
        // gives 15360 samples, and sample i sits at i/sr*1000 ms.
        int len = (int)(xMax * sr / 1000.0);

        for (int i = 0; i < len; i++)
        {
            // Time is measured from the window start rather than the array start, so sample
            // xStartSample lands on the left plot edge.
            int srcIdx = xStartSample + i;
            double t = (double)i / sr * 1000.0;
            double px = ML + t / xMax * PW;

            // Indices outside etcDB are skipped without closing the polygon, so a run that reaches
            // the end of the data is closed after the loop.
            if (srcIdx >= 0 && srcIdx < N)
            {
                double v = etcDB[srcIdx];
                bool isAbove = v >= thresholdDB;

                // A run opens at the first sample at or above the threshold, with a point on the
                // threshold line at the same x.
                if (isAbove && !inShading)
                {
                    inShading = true;
                    polyPoints = new List<string>();
                    startPx = px;
                    polyPoints.Add(Pt(px, pyThreshClip));   // start at threshold line
                }

                // This also runs for the sample that drops below the threshold; clamping puts that
                // last point on the threshold line.
                if (inShading)
                {
                    double clampedV = Math.Max(v, thresholdDB);
                    polyPoints.Add(Pt(px, YToScreen(clampedV)));
                }

                if (!isAbove && inShading)
                {
                    polyPoints.Add(Pt(px, pyThreshClip));   // close back at threshold line
                    polyPoints.Add(Pt(startPx, pyThreshClip));
                    // A polygon closed inside the loop has at least five points: the opening
                    // point, at least one curve point, the clamped falling point and the two
                    // closing points.
                    if (polyPoints.Count > 3)
                        sb.AppendLine($"<polygon points='{string.Join(" ", polyPoints)}' fill='rgba(255, 215, 0, 0.25)' stroke='none'/>");
                    inShading = false;
                }
            }
        }

        // Close any remaining open polygon at end of data
        if (inShading && polyPoints.Count > 2)
        {
            // A run still open at the end is closed at the x of the last window sample, len - 1,
            // even when the data ended earlier.
            double endT = (double)(len - 1) / sr * 1000.0;
            double endPx = ML + endT / xMax * PW;
            polyPoints.Add(Pt(endPx, pyThreshClip));
            polyPoints.Add(Pt(startPx, pyThreshClip));
            if (polyPoints.Count > 3)
                sb.AppendLine($"<polygon points='{string.Join(" ", polyPoints)}' fill='rgba(255, 215, 0, 0.25)' stroke='none'/>");
        }
    }

    /// <summary>
    /// Draws the reference as one polyline over the window, with the same xStartSample offset as
    /// the DUT so both share the time axis. Indices beyond the array are left out, so a short
    /// reference simply stops early.
    /// </summary>
    void RenderReferenceCurve(StringBuilder sb, double[] refDB, int sr,
                               double xMax, int xStartSample)
    {
        var pts = new List<string>();
        int len = (int)(xMax * sr / 1000.0);
        for (int i = 0; i < len; i++)
        {
            int srcIdx = xStartSample + i;
            if (srcIdx >= 0 && srcIdx < refDB.Length)
            {
                double t = (double)i / sr * 1000.0;
                double px = ML + t / xMax * PW;
                pts.Add(Pt(px, YToScreen(refDB[srcIdx])));
            }
        }
        sb.AppendLine($"<polyline points='{string.Join(" ", pts)}' fill='none' stroke='#4488FF' stroke-width='2'/>");
    }

    /// <summary>Gold crosshatch where DUT > Ref; blue crosshatch where Ref > DUT</summary>
    void RenderCrosshatchDifferences(StringBuilder sb, double[] etcDB, int N,
                                      double[] refDB, int sr,
                                      double xMax, double thresholdDB, int xStartSample)
    {
        int refLen = refDB.Length;
        // plotLen matches the window length used by the other renderers, so the crosshatch x
        // positions line up with the curves.
        int plotLen = (int)(xMax * sr / 1000.0);
        var goldTop = new List<string>();
        var goldBot = new List<string>();
        var blueTop = new List<string>();
        var blueBot = new List<string>();
        bool inGold = false, inBlue = false;

        for (int i = 0; i < plotLen; i++)
        {
            double t = (double)i / sr * 1000.0;
            int srcIdx = xStartSample + i;

            // Samples outside either array read as 10 dB below the threshold, so they count as
            // below it and are clipped to the threshold line.
            double dutDB = (srcIdx >= 0 && srcIdx < N) ? etcDB[srcIdx] : thresholdDB - 10;
            double refDB2 = (srcIdx >= 0 && srcIdx < refLen) ? refDB[srcIdx] : thresholdDB - 10;

            double px = ML + t / xMax * PW;

            // Clip both to thresholdDB floor (only fill above threshold)
            double clippedDut = Math.Max(dutDB, thresholdDB);
            // Clipping keeps each hatched band between the upper curve and, at lowest, the
            // threshold line. For example, DUT -30 dB, Ref -50 dB and a -40 dB threshold give a
            // gold band from -30 down to -40.
            double clippedRef = Math.Max(refDB2, thresholdDB);

            double pyDut = YToScreen(clippedDut);
            double pyRef = YToScreen(clippedRef);

            // The unclipped values decide whether a curve is above the threshold; the clipped
            // values decide which curve is higher.
            bool dutAboveThresh = dutDB >= thresholdDB;
            bool refAboveThresh = refDB2 >= thresholdDB;

            // Gold: DUT above threshold and DUT's curve is above the REF curve
            bool goldCondition = dutAboveThresh && clippedDut > clippedRef;
            // Blue: REF above threshold and REF's curve is above the DUT curve
            bool blueCondition = refAboveThresh && clippedRef > clippedDut;

            // The strict comparisons mean gold and blue never hold at the same sample, and equal
            // clipped values end both bands.
            if (goldCondition)
            {
                // A new region starts with fresh lists, and top and bottom each get one point per
                // sample, so both edges have the same length.
                if (!inGold) { goldTop = new List<string>(); goldBot = new List<string>(); inGold = true; }
                goldTop.Add(Pt(px, pyDut));  // top = the DUT line
                goldBot.Add(Pt(px, pyRef));  // bottom = the REF line
            }
            else if (inGold)
            {
                // A region ends at the first sample where its condition fails; that sample adds no
                // point, so the polygon closes at the previous sample.
                FlushCrosshatch(sb, goldTop, goldBot, "url(#crosshatch)");
                inGold = false;
            }

            if (blueCondition)
            {
                if (!inBlue) { blueTop = new List<string>(); blueBot = new List<string>(); inBlue = true; }
                blueTop.Add(Pt(px, pyRef));  // top = the REF line
                blueBot.Add(Pt(px, pyDut));  // bottom = the DUT line
            }
            else if (inBlue)
            {
                FlushCrosshatch(sb, blueTop, blueBot, "url(#crosshatchBlue)");
                inBlue = false;
            }
        }

        // Regions still open when the window ends are flushed here.
        if (inGold) FlushCrosshatch(sb, goldTop, goldBot, "url(#crosshatch)");
        if (inBlue) FlushCrosshatch(sb, blueTop, blueBot, "url(#crosshatchBlue)");
    }

    /// <summary>
    /// Joins the two edge lists into one closed polygon: the top edge left to right, then the
    /// bottom edge right to left.
    /// </summary>
    void FlushCrosshatch(StringBuilder sb, List<string> top, List<string> bottom, string fill)
    {
        // An empty top list produces nothing; a one-sample region gives only two points and is
        // dropped by the three-point check below.
        if (top.Count < 1) return;
        // Polygon: top points forward, bottom points reversed
        var all = new List<string>(top);
        for (int i = bottom.Count - 1; i >= 0; i--) all.Add(bottom[i]);
        if (all.Count >= 3)
            sb.AppendLine($"<polygon points='{string.Join(" ", all)}' fill='{fill}' stroke='none'/>");
    }

    /// <summary>
    /// Draws the DUT the same way as the reference polyline, in the DUT colour. RenderEtc calls it
    /// after the fills so the line stays on top.
    /// </summary>
    void RenderDutCurve(StringBuilder sb, double[] etcDB, int N, int sr,
                         double xMax, int xStartSample)
    {
        var pts = new List<string>();
        int len = (int)(xMax * sr / 1000.0);
        for (int i = 0; i < len; i++)
        {
            int srcIdx = xStartSample + i;
            if (srcIdx >= 0 && srcIdx < N)
            {
                double t = (double)i / sr * 1000.0;
                double px = ML + t / xMax * PW;
                pts.Add(Pt(px, YToScreen(etcDB[srcIdx])));
            }
        }
        sb.AppendLine($"<polyline points='{string.Join(" ", pts)}' fill='none' stroke='#D02090' stroke-width='2'/>");
    }

    /// <summary>
    /// Renders peak and -3 dB crossing marker lines with labels.
    /// DUT dashed in dutColor; reference dashed in refColor.
    /// </summary>
    void RenderEtcMarkers(StringBuilder sb, double[] dutDB, int dutN, int sr,
                          double xMax, int xStartSample,
                          double[]? refDB, string dutColor, string refColor)
    {
        // Find the highest point in the data array (first one on ties)
        int FindPeak(double[] db)
        {
            // Searches the entire array, not just the plotted window, so a peak outside the window
            // gives a marker that RenderTimeMarker then skips.
            int peak = 0;
            for (int i = 1; i < db.Length; i++)
                if (db[i] > db[peak]) peak = i;
            return peak;
        }

        // Time in ms where db crosses (peak - 3 dB), scanning from peakIdx; -1 if there is none
        double Find3dBCrossing(double[] db, int peakIdx, int sampleRate, double plotMaxMs, int startSample, bool searchLeft)
        {
            // The fractional master index becomes milliseconds relative to xStartSample, the left
            // edge of the plot. For example, index 16384 with xStartSample 16000 at 768000 Hz
            // gives 0.5 ms.
            double idx = FindMinus3dBIndex(db, peakIdx, searchLeft);
            if (idx < 0) return -1.0;
            return (idx - startSample) / sampleRate * 1000.0;
        }

        // Local shorthand that passes the shared xMax to RenderTimeMarker; it is used for the
        // reference markers as well.
        void DutMarker(double timeMs, string color, string label, string dashArray, bool labelAbove, int tier = 0)
            => RenderTimeMarker(sb, timeMs, color, label, dashArray, labelAbove, tier, xMax);

        // DUT markers
        int dutPeak = FindPeak(dutDB);
        // The peak time uses the same offset, so the marker sits on the plotted curve.
        double dutPeakMs = (dutPeak - xStartSample) / (double)sr * 1000.0;
        DutMarker(dutPeakMs, dutColor, string.Format(Inv, "Pk {0:F3}ms", dutPeakMs), "6,3", labelAbove: false, tier: 0);
        // A crossing is -1 when the curve never falls 3 dB below the peak on that side, and that
        // marker is then omitted.
        double dutL3 = Find3dBCrossing(dutDB, dutPeak, sr, xMax, xStartSample, true);
        double dutR3 = Find3dBCrossing(dutDB, dutPeak, sr, xMax, xStartSample, false);
        if (dutL3 >= 0) DutMarker(dutL3, dutColor, string.Format(Inv, "-3dB {0:F3}", dutL3), "3,3", labelAbove: false, tier: 1);
        if (dutR3 >= 0) DutMarker(dutR3, dutColor, string.Format(Inv, "-3dB {0:F3}", dutR3), "3,3", labelAbove: false, tier: 1);

        // Reference markers
        if (refDB != null && refDB.Length > 0)
        {
            // Reference markers differ only in colour and labelAbove. Their labels go in the top
            // margin, apart from the DUT labels below the plot.
            int refPeak = FindPeak(refDB);
            double refPeakMs = (refPeak - xStartSample) / (double)sr * 1000.0;
            DutMarker(refPeakMs, refColor, string.Format(Inv, "Pk {0:F3}ms", refPeakMs), "6,3", labelAbove: true, tier: 0);
            double refL3 = Find3dBCrossing(refDB, refPeak, sr, xMax, xStartSample, true);
            double refR3 = Find3dBCrossing(refDB, refPeak, sr, xMax, xStartSample, false);
            if (refL3 >= 0) DutMarker(refL3, refColor, string.Format(Inv, "-3dB {0:F3}", refL3), "3,3", labelAbove: true, tier: 1);
            if (refR3 >= 0) DutMarker(refR3, refColor, string.Format(Inv, "-3dB {0:F3}", refR3), "3,3", labelAbove: true, tier: 1);
        }
    }

    /// <summary>Fractional index where db falls 3 dB below the value at peakIdx, or -1 if it never does.</summary>
    static double FindMinus3dBIndex(double[] db, int peakIdx, bool searchLeft)
    {
        // The drop is measured from db[peakIdx], which need not be the array's maximum.
        double target = db[peakIdx] - 3.0;
        if (searchLeft)
        {
            // Walks left from the sample before the peak to the first value at or below target.
            // The sample to its right is above target, being either the peak or a value already
            // passed, so the divisor is positive and the result lies in [i, i+1). For example,
            // db[i+1] -2, db[i] -5 and target -3 give frac 1/3 and index i + 0.667.
            for (int i = peakIdx - 1; i >= 0; i--)
                if (db[i] <= target)
                {
                    double frac = (db[i + 1] - target) / (db[i + 1] - db[i]);
                    return i + 1 - frac;
                }
        }
        else
        {
            // Mirror image to the right: the first value at or below target, interpolated against
            // the sample before it. For example, db[i-1] -1, db[i] -4 and target -3 give frac 2/3
            // and index i - 0.333.
            for (int i = peakIdx + 1; i < db.Length; i++)
                if (db[i] <= target)
                {
                    double frac = (db[i - 1] - target) / (db[i - 1] - db[i]);
                    return i - 1 + frac;
                }
        }
        // -1 tells callers that no crossing exists on that side; each caller checks for a negative
        // value before using the result.
        return -1.0;
    }

    /// <summary>
    /// Linear dB-to-pixel mapping with larger dB higher on screen: 5 dB gives 60, -60 dB gives 720,
    /// and -40 dB about 516.92.
    /// </summary>
    double YToScreen(double db) => MT + PH - (db - YMin) / YRange * PH;

    /// <summary>
    /// Both branches of the test assign c, so the loop ends on the largest candidate that still
    /// gives at least six intervals; candidates[0] is kept only if none does. For example, xMax 20
    /// gives a step of 2.5 (8 intervals), since 5.0 would give only 4; xMax 1 gives 0.125 and xMax
    /// 160 gives 25.
    /// </summary>
    static double GetXStep(double xMax)
    {
        // Candidate tick steps
        double[] candidates = { 0.025, 0.05, 0.1, 0.125, 0.2, 0.25, 0.5, 1.0, 2.0, 2.5, 5.0, 10.0, 20.0, 25.0, 50.0, 100.0 };
        
        double bestStep = candidates[0];
        foreach (var c in candidates)
        {
            double lines = xMax / c;
            // Prefer 6-12 ticks
            if (lines >= 6 && lines <= 12) bestStep = c;
            else if (lines >= 6) bestStep = c; // fallback to larger step if too many ticks
        }
        return bestStep;
    }

    static string FormatXLabel(double ms)
    {
        // Printing with F3 and then trimming zeros and the point turns 20 into "20", 2.5 into
        // "2.5" and 0.125 into "0.125"; the result falls back to "0" if trimming leaves nothing.
        string s = ms.ToString("F3", Inv).TrimEnd('0').TrimEnd('.');
        return s == "" ? "0" : s;
    }

    /// <summary>
    /// Each coordinate is written with two decimals in invariant culture, matching the format used
    /// by Pt.
    /// </summary>
    static string F(double val) => val.ToString("F2", Inv);
    // Compact coordinate pair: "x.xx,y.yy" — no space after comma (SVG point syntax)
    static string Pt(double x, double y) => string.Format(Inv, "{0:F2},{1:F2}", x, y);

    /// <summary>
    /// Renders a vertical time-marker line spanning the plot area with a color-coded
    /// label above or below the plot area, staggered vertically per <paramref name="tier"/>.
    /// </summary>
    /// <param name="timeMs">Time position of the marker in milliseconds.</param>
    /// <param name="color">SVG color string for the line and label text.</param>
    /// <param name="label">Text label rendered in the margin.</param>
    /// <param name="dashArray">SVG stroke-dasharray pattern (e.g. "6,3" for cycle peak, "3,3" for -3 dB).</param>
    /// <param name="labelAbove">Whether the label is drawn above the plot area instead of below.</param>
    /// <param name="tier">Stagger offset; 12 px per tier to avoid overlap.</param>
    void RenderTimeMarker(StringBuilder sb, double timeMs, string color,
                          string label, string dashArray, bool labelAbove, int tier, double xMax)
    {
        // Markers outside 0..xMax are dropped rather than drawn in the margins; a negative time
        // means the event lies left of xStartSample.
        if (timeMs < 0 || timeMs > xMax) return;
        double px = ML + timeMs / xMax * PW;
        double y1 = MT, y2 = MT + PH;
        sb.AppendLine($"<line x1='{F(px)}' y1='{F(y1)}' x2='{F(px)}' y2='{F(y2)}' stroke='{color}' stroke-width='1' stroke-dasharray='{dashArray}' opacity='0.7'/>");
        // For example, a tier-1 label above the plot sits at 60 - 5 - 12 = 43. Below the plot,
        // tier 0 sits at 752 and tier 1 at 764, under the axis labels at 740.
        double labelY = labelAbove ? MT - 5 - tier * 12 : MT + PH + 32 + tier * 12;
        sb.AppendLine($"<text x='{F(px)}' y='{F(labelY)}' font-family='Arial' font-size='9' text-anchor='middle' fill='{color}'>{label}</text>");
    }

    /// <summary>Renders a two-condition A/B ETC comparison with a shared Ref and two DUT curves.</summary>
    public string RenderEtcCompare(int[] samplesA, int[] samplesB, int sampleRate, double freq,
                                    int[] refSamples, double thresholdDB = -40.0,
                                    string labelA = "A", string labelB = "B", ILogger? log = null)
    {
        // Uses the same master-grid arithmetic as RenderEtc, so A, B and the reference share one
        // index-to-time mapping.
        int masterSr = 768000;
        int oversample = masterSr / sampleRate;
        int masterRate = sampleRate * oversample;

        // ---- Oversample all input arrays first, then determine peaks ----
        // Do peak detection on the oversampled data so peak sample indices are accurate.
        double areaMsA, areaMsB, refAreaMs = 0.0;

        // Each DUT goes through the same envelope, oversampling and one-input-sample peak
        // refinement as in RenderEtc.
        double[] etcA = DSPHelper.OversampleEnvelope(HilbertTransform.ComputeEnvelope(samplesA, sampleRate, freq, thresholdDB, out areaMsA, out int peakA, out _, out _), oversample, YMin);
        peakA *= oversample;
        int bestA = peakA;
        for (int i = Math.Max(0, bestA - oversample); i <= Math.Min(etcA.Length - 1, bestA + oversample); i++)
            if (etcA[i] > etcA[bestA]) bestA = i;
        peakA = bestA;

        // B is handled exactly like A, and independently of it.
        double[] etcB = DSPHelper.OversampleEnvelope(HilbertTransform.ComputeEnvelope(samplesB, sampleRate, freq, thresholdDB, out areaMsB, out int peakB, out int _, out _), oversample, YMin);
        peakB *= oversample;
        int bestB = peakB;
        for (int i = Math.Max(0, bestB - oversample); i <= Math.Min(etcB.Length - 1, bestB + oversample); i++)
            if (etcB[i] > etcB[bestB]) bestB = i;
        peakB = bestB;

        double[]? refOversampled = null;
        int refPeak = 0;
        // Without reference samples, refOversampled stays null, and the alignment, difference sums
        // and reference drawing are all skipped.
        if (refSamples != null && refSamples.Length > 0)
        {
            refOversampled = DSPHelper.OversampleEnvelope(HilbertTransform.ComputeEnvelope(refSamples, sampleRate, freq, thresholdDB, out refAreaMs, out refPeak, out int _, out _), oversample, YMin);
            refPeak *= oversample;
            int bestRef = refPeak;
            for (int i = Math.Max(0, bestRef - oversample); i <= Math.Min(refOversampled.Length - 1, bestRef + oversample); i++)
                if (refOversampled[i] > refOversampled[bestRef]) bestRef = i;
            refPeak = bestRef;
        }

        // ---- Align DUT arrays against Reference via fractional -3dB left edge matching ----
        double percentA = 0, percentB = 0;
        double diffA = 0, diffB = 0;
        int xStartSample = 0;

        if (refOversampled != null)
        {
            // Compute -3dB left edges for REF, DUT A, DUT B
            double refLeft   = FindMinus3dBIndex(refOversampled,   refPeak,  searchLeft: true);
            // A and B are each aligned to the same reference left edge, so after shifting both
            // share that edge with the reference and with each other.
            double dutLeftA  = FindMinus3dBIndex(etcA,   peakA, searchLeft: true);
            double dutLeftB  = FindMinus3dBIndex(etcB,   peakB, searchLeft: true);

            // If either edge is missing, that DUT stays unshifted but is still compared and drawn.
            if (refLeft >= 0 && dutLeftA >= 0)
            {
                double shiftA = refLeft - dutLeftA;
                if (Math.Abs(shiftA) > 0.01)  // only shift if alignment error is meaningful
                {
                    etcA = DSPHelper.FractionalShift(etcA, shiftA, YMin);
                    // As in RenderEtc, the rounded shift only seeds a scan of all interior indices
                    // for the largest value.
                    peakA += (int)Math.Round(shiftA);
                    for (int i = 1; i < etcA.Length - 1; i++)
                        if (etcA[i] > etcA[peakA]) peakA = i;
                }
            }

            if (refLeft >= 0 && dutLeftB >= 0)
            {
                double shiftB = refLeft - dutLeftB;
                if (Math.Abs(shiftB) > 0.01)
                {
                    etcB = DSPHelper.FractionalShift(etcB, shiftB, YMin);
                    peakB += (int)Math.Round(shiftB);
                    for (int i = 1; i < etcB.Length - 1; i++)
                        if (etcB[i] > etcB[peakB]) peakB = i;
                }
            }

            // Integrate area differences on the oversampled base
            double linThresh = Math.Pow(10.0, thresholdDB / 20.0);
            // Master-sample duration in seconds; at 768000 Hz it is about 1.3 microseconds.
            double secondsPerSample = 1.0 / masterRate;

            // Same thresholded trapezoid sum as in RenderEtc, run once per DUT against the shared
            // reference. The bound stops one short so that i + 1 stays inside both arrays.
            for (int i = 0; i < Math.Min(etcA.Length, refOversampled.Length) - 1; i++)
            {
                double lin1 = Math.Pow(10.0, etcA[i] / 20.0), lin1n = Math.Pow(10.0, etcA[i + 1] / 20.0);
                double lin2 = Math.Pow(10.0, refOversampled[i] / 20.0), lin2n = Math.Pow(10.0, refOversampled[i + 1] / 20.0);
                if (lin1 >= linThresh || lin2 >= linThresh)
                    diffA += 0.5 * (Math.Abs(lin1 - lin2) * 1000.0 + Math.Abs(lin1n - lin2n) * 1000.0) * secondsPerSample * 1000.0;
            }
            // A zero or negative reference area leaves the percentage at 0, which also shows in
            // the legend.
            percentA = (refAreaMs > 0) ? (diffA / refAreaMs) * 100.0 : 0;

            for (int i = 0; i < Math.Min(etcB.Length, refOversampled.Length) - 1; i++)
            {
                double lin1 = Math.Pow(10.0, etcB[i] / 20.0), lin1n = Math.Pow(10.0, etcB[i + 1] / 20.0);
                double lin2 = Math.Pow(10.0, refOversampled[i] / 20.0), lin2n = Math.Pow(10.0, refOversampled[i + 1] / 20.0);
                if (lin1 >= linThresh || lin2 >= linThresh)
                    diffB += 0.5 * (Math.Abs(lin1 - lin2) * 1000.0 + Math.Abs(lin1n - lin2n) * 1000.0) * secondsPerSample * 1000.0;
            }
            percentB = (refAreaMs > 0) ? (diffB / refAreaMs) * 100.0 : 0;

            // xStartSample follows the reference's first value above -54.9 dB, as in RenderEtc;
            // without a reference it comes from curve A.
            for (int i = 0; i < refOversampled.Length; i++) if (refOversampled[i] > -54.9) { xStartSample = i; break; }
        }
        else
        {
            for (int i = 0; i < etcA.Length; i++) if (etcA[i] > -54.9) { xStartSample = i; break; }
        }

        // ---- xMax: 16 cycles in ms ----
        double xMax = 1000.0 / freq * 16;
        // Same 16-period window and rounding as RenderEtc.
        if (xMax >= 10)
            xMax = Math.Round(xMax / 10.0) * 10.0;
        else
            xMax = Math.Round(xMax);
        if (xMax < 1) xMax = 1;

        var sb = new StringBuilder(32768);
        sb.AppendLine($"<?xml version='1.0' encoding='UTF-8'?>");
        sb.AppendLine($"<svg width='{W}' height='{H}' xmlns='http://www.w3.org/2000/svg'>");
        sb.AppendLine($"<rect width='100%' height='100%' fill='#0d0d0d'/>");

        sb.AppendLine($"<text x='{W / 2}' y='35' font-family='Arial' font-size='28' font-weight='bold' text-anchor='middle' fill='#5FBDBD'>A/B ETC Comparison - {freq:F1} Hz</text>");
        sb.AppendLine($"<rect x='{ML}' y='{MT}' width='{PW}' height='{PH}' fill='#1a1a1a' stroke='#888888' stroke-width='2'/>");

        for (int db = -60; db <= 5; db += 5)
        {
            double py = MT + PH - (db - YMin) / YRange * PH;
            sb.AppendLine($"<line x1='{ML}' y1='{F(py)}' x2='{ML + PW}' y2='{F(py)}' stroke='#505050' stroke-width='0.5'/>");
            sb.AppendLine($"<text x='{ML - 10}' y='{F(py + 5)}' font-family='Arial' font-size='12' text-anchor='end' fill='#ffffff'>{db}</text>");
        }

        // Vertical grid lines (0 to xMax)
        double xStep = GetXStep(xMax);
        for (double val = 0; val <= xMax + xStep * 0.001; val += xStep)
        {
            double currentVal = Math.Round(val, 6);
            double px = ML + currentVal / xMax * PW;
            sb.AppendLine($"<line x1='{F(px)}' y1='{MT}' x2='{F(px)}' y2='{MT + PH}' stroke='#606060' stroke-width='0.5'/>");
            string valStr = FormatXLabel(currentVal);
            sb.AppendLine($"<text x='{F(px)}' y='{MT + PH + 20}' font-family='Arial' font-size='12' text-anchor='middle' fill='#ffffff'>{valStr}</text>");
        }

        double pyThresh = YToScreen(thresholdDB);
        sb.AppendLine($"<line x1='{ML}' y1='{F(pyThresh)}' x2='{ML + PW}' y2='{F(pyThresh)}' stroke='#AAAA00' stroke-width='1.5' stroke-dasharray='8,4'/>");
        sb.AppendLine($"<text x='{ML + PW + 5}' y='{F(pyThresh - 2)}' font-family='Arial' font-size='11' fill='#AAAA00'>Thresh</text>");
        sb.AppendLine($"<text x='{ML + PW + 5}' y='{F(pyThresh + 10)}' font-family='Arial' font-size='11' fill='#AAAA00'>({(int)thresholdDB} dB)</text>");

        if (refOversampled != null && refOversampled.Length > 0)
            RenderReferenceCurve(sb, refOversampled, masterRate, xMax, xStartSample);

        // Plot A first, then B on top
        RenderGenericCurve(sb, etcA, etcA.Length, masterRate, xMax, xStartSample, "#D02090", 2.0);
        // B is drawn after A, so it paints over A where they overlap; this chart draws no shading
        // or crosshatch.
        RenderGenericCurve(sb, etcB, etcB.Length, masterRate, xMax, xStartSample, "#00FF2A", 2.0);

        // The legend percentages read 0.0 when there is no reference, because percentA and
        // percentB keep their initial values.
        int legendX = ML + PW - 210;
        sb.AppendLine($"<rect x='{legendX}' y='{70}' width='15' height='3' fill='#D02090'/>");
        sb.AppendLine($"<text x='{legendX + 20}' y='{74}' font-family='Arial' font-size='11' fill='#ffffff'>{labelA} ({percentA:F1}%)</text>");
        sb.AppendLine($"<rect x='{legendX}' y='{85}' width='15' height='3' fill='#00FF2A'/>");
        sb.AppendLine($"<text x='{legendX + 20}' y='{89}' font-family='Arial' font-size='11' fill='#ffffff'>{labelB} ({percentB:F1}%)</text>");
        if (refOversampled != null)
        {
            sb.AppendLine($"<rect x='{legendX}' y='{100}' width='15' height='3' fill='#4488FF'/>");
            sb.AppendLine($"<text x='{legendX + 20}' y='{104}' font-family='Arial' font-size='11' fill='#ffffff'>Reference (4-cycle burst)</text>");
        }

        // Bottom area: Ref, A, B, and signed/percent delta
        if (refOversampled != null)
        {
            double delta = diffA - diffB; // Positive means Pink is worse than Green
            sb.AppendLine($"<text x='{150}' y='{785}' font-family='Arial' font-size='13' font-weight='bold' text-anchor='middle' fill='#4488FF'>{string.Format(Inv, "Ref: {0:F2} ms²", refAreaMs)}</text>");
            sb.AppendLine($"<text x='{370}' y='{785}' font-family='Arial' font-size='13' font-weight='bold' text-anchor='middle' fill='#D02090'>{string.Format(Inv, "{0} |Diff|: {1:F2} ms²  ({2:F1}%)", labelA, diffA, percentA)}</text>");
            sb.AppendLine($"<text x='{630}' y='{785}' font-family='Arial' font-size='13' font-weight='bold' text-anchor='middle' fill='#00FF2A'>{string.Format(Inv, "{0} |Diff|: {1:F2} ms²  ({2:F1}%)", labelB, diffB, percentB)}</text>");
            // The custom format forces a sign: positive values print with '+', negatives with '-',
            // and zero as plain 0.00. For example, diffA 1.50 and diffB 2.25 give -0.75, shown as
            // "-0.75".
            sb.AppendLine($"<text x='{910}' y='{785}' font-family='Arial' font-size='13' font-weight='bold' text-anchor='middle' fill='#966CFF'>{string.Format(Inv, "Delta |Diff|: {0:+0.00;-0.00;0.00} ms²  ({1:+0.0;-0.0;0.0}%)", delta, refAreaMs > 0 ? (delta / refAreaMs) * 100.0 : 0.0)}</text>");
        }
        

        // As in RenderEtc, the border rect also closes the document.
        sb.AppendLine($"<rect x='{ML}' y='{MT}' width='{PW}' height='{PH}' fill='none' stroke='#888888' stroke-width='3'/></svg>");
        return sb.ToString();
    }

    /// <summary>
    /// Same polyline walk as RenderDutCurve, with the colour and stroke width supplied by the
    /// caller.
    /// </summary>
    void RenderGenericCurve(StringBuilder sb, double[] etcDB, int N, int sr,
                             double xMax, int xStartSample, string color, double strokeWidth)
    {
        var pts = new List<string>();
        int len = (int)(xMax * sr / 1000.0);
        for (int i = 0; i < len; i++)
        {
            int srcIdx = xStartSample + i;
            if (srcIdx >= 0 && srcIdx < N)
            {
                double t = (double)i / sr * 1000.0;
                double px = ML + t / xMax * PW;
                pts.Add(Pt(px, YToScreen(etcDB[srcIdx])));
            }
        }
        // The stroke width is written in invariant culture with one decimal, so 2.0 appears as
        // "2.0".
        sb.AppendLine($"<polyline points='{string.Join(" ", pts)}' fill='none' stroke='{color}' stroke-width='{strokeWidth.ToString("F1", Inv)}'/>");
    }

    /// <summary>
    /// Converts an SVG file on disk into a PNG file of the same pixel size.
    /// </summary>
    public static void SavePng(string svgPath, string pngPath)
    {
        // The using declaration disposes the SKSvg when the method returns.
        using var svg = new Svg.Skia.SKSvg();
        svg.Load(svgPath);
        // Transparent is the clear colour; for charts made by this class, the full-size dark
        // background rectangle paints over it.
        svg.Save(pngPath, SkiaSharp.SKColors.Transparent);
    }
}
