/*
 * Reads a recorded sweep WAV, finds a DTMF header and PRN sync markers, and may correct clock
 * drift by resampling. It then cuts the recording into fixed-interval bursts and compares each
 * burst's energy-time curve with a synthetic windowed-sine reference. AnalyzeCore does all the
 * measuring and returns the per-burst results. AnalyzeForResults hands those results straight
 * back, while Analyze also writes sweep, mini-grid and per-burst SVG/PNG plots. Timing is chained:
 * the DTMF start fixes where the start PRN should be, the start PRN fixes the sweep origin, and
 * the end PRN together with the decoded parameters fixes the drift ratio. AnalyzeCore writes
 * decoded sweep parameters and the noise-floor flag back into the options object it receives.
 */
using System.Globalization;
using System.Text;
using ToneBurst.Core;

namespace ToneBurst.Services;

/// <summary>
/// Per-burst ETC analysis — the core sweep analysis engine.
/// Handles PRN-based synchronization, clock drift correction, DTMF decode, and
/// burst-by-burst ETC computation for DUT and reference channels.
/// </summary>
public class SweepAnalyzer
{
    /// <summary>
    /// Resolves the input path and builds the output file paths for the plots written by Analyze.
    /// </summary>
    private readonly DirectoryManager _dirs;
    private readonly ILogger _log;

    public SweepAnalyzer(DirectoryManager dirs, ILogger log)
    {
        _dirs = dirs;
        _log = log;
    }

