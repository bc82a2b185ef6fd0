using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using Xunit;

namespace GarreRo.Tests
{
    public class RecorderTests : IDisposable
    {
        /// <summary>
        /// Tests replace the global Settings. Dispose puts the earlier object back, and each test
        /// starts from a fresh Settings.
        /// </summary>
        readonly Settings before = Core.Settings;

        public RecorderTests() { Sandbox.Dir("rec"); Core.Settings = new Settings(); }

        public void Dispose() { Core.Settings = before; }

        [Fact]
        public void ReplayIsTheNewestFinishedSegmentsCoveringReplaySeconds()
        {
            var dir = Sandbox.Dir("segments");
            Assert.Empty(Recorder.ReplaySegments(dir, 30));    // nothing recorded yet
            // seg5 is still being written, so ffmpeg hasn't listed it
            for (int i = 0; i <= 5; i++) File.WriteAllText(Path.Combine(dir, "seg" + i + ".ts"), "");
            // Each row is name, start and end in seconds. Files on disk but not listed here never
            // count.
            File.WriteAllText(Path.Combine(dir, "segments.csv"),
                "seg0.ts,0.000000,2.000000\nseg1.ts,2.000000,4.000000\nseg2.ts,4.000000,6.000000\n" +
                "seg3.ts,6.000000,7.500000\nseg4.ts,7.500000,9.500000\n");
            Func<int, string> pick = s => string.Join(" ", Recorder.ReplaySegments(dir, s).Select(Path.GetFileName));

            // Counting back from the end: seg4 gives 2 s, seg3 brings it to 3.5 s, and seg2
            // reaches 5.5 s, which covers 5.
            Assert.Equal("seg2.ts seg3.ts seg4.ts", pick(5));
            // 5.5 s is short of 6, so seg1 is added to make 7.5 s.
            Assert.Equal("seg1.ts seg2.ts seg3.ts seg4.ts", pick(6));   // seg3 lasts 1.5 s, not 2
            // a deleted segment ends the run instead of leaving a gap
            File.Delete(Path.Combine(dir, "seg1.ts"));
            Assert.Equal("seg2.ts seg3.ts seg4.ts", pick(60));
        }

        [Theory]
        [InlineData("h264_nvenc", "high", "-c:v h264_nvenc -preset p4 -rc vbr -cq 19 -b:v 0 ")]
        [InlineData("h264_amf", "low", "-c:v h264_amf -quality speed -rc cqp -qp_i 28 -qp_p 28 ")]
        [InlineData("h264_qsv", "medium", "-c:v h264_qsv -preset veryfast -global_quality 23 ")]
        [InlineData("libx264", "odd", "-c:v libx264 -preset veryfast -crf 23 ")]
        public void EachEncoderGetsItsOwnQualityOptions(string encoder, string quality, string expected)
        {
            Core.Settings.RecQuality = quality;
            // At 60 fps, a 120-frame group is exactly one 2 s segment.
            Core.Settings.RecFps = 60;
            var args = Recorder.CaptureArgs(encoder, false, "x", false, false);
            Assert.Contains(expected, args);
            Assert.Contains("-g 120 -pix_fmt nv12 ", args);       // a keyframe starts every 2 s segment
        }

