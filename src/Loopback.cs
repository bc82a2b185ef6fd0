using System;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace GarreRo
{
    /// <summary>The system audio, or the microphone, captured through WASAPI.</summary>
    public class Loopback
    {
        public static string LastError { get; private set; }

        readonly bool mic;
        readonly object gate = new object();
        WasapiCapture capture;
        NamedPipeServerStream pipe;
        Stopwatch clock;
        long written;
        Timer filler;

        public Loopback(bool mic) { this.mic = mic; }

        public bool Open()
        {
            try
            {
                // both read the device's mix format here, so a missing device fails now
                capture = mic ? new WasapiCapture() : new WasapiLoopbackCapture();
                return true;
            }
            catch (Exception e)
            {
                LastError = (mic ? "No microphone was found" : "No sound output device was found")
                    + " (" + e.Message + ").";
                return false;
            }
        }

        // ffmpeg reads the sound from a named pipe as an endless wav stream; call before ffmpeg starts
        public void Serve(string name)
        {
            // a roomy buffer carries the sound while ffmpeg is still opening its other inputs
            pipe = new NamedPipeServerStream(name, PipeDirection.Out, 1, PipeTransmissionMode.Byte,
                PipeOptions.Asynchronous, 0, 1 << 20);
            pipe.BeginWaitForConnection(Connected, null);
        }

        void Connected(IAsyncResult r)
        {
            try
            {
                pipe.EndWaitForConnection(r);
                var f = capture.WaveFormat;
                var ms = new MemoryStream();
                var w = new BinaryWriter(ms);
                // unknown lengths (all ones) tell ffmpeg the stream has no end
                w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(uint.MaxValue);
                w.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                f.Serialize(w);
                w.Write(Encoding.ASCII.GetBytes("data")); w.Write(uint.MaxValue);
                lock (gate) pipe.Write(ms.ToArray(), 0, (int)ms.Length);
                capture.DataAvailable += (s, e) => Write(e.Buffer, e.BytesRecorded);
                clock = Stopwatch.StartNew();
                capture.StartRecording();
                filler = new Timer(Fill, null, 100, 100);
            }
            catch (Exception e)
            {
                if (pipe == null) return;      // closed before ffmpeg connected
                LastError = "The sound couldn't be passed to ffmpeg (" + e.Message + ").";
                Log.Error("loopback", e);
            }
        }

        void Write(byte[] buffer, int count)
        {
            lock (gate)
            {
                if (pipe == null || count <= 0) return;
                try { pipe.Write(buffer, 0, count); written += count; }
                catch (IOException) { }     // ffmpeg has quit
            }
        }

        // WASAPI sends nothing while nothing plays; silence keeps the sound in step with the video
        void Fill(object state)
        {
            var f = capture.WaveFormat;
            lock (gate)
            {
                long behind = (long)(clock.Elapsed.TotalSeconds * f.AverageBytesPerSecond)
                    - written - f.AverageBytesPerSecond / 5;
                behind -= behind % f.BlockAlign;
                if (behind > 0) Write(new byte[behind], (int)behind);
            }
        }

        public void Close()
        {
            if (filler != null) filler.Dispose();
            try { if (capture != null) capture.Dispose(); } catch { }
            lock (gate)
            {
                if (pipe != null) try { pipe.Dispose(); } catch { }
                pipe = null;
            }
        }
    }
}