    /// <summary>
    /// Core analysis engine shared by Analyze() (CLI) and AnalyzeForResults() (GUI).
    /// Returns BurstResult objects for both paths.
    /// </summary>
    private SweepAnalysisResult AnalyzeCore(SweepAnalyzeOptions opts)
    {
        // SetNoiseFloor implies NoiseFloor. The flag is written into the caller's options, so it
        // stays set for the mini-grid rendering that later checks opts.NoiseFloor.
        if (opts.SetNoiseFloor) opts.NoiseFloor = true;

        // Amplitude of the synthetic reference sine. Half of it also scales the expected PRN
        // correlation that both sync hits are judged against.
        long peakAmp = AudioConstants.GetPeakAmplitude(3.0);
        const double tau = 2.0 * Math.PI;

        string input = _dirs.ResolveInputPath(opts.InputPath);
        if (!File.Exists(input))
            throw new FileNotFoundException($"Sweep file not found: {input}");

        // samples may later be replaced by a drift-resampled copy. Any index computed before that
        // point must then be rescaled, as the drift branch does.
        int[] samples = WavFile.Read(input, out var info);
        int sr = info.SampleRate;

        // Every duration here scales with sr. At 48000 Hz the PRN is 4800 samples, each one-second
        // wait is 48000 samples and each energy window is 480 samples.
        int prnNumSamples = (int)(sr * 0.1);
        int waitBeforeSilence = (int)(sr * 1.0);
        int waitAfterSilence = (int)(sr * 1.0);

        int energyWindow = (int)(sr * 0.01);
        double avgEnergy = 0;
        // Baseline level is the mean of per-window RMS values over the first half second, or less
        // for a short file, in 10 ms windows. The inner loop bound keeps the last window inside
        // the array.
        int avgWindowSize = Math.Min((int)(sr * 0.5), samples.Length - energyWindow);
        if (avgWindowSize > 0)
        {
            double totalEnergy = 0;
            int windowCount = 0;
            for (int i = 0; i < avgWindowSize; i += energyWindow)
            {
                double sum = 0;
                for (int j = 0; j < energyWindow && i + j < samples.Length; j++)
                {
                    long s = samples[i + j];
                    sum += s * s;
                }
                double rms = Math.Sqrt(sum / energyWindow);
                totalEnergy += rms;
                windowCount++;
            }
            avgEnergy = windowCount > 0 ? totalEnergy / windowCount : 0;
        }
        // The DTMF onset threshold is ten times that baseline but never below 50000. A baseline
        // RMS of 2000 gives 50000; a baseline of 8000 gives 80000.
        double energyThreshold = Math.Max(avgEnergy * 10, 50000);

        int dtmfDetectedSample = -1;
        // Only the first two seconds are scanned, in 10 ms steps. The limit leaves room for a
        // whole window, so samples[i + j] stays in range.
        int searchLimit = Math.Min((int)(sr * 2.0), samples.Length - energyWindow);

        for (int i = 0; i < searchLimit; i += energyWindow)
        {
            double sum = 0;
            for (int j = 0; j < energyWindow; j++)
            {
                long s = samples[i + j];
                sum += s * s;
            }
            double rms = Math.Sqrt(sum / energyWindow);
            if (rms > energyThreshold)
            {
                dtmfDetectedSample = i;
                break;
            }
        }

        // When no window crosses the threshold, decoding is still tried at the one-second mark.
        // dtmfDetectedSample stays -1, however, which later rules out the energy-based PRN
        // fallback.
        int dtmfStart = dtmfDetectedSample >= 0 ? dtmfDetectedSample : (int)(sr * 1.0);

        // Each DTMF symbol is 50 ms of tone plus 25 ms of silence, 75 ms in all. The 17 symbols
        // span 1.275 s, which is 61200 samples at 48000 Hz.
        int dtmfToneDur = (int)(sr * 0.05);
        int dtmfSilence = (int)(sr * 0.025);
        int dtmfSymDur = dtmfToneDur + dtmfSilence;
        int dtmfNumDigits = 17;

        int decodedStart = 0, decodedEnd = 0;
        int decodedOct = 0;
        int decodedInterval = 0;
        bool dtmfDecoded = false;
        string decodedDtmf = "";
        string decodedBand = "";

        _log.Info($"  DTMF energy detected at sample {dtmfStart} ({dtmfStart * 1000.0 / sr:F1} ms)");

        int searchRange = (int)(sr * 0.125);
        string dtmf = "";
        string bandUsed = "";
        int dtmfStartAdjusted = dtmfStart;

        int dtmfTotalSamples = dtmfNumDigits * dtmfSymDur;
        // First attempt is at the detected onset. The result counts only if all 17 digits decode,
        // the first digit is '2' and the other 16 pass ValidateDtmfParams; otherwise it is cleared
        // so the offset search below runs.
        if (dtmfStart + dtmfTotalSamples <= samples.Length)
        {
            dtmf = DecodeDtmfString(samples, dtmfStart, dtmfNumDigits, dtmfToneDur, dtmfSymDur, sr, out bandUsed);
            if (dtmf.Length != dtmfNumDigits || dtmf[0] != '2' || !ValidateDtmfParams(dtmf.Substring(1)))
                dtmf = "";
        }

        if (dtmf.Length != dtmfNumDigits)
        {
            // Searches outward in 10 ms steps up to 125 ms, trying the later position before the
            // earlier one at each offset, and the first valid decode wins. At 48000 Hz that is 12
            // offsets each way, 480 samples apart.
            int step = (int)(sr * 0.01);
            for (int offset = step; offset <= searchRange; offset += step)
            {
                int tryStart = dtmfStart + offset;
                if (tryStart + dtmfTotalSamples <= samples.Length)
                {
                    string tryDtmf = DecodeDtmfString(samples, tryStart, dtmfNumDigits, dtmfToneDur, dtmfSymDur, sr, out string tryBand);
                    if (tryDtmf.Length == dtmfNumDigits && tryDtmf[0] == '2' && ValidateDtmfParams(tryDtmf.Substring(1)))
                    {
                        dtmf = tryDtmf;
                        bandUsed = tryBand;
                        dtmfStartAdjusted = tryStart;
                        break;
                    }
                }
                // Earlier candidates must not start before the beginning of the recording.
                int tryStart2 = dtmfStart - offset;
                if (tryStart2 >= 0 && tryStart2 + dtmfTotalSamples <= samples.Length)
                {
                    string tryDtmf = DecodeDtmfString(samples, tryStart2, dtmfNumDigits, dtmfToneDur, dtmfSymDur, sr, out string tryBand);
                    if (tryDtmf.Length == dtmfNumDigits && tryDtmf[0] == '2' && ValidateDtmfParams(tryDtmf.Substring(1)))
                    {
                        dtmf = tryDtmf;
                        bandUsed = tryBand;
                        dtmfStartAdjusted = tryStart2;
                        break;
                    }
                }
            }
        }

        // After the leading '2', the digits are: five for start Hz, five for end Hz, two for the
        // octave divisor and four for the burst interval in ms. For example, 2 00100 20000 12 0200
        // means 100 Hz to 20000 Hz at 1/12 octave with 200 ms per burst. These parses cannot fail,
        // because ValidateDtmfParams already parsed the same slices.
        if (dtmf.Length == dtmfNumDigits && dtmf[0] == '2')
        {
            decodedDtmf = dtmf;
            decodedBand = bandUsed;
            string param = dtmf.Substring(1);
            int.TryParse(param.Substring(0, 5), out decodedStart);
            int.TryParse(param.Substring(5, 5), out decodedEnd);
            int.TryParse(param.Substring(10, 2), out decodedOct);
            int.TryParse(param.Substring(12, 4), out decodedInterval);
            dtmfDecoded = true;
            // The start that actually decoded replaces the energy onset, so the expected PRN
            // position below is built from it.
            dtmfStart = dtmfStartAdjusted;
            _log.Info($"  DTMF decoded: '{dtmf}' [{bandUsed} band] at offset {dtmfStartAdjusted}");
        }

        bool startPrnDetected = false;
        int startPrnCorrelationLag = 0;
        double startPrnPreciseSample = 0;
        double[] expectedPrnSignal = Array.Empty<double>();
        int endPrnCorrelationLag = -1;
        double endPrnPreciseSample = -1;
        double driftPPM = 0;
        double driftRatio = 1.0;
        bool driftCorrected = false;

        // The start PRN is expected one second after the DTMF block ends. For example, DTMF at
        // sample 48000 with sr 48000 gives 48000 + 61200 + 48000 = 157200.
        int expectedPrnStart = dtmfStart + dtmfTotalSamples + waitBeforeSilence;

        if (dtmfDecoded)
        {
            // The PRN template is high-pass filtered at half the sweep's start frequency, capped
            // at 2000 Hz. A 100 Hz start gives 50 Hz; a 5000 Hz start gives 2000 Hz.
            double hpFreq = Math.Min(2000.0, decodedStart / 2.0);
            expectedPrnSignal = PrnSync.GenerateFiltered(prnNumSamples, sr, hpFreq);

            // A coarse search runs within ±0.2 s of the expected position. Sub-sample refinement
            // then runs within ±10 samples of the coarse hit, clamped to the coarse range.
            int prnSearchStart = Math.Max(0, expectedPrnStart - (int)(sr * 0.2));
            int prnSearchEnd = Math.Min(samples.Length - prnNumSamples, expectedPrnStart + (int)(sr * 0.2));

            int prnLag = DSPHelper.FindPRN(samples, expectedPrnSignal, prnSearchStart, prnSearchEnd, 1, 2);

            int refineSearchStart = Math.Max(prnSearchStart, prnLag - 10);
            int refineSearchEnd = Math.Min(prnSearchEnd, prnLag + 10);
            prnLag = DSPHelper.RefinePRNSubSample(
                samples, expectedPrnSignal,
                refineSearchStart, refineSearchEnd,
                2, out double startCorrResult, out double sub,
                out _, out _, out _);

            // Correlation is compared with the value expected for the template at half the
            // reference amplitude. A ratio above 0.05 accepts the measured lag; for example,
            // 3.2e12 against 4.0e13 gives 0.08.
            double expectedCorr = DSPHelper.ExpectedCorrelation(expectedPrnSignal, 2, peakAmp * 0.5);
            double corrRatio = expectedCorr > 0 ? startCorrResult / expectedCorr : 0;
            _log.Info($"  Start PRN: lag={prnLag}, sub={sub:F4}, corr={startCorrResult:E3}, expected={expectedCorr:E3}, ratio={corrRatio:F4}");

            if (corrRatio > 0.05)
            {
                startPrnDetected = true;
                startPrnCorrelationLag = prnLag;
                startPrnPreciseSample = prnLag + sub;
                _log.Info($"  PRN correlated at {startPrnCorrelationLag} + {sub:F4} (HP cutoff {hpFreq:F0} Hz)");
            }
            else
            {
                // A weak correlation still marks the start as detected, but at the expected
                // position with no fractional part. Drift is then measured from that unrefined
                // start.
                startPrnDetected = true;
                startPrnCorrelationLag = expectedPrnStart;
                startPrnPreciseSample = expectedPrnStart;
                _log.Warning($"  PRN correlation weak (ratio={corrRatio:F4}). Using expected position {expectedPrnStart}.");
            }

            // The end PRN is searched only in the second half of the recording, with a coarser
            // scan and a wider ±100-sample refinement. It needs a ratio above 0.1, stricter than
            // the start.
            int endPrnSearchMin = (int)(samples.Length * 0.5);
            int endPrnSearchMax = samples.Length - prnNumSamples;
            if (endPrnSearchMax > endPrnSearchMin)
            {
                int endPrnLag = DSPHelper.FindPRN(samples, expectedPrnSignal,
                    endPrnSearchMin, endPrnSearchMax, 100, 8);

                int endRefineMin = Math.Max(endPrnSearchMin, endPrnLag - 100);
                int endRefineMax = Math.Min(endPrnSearchMax, endPrnLag + 100);
                endPrnLag = DSPHelper.RefinePRNSubSample(
                    samples, expectedPrnSignal,
                    endRefineMin, endRefineMax,
                    4, out double endCorrResult, out double endSub,
                    out _, out _, out _);

                double endExpectedCorr = DSPHelper.ExpectedCorrelation(expectedPrnSignal, 2, peakAmp * 0.5);
                double endCorrRatio = endExpectedCorr > 0 ? endCorrResult / endExpectedCorr : 0;

                _log.Info($"  End PRN: lag={endPrnLag}, sub={endSub:F4}, corr={endCorrResult:E3}, expected={endExpectedCorr:E3}, ratio={endCorrRatio:F4}");

                if (endExpectedCorr > 0 && endCorrRatio > 0.1)
                {
                    endPrnCorrelationLag = endPrnLag;
                    endPrnPreciseSample = endPrnLag + endSub;
                    _log.Info($"  End PRN correlated at {endPrnCorrelationLag} + {endSub:F4}");
                }
                else
                {
                    // endPrnCorrelationLag stays -1, which turns off both drift correction and the
                    // noise-floor measurement.
                    _log.Warning($"  End PRN correlation weak (ratio={endCorrRatio:F4}). Drift correction unavailable.");
                }
            }
        }
        else if (dtmfDetectedSample >= 0)
        {
            // Energy was found but the digits did not decode, so the expected PRN position is used
            // without any correlation. The template is built only when the caller supplied a start
            // frequency.
            startPrnDetected = true;
            startPrnCorrelationLag = expectedPrnStart;
            startPrnPreciseSample = expectedPrnStart;
            _log.Warning($"DTMF decode failed. Using expected PRN position from energy detection.");

            if (opts.SweepStart > 0)
            {
                double hpFreq = Math.Min(2000.0, opts.SweepStart / 2.0);
                expectedPrnSignal = PrnSync.GenerateFiltered(prnNumSamples, sr, hpFreq);
            }
        }

        // The sweep origin is the end of the start PRN plus one second of silence. When no start
        // was found, bursts are cut from sample 0.
        int startSync = startPrnDetected ? startPrnCorrelationLag + prnNumSamples + waitAfterSilence : 0;

        if (startPrnDetected && endPrnCorrelationLag > 0 && dtmfDecoded)
        {
            // Drift needs the decoded parameters to predict the span between the two PRNs.
            // numSweepSteps repeats the frequency-list loop used later, so it matches the burst
            // list when the decoded values drive that list.
            int decodedIntervalSamples = (int)Math.Round((double)decodedInterval * sr / 1000.0);

            double testFreq = decodedStart;
            double factor = Math.Pow(2.0, 1.0 / decodedOct);
            int numSweepSteps = 0;
            double maxFreq = decodedEnd > 0 ? decodedEnd : 20000;
            while (testFreq <= maxFreq)
            {
                numSweepSteps++;
                testFreq *= factor;
            }

            int silenceAfterSweep = (int)(sr * 1.0);
            int fadeOut = (int)(sr * 1.0);

            // This is the expected distance from the start PRN to the end PRN: PRN length,
            // one-second wait, all burst intervals, one second of silence and one second of fade.
            // At 48000 Hz with 60 steps of 200 ms: 4800 + 48000 + 576000 + 48000 + 48000 = 724800
            // samples.
            double expectedMeasuredFromStart =
                prnNumSamples + waitAfterSilence +
                (double)numSweepSteps * decodedIntervalSamples +
                silenceAfterSweep + fadeOut;

            // A ratio above 1 means the recording ran long. A measured span of 724872.48 against
            // 724800 gives a ratio of 1.0001, which is 100 PPM.
            double measuredSpan = endPrnPreciseSample - startPrnPreciseSample;
            driftRatio = measuredSpan / expectedMeasuredFromStart;
            driftPPM = (driftRatio - 1.0) * 1000000.0;

            _log.Info($"");
            _log.Info($"Clock Drift Detection");
            _log.Info($"=====================");
            _log.Info($"  Start PRN (precise): {startPrnPreciseSample:F4}");
            _log.Info($"  End PRN (precise)  : {endPrnPreciseSample:F4}");
            _log.Info($"  Measured span      : {measuredSpan:F4} samples");
            _log.Info($"  Expected span      : {expectedMeasuredFromStart:F4} samples");
            _log.Info($"  Drift              : {driftPPM:F2} PPM ({(driftRatio - 1.0) * 100:F6}%)");

            // Above 1000 PPM the estimate is discarded and the ratio reset to 1. Between 0.5 and
            // 1000 PPM the recording is resampled. At 0.5 PPM or less nothing changes.
            if (Math.Abs(driftPPM) > 1000)
            {
                _log.Warning($"  Drift ({driftPPM:F0} PPM) unreasonably large - skipping correction.");
                driftRatio = 1.0;
                driftPPM = 0;
            }
            else if (Math.Abs(driftPPM) > 0.5)
            {
                // After resampling, positions found in the original recording are divided by the
                // ratio so they point into the new array, and startSync is rebuilt from the
                // rescaled start. At 100 PPM, sample 157200 becomes round(157200 / 1.0001) =
                // 157184.
                _log.Info($"  Applying drift correction via resampling...");
                int originalLength = samples.Length;
                samples = DSPHelper.Resample(samples, driftRatio);
                driftCorrected = true;
                startPrnCorrelationLag = (int)Math.Round(startPrnCorrelationLag / driftRatio);
                dtmfStart = (int)Math.Round(dtmfStart / driftRatio);
                endPrnCorrelationLag = (int)Math.Round(endPrnCorrelationLag / driftRatio);
                startSync = startPrnCorrelationLag + prnNumSamples + waitAfterSilence;
                _log.Info($"  Corrected length: {samples.Length} samples (was {originalLength})");
            }
            else
            {
                _log.Info($"  Drift negligible - no correction needed.");
            }
            _log.Info("");
        }
        else if (startPrnDetected)
        {
            _log.Info("");
            if (endPrnCorrelationLag <= 0)
                _log.Warning($"End PRN not found - drift correction unavailable.");
            if (!dtmfDecoded)
                _log.Warning($"DTMF not decoded - drift correction unavailable.");
            _log.Info("");
        }

        double noiseFloorDb = -144;
        bool noiseFloorEnabled = false;
        // The noise floor is the peak absolute sample in the one second that ends at the end PRN,
        // in dB against 8388607.0. It is measured only if that window lies inside the array, and
        // it stays -144 if every sample there is zero.
        if (opts.NoiseFloor && startPrnDetected && dtmfDecoded && endPrnCorrelationLag > 0)
        {
            int padSamples = (int)(sr * 1.0);
            int noiseEnd = endPrnCorrelationLag;
            int noiseStart = endPrnCorrelationLag - padSamples;

            if (noiseStart > 0 && noiseEnd < samples.Length)
            {
                long peakSignal = 0;
                for (int i = noiseStart; i < noiseEnd; i++)
                {
                    long absVal = Math.Abs(samples[i]);
                    if (absVal > peakSignal) peakSignal = absVal;
                }
                if (peakSignal > 0)
                    noiseFloorDb = 20.0 * Math.Log10(peakSignal / 8388607.0);
                noiseFloorEnabled = true;
            }
        }

        // Caller-supplied sweep parameters are used only when all three are positive. Otherwise
        // any decoded values overwrite all three in opts, including any partial ones the caller
        // set.
        bool useCli = opts.SweepStart > 0 && opts.SweepOct > 0 && opts.SweepInterval > 0;

        if (!useCli && dtmfDecoded)
        {
            opts.SweepStart = decodedStart;
            opts.SweepOct = decodedOct;
            opts.SweepInterval = decodedInterval;
            useCli = true;
        }

        List<double>? frequencies = null;
        int burstGap;
        double burstIntervalMs;
        int numBursts;

        // Frequencies start at SweepStart and are multiplied by 2^(1/SweepOct) until they pass the
        // decoded end, or 20000 Hz when no end was decoded; each entry is rounded. Start 1000, oct
        // 3 and end 1900 give 1000, 1260 and 1587.
        if (useCli)
        {
            frequencies = new List<double>();
            double freq = opts.SweepStart;
            double octMult = Math.Pow(2.0, 1.0 / opts.SweepOct);
            double maxFreq = decodedEnd > 0 ? decodedEnd : 20000;
            while (freq <= maxFreq)
            {
                frequencies.Add(Math.Round(freq));
                freq *= octMult;
            }

            burstIntervalMs = opts.SweepInterval;
            burstGap = (int)Math.Round(burstIntervalMs * sr / 1000.0);
            numBursts = frequencies.Count;
            // The burst count is cut to what fits after startSync. For example, 60 bursts of 9600
            // samples need 576000 samples past the origin.
            int maxBurstsFit = (int)Math.Floor((double)(samples.Length - startSync) / (double)burstGap);
            if (numBursts > maxBurstsFit) numBursts = maxBurstsFit;
        }
        else
        {
            // With no parameters at all, bursts are taken every 200 ms with no known frequency.
            // Each burst's frequency is then estimated from its own samples.
            burstGap = (int)(sr * 0.2);
            burstIntervalMs = 200;
            numBursts = (int)Math.Floor((double)(samples.Length - startSync) / (double)burstGap);
        }

        // The label reads DTMF Auto-Decoded whenever decoding succeeded, even if caller values set
        // the burst list.
        string source = dtmfDecoded ? "DTMF Auto-Decoded" : (useCli ? "User-Specified" : "Auto-Detected");
        _log.Info($"");
        _log.Info($"Sweep Analysis ({source})");
        _log.Info($"==========================================");
        _log.Info($"  File            : {input}");
        _log.Info($"  Total Samples   : {samples.Length}");
        if (startPrnDetected) _log.Info($"  Sync Signal     : DETECTED");
        if (driftCorrected) _log.Info($"  Clock Drift     : {driftPPM:F2} PPM (CORRECTED)");
        if (noiseFloorEnabled) _log.Info($"  Noise Floor Peak: {noiseFloorDb:F1} dBFS");
        if (dtmfDecoded) _log.Info($"  DTMF Decoded    : Start={decodedStart} Hz, Oct=1/{decodedOct}, Interval={decodedInterval} ms [{decodedBand} band]");
        _log.Info($"  Burst Interval  : {burstIntervalMs} ms ({burstGap} samples)");
        _log.Info($"  Expected Bursts : {numBursts}");
        _log.Info($"");

        // ThresholdDb is a positive number of dB below the peak. Zero or a negative value keeps
        // -40 dB.
        double thresholdDB = -40;
        if (opts.ThresholdDb > 0)
            thresholdDB = -opts.ThresholdDb;

        var results = new List<BurstResult>();

        for (int n = 0; n < numBursts; n++)
        {
            double freq = 0;
            if (frequencies != null && n < frequencies.Count)
                freq = frequencies[n];

            // Each burst is a fixed burstGap slice counted from the origin. A trailing slice
            // shorter than 100 samples is dropped.
            int startIdx = Math.Max(0, startSync + n * burstGap);
            int burstLen = Math.Min(startIdx + burstGap, samples.Length) - startIdx;
            if (burstLen < 100) continue;

            var burst = new int[burstLen];
            Array.Copy(samples, startIdx, burst, 0, burstLen);

            // The loudest-point search uses a window of four periods, assuming 1000 Hz when the
            // frequency is unknown. The window is at least 100 samples and at most half the burst,
            // and it hops by a quarter window. At 1000 Hz and 48000 Hz that is a 192-sample window
            // with a 48-sample hop; maxRmsIdx records the window centre.
            int windowFreq = freq > 0 ? (int)freq : 1000;
            int windowSize = Math.Clamp((int)Math.Round(sr * 4.0 / windowFreq),
                100, burstLen / 2);

            double maxRms = 0;
            int maxRmsIdx = 500;
            int hopSize = Math.Max(1, windowSize / 4);
            for (int i = 0; i < burstLen - windowSize; i += hopSize)
            {
                double sum = 0;
                for (int j = 0; j < windowSize; j++)
                {
                    double val = burst[i + j];
                    sum += val * val;
                }
                double rms = Math.Sqrt(sum / windowSize);
                if (rms > maxRms)
                {
                    maxRms = rms;
                    maxRmsIdx = i + windowSize / 2;
                }
            }

            // Bursts whose loudest window is below 8388.607 RMS produce no result. That value is
            // 8388607.0 / 1000, i.e. 60 dB down, so result indices can have gaps.
            if (maxRms < 8388.607)
                continue;

            // An unknown frequency is estimated by FFT only after the burst passes the level
            // check.
            if (freq <= 0)
                freq = FastFFT.DetectFrequency(burst, sr);

            // sineSamples is the length of the four-period reference tone. rightSamples is eight
            // periods, at least 255 samples, plus 10. At 1000 Hz and 48000 Hz these are 192 and
            // 394.
            int sineSamples = (int)Math.Round(sr * 4.0 / freq);
            int rightSamples = Math.Max(255, (int)(sr / freq) * 8) + 10;

            // The analysed span starts with a 500-sample lead-in plus a window of WindowPeriods
            // cycles. It is at least the lead-in plus the reference tone, and never longer than
            // the burst, which wins when the two conflict.
            int analysisSamples = Math.Clamp(
                500 + (int)Math.Round((double)sr * opts.WindowPeriods / freq),
                Math.Min(500 + sineSamples, burstLen), burstLen);

            // If the loudest point plus two reference lengths runs past the span, the span is
            // stretched to cover it plus rightSamples, still capped at the burst length.
            if (maxRmsIdx + sineSamples * 2 > analysisSamples)
                analysisSamples = Math.Min(burstLen, maxRmsIdx + sineSamples * 2 + rightSamples);

            analysisSamples = Math.Min(analysisSamples, burstLen);
            var dutSpan = new int[analysisSamples];
            Array.Copy(burst, 0, dutSpan, 0, analysisSamples);

            // dutMax is the peak absolute sample of the analysed span. It later sets the plotted
            // noise floor relative to this burst.
            double dutMax = 0;
            for (int i = 0; i < analysisSamples; i++)
            {
                double absVal = Math.Abs(dutSpan[i]);
                if (absVal > dutMax) dutMax = absVal;
            }

            // The reference is a Blackman-windowed sine of sineSamples samples starting at sample
            // 500, with zeros elsewhere. Its buffer is the same length as the DUT span, so both
            // envelopes share one time axis; the sine is truncated if the span ends first.
            var refSignal = new int[analysisSamples];
            int refStart = 500;
            for (int i = 0; i < sineSamples && refStart + i < analysisSamples; i++)
            {
                double w = AudioConstants.BlackmanWindow(i, sineSamples);
                refSignal[refStart + i] = (int)Math.Round(
                    w * Math.Sin(tau * freq * i / sr) * peakAmp);
            }

            // Both envelopes use the same frequency and threshold. Only the area and peak-index
            // outputs are kept.
            double[] dutEnvelope = HilbertTransform.ComputeEnvelope(
                dutSpan, sr, freq, thresholdDB, out double dutArea, out int dutPeakSample, out _, out _);
            double[] refEnvelope = HilbertTransform.ComputeEnvelope(
                refSignal, sr, freq, thresholdDB, out double refArea, out int refPeakSample, out _, out _);

            // Envelopes are oversampled by the integer part of 768000 / sr: 16 at 48000 Hz, giving
            // 768000 Hz, and 17 at 44100 Hz, giving 749700 Hz.
            int oversampleFactor = 768000 / sr;
            int oversampledSampleRate = sr * oversampleFactor;
            double[] dutEtcDB = DSPHelper.OversampleEnvelope(dutEnvelope, oversampleFactor, -60.0);
            double[] refEtcDB = DSPHelper.OversampleEnvelope(refEnvelope, oversampleFactor, -60.0);

            // Peak indices are scaled onto the oversampled grid. Each is then moved to the highest
            // point within one original sample either side, because the oversampled maximum can
            // fall between scaled positions.
            dutPeakSample *= oversampleFactor;
            refPeakSample *= oversampleFactor;

            int searchWindow = oversampleFactor;
            for (int j = Math.Max(0, dutPeakSample - searchWindow); j <= Math.Min(dutEtcDB.Length - 1, dutPeakSample + searchWindow); j++)
                if (dutEtcDB[j] > dutEtcDB[dutPeakSample]) dutPeakSample = j;
            for (int j = Math.Max(0, refPeakSample - searchWindow); j <= Math.Min(refEtcDB.Length - 1, refPeakSample + searchWindow); j++)
                if (refEtcDB[j] > refEtcDB[refPeakSample]) refPeakSample = j;

            // The DUT curve is shifted so that its left -3 dB crossing lands on the reference's
            // crossing. If either crossing is missing, the peak offset is used instead. A
            // reference crossing at 8000.25 and a DUT crossing at 8012.75 give a shift of -12.5
            // oversampled samples.
            double dutLeftCross = FindMinus3dBIndex(dutEtcDB, dutPeakSample, searchLeft: true);
            double refLeftCross = FindMinus3dBIndex(refEtcDB, refPeakSample, searchLeft: true);
            double etc3dBShift = 0;
            if (dutLeftCross >= 0 && refLeftCross >= 0)
                etc3dBShift = refLeftCross - dutLeftCross;
            else
                etc3dBShift = refPeakSample - dutPeakSample;

            // Shifts of 0.01 sample or less are skipped. After a shift, the peak is searched again
            // over the whole curve except its end points, starting from the rounded estimate.
            if (Math.Abs(etc3dBShift) > 0.01)
            {
                dutEtcDB = DSPHelper.FractionalShift(dutEtcDB, etc3dBShift, -60.0);
                dutPeakSample += (int)Math.Round(etc3dBShift);
                for (int j = 1; j < dutEtcDB.Length - 1; j++)
                    if (dutEtcDB[j] > dutEtcDB[dutPeakSample]) dutPeakSample = j;
            }

            // The difference area is a trapezoidal integral of the absolute linear difference
            // between the two dB curves. Amplitude is multiplied by 1000 and the time step is
            // converted from seconds to ms. An interval counts only when its first point is at or
            // above threshold on either curve; at -40 dB the linear threshold is 0.01.
            double linearThresh = Math.Pow(10.0, thresholdDB / 20.0);
            double diffAreaMs2 = 0;
            double dtSeconds = 1.0 / oversampledSampleRate;
            int pointCount = Math.Min(dutEtcDB.Length, refEtcDB.Length);
            for (int j = 0; j < pointCount - 1; j++)
            {
                double dutLin1 = Math.Pow(10.0, dutEtcDB[j] / 20.0);
                double dutLin2 = Math.Pow(10.0, dutEtcDB[j + 1] / 20.0);
                double refLin1 = Math.Pow(10.0, refEtcDB[j] / 20.0);
                double refLin2 = Math.Pow(10.0, refEtcDB[j + 1] / 20.0);
                if (dutLin1 >= linearThresh || refLin1 >= linearThresh)
                {
                    double diff1 = Math.Abs(dutLin1 - refLin1) * 1000.0;
                    double diff2 = Math.Abs(dutLin2 - refLin2) * 1000.0;
                    diffAreaMs2 += 0.5 * (diff1 + diff2) * dtSeconds * 1000.0;
                }
            }
            // The ratio is the difference area as a percentage of the reference area, capped at
            // 200%. For example, 0.6 over 2.4 gives 25%, and a zero reference area gives 0.
            double ratioPercent = refArea > 0 ? Math.Min(diffAreaMs2 / refArea * 100.0, 200.0) : 0;

            // The -3 dB points are taken after alignment. A -1 from FindMinus3dBIndex prints as
            // N/A, and a width needs both sides.
            double dutLeft3dB = FindMinus3dBIndex(dutEtcDB, dutPeakSample, searchLeft: true);
            double dutRight3dB = FindMinus3dBIndex(dutEtcDB, dutPeakSample, searchLeft: false);
            double refLeft3dB = FindMinus3dBIndex(refEtcDB, refPeakSample, searchLeft: true);
            double refRight3dB = FindMinus3dBIndex(refEtcDB, refPeakSample, searchLeft: false);

            _log.Info($"  Burst {n + 1}: {freq:F1} Hz - DUT: {dutArea:F2} ms^2, Ref: {refArea:F2} ms^2, |Diff|: {ratioPercent:F1}%");
            _log.Info($"    ETC Align  - left -3dB shift: {etc3dBShift:F2} samples at {oversampledSampleRate/1000}kHz");
            _log.Info($"    ETC -3dB   - DUT L: {(dutLeft3dB >= 0 ? (dutLeft3dB / oversampledSampleRate * 1000).ToString("F4") : "N/A")} ms  R: {(dutRight3dB >= 0 ? (dutRight3dB / oversampledSampleRate * 1000).ToString("F4") : "N/A")} ms  W: {((dutLeft3dB >= 0 && dutRight3dB >= 0) ? ((dutRight3dB - dutLeft3dB) / oversampledSampleRate * 1000).ToString("F4") : "N/A")} ms");
            _log.Info($"    ETC -3dB   - REF L: {(refLeft3dB >= 0 ? (refLeft3dB / oversampledSampleRate * 1000).ToString("F4") : "N/A")} ms  R: {(refRight3dB >= 0 ? (refRight3dB / oversampledSampleRate * 1000).ToString("F4") : "N/A")} ms  W: {((refLeft3dB >= 0 && refRight3dB >= 0) ? ((refRight3dB - refLeft3dB) / oversampledSampleRate * 1000).ToString("F4") : "N/A")} ms");

            // The plotted noise floor is relative to this burst's own peak. -90 dBFS against a
            // peak of 838860.7, which is -20 dBFS, plots at -70 dB; without a measured floor, -96
            // is used.
            double plotNoiseFloor = -96;
            if (noiseFloorEnabled && dutMax > 0)
            {
                double noiseLin = 8388607.0 * Math.Pow(10.0, noiseFloorDb / 20.0);
                plotNoiseFloor = 20.0 * Math.Log10(noiseLin / dutMax);
            }

            // DutSamples and RefSamples keep the time-domain spans for the discrete plots.
            // WindowSamples is the oversampled curve length and EnvelopeSampleRate is its rate.
            results.Add(new BurstResult
            {
                Index = n + 1,
                Frequency = freq,
                DutArea = dutArea,
                RefArea = refArea,
                DiffArea = diffAreaMs2,
                RatioPercent = ratioPercent,
                DutEtcDB = dutEtcDB,
                RefEtcDB = refEtcDB,
                DutSamples = dutSpan,
                RefSamples = refSignal,
                WindowSamples = dutEtcDB.Length,
                EnvelopeSampleRate = oversampledSampleRate,
                DutPeakAmplitude = dutMax,
                NoiseFloorDb = plotNoiseFloor
            });
        }

        _log.Info("");
        return new SweepAnalysisResult
        {
            Bursts = results,
            DtmfDigits = decodedDtmf,
            DtmfDecoded = dtmfDecoded,
            DtmfBandUsed = decodedBand
        };
    }

