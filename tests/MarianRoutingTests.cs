using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Solraro.App.Services.Configuration;
using Solraro.App.Services.Translation;
using Xunit;

namespace Solraro.App.Tests;

/// <summary>
/// LensTranslationRouterService as the program builds it, over the real Ct2MarianTranslator and its
/// sidecar (src/python_embed/Ct2MarianInference.py, run by the stubs/python_embed stand-in whose
/// "translation" gives back its input's words: runs of spaces come back as one, which tells a
/// sidecar answer from the original text).
/// </summary>
[Collection("AppData")]
public sealed class MarianRoutingTests
{
    static MarianRoutingTests()
    {
        // Online requests go to the closed proxy port that StandIn.KeepRequestsOnThisMachine sets.
        var launcher = Path.Combine(AppContext.BaseDirectory, "python_embed", "python.exe");
        if (!OperatingSystem.IsWindows()) // the copy keeps the mode git gave it; make sure all the same
            File.SetUnixFileMode(launcher, File.GetUnixFileMode(launcher) | UnixFileMode.UserExecute);
    }

    /// <summary>A fresh app data folder, a placeholder model folder and the program's services.</summary>
    private sealed class Rig : IDisposable
    {
        public readonly AppDataFolder AppData = new();
        public readonly string ModelDir;
        public readonly AppConfigurationService Config;
        public readonly Ct2MarianTranslator Marian;
        private readonly GoogleTranslateService _google = new();

        public Rig(string vertical, string horizontal, string voice, params string[] modelFiles)
        {
            ModelDir = Directory.CreateDirectory(Path.Combine(AppData.Root, "model")).FullName;
            foreach (var file in modelFiles.Length > 0 ? modelFiles : new[] { "model.bin", "source.spm", "target.spm" })
                File.WriteAllText(Path.Combine(ModelDir, file), "placeholder");
            Config = new AppConfigurationService
            {
                LensVerticalTranslationEngine = vertical,
                LensHorizontalTranslationEngine = horizontal,
                VoiceTranslationEngine = voice,
            };
            Marian = new Ct2MarianTranslator(ModelDir);
            LensTranslationRouterService.ResetOnlineFallbackFor(true, true, true);
        }

        public LensTranslationRouterService Router(LensTranslationRouterChannel channel) =>
            new(Config, _google, Marian, channel);

        public void Dispose()
        {
            LensTranslationRouterService.ResetOnlineFallbackFor(true, true, true);
            Marian.Dispose();
            _google.Dispose();
            AppData.Dispose();
        }
    }

    private const string Marian = "Marian", Google = "Google";

    [Fact]
    public async Task MarianEngineTranslatesThroughTheSidecarWithTheGlossaryBeforeAndAfter()
    {
        using var rig = new Rig(Marian, Google, Google);
        var router = rig.Router(LensTranslationRouterChannel.Vertical);
        // Before: "ship" -> "nave"; after, on the sidecar's answer: "nave" -> "vascello".
        File.WriteAllText(Path.Combine(rig.AppData.SolraroRoaming, "Glossary", "common", "glossario_common.txt"),
            "nave=vascello\nship=nave\n");

        Assert.Equal("the vascello", await router.TranslateAsync("the   ship", "en", "it", default));
    }

    [Fact]
    public async Task RealBatchGivesOneResultPerInputInOrderAndKeepsTheOriginalForAnEmptyAnswer()
    {
        using var rig = new Rig(Google, Marian, Google);
        var router = rig.Router(LensTranslationRouterChannel.Horizontal);

        Assert.Equal(new[] { "one two", "   ", "three" },
            await router.TranslateRealBatchAsync(new[] { "one  two", "   ", "three" }, default));
        // Text with unit markers goes to the sidecar one unit per line.
        Assert.Equal("<|u1|>a b<|u/1|>\n<|u2|>c<|u/2|>",
            await router.TranslateAsync("<|u2|>c<|u/2|><|u1|> a  b <|u/1|>", "it", default));
    }

