/*
 * Turns each video given on the command line into a seamless forward-then-backward loop by probing
 * it with ffprobe and re-encoding it with ffmpeg through one filter graph. Main parses the options
 * first, locates both tools, then for each file reads frame count, frame rate and duration, builds
 * the graph from them and runs the encode. The options apply to every file of the run. A usage
 * error or missing tool returns 1, any failed file returns 2 after a pause, and full success
 * returns 0 after a countdown.
 */
using System.Diagnostics;
using System.Globalization;
using System.Text;

// ============================================================
//  PingPong Loop  -  macht aus einem Video ein perfektes Ping-Pong:
//  Anfang -> Ende vor, Ende -> Anfang zurueck, nahtlos wiederholbar.
//
//  Benutzung: Video(s) auf PingPong.exe ziehen  ->  <name>_pingpong.mp4
//  Optionen (in Verknuepfung / Konsole):
//    --soft SEK     weiche Umkehr per Ueberblendung (Standard: hart)
//    --keep-audio   Ton behalten (wird rueckwaerts mit abgespielt)
//    --crf N        Qualitaet (Standard 18; groesser = kleinere Datei)
// ============================================================
static class Program
{
    static int Main(string[] args)
    {
        Console.OutputEncoding = Encoding.UTF8;
        Console.Title = "PingPong Loop";

        // --- Optionen ---
        double softSeconds = 0;
        bool keepAudio = false;
        int crf = 18;
        var files = new List<string>();
        for (int i = 0; i < args.Length; i++)
        {
            // Only the switch value is lowercased; default adds the original argument, so file
            // paths keep their case.
            switch (args[i].ToLowerInvariant())
            {
                // The when-clause consumes the next argument with ++i before parsing. If the value
                // is missing, the option falls through to default and is added as a file. If the
                // parse fails, the value itself falls through to default and is added as a file.
                case "--soft" when i + 1 < args.Length && double.TryParse(args[++i],
                        NumberStyles.Float, CultureInfo.InvariantCulture, out var s): softSeconds = s; break;
                case "--keep-audio": keepAudio = true; break;
                case "--crf" when i + 1 < args.Length && int.TryParse(args[++i], out var c): crf = c; break;
                default: files.Add(args[i]); break;
            }
        }

        Banner();
        if (files.Count == 0)
        {
            Console.WriteLine("Bitte eine oder mehrere Videodateien auf PingPong.exe ziehen.");
            Console.WriteLine("Ergebnis: <name>_pingpong.mp4 im selben Ordner.");
            Console.WriteLine();
            Console.WriteLine("Optionen (Verknuepfung anlegen und in 'Ziel' anhaengen):");
            Console.WriteLine("  --soft 0.3      weiche Umkehr (Ueberblendung in Sekunden)");
            Console.WriteLine("  --keep-audio    Ton behalten");
            Console.WriteLine("  --crf 18        Qualitaet (kleiner = besser)");
            Pause();
            return 1;
        }

        // Both tools must be found before any file is touched, since the loop below needs ffprobe
        // for probing and ffmpeg for encoding.
        string? ffmpeg = FindTool("ffmpeg.exe");
        string? ffprobe = FindTool("ffprobe.exe");
        if (ffmpeg == null || ffprobe == null)
        {
            Err("ffmpeg.exe / ffprobe.exe nicht gefunden.");
            Console.WriteLine("Entweder neben PingPong.exe legen oder installieren (z.B.  winget install ffmpeg ).");
            Pause();
            return 1;
        }

        int failed = 0;
        foreach (string input in files)
        {
            Console.WriteLine();
            if (!File.Exists(input)) { Err("Nicht gefunden: " + input); failed++; continue; }
            var src = new FileInfo(input);
            string output = Path.Combine(src.DirectoryName!,
                Path.GetFileNameWithoutExtension(src.Name) + "_pingpong.mp4");
            Info("Quelle:   " + src.Name);

            // --- Frameanzahl / Dauer / FPS per ffprobe ---
            var probe = Run(ffprobe, "-v error -select_streams v:0 -count_packets -show_entries " +
                "stream=r_frame_rate,nb_read_packets:format=duration -of default=noprint_wrappers=1 " +
                $"\"{src.FullName}\"", capture: true);
            if (probe.ExitCode != 0) { Err("ffprobe konnte die Datei nicht lesen."); failed++; continue; }
            // With default=noprint_wrappers=1 ffprobe prints key=value lines; splitting at the
            // first '=' only keeps values intact, and lines without '=' are dropped.
            var info = probe.Output.Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Select(l => l.Trim().Split('=', 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0], p => p[1]);
            // The counted packets serve as the frame count; at least 3 are needed because the
            // reversed part drops both end frames and must keep at least one.
            if (!info.TryGetValue("nb_read_packets", out var nbStr) ||
                !int.TryParse(nbStr, out int frames) || frames < 3)
            { Err("Zu wenige Frames oder kein Videostream."); failed++; continue; }

            // 30 fps is used when r_frame_rate is absent or unreadable; a fraction such as
            // 30000/1001 gives 29.97, a zero denominator is rejected, and a plain number is also
            // accepted.
            double fps = 30;
            if (info.TryGetValue("r_frame_rate", out var rfr))
            {
                var parts = rfr.Split('/');
                if (parts.Length == 2 && double.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var n)
                        && double.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var d) && d > 0)
                    fps = n / d;
                else if (double.TryParse(rfr, NumberStyles.Float, CultureInfo.InvariantCulture, out var f)) fps = f;
            }
            // Without a readable container duration it falls back to frames / fps, e.g. 90 frames
            // at 30 fps give 3 s.
            double dur = info.TryGetValue("duration", out var durStr) &&
                double.TryParse(durStr, NumberStyles.Float, CultureInfo.InvariantCulture, out var dd) ? dd : frames / fps;