    /// <summary>
    /// Public entry point for GUI callers that need BurstResult data for detailed ETC plots.
    /// </summary>
    public SweepAnalysisResult AnalyzeForResults(SweepAnalyzeOptions opts)
    {
        // Runs the same analysis as Analyze without writing files. The passed options may be
        // modified by the call.
        return AnalyzeCore(opts);
    }

    /// <summary>
    /// Full sweep analysis pipeline for CLI: detect PRN, measure drift, correct clock skew,
    /// generate reference bursts, run ETC on each burst, compute |diff| metric, write plots.
    /// </summary>
    public void Analyze(SweepAnalyzeOptions opts)
    {
        // The file is read a second time only to get the sample rate for rendering. thresholdDB
        // follows the same rule as in AnalyzeCore.
        var results = AnalyzeCore(opts).Bursts;

        WavFile.Read(_dirs.ResolveInputPath(opts.InputPath), out var info);
        int sr = info.SampleRate;

        double thresholdDB = opts.ThresholdDb > 0
            ? -opts.ThresholdDb
            : -40;

        // Output names come from the input file name without its extension. Each PNG is converted
        // from the SVG just written, so the SVG file is written even when only PNG output is
        // requested.
        string outputBase = Path.GetFileNameWithoutExtension(opts.InputPath);

        if (opts.SvgSweep || opts.PngSweep)
        {
            string svgPath = _dirs.GetOutputPath($"{outputBase}_sweep", ".svg", OutputMode.Image);
            string svg = RenderSweepSvg(results, sr, opts);
            File.WriteAllText(svgPath, svg);
            if (opts.SvgSweep) _log.Info($"Sweep SVG Generated: {svgPath}");
            if (opts.PngSweep)
            {
                string pngPath = Path.ChangeExtension(svgPath, ".png");
                SvgRenderer.SavePng(svgPath, pngPath);
                _log.Info($"Sweep PNG Generated: {pngPath}");
            }
        }

        if (opts.SvgMini || opts.PngMini)
        {
            // Each mini grid holds 25 bursts. For example, 60 results give three files of 25, 25
            // and 10 panels, numbered from 1.
            int burstsPerFile = 25;
            int numFiles = (int)Math.Ceiling((double)results.Count / burstsPerFile);
            for (int f = 0; f < numFiles; f++)
            {
                int start = f * burstsPerFile;
                int cnt = Math.Min(burstsPerFile, results.Count - start);
                string svgPath = _dirs.GetOutputPath($"{outputBase}_mini{f + 1}", ".svg", OutputMode.Image);
                string svg = RenderMiniSvg(results, sr, outputBase, thresholdDB, opts, start, cnt);
                File.WriteAllText(svgPath, svg);
                if (opts.SvgMini) _log.Info($"Mini SVG Generated: {svgPath}");
                if (opts.PngMini)
                {
                    string pngPath = Path.ChangeExtension(svgPath, ".png");
                    SvgRenderer.SavePng(svgPath, pngPath);
                    _log.Info($"Mini PNG Generated: {pngPath}");
                }
            }
        }

        // Writes one plot per kept burst, named by its frequency rounded to whole Hz. The renderer
        // receives the stored time-domain spans rather than the oversampled curves, and a fixed
        // -96 instead of the burst's noise floor.
        if (opts.SvgDiscrete || opts.PngDiscrete)
        {
            var renderer = new SvgRenderer();
            int generated = 0;
            foreach (var r in results)
            {
                string svgPath = _dirs.GetOutputPath($"{outputBase}_{r.Frequency:F0}Hz", ".svg", OutputMode.Image);
                string svg = renderer.RenderEtc(r.DutSamples, sr, r.Frequency, r.RefSamples,
                    thresholdDB, false, -96, false, opts.EtcMarkers, _log);
                File.WriteAllText(svgPath, svg);
                if (opts.PngDiscrete) SvgRenderer.SavePng(svgPath, Path.ChangeExtension(svgPath, ".png"));
                generated++;
            }
            if (opts.SvgDiscrete) _log.Info($"Discrete SVGs Generated: {generated} files");
            if (opts.PngDiscrete) _log.Info($"Discrete PNGs Generated: {generated} files");
        }

        _log.Info("");
    }

