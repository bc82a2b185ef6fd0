using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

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
        // Every provider speaks the OpenAI-style chat protocol, so one client serves them all.
        public static List<AiProvider> Providers { get; } = new List<AiProvider>
        {
            new AiProvider
            {
                Id = "gemini", Name = "Google Gemini", BaseUrl = "https://generativelanguage.googleapis.com/v1beta/openai",
                DefaultModel = "gemini-2.5-flash", NeedsKey = true, KeyHint = "Gemini API key (starts with AIza)",
                KeyUrl = "https://aistudio.google.com/apikey"
            },
            new AiProvider
            {
                Id = "ollama", Name = "Ollama", BaseUrl = "http://localhost:11434/v1",
                DefaultModel = "llama3.2", KeyUrl = "https://ollama.com/download"
            },
            // Its address is Settings.AiBaseUrl, and its model is whatever the server expects.
            new AiProvider { Id = "custom", Name = "OpenAI-compatible server", DefaultModel = "", KeyHint = "API key, if your server needs one" },
        };

        public static List<AiMessage> Chat { get; } = new List<AiMessage>();
        public static bool Busy { get; private set; }
        public static event Action Changed;

        // The provider chosen in settings, or null before one is picked.
        public static AiProvider Provider { get { return Providers.FirstOrDefault(x => x.Id == Core.Settings.AiProvider); } }

        public static bool Configured { get { var p = Provider; return p != null && (!p.NeedsKey || GetKey(p) != null); } }

        public static string Model(AiProvider p)
        {
            string m;
            var saved = Core.Settings.AiModels;
            return saved != null && saved.TryGetValue(p.Id, out m) && !string.IsNullOrWhiteSpace(m) ? m : p.DefaultModel;
        }

        // Each key sits in its own file, encrypted for this Windows user, never in settings.json.
        static string KeyFile(AiProvider p) { return Core.P("ai-" + p.Id + ".key"); }

        public static string GetKey(AiProvider p)
        {
            var f = KeyFile(p);
            if (!File.Exists(f)) return null;
            try { return Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(f), null, DataProtectionScope.CurrentUser)); }
            catch (Exception e) { Log.Error("ai key " + p.Id, e); return null; }
        }

        public static void SetKey(AiProvider p, string key)
        {
            var f = KeyFile(p);
            if (string.IsNullOrWhiteSpace(key)) { File.Delete(f); return; }
            // The page tests the trimmed key, so the trimmed key is what gets kept.
            File.WriteAllBytes(f, ProtectedData.Protect(Encoding.UTF8.GetBytes(key.Trim()), null, DataProtectionScope.CurrentUser));
        }

        // Enough to recognise the key, never enough to use it: "AIza…9xQk".
        public static string Masked(string key)
        {
            key = (key ?? "").Trim();
            return key.Length <= 8 ? new string('•', key.Length) : key.Substring(0, 4) + "…" + key.Substring(key.Length - 4);
        }

        const string Rules =
            "You are the AI assistant inside GarreRo, a Windows app that tunes gaming PCs. Answer in short, plain words, " +
            "based on the PC summary below.\n" +
            "You may only suggest GarreRo tweaks from the catalog below, and you name each one by its exact id. Never make up an id, " +
            "and never suggest registry edits, scripts or commands. Skip tweaks that are already active. For things GarreRo can't " +
            "change (BIOS, RAM, drivers, in-game settings), explain the manual steps in words.\n\n";

        // The PC summary sent with every question, and shown by "What it sees".
        public static string Context()
        {
            var sb = new StringBuilder();
            var hw = Core.Hw;
            if (hw == null) sb.AppendLine("Hardware: not detected yet");
            else
            {
                sb.AppendLine("CPU: " + hw.CpuName);
                sb.AppendLine("GPU: " + hw.GpuName + ", " + Fmt.Num(hw.VramGB, 0) + " GB VRAM, driver " + hw.GpuDriver + " (" + hw.DriverAgeDays + " days old)");
                sb.AppendLine("RAM: " + Fmt.Num(hw.RamGB, 0) + " GB in " + hw.RamSticks + " stick(s), running at " + hw.RamConfigured + " MHz");
                sb.AppendLine("Motherboard: " + hw.Board);
                sb.AppendLine("Windows: " + hw.OsName + ", build " + hw.OsBuild);
                sb.AppendLine("Display: " + hw.RefreshRate + " Hz");
                sb.AppendLine("Network: " + hw.NetType + " (" + hw.NetDesc + ")");
            }
            var scan = Core.LastScan;
            sb.AppendLine(scan == null ? "Last scan: not run yet"
                : "Last scan: score " + scan.Score + "/100, recommends " + (scan.Recommended.Count == 0 ? "nothing" : string.Join(", ", scan.Recommended.Select(t => t.Id))));
            var all = Catalog.All.ToList();
            var on = all.Where(t => t.IsApplied()).Select(t => t.Id).ToList();
            sb.AppendLine("Active GarreRo tweaks: " + (on.Count == 0 ? "none" : string.Join(", ", on)));
            sb.AppendLine();
            sb.AppendLine("Tweak catalog (id: name):");
            foreach (var t in all) sb.AppendLine(t.Id + ": " + t.Name);
            return sb.ToString().TrimEnd();
        }

        public static void Send(string text)
        {
            var p = Provider;
            Chat.Add(new AiMessage { User = true, Text = text.Trim() });
            // The whole conversation goes with each question. Error notes are GarreRo's own, not the AI's, so they stay out.
            var messages = Chat.Where(m => !m.Error).Select(m => Msg(m.User ? "user" : "assistant", m.Text)).ToList();
            var baseUrl = p.Id == "custom" ? Core.Settings.AiBaseUrl : p.BaseUrl;
            var model = Model(p);
            var key = GetKey(p);
            Busy = true;
            RaiseChanged();
            Task.Run(delegate
            {
                AiMessage answer;
                try
                {
                    // Built here, off the UI thread: checking which tweaks are active reads the system.
                    messages.Insert(0, Msg("system", Rules + Context()));
                    var reply = Complete(p.Name, baseUrl, model, key, messages);
                    answer = new AiMessage { Text = reply, TweakIds = CatalogIds(reply) };
                }
                catch (Exception e)
                {
                    Log.Error("ai chat", e);
                    answer = new AiMessage { Error = true, Text = e.Message };
                }
                // The page reads Chat while it builds, so the answer joins it on the UI thread.
                Core.Post(delegate { Chat.Add(answer); Busy = false; RaiseChanged(); });
            });
        }

        public static void Clear()
        {
            Chat.Clear();
            RaiseChanged();
        }

        static void RaiseChanged() { var h = Changed; if (h != null) Core.Post(h); }

        // The model may name anything; only ids the catalog knows become suggestions.
        static List<string> CatalogIds(string answer)
        {
            return Regex.Matches(answer, @"[A-Za-z0-9_-]+(?:\.[A-Za-z0-9_-]+)+").Cast<Match>()
                .Select(m => m.Value).Distinct().Where(id => Catalog.Get(id) != null).ToList();
        }

        // Markdown to plain lines for the page's text blocks; "" marks a paragraph break.
        public static IEnumerable<string> Plain(string text)
        {
            var lines = new List<string>();
            foreach (var raw in (text ?? "").Replace("\r", "").Split('\n'))
            {
                var s = raw.Trim();
                if (s.StartsWith("```")) continue;
                if (Regex.IsMatch(s, @"^([-*_])(\s*\1){2,}$")) s = "";
                s = Regex.Replace(s, @"^#{1,6}\s+", "");
                s = Regex.Replace(s, @"^>\s?", "");
                s = Regex.Replace(s, @"^[-*+]\s+", "• ");
                s = Regex.Replace(s, @"\[([^\]]+)\]\(([^)]+)\)", "$1 ($2)");
                s = Regex.Replace(s, @"(\*\*|__)(.+?)\1", "$2");
                s = Regex.Replace(s, @"\*([^*\s][^*]*)\*", "$1");
                s = s.Replace("`", "");
                // One gap between paragraphs, none at the start.
                if (s.Length == 0 && (lines.Count == 0 || lines[lines.Count - 1].Length == 0)) continue;
                lines.Add(s);
            }
            if (lines.Count > 0 && lines[lines.Count - 1].Length == 0) lines.RemoveAt(lines.Count - 1);
            return lines;
        }

        public static string Test(AiProvider p, string baseUrl, string model, string key)
        {
            if (p.NeedsKey && string.IsNullOrWhiteSpace(key)) throw new Exception("Paste your " + p.Name + " API key first.");
            return Complete(p.Name, baseUrl, model, key, new List<Dictionary<string, object>> { Msg("user", "Reply with the word OK.") });
        }

        // A made-up exchange for the --panelsnap pictures, so the panel shows an answer without a key.
        public static void SnapSample(string which)
        {
            if (which != "sample") return;
            Chat.Clear();
            Chat.Add(new AiMessage { User = true, Text = "My games stutter and the frame time isn't smooth. What should I try first?" });
            Chat.Add(new AiMessage
            {
                Text = "**Most likely: background work and power saving.**\n\n" +
                    "Try these first:\n" +
                    "- `fps.gamedvr` stops background recording, which costs frames while you play.\n" +
                    "- `fps.powerplan` keeps the CPU from clocking down between frames.\n\n" +
                    "Also check in the BIOS that your RAM runs at its rated speed (XMP or EXPO).",
                TweakIds = new[] { "fps.gamedvr", "fps.powerplan" }
            });
        }

        static Dictionary<string, object> Msg(string role, string content)
        {
            return new Dictionary<string, object> { { "role", role }, { "content", content } };
        }

        // One OpenAI-style chat request. Every failure comes back as an exception whose message the user can read.
        static string Complete(string name, string baseUrl, string model, string key, List<Dictionary<string, object>> messages)
        {
            Uri uri;
            if (!Uri.TryCreate((baseUrl ?? "").TrimEnd('/') + "/chat/completions", UriKind.Absolute, out uri) || !uri.Scheme.StartsWith("http"))
                throw new Exception("Enter the server address, for example http://localhost:1234/v1.");
            var req = (HttpWebRequest)WebRequest.Create(uri);
            req.Method = "POST";
            req.ContentType = "application/json";
            // Local models can take a while to load and answer.
            req.Timeout = 120000;
            req.ReadWriteTimeout = 120000;
            if (!string.IsNullOrWhiteSpace(key)) req.Headers["Authorization"] = "Bearer " + key.Trim();
            var ser = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            var data = Encoding.UTF8.GetBytes(ser.Serialize(new Dictionary<string, object> { { "model", model }, { "messages", messages } }));
            string body;
            try
            {
                using (var rs = req.GetRequestStream()) rs.Write(data, 0, data.Length);
                using (var resp = req.GetResponse())
                using (var sr = new StreamReader(resp.GetResponseStream())) body = sr.ReadToEnd();
            }
            catch (WebException we)
            {
                var resp = we.Response as HttpWebResponse;
                if (resp == null)
                    throw new Exception(we.Status == WebExceptionStatus.Timeout
                        ? name + " didn't answer in time. Try again in a moment."
                        : "Couldn't reach " + name + " at " + baseUrl + ". Check your connection, the address, and that the server is running.");
                using (resp)
                using (var sr = new StreamReader(resp.GetResponseStream())) body = sr.ReadToEnd();
                throw new Exception(name + " said: " + (ErrorText(ser, body) ?? resp.StatusDescription) + " (HTTP " + (int)resp.StatusCode + ")");
            }
            string answer;
            try
            {
                var choice = (Dictionary<string, object>)((IList)((Dictionary<string, object>)ser.DeserializeObject(body))["choices"])[0];
                answer = ((Dictionary<string, object>)choice["message"])["content"] as string;
            }
            catch { throw new Exception(name + " sent an answer GarreRo can't read. Check the server address."); }
            if (string.IsNullOrWhiteSpace(answer)) throw new Exception(name + " sent an empty answer. Try again, or pick another model.");
            return answer;
        }

        // OpenAI-style servers say {"error":{"message":…}}; Gemini wraps that in a list, and some send the text alone.
        static string ErrorText(JavaScriptSerializer ser, string body)
        {
            try
            {
                var o = ser.DeserializeObject(body);
                var list = o as IList;
                if (list != null) o = list[0];
                var e = ((Dictionary<string, object>)o)["error"];
                var d = e as Dictionary<string, object>;
                return d != null ? d["message"] as string : e as string;
            }
            catch { return body.Trim().Length > 0 && body.Length < 300 ? body.Trim() : null; }
        }
    }
}
