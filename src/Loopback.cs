using System;

namespace GarreRo
{
    /// <summary>The system audio, or the microphone, captured through WASAPI.</summary>
    public class Loopback
    {
        public static string LastError { get; private set; }
        public Loopback(bool mic) { throw new NotImplementedException(); }
        public bool Open() { throw new NotImplementedException(); }
    }
}