    // ---- DTMF helpers ----

    private string DecodeDtmfString(int[] samples, int startSample, int numDigits, int toneDur, int symDur, int sr, out string bandUsed)
    {
        // Tries three tone sets, the standard DTMF pairs and two higher groups, and keeps the set
        // that decodes every digit with the largest summed Goertzel power. Each symbol is read
        // over toneDur samples at its slot, and the strongest row and column tones pick a digit.
        // The result is empty if no set decodes all digits, or if the chosen set's weakest symbol
        // has a best-to-second power ratio below 2.
        bandUsed = "";
        var bands = new[]
        {
            ("LOW", new[]{697.0,770,852,941}, new[]{1209.0,1336,1477,1633}),
            ("MID", new[]{2800.0,3080,3400,3760}, new[]{4840.0,5340,5900,6530}),
            ("HIGH", new[]{7900.0,8700,9600,10600}, new[]{13700.0,15100,16700,18500})
        };
        // digitMap[d] holds the row and column tone indices for digit d in keypad order: 1 at row
        // 0 col 0 and 0 at row 3 col 1. A pair that matches no digit, such as row 3 col 0, appends
        // nothing, so that set's string comes up short and is rejected.
        var digitMap = new[]{new[]{3,1},new[]{0,0},new[]{0,1},new[]{0,2},new[]{1,0},new[]{1,1},new[]{1,2},new[]{2,0},new[]{2,1},new[]{2,2}};

        double bestScore = 0;
        string best = "";
        double bestSnr = 0;

        foreach (var (name, low, high) in bands)
        {
            string dtmf = "";
            double totalScore = 0;
            double minSnr = double.MaxValue;

            for (int d = 0; d < numDigits; d++)
            {
                int pos = startSample + d * symDur;
                // A symbol whose tone would run past the array ends the set early, which also
                // makes the set fail the length check.
                if (pos + toneDur > samples.Length) break;

                var lowMags = new double[low.Length];
                var highMags = new double[high.Length];
                int bestLow = 0; double bestLowMag = 0;
                for (int i = 0; i < low.Length; i++)
                {
                    lowMags[i] = Goertzel(samples, pos, toneDur, low[i], sr);
                    if (lowMags[i] > bestLowMag) { bestLowMag = lowMags[i]; bestLow = i; }
                }
                int bestHigh = 0; double bestHighMag = 0;
                for (int i = 0; i < high.Length; i++)
                {
                    highMags[i] = Goertzel(samples, pos, toneDur, high[i], sr);
                    if (highMags[i] > bestHighMag) { bestHighMag = highMags[i]; bestHigh = i; }
                }
                totalScore += bestLowMag + bestHighMag;

                double secondLow = 0;
                for (int i = 0; i < low.Length; i++)
                    if (i != bestLow && lowMags[i] > secondLow) secondLow = lowMags[i];
                double secondHigh = 0;
                for (int i = 0; i < high.Length; i++)
                    if (i != bestHigh && highMags[i] > secondHigh) secondHigh = highMags[i];

                // Per-symbol quality is the strongest power divided by the second strongest in
                // each group, taking the lower of the two groups; 1000 is used when the other
                // tones are exactly zero. A set is judged by its worst symbol.
                double snr = secondLow > 0 ? bestLowMag / secondLow : 1000;
                double snrH = secondHigh > 0 ? bestHighMag / secondHigh : 1000;
                double localSnr = Math.Min(snr, snrH);
                if (localSnr < minSnr) minSnr = localSnr;

                for (int i = 0; i <= 9; i++)
                    if (digitMap[i][0] == bestLow && digitMap[i][1] == bestHigh)
                        { dtmf += i; break; }
            }

            // Ties go to the earlier set because the comparison is strict.
            if (dtmf.Length == numDigits && totalScore > bestScore)
            { bestScore = totalScore; best = dtmf; bandUsed = name; bestSnr = minSnr; }
        }

        // A worst symbol with powers 9.0e10 and 5.0e10 gives a ratio of 1.8, which rejects the
        // whole string.
        if (bestSnr < 2.0) return "";
        return best;
    }