    [Fact]
    public async Task AFailingSidecarLeavesTheOriginalTexts()
    {
        using (var rig = new Rig(Marian, Marian, Marian))
        {
            var router = rig.Router(LensTranslationRouterChannel.Voice);
            Assert.Equal("a b", await router.TranslateAsync("a  b", "it", default));
            using (var sidecar = Process.GetProcessById(SidecarPid(rig.ModelDir)))
            {
                sidecar.Kill();
                sidecar.WaitForExit();
            }

            // A sidecar that died after a good start is started again at the next call.
            Assert.Equal(new[] { "a b", "c" }, await router.TranslateRealBatchAsync(new[] { "a  b", "c" }, default));
            Assert.Equal("d e", await router.TranslateAsync("d  e", "it", default));
        }

        // Ct2MarianTranslator accepts any model*.bin, but CTranslate2 loads only model.bin: the
        // sidecar reports the failed start and the text comes back as it was.
        using (var rig = new Rig(Marian, Marian, Marian, "model_int8.bin", "source.spm", "target.spm"))
            Assert.Equal("f  g", await rig.Router(LensTranslationRouterChannel.Vertical).TranslateAsync("f  g", "it", default));
    }

    [Fact]
    public async Task ASidecarStartedAfterAFailedStartHasItsErrorOutputReadToo()
    {
        // Python's verbose mode writes more to stderr while it starts than a pipe holds.
        Environment.SetEnvironmentVariable("PYTHONVERBOSE", "2");
        try
        {
            using var rig = new Rig(Marian, Marian, Marian, "model_int8.bin", "source.spm", "target.spm");
            var router = rig.Router(LensTranslationRouterChannel.Vertical);
            Assert.Equal("f  g", await router.TranslateAsync("f  g", "it", default)); // no model.bin: failed start

            File.WriteAllText(Path.Combine(rig.ModelDir, "model.bin"), "placeholder");
            var translation = router.TranslateAsync("f  g", "it", default);
            if (await Task.WhenAny(translation, Task.Delay(30000)) != translation)
                using (var stalled = Process.GetProcessById(SidecarPid(rig.ModelDir)))
                    stalled.Kill(); // a sidecar stalled on a full stderr pipe
            Assert.Equal("f g", await translation);
        }
        finally
        {
            Environment.SetEnvironmentVariable("PYTHONVERBOSE", null);
        }
    }

    [Fact]
    public async Task TextWithLineBreaksIsOneRequestWithOneReply()
    {
        using var rig = new Rig(Marian, Marian, Marian);
        var router = rig.Router(LensTranslationRouterChannel.Vertical);

        Assert.Equal("one two", await router.TranslateAsync("one\ntwo", "it", default));
        Assert.Equal("<|u1|>a b<|u/1|>", await router.TranslateAsync("<|u1|>a\r\nb<|u/1|>", "it", default));
        Assert.Equal("x y", await router.TranslateAsync("x  y", "it", default));
    }

    [Fact]
    public async Task UnreachableOnlineEngineFallsBackToTheOfflineOneOnThatChannelOnly()
    {
        using var rig = new Rig(Google, Marian, Google);
        var raised = 0;
        Action onChanged = () => Interlocked.Increment(ref raised);
        LensTranslationRouterService.OnlineFallbackUiChanged += onChanged;
        try
        {
            var vertical = rig.Router(LensTranslationRouterChannel.Vertical);
            Assert.Equal("hello world", await vertical.TranslateAsync("hello   world", "en", "it", default));
            Assert.True(LensTranslationRouterService.IsVerticalOnlineFallbackActive);
            Assert.False(LensTranslationRouterService.IsHorizontalOnlineFallbackActive);
            Assert.False(LensTranslationRouterService.IsVoiceOnlineFallbackActive);
            Assert.Equal(1, raised);

            LensTranslationRouterService.ResetOnlineFallbackFor(vertical: true, horizontal: false);
            Assert.False(vertical.IsOnlineFallbackActive);
            Assert.Equal(2, raised);
        }
        finally
        {
            LensTranslationRouterService.OnlineFallbackUiChanged -= onChanged;
        }
    }