            Info($"          {dur:0.00} s, {frames} Frames, {fps:0.##} fps");

            // --- Filtergraph ---
            string revChain = $"[b]reverse,trim=start_frame=1:end_frame={frames - 1},setpts=PTS-STARTPTS[r]";
            // After reversal the trim keeps reversed frames 1 to frames-2, so with 10 frames the
            // loop plays 0..9 then 8..1 and neither turning point shows a doubled frame; setpts
            // restarts the reversed timestamps at zero for the join.
            string join;
            string audioJoin = "concat=n=2:v=0:a=1";
            double newDur;
            // The crossfade starts softSeconds before the forward part ends, so the two parts
            // overlap by that amount, e.g. 4 s with 0.5 s gives an offset of 3.5 s and 7.5 s in
            // total.
            if (softSeconds > 0)
            {
                string offset = (dur - softSeconds).ToString("0.###", CultureInfo.InvariantCulture);
                string fade = softSeconds.ToString("0.###", CultureInfo.InvariantCulture);
                join = $"[a][r]xfade=transition=fade:duration={fade}:offset={offset}[vout]";
                audioJoin = $"acrossfade=d={fade}";
                newDur = dur * 2 - softSeconds;
                Info("Umkehr:   weich (" + fade + " s Ueberblendung)");
            }
            else
            {
                join = "[a][r]concat=n=2:v=1:a=0[vout]";
                // For example 10 frames at 30 fps give (20 - 2) / 30 = 0.6 s.
                newDur = ((frames * 2) - 2) / fps;   // exakt: vorwaerts + rueckwaerts der inneren Frames
                Info("Umkehr:   hart (exakt rueckwaerts)");
            }

            // split feeds one copy [a] to the forward side and one [b] to the reversing chain; the
            // graph ends in [vout], which the encode maps.
            string graph = "[0:v]split[a][b];" + revChain + ";" + join;
            // Without --keep-audio the output has no audio track.
            string audioArgs = "-an";
            if (keepAudio)
            {
                // Ton wird wie das Bild rueckwaerts angehaengt (ohne ersten und letzten Frame) und
                // bei weicher Umkehr ebenso ueberblendet, damit er synchron bleibt
                string innerStart = (1 / fps).ToString("0.######", CultureInfo.InvariantCulture);
                // The frame bounds become seconds so the audio trim matches the video trim, e.g.
                // 100 frames at 25 fps give 0.04 s to 3.96 s.
                string innerEnd = ((frames - 1) / fps).ToString("0.######", CultureInfo.InvariantCulture);
                graph += $";[0:a]asplit[aa][ab];[ab]atrim=start={innerStart}:end={innerEnd},areverse,asetpts=PTS-STARTPTS[ar];[aa][ar]{audioJoin}[aout]";
                // The mixed audio label is encoded as AAC at 160 kbit/s.
                audioArgs = "-map \"[aout]\" -c:a aac -b:a 160k";
            }