    private static double Goertzel(int[] samples, int start, int len, double freq, int sr)
    {
        // Goertzel recurrence at the angle 2πf/sr; the len factors cancel. It returns squared
        // magnitude, so the scores and ratios in DecodeDtmfString are power values. The frequency
        // is not snapped to a bin.
        double w = 2.0 * Math.PI * freq * len / sr / len;
        double coef = 2 * Math.Cos(w);
        double s0 = 0, s1 = 0;
        for (int i = 0; i < len; i++)
        {
            double s = samples[start + i] + coef * s0 - s1;
            s1 = s0; s0 = s;
        }
        return s0 * s0 + s1 * s1 - coef * s0 * s1;
    }

    private static bool ValidateDtmfParams(string dtmf)
    {
        // Checks the 16 digits after the leading '2': start 20 to 24000 Hz, end from start up to
        // 24000, octave divisor 1 to 48, interval 1 to 9999 ms. 0010020000120200 passes; an end
        // below the start fails.
        if (dtmf.Length != 16) return false;
        if (!int.TryParse(dtmf.Substring(0, 5), out int start)) return false;
        if (!int.TryParse(dtmf.Substring(5, 5), out int end)) return false;
        if (!int.TryParse(dtmf.Substring(10, 2), out int oct)) return false;
        if (!int.TryParse(dtmf.Substring(12, 4), out int dur)) return false;
        return start >= 20 && start <= 24000 &&
               end >= start && end <= 24000 &&
               oct >= 1 && oct <= 48 &&
               dur >= 1 && dur <= 9999;
    }

