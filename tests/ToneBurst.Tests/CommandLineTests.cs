/*
 * Drives the tone-burst program end to end by calling Program.Main with argument arrays, capturing
 * everything it prints, and then checking the exit code, the printed report and the WAV, SVG, PNG
 * or CSV files it writes. GenerateBurst and GenerateSweep create the shared input recordings that
 * the analyze and compare tests then read. Tests that assert a file exists first delete it, so a
 * leftover from an earlier test cannot make them pass. Parallel runs are switched off because Run
 * swaps the process-wide Console.Out and the tests share fixed file names.
 */
using ToneBurst.Core;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ToneBurst.Tests;

/// <summary>
/// Runs the program's commands through Program.Main; outputs land in GEN/IMG beside the test assembly.
/// </summary>
public class CommandLineTests
{
    /// <summary>
    /// One instance is shared by every test, so GenPath, ImgPath and the DUT copy all resolve
    /// against the same folders.
    /// </summary>
    internal static readonly DirectoryManager Dirs = new(null);

    internal static (int Code, string Output) Run(params string[] args)
    {
        // The real console is kept so it can be put back; otherwise later tests and the test
        // runner would keep writing into this test's StringWriter.
        var original = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            // Tuple elements are evaluated left to right, so the captured text is read only after
            // Main has returned.
            return (Program.Main(args), writer.ToString());
        }
        finally
        {
            // Runs even if Main throws, so one failing command cannot leave the console redirected
            // for later tests.
            Console.SetOut(original);
        }
    }

    internal static string GenPath(string name) => Path.Combine(Dirs.GenDir, name);
    internal static string ImgPath(string name) => Path.Combine(Dirs.ImgDir, name);

    /// <summary>
    /// The expected file name is built here rather than read from the output, so a change in the
    /// program's naming fails here as a missing file.
    /// </summary>
    internal static string GenerateBurst()
    {
        Assert.Equal(0, Run("-genburst", "1000").Code);
        return GenPath("toneburst_1000Hz.wav");
    }

    internal static string GenerateSweep()
    {
        Assert.Equal(0, Run("-gensweep", "-sweepstart", "1000", "-sweepend", "2000", "-sweepoct", "3").Code);
        // The name encodes start and end frequency and the 1/3-octave step given on the command
        // line.
        return GenPath("toneburst_sweep_1000Hz-2000Hz_1-3oct.wav");
    }

    [Fact]
    public void GenBurst_WritesWav96kHz24Bit()
    {
        var path = GenerateBurst();

        var samples = WavFile.Read(path, out var info);
        Assert.Equal(96000, info.SampleRate);
        Assert.Equal(24, info.BitsPerSample);
        // A nonzero sample rules out a valid header wrapped around pure silence.
        Assert.Contains(samples, s => s != 0);
    }

    [Fact]
    public void GenSweep_WritesSweepWav()
    {
        var path = GenerateSweep();

        WavFile.Read(path, out var info);
        Assert.Equal(96000, info.SampleRate);
    }

    [Fact]
    public void AnalyzeBurst_DecodesFrequencyAndWritesSvg()
    {
        var wav = GenerateBurst();
        File.Delete(ImgPath("toneburst_1000Hz.svg"));

        var (code, output) = Run("-analyzeburst", wav);

        Assert.Equal(0, code);
        Assert.Contains("DTMF Decoded    : 1000 Hz", output);
        Assert.Contains("<svg", File.ReadAllText(ImgPath("toneburst_1000Hz.svg")));
    }

    [Fact]
    public void AnalyzeSweep_WritesSweepSvg()
    {
        var wav = GenerateSweep();
        var svg = ImgPath("toneburst_sweep_1000Hz-2000Hz_1-3oct_sweep.svg");
        File.Delete(svg);

        var (code, output) = Run("-analyzesweep", wav);

        Assert.Equal(0, code);
        Assert.Contains("Expected Bursts : 3", output);
        Assert.True(File.Exists(svg));
    }

    [Fact]
    public void AnalyzeBurst_OddSizedChunkBeforeData_DecodesFrequency()
    {
        var bytes = File.ReadAllBytes(GenerateBurst());
        // Chunk id, a declared size of 3, then "abc" plus one pad byte, because RIFF chunks with
        // odd sizes are padded to even length; the reader must skip size + 1 bytes to reach the
        // data chunk.
        var list = "LIST"u8.ToArray().Concat(BitConverter.GetBytes(3)).Concat("abc\0"u8.ToArray());
        var wav = GenPath("burst_with_list.wav");
        // In the canonical header, 36 bytes are RIFF (12) plus the fmt chunk (8 + 16), so the LIST
        // chunk lands just before "data".
        File.WriteAllBytes(wav, bytes[..36].Concat(list).Concat(bytes[36..]).ToArray());

        var (code, output) = Run("-analyzeburst", wav);

        Assert.Equal(0, code);
        Assert.Contains("DTMF Decoded    : 1000 Hz", output);
    }

    [Fact]
    public void AnalyzeBurst_WithoutHeader_FftFindsFrequencyBetweenBins()
    {
        var wav = GenPath("sine_1000.2Hz.wav");
        // Four seconds at 96 kHz: silent first and last second around two seconds of a 1000.2 Hz
        // sine. The amplitude of 4,000,000 stays inside the 24-bit range of ±8,388,607. With no
        // generated header, the frequency must come from the spectrum, and 1000.2 Hz falls between
        // bins.
        WavFile.Write(wav, Enumerable.Range(0, 4 * 96000)
            .Select(i => i < 96000 || i >= 3 * 96000 ? 0 : (int)(4000000 * Math.Sin(2 * Math.PI * 1000.2 * i / 96000))).ToArray());

        var (code, output) = Run("-analyzeburst", wav);

        Assert.Equal(0, code);
        var line = output.Split('\n').First(l => l.Contains("Test Frequency"));
        // The value after the colon is parsed with the invariant culture so a comma-decimal locale
        // cannot break the check.
        Assert.InRange(double.Parse(line.Split(':')[1].Replace("Hz", ""), System.Globalization.CultureInfo.InvariantCulture), 1000.15, 1000.25);
    }

    [Fact]
    public void AnalyzeSweep_LowStartWithShortInterval_AnalyzesBursts()
    {
        // The sweep options given here differ from the file's own settings, and the first burst is
        // reported at 20.0 Hz, so these options take effect during analysis.
        var (code, output) = Run("-analyzesweep", GenerateSweep(), "-sweepstart", "20", "-sweepoct", "3", "-sweepinterval", "200");

        Assert.Equal(0, code);
        Assert.Contains("Burst 1: 20.0 Hz", output);
    }

    /// <summary>
    /// Compares the first eight bytes with the standard PNG signature.
    /// </summary>
    internal static void AssertPng(string path) =>
        Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, File.ReadAllBytes(path).Take(8));

    [Fact]
    public void AnalyzeBurst_Png_WritesPngWithoutSvg()
    {
        var wav = GenerateBurst();
        File.Delete(ImgPath("toneburst_1000Hz.svg"));
        File.Delete(ImgPath("toneburst_1000Hz.png"));

        Assert.Equal(0, Run("-analyzeburst", wav, "-png").Code);

        AssertPng(ImgPath("toneburst_1000Hz.png"));
        // Asking for PNG output alone must suppress the default SVG.
        Assert.False(File.Exists(ImgPath("toneburst_1000Hz.svg")));
    }

    [Fact]
    public void AnalyzeSweep_PngSweepAndMini_WritesPngs()
    {
        var wav = GenerateSweep();
        var sweepPng = ImgPath("toneburst_sweep_1000Hz-2000Hz_1-3oct_sweep.png");
        var miniPng = ImgPath("toneburst_sweep_1000Hz-2000Hz_1-3oct_mini1.png");
        File.Delete(sweepPng);
        File.Delete(miniPng);

        Assert.Equal(0, Run("-analyzesweep", wav, "-pngsweep", "-pngmini").Code);

        AssertPng(sweepPng);
        AssertPng(miniPng);
    }

    [Fact]
    public void GenBurst_Distortion_WritesDistortedBurst()
    {
        var clean = WavFile.Read(GenerateBurst(), out _);

        // The distorted burst goes to a separate _distortion file, so the clean samples read above
        // stay comparable.
        Assert.Equal(0, Run("-genburst", "1000", "-distortion", "10").Code);

        var distorted = WavFile.Read(GenPath("toneburst_1000Hz_distortion.wav"), out _);
        Assert.NotEqual(clean, distorted);
    }

    [Fact]
    public void GenBurst_Svg_WritesWavAndGraph()
    {
        File.Delete(ImgPath("toneburst_1000Hz.svg"));

        // Generation with -svg also analyses the new file, which is why the decode line appears.
        var (code, output) = Run("-genburst", "1000", "-wav", "-svg");

        Assert.Equal(0, code);
        Assert.True(File.Exists(GenPath("toneburst_1000Hz.wav")));
        Assert.True(File.Exists(ImgPath("toneburst_1000Hz.svg")));
        Assert.Contains("DTMF Decoded    : 1000 Hz", output);
    }

    [Fact]
    public void Analyze_Burst_RunsBurstAnalysis()
    {
        var wav = GenerateBurst();
        File.Delete(ImgPath("toneburst_1000Hz.svg"));

        var (code, output) = Run("-analyze", wav);

        Assert.Equal(0, code);
        Assert.Contains("WAV type = BURST", output);
        Assert.True(File.Exists(ImgPath("toneburst_1000Hz.svg")));
    }

    [Fact]
    public void Analyze_BareNameInDut_RunsSweepAnalysis()
    {
        // Only a bare file name is passed below, so -analyze has to find it in the DUT folder; the
        // graph is named after that base name.
        File.Copy(GenerateSweep(), Path.Combine(Dirs.DutDir, "dut_sweep.wav"), true);
        File.Delete(ImgPath("dut_sweep_sweep.svg"));

        var (code, output) = Run("-analyze", "dut_sweep.wav");

        Assert.Equal(0, code);
        Assert.Contains("WAV type = SWEEP", output);
        Assert.True(File.Exists(ImgPath("dut_sweep_sweep.svg")));
    }

    [Fact]
    public void Analyze_16BitSweepStartingEarly_RunsSweepAnalysis()
    {
        // Dropping 96000 * 3 / 10 = 28,800 samples (0.3 s) makes the sweep start earlier in the
        // file than the program itself writes it.
        var samples = WavFile.Read(GenerateSweep(), out _).Skip(96000 * 3 / 10).ToArray();
        var wav = GenPath("sweep_16bit.wav");
        using (var w = new BinaryWriter(File.Create(wav)))
        {
            // A 44-byte mono PCM header: the RIFF size is 36 plus the data bytes, and the byte
            // rate is 96000 × 2 with a block align of 2.
            w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8); w.Write(16);
            w.Write((short)1); w.Write((short)1); w.Write(96000); w.Write(96000 * 2); w.Write((short)2); w.Write((short)16);
            w.Write("data"u8); w.Write(samples.Length * 2);
            // Shifting right by 8 turns 24-bit samples into 16-bit ones, for example 4,000,000 >>
            // 8 = 15,625.
            foreach (var s in samples) w.Write((short)(s >> 8));
        }

        var (code, output) = Run("-analyze", wav);

        Assert.Equal(0, code);
        Assert.Contains("WAV type = SWEEP", output);
        Assert.Contains("Expected Bursts : 3", output);
    }

    [Fact]
    public void Compare_Bursts_WritesOverlaySvg()
    {
        var wav = GenerateBurst();
        Assert.Equal(0, Run("-genburst", "1000", "-distortion", "10").Code);
        var svg = ImgPath("compare_toneburst_1000Hz_vs_toneburst_1000Hz_distortion.svg");
        File.Delete(svg);

        // The -labela text must reach the SVG, which shows that labels override the file names in
        // the legend.
        var (code, _) = Run("-compare", wav, GenPath("toneburst_1000Hz_distortion.wav"), "-labela", "clean");

        Assert.Equal(0, code);
        Assert.Contains("clean", File.ReadAllText(svg));
    }

    [Fact]
    public void Compare_SweepsWithCsv_WritesOneRowPerFrequency()
    {
        var wav = GenerateSweep();
        Assert.Equal(0, Run("-gensweep", "-sweepstart", "1000", "-sweepend", "2000", "-sweepoct", "3", "-distortion", "10").Code);
        var csv = ImgPath("compare_toneburst_sweep_1000Hz-2000Hz_1-3oct_vs_toneburst_sweep_1000Hz-2000Hz_1-3oct_distortion.csv");
        File.Delete(csv);

        var (code, _) = Run("-compare", wav, GenPath("toneburst_sweep_1000Hz-2000Hz_1-3oct_distortion.wav"), "-csv");

        Assert.Equal(0, code);
        // Only lines starting with a digit are kept, which skips the header row.
        var rows = File.ReadAllLines(csv).Where(l => char.IsDigit(l.FirstOrDefault())).ToArray();
        // The rows are 1000·2^(k/3) rounded to whole hertz (1259.9 becomes 1260, 1587.4 becomes
        // 1587), which gives three bursts up to the 2000 Hz end.
        Assert.Equal(new[] { "1000.00", "1260.00", "1587.00" }, rows.Select(r => r.Split(',')[0]));
    }

    [Fact]
    public void Compare_SweepsWithOtherSettings_LogsEachFilesSettings()
    {
        var wav = GenerateSweep();
        Assert.Equal(0, Run("-gensweep", "-sweepstart", "500", "-sweepend", "1000", "-sweepoct", "2").Code);

        var (_, output) = Run("-compare", wav, GenPath("toneburst_sweep_500Hz-1000Hz_1-2oct.wav"));

        // Neither generation passed -sweepinterval, so both files report 250 ms, in the program's
        // zero-padded fixed-width format.
        Assert.Contains("File A: Start=01000Hz, Oct=1/03, Interval=0250ms", output);
        Assert.Contains("File B: Start=00500Hz, Oct=1/02, Interval=0250ms", output);
    }

    [Fact]
    public void Compare_BurstWithSweep_LogsErrorAndWritesNothing()
    {
        var burst = GenerateBurst();
        var sweep = GenerateSweep();
        var svg = ImgPath("compare_toneburst_1000Hz_vs_toneburst_sweep_1000Hz-2000Hz_1-3oct.svg");
        File.Delete(svg);

        var (_, output) = Run("-compare", burst, sweep);

        // Only the message and the missing SVG are checked, not the exit code.
        Assert.Contains("ERROR: Cannot compare a burst file with a sweep file", output);
        Assert.False(File.Exists(svg));
    }

    [Fact]
    public void Help_PrintsUsage()
    {
        var (code, output) = Run("-help");

        Assert.Equal(0, code);
        Assert.Contains("Usage:", output);
    }

    /// <summary>
    /// Each row gives the expected message first, then the arguments, which are collected by
    /// params.
    /// </summary>
    [Theory]
    [InlineData("Unknown command", "-nosuchcommand")]
    [InlineData("Frequency is required", "-genburst")]
    [InlineData("Invalid frequency", "-genburst", "48000")]
    [InlineData("not found", "-analyzeburst", "no_such_recording.wav")]
    [InlineData("WAV file not found", "-analyze", "no_such_recording.wav")]
    [InlineData("Two WAV files are required", "-compare", "a.wav")]
    public void BadInput_ExitsOneWithError(string message, params string[] args)
    {
        var (code, output) = Run(args);

        // Every bad input must give exit code 1 and print a line prefixed "ERROR: ".
        Assert.Equal(1, code);
        Assert.Contains("ERROR: ", output);
        Assert.Contains(message, output);
    }
}