            Info($"Ergebnis: {newDur:0.00} s -> {Path.GetFileName(output)}");
            Console.WriteLine();
            // -y overwrites an existing output, and -stats prints progress to the console because
            // stderr is not redirected; faststart moves the index to the file start.
            var enc = Run(ffmpeg, $"-y -hide_banner -loglevel error -stats -i \"{src.FullName}\" " +
                $"-filter_complex \"{graph}\" -map \"[vout]\" {audioArgs} " +
                $"-c:v libx264 -pix_fmt yuv420p -crf {crf} -preset medium -movflags +faststart \"{output}\"");
            Console.WriteLine();
            if (enc.ExitCode != 0) { Err($"ffmpeg ist fehlgeschlagen (Exit-Code {enc.ExitCode})."); failed++; continue; }
            Ok("Fertig: " + output);
        }

        Console.WriteLine();
        // A failed file keeps the window open until a key press; only full success uses the timed
        // close.
        if (failed > 0) { Err($"{failed} Datei(en) fehlgeschlagen."); Pause(); return 2; }
        Ok("Alle Loops erstellt.");
        Countdown(6);
        return 0;
    }

    // ---------------- Helfer ----------------
    static void Banner()
    {
        Console.ForegroundColor = ConsoleColor.DarkYellow;
        Console.WriteLine("PingPong Loop  -  vorwaerts + rueckwaerts = nahtlos");
        Console.ResetColor();
        Console.WriteLine(new string('-', 52));
    }

    static void Pause()
    {
        Console.WriteLine();
        Console.Write("Taste druecken zum Schliessen...");
        // ReadKey throws when there is no interactive console, and that is ignored so the program
        // can still exit.
        try { Console.ReadKey(true); } catch { }
    }

    /// <summary>
    /// Wartet bis zu <paramref name="seconds"/> Sekunden und schliesst das Fenster von selbst.
    /// Irgendeine Taste macht es dauerhaft offen.
    /// </summary>
    static void Countdown(int seconds)
    {
        // Each second is polled in 50 ms steps; a key press swaps the countdown for Pause, so the
        // window then waits for a second key.
        for (int left = seconds; left > 0; left--)
        {
            Console.Write($"\r  Fenster schliesst in {left} s (Taste = offen lassen) ");
            var sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 1000)
            {
                bool keyWaiting;
                try { keyWaiting = Console.KeyAvailable; }
                catch { return; }              // Konsole nicht interaktiv
                if (keyWaiting) { Console.ReadKey(true); Console.WriteLine(); Pause(); return; }
                System.Threading.Thread.Sleep(50);
            }
        }
        Console.WriteLine();
    }

    /// <summary>Sucht Tool neben der EXE, dann im PATH.</summary>
    internal static string? FindTool(string exe)
    {
        // The folder of the executable is checked first, so a copy placed next to it wins over one
        // on PATH.
        string local = Path.Combine(AppContext.BaseDirectory, exe);
        if (File.Exists(local)) return local;
        foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "")
                     .Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // An exception from a malformed PATH entry is ignored and the search moves on to the
            // next entry.
            try { string p = Path.Combine(dir.Trim(), exe); if (File.Exists(p)) return p; } catch { }
        }
        return null;
    }

    /// <summary>Startet ein Programm; bei capture=true wird die Ausgabe zurueckgegeben.</summary>
    internal static (int ExitCode, string Output) Run(string exe, string arguments, bool capture = false)
    {
        // Standard output is redirected only when capturing; stderr always goes straight to the
        // console so ffmpeg's progress and errors show live.
        var psi = new ProcessStartInfo(exe, arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = capture,
            RedirectStandardError = false,
            CreateNoWindow = false,
        };
        using var p = Process.Start(psi)!;
        // The output is read fully before WaitForExit, so a filled pipe cannot leave the child
        // process blocked while this method waits.
        string outp = capture ? p.StandardOutput.ReadToEnd() : "";
        p.WaitForExit();
        return (p.ExitCode, outp);
    }

    /// <summary>
    /// All three indent by two spaces; Ok and Err reset the colour after each line so later output
    /// is uncoloured.
    /// </summary>
    internal static void Info(string s) => Console.WriteLine("  " + s);
    internal static void Ok(string s) { Console.ForegroundColor = ConsoleColor.Green; Console.WriteLine("  " + s); Console.ResetColor(); }
    internal static void Err(string s) { Console.ForegroundColor = ConsoleColor.Red; Console.WriteLine("  " + s); Console.ResetColor(); }
}