        [Theory]
        [InlineData(false, false, @"\\.\pipe\", "-an ")]
        [InlineData(true, false, "garrero-mic", @"-f wav -i \\.\pipe\garrero-sound -map 0:v ", "-map 1:a -c:a aac ")]
        [InlineData(false, true, "garrero-sound", @"-f wav -i \\.\pipe\garrero-mic -map 0:v ", "-map 1:a -c:a aac ")]
        [InlineData(true, true, "-an ", @"garrero-sound -thread_queue_size 1024 -f wav -i \\.\pipe\garrero-mic ",
            "-filter_complex [1:a][2:a]amix=inputs=2:normalize=0[a] -map [a] ")]
        public void SoundAndMicArePipedAndMixed(bool sound, bool mic, string absent, params string[] expected)
        {
            var args = Recorder.CaptureArgs("libx264", false, "x", sound, mic);
            foreach (var e in expected) Assert.Contains(e, args);
            Assert.DoesNotContain(absent, args);
        }

        [Fact]
        public void CaptureUsesDdagrabOrGdigrabAndWritesListedSegments()
        {
            Core.Settings.RecFps = 30;
            Core.Settings.RecCursor = true;
            var dda = Recorder.CaptureArgs("libx264", true, "tmp", false, false);
            // ddagrab frames live on the GPU, so hwdownload brings them back as bgra before
            // encoding. draw_mouse=1 follows RecCursor.
            Assert.StartsWith("-hide_banner -loglevel error -y -f lavfi -i ddagrab=framerate=30:draw_mouse=1 -map 0:v -vf hwdownload,format=bgra ", dda);
            // The CSV segment list written here is what ReplaySegments reads. Its 2 s segment time
            // matches the keyframe interval.
            Assert.EndsWith("-f segment -segment_time 2 -reset_timestamps 1 -segment_format mpegts -segment_list \""
                + Path.Combine("tmp", "segments.csv") + "\" -segment_list_type csv \"" + Path.Combine("tmp", "seg%06d.ts") + "\"", dda);
            Core.Settings.RecCursor = false;
            var gdi = Recorder.CaptureArgs("libx264", false, "tmp", false, false);
            Assert.Contains("-f gdigrab -framerate 30 -draw_mouse 0 -i desktop -map 0:v -c:v", gdi);
        }

        [Fact]
        public void InstallUnpacksFfmpegAndExplainsAFailedDownload()
        {
            var src = Sandbox.Dir("build");
            // The executables sit in a versioned folder inside the zip, and Install has to find
            // them there.
            Directory.CreateDirectory(Path.Combine(src, "ffmpeg-7.1-essentials_build", "bin"));
            File.WriteAllText(Path.Combine(src, "ffmpeg-7.1-essentials_build", "bin", "ffprobe.exe"), "probe");
            File.WriteAllText(Path.Combine(src, "ffmpeg-7.1-essentials_build", "bin", "ffmpeg.exe"), "ffmpeg");
            var zip = Path.Combine(Sandbox.Dir("zip"), "ff.zip");
            ZipFile.CreateFromDirectory(src, zip);

            int port = Sandbox.FreePort();
            var http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + port + "/");
            http.Start();
            Task.Run(() =>
            {
                // The server answers exactly one request, so only the first Install can download.
                var ctx = http.GetContext();
                var bytes = File.ReadAllBytes(zip);
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            });
            // The previous value is saved so the finally can restore it.
            var url = Environment.GetEnvironmentVariable("GARRERO_FFMPEG_URL");
            try
            {
                Environment.SetEnvironmentVariable("GARRERO_FFMPEG_URL", "http://127.0.0.1:" + port + "/ff.zip");
                Assert.Equal("ffmpeg is installed and ready to record.", Recorder.Install(m => { }));
                Assert.Equal("ffmpeg", File.ReadAllText(Recorder.Ffmpeg));
                // The downloaded archive is removed once unpacked.
                Assert.False(File.Exists(Core.P("ffmpeg.zip")));

                // With the listener stopped, the second download fails, and the error text is
                // wrapped in the user-facing sentence.
                http.Stop();
                var said = Recorder.Install(m => { });
                Assert.StartsWith("ffmpeg couldn't be downloaded (", said);
                Assert.EndsWith("Check your internet connection and try again.", said);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GARRERO_FFMPEG_URL", url);
                http.Close();
                // Removing the unpacked ffmpeg keeps Installed false for the other tests.
                File.Delete(Recorder.Ffmpeg);
            }
        }

        [Fact]
        public void NothingRecordsWithoutFfmpegOrARunningBuffer()
        {
            Assert.False(Recorder.Installed);
            Assert.Equal("ffmpeg isn't installed yet. Install it first, then start the recorder again.", Recorder.Start());
            // SaveReplay reports its refusal through LastError, not a return value.
            Recorder.SaveReplay();
            Assert.Equal("The replay buffer isn't running, so there's no replay to save.", Recorder.LastError);
            Assert.False(Recorder.Recording);
        }

    }
}