    [Fact]
    public async Task AnOnlineRequestThatTimesOutFallsBackLikeAnyOtherFailure()
    {
        // For this test only, the proxy is a port on this machine that takes the connection and
        // never answers, so the request runs into GoogleTranslateService.RequestTimeout.
        using var rig = new Rig(Google, Google, Google);
        var silent = new TcpListener(IPAddress.Loopback, 0);
        silent.Start();
        var previous = HttpClient.DefaultProxy;
        HttpClient.DefaultProxy = new WebProxy($"http://127.0.0.1:{((IPEndPoint)silent.LocalEndpoint).Port}");
        try
        {
            var voice = rig.Router(LensTranslationRouterChannel.Voice);
            Assert.Equal("hello world", await voice.TranslateAsync("hello   world", "en", "it", default));
            Assert.True(LensTranslationRouterService.IsVoiceOnlineFallbackActive);

            // A batch whose chunk times out tries each phrase, then falls back as well.
            var batch = await rig.Router(LensTranslationRouterChannel.Horizontal)
                .TranslateGoogleBatchAsync(new[] { "hello   world" }, "en", "it", default);
            Assert.Equal(new[] { "hello world" }, batch.Translations);
            Assert.True(LensTranslationRouterService.IsHorizontalOnlineFallbackActive);
        }
        finally
        {
            HttpClient.DefaultProxy = previous;
            silent.Stop();
        }
    }

    [Theory]
    [InlineData(LensTranslationRouterChannel.Vertical)]
    [InlineData(LensTranslationRouterChannel.Horizontal)]
    [InlineData(LensTranslationRouterChannel.Voice)]
    public void EachChannelReadsItsOwnEngineSetting(LensTranslationRouterChannel marianChannel)
    {
        string EngineOf(LensTranslationRouterChannel c) => c == marianChannel ? Marian : Google;
        using var rig = new Rig(EngineOf(LensTranslationRouterChannel.Vertical),
            EngineOf(LensTranslationRouterChannel.Horizontal), EngineOf(LensTranslationRouterChannel.Voice));

        foreach (var channel in Enum.GetValues<LensTranslationRouterChannel>())
            Assert.Equal(channel == marianChannel, rig.Router(channel).IsMarianEngineSelected);
    }

    [Fact]
    public async Task DisposeEndsTheSidecarProcess()
    {
        using var rig = new Rig(Marian, Marian, Marian);
        var router = rig.Router(LensTranslationRouterChannel.Vertical);
        Assert.Equal("x y", await router.TranslateAsync("x  y", "it", default));
        var pid = SidecarPid(rig.ModelDir);

        var watch = Stopwatch.StartNew();
        rig.Marian.Dispose();
        // Dispose sends EXIT and kills only after 2 s: the script ended by itself.
        Assert.True(watch.ElapsedMilliseconds < 2000, $"Dispose took {watch.ElapsedMilliseconds} ms");
        Assert.True(SpinWait.SpinUntil(() => !IsRunning(pid), 5000));
        Assert.Equal("x  y", await router.TranslateAsync("x  y", "it", default)); // never restarted
    }

    /// <summary>The one running sidecar started for this model folder (Linux: read from /proc).</summary>
    private static int SidecarPid(string modelDir) =>
        Directory.GetDirectories("/proc")
            .Select(d => int.TryParse(Path.GetFileName(d), out var pid) ? pid : 0)
            .Where(pid => pid > 0 && IsRunning(pid))
            .Single(pid =>
            {
                try
                {
                    var args = File.ReadAllText($"/proc/{pid}/cmdline").Split('\0');
                    return args.Any(a => a.EndsWith("Ct2MarianInference.py")) && args.Contains(modelDir);
                }
                catch (IOException) { return false; }
            });

    private static bool IsRunning(int pid)
    {
        try
        {
            var stat = File.ReadAllText($"/proc/{pid}/stat");
            return stat[(stat.LastIndexOf(')') + 2)] != 'Z';
        }
        catch (IOException) { return false; }
    }
}
