/*
 * Each test makes short synthetic clips with ffmpeg's lavfi sources. It then runs the program
 * through dotnet with the temporary folder as working directory, and checks the exit code, the
 * German console text and the resulting _pingpong.mp4 files, using ffprobe packet counts and
 * durations. Every test instance gets its own folder, which Dispose deletes recursively. All child
 * processes, including ffmpeg and ffprobe themselves, go through Exec.
 */
using System.Diagnostics;
using Xunit;

// Runs the built program as a user does: its own process, stdin closed, ffmpeg.exe/ffprobe.exe
// reached through links in a temporary folder appended to PATH after a ';'.
public class PingPongTests : IDisposable
{
    readonly string dir = Directory.CreateTempSubdirectory("pingpong").FullName;
    readonly string tools;

    public PingPongTests()
    {
        tools = Directory.CreateDirectory(Path.Combine(dir, "tools")).FullName;
        // The links keep the .exe names but point at the system binaries under /usr/bin.
        File.CreateSymbolicLink(Path.Combine(tools, "ffmpeg.exe"), "/usr/bin/ffmpeg");
        File.CreateSymbolicLink(Path.Combine(tools, "ffprobe.exe"), "/usr/bin/ffprobe");
    }

    public void Dispose() => Directory.Delete(dir, true);

    static (int Code, string Output) Exec(string exe, string arguments, string? path = null, string cwd = "")
    {
        var psi = new ProcessStartInfo(exe, arguments)
        {
            RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = cwd,
        };
        // With null the child inherits the test process PATH without the tools folder, which
        // ToolsMissing_FailsWithoutOutput depends on.
        if (path != null) psi.Environment["PATH"] = path;
        using var p = Process.Start(psi)!;
        // Closing stdin makes any console read in the child see end of input instead of blocking
        // the test.
        p.StandardInput.Close();
        // Stderr is drained asynchronously while stdout is read, so neither pipe can fill up and
        // stall the child.
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        // Stdout and stderr are joined, so Contains checks work whichever stream a message went
        // to.
        return (p.ExitCode, output + err.Result);
    }

    (int Code, string Output) PingPong(bool withTools, params string[] args) =>
        Exec("dotnet", string.Join(" ", args.Prepend(Path.Combine(AppContext.BaseDirectory, "PingPong.dll")).Select(a => $"\"{a}\"")),
            withTools ? Environment.GetEnvironmentVariable("PATH") + ";" + tools : null, dir);

    string Video(string name, string inputs)
    {
        string file = Path.Combine(dir, name);
        // -shortest ends the file with the shortest input, so an added sine source cannot make it
        // longer than the one-second video.
        Assert.Equal(0, Exec("ffmpeg", $"-v error {inputs} -shortest \"{file}\"").Code);
        return file;
    }

    /// <summary>
    /// -count_packets is what fills nb_read_packets, and csv=p=0 prints only the bare value.
    /// </summary>
    static string Probe(string file, string what) =>
        Exec("ffprobe", $"-v error -count_packets {what} -of csv=p=0 \"{file}\"").Output.Trim();

    static int Frames(string file) => int.Parse(Probe(file, "-select_streams v:0 -show_entries stream=nb_read_packets"));

    /// <summary>
    /// For example, dir/a.mp4 maps to dir/a_pingpong.mp4.
    /// </summary>
    static string Loop(string file) => Path.ChangeExtension(file, null) + "_pingpong.mp4";

    /// <summary>
    /// One second at 25 fps gives 25 frames.
    /// </summary>
    const string Clip = "-f lavfi -i testsrc=d=1:r=25:s=64x48";

    [Fact]
    public void NoArguments_ShowsUsage()
    {
        var (code, output) = PingPong(true);
        Assert.Equal(1, code);
        Assert.Contains("Bitte eine oder mehrere Videodateien auf PingPong.exe ziehen.", output);
    }

    [Fact]
    public void ToolsMissing_FailsWithoutOutput()
    {
        string a = Video("a.mp4", Clip);
        var (code, output) = PingPong(false, a);
        Assert.Equal(1, code);
        Assert.Contains("ffmpeg.exe / ffprobe.exe nicht gefunden.", output);
        Assert.False(File.Exists(Loop(a)));
    }

