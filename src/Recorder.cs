using System;

namespace GarreRo
{
    /// <summary>Instant replay and recording through ffmpeg.</summary>
    public static class Recorder
    {
        public static string Ffmpeg { get { throw new NotImplementedException(); } }
        public static bool Installed { get { throw new NotImplementedException(); } }
        public static bool Recording { get { throw new NotImplementedException(); } }
        public static string RecordingTime { get { throw new NotImplementedException(); } }
        public static string LastError { get; private set; }
        public static string Install(Action<string> progress) { throw new NotImplementedException(); }
        public static string DetectEncoder() { throw new NotImplementedException(); }
        public static string EncoderName(string encoder) { throw new NotImplementedException(); }
        public static string Start() { throw new NotImplementedException(); }
        public static void SaveReplay() { throw new NotImplementedException(); }
        public static void StartRecording() { throw new NotImplementedException(); }
        public static void StopRecording() { throw new NotImplementedException(); }
        public static void Stop() { throw new NotImplementedException(); }
    }
}
