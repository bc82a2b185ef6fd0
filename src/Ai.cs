using System;
using System.Collections.Generic;

namespace GarreRo
{
    /// <summary>One message in the AI chat.</summary>
    public class AiMessage
    {
        public bool User { get; set; }
        public bool Error { get; set; }
        public string Text { get; set; }
        public IEnumerable<string> TweakIds { get; set; } = new string[0];
    }

    /// <summary>An AI service the assistant can talk to.</summary>
    public class AiProvider
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string BaseUrl { get; set; }
        public string DefaultModel { get; set; }
        public bool NeedsKey { get; set; }
        public string KeyHint { get; set; }
        public string KeyUrl { get; set; }
    }

    /// <summary>The AI assistant: its providers, keys and the chat.</summary>
    public static class Ai
    {
        public static List<AiProvider> Providers { get { throw new NotImplementedException(); } }
        public static List<AiMessage> Chat { get { throw new NotImplementedException(); } }
        public static bool Busy { get; private set; }
        public static event Action Changed;
        public static AiProvider Provider { get { throw new NotImplementedException(); } }
        public static bool Configured { get { throw new NotImplementedException(); } }
        public static string Model(AiProvider p) { throw new NotImplementedException(); }
        public static string GetKey(AiProvider p) { throw new NotImplementedException(); }
        public static void SetKey(AiProvider p, string key) { throw new NotImplementedException(); }
        public static string Masked(string key) { throw new NotImplementedException(); }
        public static string Context() { throw new NotImplementedException(); }
        public static void Send(string text) { throw new NotImplementedException(); }
        public static void Clear() { throw new NotImplementedException(); }
        public static IEnumerable<string> Plain(string text) { throw new NotImplementedException(); }
        public static string Test(AiProvider p, string baseUrl, string model, string key) { throw new NotImplementedException(); }
        public static void SnapSample(string which) { throw new NotImplementedException(); }
    }
}
