/*
 * Supplies the application's help manual as one fixed HTML page held in a string, with no logic of
 * its own. The page carries its own stylesheet and in-page navigation, so a caller only has to
 * write out or display the text. Nothing here reads files, formats values or depends on the order
 * of calls.
 */
namespace ToneBurst.UI;

/// <summary>
/// Holds no state beyond the one string. Because the class is internal, only code in the same
/// assembly can reach the text, and the static readonly field is set once when the class is first
/// used.
/// </summary>
internal static class HelpHtml
{
    /// <summary>
    /// The raw string literal is taken as written, so CSS braces and quoted HTML attributes need no
    /// escaping; a leading $ would turn the braces into interpolation holes. The closing quotes sit
    /// at column zero, so no indentation is trimmed, and the blank line above them leaves one
    /// trailing newline. Each nav fragment must match a section id to scroll. The version text
    /// appears in the title, badge and footer, so all three must change together. The web fonts
    /// fall back to the generic families when offline.
    /// </summary>
    internal static readonly string Content = """
<!DOCTYPE html>
<html lang="en">
<head>
<meta charset="UTF-8"/>
<meta name="viewport" content="width=device-width, initial-scale=1.0"/>
<title>ToneBurst v2.3 — Help</title>
<style>
  @import url('https://fonts.googleapis.com/css2?family=Share+Tech+Mono&family=Barlow:wght@300;400;600;700&family=Barlow+Condensed:wght@600;700&display=swap');

  :root {
    --bg:        #0d1526;
    --bg2:       #112044;
    --bg3:       #0c1a38;
    --border:    #24406e;
    --accent:    #3a7bd5;
    --accent2:   #5fbdbd;
    --green:     #00cc66;
    --magenta:   #d02090;
    --gold:      #f0c040;
    --text:      #dce6f0;
    --muted:     #7a90b0;
    --mono:      'Share Tech Mono', monospace;
    --sans:      'Barlow', sans-serif;
    --cond:      'Barlow Condensed', sans-serif;
  }

  *, *::before, *::after { box-sizing: border-box; margin: 0; padding: 0; }

  html { scroll-behavior: smooth; }

  body {
    background: var(--bg);
    color: var(--text);
    font-family: var(--sans);
    font-weight: 300;
    font-size: 15px;
    line-height: 1.7;
    min-height: 100vh;
  }

  /* ── Scanline overlay ── */
  body::before {
    content: '';
    position: fixed; inset: 0;
    background: repeating-linear-gradient(
      0deg,
      transparent,
      transparent 2px,
      rgba(0,0,0,0.04) 2px,
      rgba(0,0,0,0.04) 4px
    );
    pointer-events: none;
    z-index: 1000;
  }

  /* ── Header ── */
  header {
    background: linear-gradient(135deg, #0a1428 0%, #1a2e5a 50%, #0a1428 100%);
    border-bottom: 2px solid var(--accent);
    padding: 40px 60px 32px;
    position: relative;
    overflow: hidden;
  }
  header::after {
    content: '';
    position: absolute;
    bottom: 0; left: 0; right: 0;
    height: 1px;
    background: linear-gradient(90deg, transparent, var(--accent2), transparent);
  }

  .header-grid {
    display: flex;
    align-items: flex-end;
    justify-content: space-between;
    gap: 20px;
    max-width: 1100px;
    margin: 0 auto;
  }

  .logo-block h1 {
    font-family: var(--cond);
    font-size: 52px;
    font-weight: 700;
    letter-spacing: 4px;
    color: #fff;
    text-transform: uppercase;
    line-height: 1;
  }
  .logo-block h1 span { color: var(--accent2); }
  .logo-block p {
    font-family: var(--mono);
    font-size: 12px;
    color: var(--muted);
    letter-spacing: 2px;
    margin-top: 6px;
  }

  .version-badge {
    font-family: var(--mono);
    font-size: 11px;
    background: var(--bg3);
    border: 1px solid var(--border);
    color: var(--accent2);
    padding: 6px 14px;
    border-radius: 3px;
    letter-spacing: 1px;
    white-space: nowrap;
  }

  /* ── Nav ── */
  nav {
    background: var(--bg3);
    border-bottom: 1px solid var(--border);
    position: sticky;
    top: 0;
    z-index: 100;
  }
  nav ul {
    display: flex;
    list-style: none;
    max-width: 1100px;
    margin: 0 auto;
    padding: 0 60px;
    gap: 0;
  }
  nav a {
    display: block;
    padding: 14px 20px;
    color: var(--muted);
    text-decoration: none;
    font-family: var(--cond);
    font-size: 13px;
    font-weight: 600;
    letter-spacing: 1.5px;
    text-transform: uppercase;
    border-bottom: 2px solid transparent;
    transition: color 0.2s, border-color 0.2s;
  }
  nav a:hover { color: var(--text); border-color: var(--accent); }

  /* ── Main layout ── */
  main {
    max-width: 1100px;
    margin: 0 auto;
    padding: 48px 60px 80px;
  }

  /* ── Section ── */
  section {
    margin-bottom: 56px;
    scroll-margin-top: 56px;
  }

  .section-header {
    display: flex;
    align-items: center;
    gap: 16px;
    margin-bottom: 24px;
    padding-bottom: 12px;
    border-bottom: 1px solid var(--border);
  }
  .section-icon {
    width: 36px; height: 36px;
    border-radius: 6px;
    display: flex; align-items: center; justify-content: center;
    font-size: 18px;
    flex-shrink: 0;
  }
  .icon-gen  { background: rgba(58,123,213,0.2); border: 1px solid var(--accent); }
  .icon-ana  { background: rgba(95,189,189,0.15); border: 1px solid var(--accent2); }
  .icon-cmp  { background: rgba(208,32,144,0.15); border: 1px solid var(--magenta); }
  .icon-view { background: rgba(240,192,64,0.12); border: 1px solid var(--gold); }
  .icon-dir  { background: rgba(0,204,102,0.12); border: 1px solid var(--green); }
  .icon-cli  { background: rgba(128,128,255,0.12); border: 1px solid #8888ff; }

  .section-header h2 {
    font-family: var(--cond);
    font-size: 26px;
    font-weight: 700;
    letter-spacing: 2px;
    text-transform: uppercase;
    color: #fff;
  }

  /* ── Intro blurb ── */
  .intro {
    background: var(--bg2);
    border: 1px solid var(--border);
    border-left: 3px solid var(--accent2);
    border-radius: 0 6px 6px 0;
    padding: 16px 20px;
    margin-bottom: 28px;
    color: var(--muted);
    font-size: 14px;
  }

  /* ── Cards ── */
  .cards {
    display: grid;
    grid-template-columns: repeat(auto-fill, minmax(320px, 1fr));
    gap: 16px;
  }
  .card {
    background: var(--bg2);
    border: 1px solid var(--border);
    border-radius: 6px;
    padding: 18px 20px;
    transition: border-color 0.2s, transform 0.15s;
  }
  .card:hover { border-color: var(--accent); transform: translateY(-1px); }

  .card-title {
    font-family: var(--cond);
    font-weight: 700;
    font-size: 15px;
    letter-spacing: 1px;
    text-transform: uppercase;
    color: var(--accent2);
    margin-bottom: 6px;
  }
  .card-title.magenta { color: var(--magenta); }
  .card-title.gold    { color: var(--gold); }
  .card-title.green   { color: var(--green); }
  .card-title.blue    { color: #8888ff; }

  .card p { font-size: 14px; color: var(--text); }

  /* ── Parameter tables ── */
  .param-table {
    width: 100%;
    border-collapse: collapse;
    margin-top: 20px;
    font-size: 14px;
  }
  .param-table thead tr {
    background: var(--bg3);
    border-bottom: 1px solid var(--accent);
  }
  .param-table th {
    text-align: left;
    padding: 10px 14px;
    font-family: var(--cond);
    font-weight: 700;
    font-size: 12px;
    letter-spacing: 1.5px;
    text-transform: uppercase;
    color: var(--muted);
  }
  .param-table td {
    padding: 10px 14px;
    border-bottom: 1px solid rgba(36,64,110,0.5);
    vertical-align: top;
  }
  .param-table tr:last-child td { border-bottom: none; }
  .param-table tr:hover td { background: rgba(58,123,213,0.06); }

  code {
    font-family: var(--mono);
    font-size: 12px;
    background: var(--bg3);
    border: 1px solid var(--border);
    border-radius: 3px;
    padding: 1px 6px;
    color: var(--green);
    white-space: nowrap;
  }

  .default-badge {
    font-family: var(--mono);
    font-size: 11px;
    background: rgba(58,123,213,0.15);
    border: 1px solid var(--accent);
    color: var(--accent2);
    padding: 1px 7px;
    border-radius: 3px;
    white-space: nowrap;
  }

  /* ── CLI block ── */
  .cli-block {
    background: #060f1e;
    border: 1px solid var(--border);
    border-radius: 6px;
    padding: 20px 24px;
    margin-top: 16px;
    overflow-x: auto;
  }
  .cli-block pre {
    font-family: var(--mono);
    font-size: 13px;
    color: var(--green);
    line-height: 1.8;
    margin: 0;
  }
  .cli-block .comment { color: var(--muted); }
  .cli-block .flag    { color: var(--accent2); }
  .cli-block .value   { color: var(--gold); }

  /* ── Output format tags ── */
  .tag {
    display: inline-block;
    font-family: var(--mono);
    font-size: 11px;
    padding: 2px 8px;
    border-radius: 3px;
    margin: 2px;
    border: 1px solid;
  }
  .tag-svg  { color: #5fbdbd; border-color: #5fbdbd; background: rgba(95,189,189,0.1); }
  .tag-png  { color: #f0c040; border-color: #f0c040; background: rgba(240,192,64,0.1); }
  .tag-wav  { color: #00cc66; border-color: #00cc66; background: rgba(0,204,102,0.1); }
  .tag-csv  { color: #d02090; border-color: #d02090; background: rgba(208,32,144,0.1); }

  /* ── Footer ── */
  footer {
    border-top: 1px solid var(--border);
    padding: 24px 60px;
    text-align: center;
    font-family: var(--mono);
    font-size: 11px;
    color: var(--muted);
    max-width: 1100px;
    margin: 0 auto;
    letter-spacing: 1px;
  }

  /* ── Workflow box ── */
  .workflow {
    display: flex;
    gap: 0;
    margin: 24px 0;
    overflow-x: auto;
  }
  .workflow-step {
    background: var(--bg2);
    border: 1px solid var(--border);
    border-right: none;
    padding: 14px 18px;
    flex: 1;
    min-width: 140px;
    position: relative;
  }
  .workflow-step:first-child { border-radius: 6px 0 0 6px; }
  .workflow-step:last-child  { border-radius: 0 6px 6px 0; border-right: 1px solid var(--border); }
  .workflow-step::after {
    content: '▶';
    position: absolute;
    right: -10px;
    top: 50%;
    transform: translateY(-50%);
    color: var(--accent);
    font-size: 12px;
    z-index: 1;
  }
  .workflow-step:last-child::after { display: none; }
  .workflow-step .step-num {
    font-family: var(--mono);
    font-size: 10px;
    color: var(--muted);
    display: block;
    margin-bottom: 4px;
    letter-spacing: 1px;
  }
  .workflow-step .step-label {
    font-family: var(--cond);
    font-weight: 700;
    font-size: 13px;
    color: var(--accent2);
    text-transform: uppercase;
    letter-spacing: 1px;
  }
  .workflow-step p {
    font-size: 12px;
    color: var(--muted);
    margin-top: 4px;
  }
</style>
</head>
<body>

<header>
  <div class="header-grid">
    <div class="logo-block">
      <h1>Tone<span>Burst</span></h1>
      <p>ACOUSTIC BURST ANALYSIS TOOL — REFERENCE MANUAL</p>
    </div>
    <div class="version-badge">VERSION 2.3</div>
  </div>
</header>

<nav>
  <ul>
    <li><a href="#overview">Overview</a></li>
    <li><a href="#generate">Generate</a></li>
    <li><a href="#analyze">Analyze</a></li>
    <li><a href="#compare">Compare A/B</a></li>
    <li><a href="#view">View</a></li>
    <li><a href="#directories">Directories</a></li>
    <li><a href="#cli">Command Line</a></li>
  </ul>
</nav>

<main>

  <!-- ── OVERVIEW ── -->
  <section id="overview">
    <div class="section-header">
      <div class="section-icon icon-dir">📡</div>
      <h2>Overview</h2>
    </div>
    <div class="intro">
      ToneBurst generates calibrated tone burst WAV files and analyzes their Energy-Time Curve (ETC) using the Hilbert Transform envelope method. It is designed to measure transient response, decay characteristics, and comparative differences between a Device Under Test (DUT) and a reference recording.
    </div>

    <div class="workflow">
      <div class="workflow-step">
        <span class="step-num">STEP 1</span>
        <div class="step-label">Generate</div>
        <p>Create a burst or sweep WAV test signal</p>
      </div>
      <div class="workflow-step">
        <span class="step-num">STEP 2</span>
        <div class="step-label">Record</div>
        <p>Play through DUT, record the output</p>
      </div>
      <div class="workflow-step">
        <span class="step-num">STEP 3</span>
        <div class="step-label">Analyze</div>
        <p>Run analysis to produce ETC graphs</p>
      </div>
      <div class="workflow-step">
        <span class="step-num">STEP 4</span>
        <div class="step-label">Compare</div>
        <p>A/B two recordings to measure differences</p>
      </div>
      <div class="workflow-step">
        <span class="step-num">STEP 5</span>
        <div class="step-label">View</div>
        <p>Browse generated SVG / PNG graphs</p>
      </div>
    </div>

    <div class="cards">
      <div class="card">
        <div class="card-title">Energy-Time Curve (ETC)</div>
        <p>The ETC shows how energy decays over time after a tone burst. It is computed using the Hilbert Transform to extract the analytic signal envelope, displayed in dB. A clean transducer shows a sharp peak followed by rapid, smooth decay. Resonances appear as bumps or slow decay after the initial peak.</p>
      </div>
      <div class="card">
        <div class="card-title">DUT vs Reference</div>
        <p>The DUT (Device Under Test) is the recording through the device being measured. The reference is a direct or known-good recording of the same signal. Overlaying them reveals differences in transient behaviour, energy storage, and decay rate.</p>
      </div>
      <div class="card">
        <div class="card-title">|Diff| % Metric</div>
        <p>The primary comparison metric is |Diff| % — the absolute area difference between the DUT and reference ETC curves, expressed as a percentage of the reference area above the threshold. Lower is better; 0% means the DUT is identical to the reference above the analysis threshold.</p>
      </div>
    </div>
  </section>

  <!-- ── GENERATE ── -->
  <section id="generate">
    <div class="section-header">
      <div class="section-icon icon-gen">⚡</div>
      <h2>Generate</h2>
    </div>
    <div class="intro">
      Creates calibrated WAV test signals. Two modes are available: <strong>Single Burst</strong> generates one tone at a fixed frequency; <strong>Sweep</strong> generates a series of bursts stepping through a frequency range at a defined octave resolution. Output files are written to the <code>GEN</code> directory.
    </div>

    <div class="cards">
      <div class="card">
        <div class="card-title">Single Burst</div>
        <p>Generates a single sinusoidal tone burst at the specified frequency. The burst is a short, windowed sine wave at peak amplitude, followed by silence. DTMF markers are embedded before and after the burst so the analyzer can automatically locate it. Output: <span class="tag tag-wav">WAV</span> and optionally <span class="tag tag-svg">SVG</span> <span class="tag tag-png">PNG</span> graphs.</p>
      </div>
      <div class="card">
        <div class="card-title">Sweep</div>
        <p>Generates a sequence of tone bursts stepping from Start Hz to End Hz in 1/N octave steps. Each burst is separated by a silence gap and uniquely identified by DTMF encoding. Designed to be played once through the DUT while recording the output, capturing all test frequencies in a single take.</p>
      </div>
    </div>

    <table class="param-table">
      <thead><tr><th>Parameter</th><th>Mode</th><th>Description</th><th>Default</th></tr></thead>
      <tbody>
        <tr><td><code>Frequency (Hz)</code></td><td>Burst</td><td>The centre frequency of the tone burst in Hz. Valid range: 1 Hz – 47 999 Hz.</td><td><span class="default-badge">1000</span></td></tr>
        <tr><td><code>Start (Hz)</code></td><td>Sweep</td><td>Lowest frequency in the sweep sequence.</td><td><span class="default-badge">100</span></td></tr>
        <tr><td><code>End (Hz)</code></td><td>Sweep</td><td>Highest frequency in the sweep sequence.</td><td><span class="default-badge">20000</span></td></tr>
        <tr><td><code>1/N Oct</code></td><td>Sweep</td><td>Frequency resolution. 3 = 1/3 octave steps, 6 = 1/6 octave, etc. Higher values produce more test frequencies.</td><td><span class="default-badge">3</span></td></tr>
        <tr><td><code>Headroom (dB)</code></td><td>Both</td><td>Peak level below full scale (0 dBFS). 3 dB headroom means the burst peaks at −3 dBFS.</td><td><span class="default-badge">3</span></td></tr>
        <tr><td><code>Noise (dB below)</code></td><td>Both</td><td>Adds Gaussian white noise at the specified level below the burst peak. Used to simulate real recording conditions or test SNR performance.</td><td><span class="default-badge">off</span></td></tr>
        <tr><td><code>WAV</code></td><td>Burst</td><td>Output a WAV file of the generated signal to the GEN directory.</td><td><span class="default-badge">on</span></td></tr>
        <tr><td><code>SVG / PNG</code></td><td>Burst</td><td>Immediately analyze the generated WAV and produce ETC graph output files.</td><td><span class="default-badge">off</span></td></tr>
        <tr><td><code>Distortion</code></td><td>Both</td><td>Applies a multi-mode peaking EQ to simulate resonant distortion. Each of 6 modes has independent frequency ratio, Q, gain, window cycles, and delay settings. Enable the checkbox to expand the mode editor.</td><td><span class="default-badge">off</span></td></tr>
      </tbody>
    </table>
  </section>

  <!-- ── ANALYZE ── -->
  <section id="analyze">
    <div class="section-header">
      <div class="section-icon icon-ana">📊</div>
      <h2>Analyze</h2>
    </div>
    <div class="intro">
      Analyzes a DUT recording against its embedded reference signal. The analyzer auto-detects whether the WAV is a single burst or a sweep using the embedded DTMF markers, then dispatches to the appropriate analysis engine. Output files are written to the <code>IMG</code> directory.
    </div>

    <div class="cards">
      <div class="card">
        <div class="card-title">Auto-Detection</div>
        <p>The first DTMF digit embedded in the WAV file identifies the recording type. Digit <code>1</code> = single burst; digit <code>2</code> = sweep. The analyzer reads this automatically — no manual mode selection is required.</p>
      </div>
      <div class="card">
        <div class="card-title">Burst Output</div>
        <p>Produces an ETC (Energy vs. Time Curve) graph showing the DUT envelope in magenta and the reference envelope in blue on the same axes. Outputs: <span class="tag tag-svg">SVG</span> <span class="tag tag-png">PNG</span></p>
      </div>
      <div class="card">
        <div class="card-title">Sweep Output — SVG Sweep</div>
        <p>A single frequency-vs-|Diff|% chart covering the full sweep range on a log frequency axis. Shows how the DUT differs from reference at every tested frequency. Y axis range is configurable (default 0–20%).</p>
      </div>
      <div class="card">
        <div class="card-title">Sweep Output — SVG Mini</div>
        <p>A grid of small ETC thumbnails, one per test frequency, showing the DUT (magenta) and reference (blue) curves side by side. Useful for quickly spotting which frequencies have abnormal decay.</p>
      </div>
      <div class="card">
        <div class="card-title">Sweep Output — SVG Discrete</div>
        <p>Individual full-size ETC graphs for each frequency in the sweep, saved as separate files. Equivalent to running burst analysis on every frequency individually.</p>
      </div>
    </div>

    <table class="param-table">
      <thead><tr><th>Parameter</th><th>Description</th><th>Default</th></tr></thead>
      <tbody>
        <tr><td><code>WAV File</code></td><td>Path to the DUT recording. Can be in the DUT directory (filename only) or a full path. Use Browse to navigate.</td><td>—</td></tr>
        <tr><td><code>Threshold (dB)</code></td><td>Analysis threshold in dB below peak. Only signal above this level is included in the area integral. Increase to reduce noise influence; decrease to include more of the tail.</td><td><span class="default-badge">40</span></td></tr>
        <tr><td><code>Window Cyc</code></td><td>Analysis window size in periods of the burst frequency. Wider windows capture more of the decay tail; narrower windows focus on the main burst.</td><td><span class="default-badge">16</span></td></tr>
        <tr><td><code>No Burst Overlay</code></td><td>Render the ETC graph without the reference overlay curve. Useful when analyzing a recording that has no reference (e.g., a single-channel capture).</td><td><span class="default-badge">off</span></td></tr>
        <tr><td><code>Noise Floor</code></td><td>Measure and display the noise floor of the recording as a horizontal line on the ETC graph.</td><td><span class="default-badge">off</span></td></tr>
        <tr><td><code>Set Noise Floor</code></td><td>Use the measured noise floor as the analysis threshold, overriding the manual Threshold value. Ensures the integral stops at the actual noise level.</td><td><span class="default-badge">off</span></td></tr>
        <tr><td><code>ETC Markers</code></td><td>Overlay peak and −3 dB crossing markers on ETC graphs. Shows the burst peak as a vertical dashed line and the −3 dB half-power points for both DUT and reference.</td><td><span class="default-badge">off</span></td></tr>
        <tr><td><code>SVG Sweep Y Min / Max %</code></td><td>Sets a fixed Y axis range for the SVG Sweep frequency chart. Leave blank for automatic scaling. The default 0–20% range suits most measurements; increase for highly distorted devices.</td><td><span class="default-badge">0 / 20</span></td></tr>
      </tbody>
    </table>
  </section>

  <!-- ── COMPARE ── -->
  <section id="compare">
    <div class="section-header">
      <div class="section-icon icon-cmp">⚖️</div>
      <h2>Compare A/B</h2>
    </div>
    <div class="intro">
      Compares two DUT recordings of the same test signal against each other, or against a shared reference. Produces an overlay ETC graph with crosshatch difference shading and quantitative |Diff| % statistics for each recording.
    </div>

    <div class="cards">
      <div class="card">
        <div class="card-title">SVG Overlay</div>
        <p>Renders DUT A (magenta) and DUT B (blue) on the same ETC axes, with the shared reference in green dashed. Yellow crosshatch highlights where A exceeds reference; blue crosshatch highlights where B exceeds reference. |Diff| % values for both are printed in the graph subtitle.</p>
      </div>
      <div class="card">
        <div class="card-title magenta">CSV Export</div>
        <p>Exports per-sample ETC data for both recordings to a CSV file for post-processing in spreadsheet software or other analysis tools.</p>
      </div>
    </div>

    <table class="param-table">
      <thead><tr><th>Parameter</th><th>Description</th><th>Default</th></tr></thead>
      <tbody>
        <tr><td><code>File A</code></td><td>First DUT recording WAV file. Must be a burst recording containing an embedded reference signal.</td><td>—</td></tr>
        <tr><td><code>File B</code></td><td>Second DUT recording WAV file for comparison. Must be from the same test signal as File A.</td><td>—</td></tr>
        <tr><td><code>Label A / B</code></td><td>Short labels used to identify each recording in the graph legend and CSV header.</td><td><span class="default-badge">A / B</span></td></tr>
        <tr><td><code>Threshold (dB)</code></td><td>Analysis threshold below peak. Identical to the Analyze tab threshold — defines the integration region.</td><td><span class="default-badge">40</span></td></tr>
        <tr><td><code>Window Cyc</code></td><td>Analysis window size in periods. Should match the setting used when analyzing individually.</td><td><span class="default-badge">16</span></td></tr>
        <tr><td><code>SVG Overlay</code></td><td>Generate the A/B comparison SVG graph with both curves and difference shading.</td><td><span class="default-badge">on</span></td></tr>
        <tr><td><code>CSV Export</code></td><td>Export per-sample ETC values for both recordings to a CSV file.</td><td><span class="default-badge">off</span></td></tr>
      </tbody>
    </table>
  </section>

  <!-- ── VIEW ── -->
  <section id="view">
    <div class="section-header">
      <div class="section-icon icon-view">🖼</div>
      <h2>View</h2>
    </div>
    <div class="intro">
      Built-in image browser for SVG and PNG output files. Displays graphs directly in the application window without needing an external viewer. Auto-fits images to window width and supports keyboard navigation through a directory of files.
    </div>

    <div class="cards">
      <div class="card">
        <div class="card-title gold">Select Directory</div>
        <p>Choose a folder to browse. All SVG and PNG files in the directory are loaded into the navigation list. The IMG directory is used by default. Files are sorted alphabetically.</p>
      </div>
      <div class="card">
        <div class="card-title gold">Browse File</div>
        <p>Open a specific SVG or PNG file directly. The file's parent directory is automatically loaded for navigation, so you can Page Up / Page Down through neighbouring files after selecting one.</p>
      </div>
      <div class="card">
        <div class="card-title gold">Page Up / Page Down</div>
        <p>Cycle through all images in the current directory. Works both via the ◀ PgUp / PgDn ▶ buttons and the keyboard Page Up / Page Down keys when the View tab is active.</p>
      </div>
      <div class="card">
        <div class="card-title gold">Zoom Controls</div>
        <p><code>+</code> zooms in, <code>−</code> zooms out in 25% increments. <code>Fit</code> restores auto-fit-to-width mode, which also re-applies automatically whenever the window is resized while in fit mode.</p>
      </div>
    </div>
  </section>

  <!-- ── DIRECTORIES ── -->
  <section id="directories">
    <div class="section-header">
      <div class="section-icon icon-dir">📁</div>
      <h2>Directories</h2>
    </div>
    <div class="intro">
      ToneBurst organises files into three subdirectories relative to the application executable. They are created automatically on first run.
    </div>

    <div class="cards">
      <div class="card">
        <div class="card-title green">GEN — Generated Signals</div>
        <p>WAV files produced by the Generate tab are saved here. Files are named <code>toneburst_&lt;freq&gt;Hz.wav</code> for bursts and <code>toneburst_sweep_&lt;start&gt;-&lt;end&gt;Hz_1-&lt;N&gt;oct.wav</code> for sweeps.</p>
      </div>
      <div class="card">
        <div class="card-title green">DUT — Device Under Test</div>
        <p>Place your recorded WAV files here. The Analyze and Compare tabs default their browse dialogs to this directory. Files can be referenced by filename alone if placed here.</p>
      </div>
      <div class="card">
        <div class="card-title green">IMG — Image Output</div>
        <p>All SVG and PNG graphs produced by analysis are saved here. The View tab defaults to browsing this directory. Filenames include the source WAV name and graph type (e.g. <code>_sweep.svg</code>, <code>_mini1.svg</code>, <code>_100Hz.svg</code>).</p>
      </div>
      <div class="card">
        <div class="card-title green">HELP — Documentation</div>
        <p>This help file (<code>tonebursthelp.html</code>) is saved here and can be reopened at any time from the Help button on the Generate, Analyze, or Compare tabs.</p>
      </div>
    </div>
  </section>

  <!-- ── CLI ── -->
  <section id="cli">
    <div class="section-header">
      <div class="section-icon icon-cli">💻</div>
      <h2>Command Line Interface</h2>
    </div>
    <div class="intro">
      ToneBurst can be run from the command line for automation and scripting. Run without arguments to launch the GUI; pass a command flag to run headlessly.
    </div>

    <div class="cli-block"><pre>
<span class="comment"># Generate a single burst at 1 kHz</span>
ToneBurst <span class="flag">-genburst</span> <span class="value">1000</span> <span class="flag">-wav</span>

<span class="comment"># Generate a sweep from 100 Hz to 20 kHz at 1/3 octave</span>
ToneBurst <span class="flag">-gensweep</span> <span class="flag">-sweepstart</span> <span class="value">100</span> <span class="flag">-sweepend</span> <span class="value">20000</span> <span class="flag">-sweepoct</span> <span class="value">3</span>

<span class="comment"># Analyze a recording (auto-detects burst or sweep)</span>
ToneBurst <span class="flag">-analyze</span> <span class="value">DUT\my_recording.wav</span>

<span class="comment"># Analyze burst with SVG + ETC markers</span>
ToneBurst <span class="flag">-analyzeburst</span> <span class="value">DUT\burst.wav</span> <span class="flag">-svg</span> <span class="flag">-etcmarkers</span>

<span class="comment"># Analyze sweep, all output formats, fixed Y axis 0–10%</span>
ToneBurst <span class="flag">-analyzesweep</span> <span class="value">DUT\sweep.wav</span> <span class="flag">-svgsweep</span> <span class="flag">-svgmini</span> <span class="flag">-svgdiscrete</span> <span class="flag">-sweepymin</span> <span class="value">0</span> <span class="flag">-sweepymax</span> <span class="value">10</span>

<span class="comment"># Generate with noise and distortion</span>
ToneBurst <span class="flag">-genburst</span> <span class="value">1000</span> <span class="flag">-wav</span> <span class="flag">-headroom</span> <span class="value">3</span> <span class="flag">-noise</span> <span class="value">60</span>
</pre></div>

    <table class="param-table" style="margin-top:24px">
      <thead><tr><th>Flag</th><th>Applies To</th><th>Description</th></tr></thead>
      <tbody>
        <tr><td><code>-genburst &lt;Hz&gt;</code></td><td>Generate</td><td>Generate a single tone burst at the given frequency.</td></tr>
        <tr><td><code>-gensweep</code></td><td>Generate</td><td>Generate a sweep sequence (requires -sweepstart, -sweepend, -sweepoct).</td></tr>
        <tr><td><code>-analyzeburst &lt;file&gt;</code></td><td>Analyze</td><td>Analyze a single burst recording.</td></tr>
        <tr><td><code>-analyzesweep &lt;file&gt;</code></td><td>Analyze</td><td>Analyze a sweep recording.</td></tr>
        <tr><td><code>-wav</code></td><td>Generate</td><td>Output a WAV file.</td></tr>
        <tr><td><code>-svg / -png</code></td><td>Burst</td><td>Output SVG / PNG graph for burst analysis.</td></tr>
        <tr><td><code>-svgsweep / -pngsweep</code></td><td>Sweep</td><td>Output SVG / PNG frequency sweep chart.</td></tr>
        <tr><td><code>-svgmini / -pngmini</code></td><td>Sweep</td><td>Output SVG / PNG mini ETC grid.</td></tr>
        <tr><td><code>-svgdiscrete / -pngdiscrete</code></td><td>Sweep</td><td>Output individual SVG / PNG ETC graphs per frequency.</td></tr>
        <tr><td><code>-headroom &lt;dB&gt;</code></td><td>Both</td><td>Peak headroom below 0 dBFS (default: 3).</td></tr>
        <tr><td><code>-noise &lt;dB&gt;</code></td><td>Both</td><td>Add Gaussian noise at dB below peak.</td></tr>
        <tr><td><code>-threshold &lt;dB&gt;</code></td><td>Analyze</td><td>Analysis threshold below peak (default: 40).</td></tr>
        <tr><td><code>-window &lt;cyc&gt;</code></td><td>Analyze</td><td>Window size in periods (default: 16, minimum: 4).</td></tr>
        <tr><td><code>-noisefloor</code></td><td>Analyze</td><td>Measure and show noise floor on graphs.</td></tr>
        <tr><td><code>-setnoisefloor</code></td><td>Analyze</td><td>Use measured noise floor as analysis threshold.</td></tr>
        <tr><td><code>-etcmarkers</code></td><td>Analyze</td><td>Show peak and −3 dB markers on ETC graphs.</td></tr>
        <tr><td><code>-sweepstart &lt;Hz&gt;</code></td><td>Sweep</td><td>First frequency in sweep sequence.</td></tr>
        <tr><td><code>-sweepend &lt;Hz&gt;</code></td><td>Sweep</td><td>Last frequency in sweep sequence.</td></tr>
        <tr><td><code>-sweepoct &lt;N&gt;</code></td><td>Sweep</td><td>1/N octave step resolution.</td></tr>
        <tr><td><code>-sweepymin &lt;%&gt;</code></td><td>Sweep</td><td>Fixed Y axis minimum for sweep chart (default: auto).</td></tr>
        <tr><td><code>-sweepymax &lt;%&gt;</code></td><td>Sweep</td><td>Fixed Y axis maximum for sweep chart (default: auto).</td></tr>
      </tbody>
    </table>
  </section>

</main>

<footer>
  TONEBURST v2.3 &nbsp;·&nbsp; ACOUSTIC BURST ANALYSIS &nbsp;·&nbsp; ENERGY-TIME CURVE ENGINE
</footer>

</body>
</html>

""";
}