    [Fact]
    public void HardLoop_TwoVideos_PlaysForwardThenBackward()
    {
        string a = Video("a.mp4", Clip), b = Video("b.mp4", "-f lavfi -i testsrc=d=1:r=30000/1001:s=64x48");
        var (code, output) = PingPong(true, a, b);
        Assert.Equal(0, code);
        Assert.Contains("Alle Loops erstellt.", output);
        Assert.Contains("29.97 fps", output);
        int n = Frames(b);
        // If b has n = 30 frames, the loop has 58, and 58 / 29.97 gives 1.94 s.
        Assert.Contains($"Ergebnis: {(2 * n - 2) / (30000 / 1001.0):0.00} s -> b_pingpong.mp4", output);
        foreach (string file in new[] { a, b })
        {
            // Both end frames are shown once, so 25 frames become 48.
            Assert.Equal(2 * Frames(file) - 2, Frames(Loop(file)));
            // An empty probe result means the loop has no audio stream.
            Assert.Equal("", Probe(Loop(file), "-select_streams a -show_entries stream=index"));
        }
    }

    [Fact]
    public void Soft_CrossfadesTheTurn()
    {
        string a = Video("a.mp4", Clip);
        var (code, output) = PingPong(true, "--soft", "0.3", a);
        Assert.Equal(0, code);
        Assert.Contains("weich (0.3 s Ueberblendung)", output);
        // The crossfade overlaps frames, so the soft loop must be shorter than the hard one: at
        // most 47 frames for 25 input frames.
        Assert.InRange(Frames(Loop(a)), 1, 2 * Frames(a) - 3);
    }

    [Theory]
    [InlineData("--keep-audio")]
    [InlineData("--soft 0.3 --keep-audio")]
    public void KeepAudio_AppendsReversedSoundInSync(string options)
    {
        string a = Video("a.mp4", Clip + " -f lavfi -i sine=d=1");
        // Splitting on spaces turns "--soft 0.3 --keep-audio" into three separate arguments.
        Assert.Equal(0, PingPong(true, [.. options.Split(' '), a]).Code);
        double Length(string stream) => double.Parse(Probe(Loop(a), $"-select_streams {stream} -show_entries stream=duration"),
            System.Globalization.CultureInfo.InvariantCulture);
        Assert.InRange(Length("a:0") - Length("v:0"), -0.05, 0.05);
    }

    [Fact]
    public void Crf_ReachesTheEncoder()
    {
        string a = Video("a.mp4", Clip);
        Assert.Equal(0, PingPong(true, "--crf", "30", a).Code);
        // The whole mp4 is read as text, expecting the encoder settings string stored in the file
        // to mention crf=30.0.
        Assert.Contains("crf=30.0", File.ReadAllText(Loop(a)));
    }

    [Fact]
    public void FailedFiles_AreCountedAndTheGoodOneIsDone()
    {
        // Two frames at 2 fps are too few for a loop.
        string good = Video("good.mp4", Clip), two = Video("two.mp4", "-f lavfi -i testsrc=d=1:r=2:s=64x48");
        string bad = Path.Combine(dir, "bad.mp4");
        File.WriteAllText(bad, "kein Video");
        var (code, output) = PingPong(true, good, Path.Combine(dir, "fehlt.mp4"), bad, two, "--soft");
        // Four inputs fail: the missing file, the non-video, the two-frame clip and "--soft". That
        // last one comes after the files and is treated as a file name.
        Assert.Equal(2, code);
        Assert.Contains("Nicht gefunden: " + Path.Combine(dir, "fehlt.mp4"), output);
        Assert.Contains("ffprobe konnte die Datei nicht lesen.", output);
        Assert.Contains("Zu wenige Frames oder kein Videostream.", output);
        Assert.Contains("Nicht gefunden: --soft", output);
        Assert.Contains("4 Datei(en) fehlgeschlagen.", output);
        Assert.True(File.Exists(Loop(good)));
    }
}