    private static double FindMinus3dBIndex(double[] db, int peakIdx, bool searchLeft)
    {
        // Interpolates linearly between the first point at or below peak minus 3 dB and its
        // neighbour toward the peak. With the peak at 0 dB, db[7] = -4 and db[8] = -2, a left
        // search returns 7.5. It returns -1 if the curve never drops 3 dB on that side.
        double target = db[peakIdx] - 3.0;
        if (searchLeft)
        {
            for (int i = peakIdx - 1; i >= 0; i--)
                if (db[i] <= target)
                    return i + 1 - (db[i + 1] - target) / (db[i + 1] - db[i]);
        }
        else
        {
            for (int i = peakIdx + 1; i < db.Length; i++)
                if (db[i] <= target)
                    return i - 1 + (db[i - 1] - target) / (db[i - 1] - db[i]);
        }
        return -1;
    }

    // ---- Sweep SVG rendering ----

    private string RenderSweepSvg(List<BurstResult> results, int sr, SweepAnalyzeOptions opts)
    {
        // Plots |Diff| % against log frequency as dots joined by a smoothed curve. With no results
        // it returns empty text, which Analyze still writes to the file.
        if (results.Count == 0) return "";

        var inv = CultureInfo.InvariantCulture;
        const int width = 1200, height = 800;
        const int ml = 80, mr = 40, mt = 60, mb = 80;
        const int pw = width - ml - mr, ph = height - mt - mb;

        double fMin = double.MaxValue, fMax = 0;
        foreach (var r in results)
        {
            if (r.Frequency < fMin) fMin = r.Frequency;
            if (r.Frequency > fMax) fMax = r.Frequency;
        }

        // Fixed Y limits come from the options only when both are set (not NaN) and the maximum is
        // above the minimum. Otherwise the limits span the data and are then widened to whole
        // steps, with a floor of 0.
        bool yFixed = !double.IsNaN(opts.SweepYMin) && !double.IsNaN(opts.SweepYMax) && opts.SweepYMax > opts.SweepYMin;
        double rMin, rMax;
        if (yFixed)
        {
            rMin = opts.SweepYMin;
            rMax = opts.SweepYMax;
        }
        else
        {
            rMin = double.MaxValue;
            rMax = 0;
            foreach (var r in results)
            {
                if (r.RatioPercent < rMin) rMin = r.RatioPercent;
                if (r.RatioPercent > rMax) rMax = r.RatioPercent;
            }
        }
        double rRange = rMax - rMin;
        if (rRange < 0.5) rRange = 0.5;

        // The step is the smallest listed value that is at least a twelfth of the range, with the
        // range taken as at least 0.5. Data from 3.2% to 9.7% gives a range of 6.5, a raw step of
        // 0.54, a step of 1 and an axis from 3 to 10 with integer labels.
        double rawStep = rRange / 12;
        double stepSize = rawStep <= 0.1 ? 0.1 :
                         rawStep <= 0.2 ? 0.2 :
                         rawStep <= 0.5 ? 0.5 :
                         rawStep <= 1  ? 1   :
                         rawStep <= 2  ? 2   :
                         rawStep <= 5  ? 5   :
                         rawStep <= 10  ? 10  : 20;

        if (!yFixed)
        {
            rMin = Math.Floor(rMin / stepSize) * stepSize;
            rMax = Math.Ceiling(rMax / stepSize) * stepSize;
            if (rMin < 0) rMin = 0;
            if (rMax - rMin < stepSize) rMax = rMin + stepSize;
        }
        rRange = rMax - rMin;

        // A single burst makes fMin equal fMax; the axis then spans one decade around it.
        double fLogMin = Math.Log10(fMin), fLogMax = Math.Log10(fMax);
        double fLogRange = fLogMax - fLogMin;
        if (fLogRange == 0) { fLogMin -= 0.5; fLogRange = 1; }

        var sb = new StringBuilder(16384);
        sb.AppendLine("<?xml version='1.0' encoding='UTF-8'?>");
        sb.AppendLine($"<svg width='{width}' height='{height}' xmlns='http://www.w3.org/2000/svg'>");
        sb.AppendLine($"<rect width='100%' height='100%' fill='#0d0d0d'/>");
        sb.AppendLine($"<text x='{width / 2}' y='35' font-family='Arial' font-size='24' font-weight='bold' text-anchor='middle' fill='#5FBDBD'>Sweep Analysis - Frequency vs |Diff| %</text>");
        sb.AppendLine($"<rect x='{ml}' y='{mt}' width='{pw}' height='{ph}' fill='#1a1a1a' stroke='#888888' stroke-width='2'/>");

        // Labels get one decimal for steps under 1. The gridline loop adds 0.001 to the limit so
        // the top value is still drawn despite rounding in the repeated additions.
        string yFmt = stepSize < 1.0 ? "F1" : "F0";

        // Y gridlines and labels
        for (double v = rMin; v <= rMax + 0.001; v += stepSize)
        {
            double y = mt + ph - (v - rMin) / rRange * ph;
            sb.AppendLine($"<line x1='{ml}' y1='{y.ToString("F1", inv)}' x2='{ml + pw}' y2='{y.ToString("F1", inv)}' stroke='#404040' stroke-width='0.5'/>");
            sb.AppendLine($"<text x='{ml - 10}' y='{(y + 4).ToString("F1", inv)}' font-family='Arial' font-size='11' text-anchor='end' fill='#aaaaaa'>{v.ToString(yFmt, inv)}%</text>");
        }

        // X gridlines (log scale)
        var decades = new[] { 10, 100, 1000, 10000 };
        // Minor gridlines sit at 1 to 9 times each decade, from 10 Hz to 90000 Hz, drawn only
        // within the data's frequency range. Labels appear only at the listed major values inside
        // that range.
        foreach (int decade in decades)
        {
            for (int mult = 1; mult <= 9; mult++)
            {
                double minorFreq = decade * mult;
                if (minorFreq >= fMin && minorFreq <= fMax)
                {
                    double xMin = ml + (Math.Log10(minorFreq) - fLogMin) / fLogRange * pw;
                    sb.AppendLine($"<line x1='{xMin.ToString("F1", inv)}' y1='{mt}' x2='{xMin.ToString("F1", inv)}' y2='{mt + ph}' stroke='#404040' stroke-width='0.5'/>");
                }
            }
        }

        var majorFreqs = new[] { 10, 20, 50, 100, 200, 500, 1000, 2000, 5000, 10000, 20000 };
        foreach (int freq in majorFreqs)
        {
            if (freq >= fMin && freq <= fMax)
            {
                double x = ml + (Math.Log10((double)freq) - fLogMin) / fLogRange * pw;
                // Values of 1000 and above are labelled in whole thousands with a k, so 2000 shows
                // as 2k.
                string label = freq >= 1000 ? $"{freq / 1000}k" : $"{freq}";
                sb.AppendLine($"<text x='{x.ToString("F1", inv)}' y='{mt + ph + 20}' font-family='Arial' font-size='12' text-anchor='middle' fill='#ffffff'>{label}</text>");
            }
        }

        sb.AppendLine($"<text x='{width / 2}' y='{height - 20}' font-family='Arial' font-size='14' text-anchor='middle' fill='#ffffff'>Frequency (Hz)</text>");
        sb.AppendLine($"<text x='20' y='{height / 2}' font-family='Arial' font-size='14' text-anchor='middle' fill='#ffffff' transform='rotate(-90, 20, {height / 2})'>|Diff| %</text>");

        // Y positions use rMin and rRange, so with fixed limits a value outside them is placed
        // beyond the frame.
        var dataPoints = new List<(double, double)>();
        foreach (var r in results)
        {
            double x = ml + (Math.Log10(r.Frequency) - fLogMin) / fLogRange * pw;
            double y = mt + ph - (r.RatioPercent - rMin) / rRange * ph;
            dataPoints.Add((x, y));
        }

        // Each pair of neighbouring points is joined by a cubic Bézier whose control points come
        // from the surrounding points, Catmull-Rom style with tension 0.2. The first or last point
        // is repeated at the ends, and at least two points are needed.
        if (dataPoints.Count >= 2)
        {
            var curvePath = new StringBuilder();
            curvePath.Append($"M {dataPoints[0].Item1.ToString("F2", inv)},{dataPoints[0].Item2.ToString("F2", inv)}");
            for (int i = 0; i < dataPoints.Count - 1; i++)
            {
                var p0 = i > 0 ? dataPoints[i - 1] : dataPoints[0];
                var p1 = dataPoints[i];
                var p2 = dataPoints[i + 1];
                var p3 = i + 2 < dataPoints.Count ? dataPoints[i + 2] : dataPoints[dataPoints.Count - 1];
                const double tension = 0.2;
                double cp1x = p1.Item1 + (p2.Item1 - p0.Item1) * tension / 3.0;
                double cp1y = p1.Item2 + (p2.Item2 - p0.Item2) * tension / 3.0;
                double cp2x = p2.Item1 - (p3.Item1 - p1.Item1) * tension / 3.0;
                double cp2y = p2.Item2 - (p3.Item2 - p1.Item2) * tension / 3.0;
                curvePath.Append($" C {cp1x.ToString("F2", inv)},{cp1y.ToString("F2", inv)} {cp2x.ToString("F2", inv)},{cp2y.ToString("F2", inv)} {p2.Item1.ToString("F2", inv)},{p2.Item2.ToString("F2", inv)}");
            }
            sb.AppendLine($"<path d='{curvePath}' fill='none' stroke='#D02090' stroke-width='1'/>");
        }

        foreach (var point in dataPoints)
            sb.AppendLine($"<circle cx='{point.Item1.ToString("F2", inv)}' cy='{point.Item2.ToString("F2", inv)}' r='2.5' fill='#D02090' stroke='#ffffff' stroke-width='0.5'/>");

        // The frame is drawn again last so it sits above the curve and dots.
        sb.AppendLine($"<rect x='{ml}' y='{mt}' width='{pw}' height='{ph}' fill='none' stroke='#888888' stroke-width='3'/>");
        sb.AppendLine($"</svg>");

        return sb.ToString();
    }

    // ---- Mini ETC SVG rendering ----

    private string RenderMiniSvg(List<BurstResult> results, int sr, string outputBase,
        double thresholdDB, SweepAnalyzeOptions opts, int startIdx = 0, int count = 25)
    {
        // Draws up to count ETC panels starting at startIdx in a five-column grid. Reference and
        // DUT curves are plotted on a fixed -60 to +5 dB scale over sixteen periods of each
        // burst's frequency.
        if (results.Count == 0 || startIdx >= results.Count) return "";

        var inv = CultureInfo.InvariantCulture;
        const int columns = 5;
        int panels = Math.Min(count, results.Count - startIdx);
        int gridRows = (int)Math.Ceiling((double)panels / columns);

        const int graphW = 280;
        const int graphH = 200;
        const int leftMargin = 30;
        const int rightMargin = 10;
        const int topMargin = 25;
        const int bottomMargin = 30;
        const int plotW = graphW - leftMargin - rightMargin;
        const int plotH = graphH - topMargin - bottomMargin;
        const int gridGap = 10;

        // For example, 25 panels make 5 rows, giving an image of 1460 by 1120 pixels.
        int totalWidth = columns * (graphW + gridGap) + gridGap;
        int totalHeight = gridRows * (graphH + gridGap) + gridGap + 60;

        double tMin = -60;
        double tMax = 5;
        double tRange = tMax - tMin;

        var sb = new StringBuilder(65536);
        sb.AppendLine($"<?xml version='1.0' encoding='UTF-8'?>");
        sb.AppendLine($"<svg xmlns='http://www.w3.org/2000/svg' width='{totalWidth}' height='{totalHeight}' viewBox='0 0 {totalWidth} {totalHeight}'>");
        sb.AppendLine($"<rect width='100%' height='100%' fill='#1e1e1e'/>");
        // The file name is escaped for XML before it goes into the title.
        sb.AppendLine($"<text x='{totalWidth / 2}' y='25' font-family='Consolas,Monaco,monospace' font-size='16' fill='#ffffff' text-anchor='middle'>Tone Burst ETC - {System.Security.SecurityElement.Escape(outputBase)}</text>");

        int legendY = 45;
        sb.AppendLine($"<rect x='{totalWidth / 2 - 200}' y='{legendY - 8}' width='10' height='10' fill='#D02090'/>");
        sb.AppendLine($"<text x='{totalWidth / 2 - 187}' y='{legendY}' font-family='Consolas' font-size='9' fill='#D02090'>DUT</text>");
        sb.AppendLine($"<rect x='{totalWidth / 2 - 130}' y='{legendY - 8}' width='10' height='10' fill='#4169E1'/>");
        sb.AppendLine($"<text x='{totalWidth / 2 - 117}' y='{legendY}' font-family='Consolas' font-size='9' fill='#4169E1'>Reference</text>");
        sb.AppendLine($"<line x1='{totalWidth / 2 - 30}' y1='{legendY - 3}' x2='{totalWidth / 2 - 5}' y2='{legendY - 3}' stroke='#AAAA00' stroke-width='1' stroke-dasharray='3,3'/>");
        sb.AppendLine($"<text x='{totalWidth / 2}' y='{legendY}' font-family='Consolas' font-size='9' fill='#AAAA00'>Thresh ({(int)thresholdDB} dB)</text>");

        sb.AppendLine($"<defs>");
        sb.AppendLine($"  <pattern id='crosshatchMini' patternUnits='userSpaceOnUse' width='6' height='6'>");
        sb.AppendLine($"    <path d='M0,0 L6,6 M6,0 L0,6' stroke='#FFCC00' stroke-width='1' opacity='0.6'/>");
        sb.AppendLine($"  </pattern>");
        sb.AppendLine($"</defs>");

        for (int p = 0; p < panels; p++)
        {
            var r = results[startIdx + p];
            int gridCol = p % columns;
            int gridRow = p / columns;

            int x = gridGap + gridCol * (graphW + gridGap);
            // Panels start 65 pixels down to leave room for the title and legend.
            int y = 55 + gridGap + gridRow * (graphH + gridGap);

            sb.AppendLine($"<rect x='{x}' y='{y}' width='{graphW}' height='{graphH}' fill='#0d0d1a' stroke='#333355' stroke-width='1'/>");

            string freqLabel = r.Frequency >= 1000 ? $"{r.Frequency / 1000.0:F2}k" : $"{r.Frequency:F0}";
            sb.AppendLine($"<text x='{x + graphW / 2}' y='{y + 16}' font-family='Consolas,Monaco,monospace' font-size='11' fill='#00FFFF' text-anchor='middle'>{freqLabel} Hz ({r.RatioPercent:F1}%)</text>");

            int gx = x + leftMargin;
            int gy = y + topMargin;

            // Clip path ids are numbered by panel position within this SVG.
            string clipId = $"clip{p}";
            sb.AppendLine($"<defs><clipPath id='{clipId}'><rect x='{gx}' y='{gy}' width='{plotW}' height='{plotH}'/></clipPath></defs>");

            // The X axis covers sixteen periods: 16 ms at 1000 Hz, 1.6 ms at 10 kHz.
            double windowMs = 1000.0 / r.Frequency * 16.0;

            sb.AppendLine($"<line x1='{gx}' y1='{gy}' x2='{gx}' y2='{gy + plotH}' stroke='#333355' stroke-width='1'/>");
            sb.AppendLine($"<line x1='{gx}' y1='{gy + plotH}' x2='{gx + plotW}' y2='{gy + plotH}' stroke='#333355' stroke-width='1'/>");

            // Ticks fall every 5 dB from +5 to -60, with labels only at +5, 0, -20, -40 and -60.
            for (double v = tMax; v >= tMin; v -= 5)
            {
                double yPos = gy + (tMax - v) / tRange * plotH;
                sb.AppendLine($"<line x1='{gx - 3}' y1='{yPos.ToString("F1", inv)}' x2='{gx}' y2='{yPos.ToString("F1", inv)}' stroke='#888888' stroke-width='1'/>");
                if (v == 5 || v == 0 || v == -20 || v == -40 || v == -60)
                {
                    string valStr = v > 0 ? $"+{(int)v}" : $"{(int)v}";
                    sb.AppendLine($"<text x='{gx - 5}' y='{(yPos + 3).ToString("F1", inv)}' font-family='Consolas,Monaco,monospace' font-size='7' fill='#888888' text-anchor='end'>{valStr}</text>");
                }
            }

            double threshYMini = gy + (tMax - thresholdDB) / tRange * plotH;
            sb.AppendLine($"<line x1='{gx}' y1='{threshYMini.ToString("F1", inv)}' x2='{gx + plotW}' y2='{threshYMini.ToString("F1", inv)}' stroke='#AAAA00' stroke-width='1' stroke-dasharray='3,3'/>");

            // The noise line is drawn only when enabled in opts and inside the plotted range. The
            // -96 default lies below -60, so it is never drawn.
            if (r.NoiseFloorDb > tMin && r.NoiseFloorDb < tMax && opts.NoiseFloor)
            {
                double noiseYMini = gy + (tMax - r.NoiseFloorDb) / tRange * plotH;
                sb.AppendLine($"<line x1='{gx}' y1='{noiseYMini.ToString("F1", inv)}' x2='{gx + plotW}' y2='{noiseYMini.ToString("F1", inv)}' stroke='#FF8C00' stroke-width='1' stroke-dasharray='2,2'/>");
            }

            // The time step is the largest listed value that still gives at least six steps across
            // the window. 16 ms picks 2.5 ms (6.4 steps); 1.6 ms picks 0.25 ms.
            double[] msSteps = { 0.025, 0.05, 0.1, 0.125, 0.2, 0.25, 0.5, 1, 2, 2.5, 5, 10, 20, 25, 50, 100 };
            double msStep = msSteps[0];
            for (int i = 0; i < msSteps.Length; i++)
                if (windowMs / msSteps[i] >= 6.0) msStep = msSteps[i];

            for (double t = 0; t <= windowMs + 0.001; t += msStep)
            {
                double xPos = gx + (t / windowMs) * plotW;
                sb.AppendLine($"<line x1='{xPos.ToString("F1", inv)}' y1='{gy + plotH}' x2='{xPos.ToString("F1", inv)}' y2='{gy + plotH + 3}' stroke='#888888' stroke-width='1'/>");
                // Integer labels are used only for steps of 1 ms or more. Smaller steps print with
                // up to four significant digits.
                string tStr = msStep >= 1.0 && t == Math.Floor(t) ? $"{(int)t}" : t.ToString("G4", inv);
                sb.AppendLine($"<text x='{xPos.ToString("F1", inv)}' y='{gy + plotH + 12}' font-family='Consolas,Monaco,monospace' font-size='7' fill='#888888' text-anchor='middle'>{tStr}</text>");
            }

            sb.AppendLine($"<text x='{gx + plotW / 2}' y='{gy + plotH + 22}' font-family='Consolas,Monaco,monospace' font-size='8' fill='#888888' text-anchor='middle'>ms</text>");
            sb.AppendLine($"<text x='{x + 8}' y='{gy + plotH / 2}' font-family='Consolas,Monaco,monospace' font-size='8' fill='#888888' text-anchor='middle' transform='rotate(-90, {x + 8}, {gy + plotH / 2})'>dB</text>");

            // Plot ETC curves
            if (r.DutEtcDB.Length > 0 && r.RefEtcDB.Length > 0 && r.WindowSamples > 0)
            {
                // Both curves start at the first reference point above -54.9 dB, so leading
                // low-level points are skipped. The DUT uses the same start so the two curves stay
                // aligned, and 0 ms on the axis is that point.
                int envSampleRate = r.EnvelopeSampleRate > 0 ? r.EnvelopeSampleRate : sr;

                int startSample = 0;
                for (int i = 0; i < r.RefEtcDB.Length; i++)
                {
                    if (r.RefEtcDB[i] > -54.9)
                    {
                        startSample = i;
                        break;
                    }
                }

                // At most sixteen periods of envelope are drawn, thinned to about 200 points. For
                // example, 16 ms at 768000 Hz is 12288 samples with a step of 61.
                int numSamples = Math.Min(r.WindowSamples - startSample, (int)(windowMs * envSampleRate / 1000.0));
                int step = Math.Max(1, numSamples / 200);

                var refPoints = new StringBuilder();
                bool refFirst = true;
                for (int i = 0; i < numSamples; i += step)
                {
                    if (startSample + i >= r.RefEtcDB.Length) break;
                    double val = r.RefEtcDB[startSample + i];
                    double ms = ((double)i / envSampleRate) * 1000.0;
                    double cx = gx + (ms / windowMs) * plotW;
                    double cy = gy + (tMax - val) / tRange * plotH;
                    if (!refFirst) refPoints.Append(' ');
                    refPoints.Append($"{cx.ToString("F1", inv)},{cy.ToString("F1", inv)}");
                    refFirst = false;
                }
                sb.AppendLine($"<polyline clip-path='url(#{clipId})' points='{refPoints}' fill='none' stroke='#4169E1' stroke-width='1.5' opacity='0.7'/>");

                var dutPoints = new StringBuilder();
                bool dutFirst = true;
                for (int i = 0; i < numSamples; i += step)
                {
                    if (startSample + i >= r.DutEtcDB.Length) break;
                    double val = r.DutEtcDB[startSample + i];
                    double ms = ((double)i / envSampleRate) * 1000.0;
                    double cx = gx + (ms / windowMs) * plotW;
                    double cy = gy + (tMax - val) / tRange * plotH;
                    if (!dutFirst) dutPoints.Append(' ');
                    dutPoints.Append($"{cx.ToString("F1", inv)},{cy.ToString("F1", inv)}");
                    dutFirst = false;
                }
                sb.AppendLine($"<polyline clip-path='url(#{clipId})' points='{dutPoints}' fill='none' stroke='#D02090' stroke-width='1.5'/>");
            }

            // The border is drawn after the curves so it stays on top.
            sb.AppendLine($"<rect x='{gx}' y='{gy}' width='{plotW}' height='{plotH}' fill='none' stroke='#555577' stroke-width='1'/>");
        }

        sb.AppendLine("</svg>");
        return sb.ToString();
    }
}
