/*
 * Exercises the Ai chat layer against a local HttpListener that imitates a chat-completions
 * endpoint. It covers a full turn through Ai.Send, markdown flattening with Ai.Plain, connection
 * checks with Ai.Test, and key storage with SetKey and GetKey. Each instance sandboxes the data
 * directory under "ai" and swaps Core.Settings for a fresh Settings, then puts the previous one
 * back in Dispose, so provider, base URL and model choices don't leak between tests. The Endpoint
 * answers with whatever Status and Reply hold when a request arrives, and it keeps the last body
 * and Authorization header for the assertions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace GarreRo.Tests
{
    public class AiTests : IDisposable
    {
        /// <summary>
        /// Captured at construction so that Dispose can restore the settings object that was live
        /// before this test replaced it.
        /// </summary>
        readonly Settings before = Core.Settings;

        public AiTests() { Sandbox.Dir("ai"); Core.Settings = new Settings(); }

        public void Dispose() { Core.Settings = before; }

        // An OpenAI-style endpoint on 127.0.0.1 that answers every request with Status and Reply.
        sealed class Endpoint : IDisposable
        {
            readonly HttpListener http = new HttpListener();
            public readonly string Url;
            /// <summary>
            /// Status and Reply are read on the listener thread for each request, so a test can
            /// change them between turns and the next request gets the new values.
            /// </summary>
            public int Status = 200;
            public string Reply = "";
            /// <summary>
            /// Both are overwritten on every request; LastAuth is null when the request has no
            /// Authorization header, which is what the keyless cases check.
            /// </summary>
            public string LastBody, LastAuth;

            public Endpoint()
            {
                // The listener prefix is the bare root, which matches any path, while Url adds /v1
                // so the client under test can append its own path.
                int port = Sandbox.FreePort();
                Url = "http://127.0.0.1:" + port + "/v1";
                http.Prefixes.Add("http://127.0.0.1:" + port + "/");
                http.Start();
                // Serves requests one at a time on a pool thread until the listener is closed.
                Task.Run(delegate
                {
                    while (true)
                    {
                        HttpListenerContext c;
                        // GetContext throws once Dispose closes the listener, and returning here
                        // ends the loop.
                        try { c = http.GetContext(); } catch { return; }
                        // The body is read fully before the response is written, so LastBody is
                        // already set when the client's call returns.
                        using (var r = new StreamReader(c.Request.InputStream)) LastBody = r.ReadToEnd();
                        LastAuth = c.Request.Headers["Authorization"];
                        var data = Encoding.UTF8.GetBytes(Reply);
                        c.Response.StatusCode = Status;
                        c.Response.ContentType = "application/json";
                        c.Response.OutputStream.Write(data, 0, data.Length);
                        c.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Builds the smallest chat-completion JSON: one choice whose message content is text.
            /// The text is pasted in without escaping, so callers pass strings with no quotes or
            /// backslashes.
            /// </summary>
            public static string Answer(string text)
            {
                return "{\"choices\":[{\"message\":{\"role\":\"assistant\",\"content\":\"" + text + "\"}}]}";
            }

            public void Dispose() { http.Close(); }
        }

        /// <summary>
        /// First throws if no provider has this id.
        /// </summary>
        static AiProvider P(string id) { return Ai.Providers.First(x => x.Id == id); }

        /// <summary>
        /// Polls Ai.Busy every 50 ms for at most 200 rounds, about 10 seconds, and asserts the turn
        /// finished. It returns the newest chat entry, which is the assistant's answer or its error
        /// note.
        /// </summary>
        static AiMessage Turn(string question)
        {
            Ai.Send(question);
            for (int i = 0; i < 200 && Ai.Busy; i++) Thread.Sleep(50);
            Assert.False(Ai.Busy);
            return Ai.Chat.Last();
        }

        [Fact]
        public void ChatTurnSuggestsOnlyCatalogIdsAndShowsErrors()
        {
            using (var server = new Endpoint())
            {
                Core.Settings.AiProvider = "custom";
                Core.Settings.AiBaseUrl = server.Url;
                // AiModels maps a provider id to a model name; the LastBody check below proves
                // this model reaches the request.
                Core.Settings.AiModels = new Dictionary<string, string> { { "custom", "stub-model" } };
                int changed = 0;
                // Counts raises of Ai.Changed; one turn must raise it at least twice.
                Action count = delegate { changed++; };
                Ai.Changed += count;
                try
                {
                    // Clear empties Ai.Chat, so the count of 2 below is this question plus its
                    // answer.
                    Ai.Clear();
                    // The reply names one catalog id in backticks, one id that isn't in the
                    // catalog, and a host name; only fps.gamedvr may come back in TweakIds.
                    server.Reply = Endpoint.Answer("Turn on `fps.gamedvr`, skip made.up.tweak and see ollama.com.");
                    var a = Turn("Why does FiveM stutter?");
                    Assert.False(a.Error);
                    Assert.Equal(new[] { "fps.gamedvr" }, a.TweakIds.ToArray());
                    Assert.Equal(2, Ai.Chat.Count);
                    Assert.True(changed >= 2);
                    // The request carries the model, the question and the catalog with its rule.
                    Assert.Contains("stub-model", server.LastBody);
                    Assert.Contains("Why does FiveM stutter?", server.LastBody);
                    Assert.Contains("fps.gamedvr: ", server.LastBody);
                    Assert.Contains("only suggest GarreRo tweaks from the catalog", server.LastBody);
                    // The custom provider is used here with no stored key, so no Authorization
                    // header may be sent.
                    Assert.Null(server.LastAuth);

                    // A 429 with an error object must become an entry flagged Error that carries
                    // the server's message and suggests no tweaks.
                    server.Status = 429;
                    server.Reply = "{\"error\":{\"message\":\"Quota exceeded for this key\"}}";
                    var e = Turn("And my ping?");
                    Assert.True(e.Error);
                    Assert.Contains("Quota exceeded for this key", e.Text);
                    Assert.Empty(e.TweakIds);

                    // An error note is never sent back to the AI as if it had said it.
                    server.Status = 200;
                    server.Reply = Endpoint.Answer("ok");
                    Turn("Try again");
                    // The third request carries the conversation so far, and the second turn's
                    // error text must not be part of it.
                    Assert.DoesNotContain("Quota exceeded", server.LastBody);
                }
                finally { Ai.Changed -= count; Ai.Clear(); }
            }
        }

        [Fact]
        public void PlainTurnsMarkdownIntoLines()
        {
            // The expected lines show the rules. A run of blank lines, including CRLF, becomes one
            // empty string, and a --- rule also becomes an empty string. Heading, bold, italic,
            // code and quote markers are removed, fence lines disappear, * bullets become •, links
            // become "text (url)", and trailing blank lines are dropped.
            var md = "## Fix stutter\r\n\n\nTry **these** first:\n* `fps.gamedvr` stops *background* recording\n" +
                "1. Read the [guide](https://docs.example/fps)\n```\nbcdedit /enum\n```\n---\n> Done.\n\n";
            Assert.Equal(new[]
            {
                "Fix stutter", "", "Try these first:", "• fps.gamedvr stops background recording",
                "1. Read the guide (https://docs.example/fps)", "bcdedit /enum", "", "Done."
            }, Ai.Plain(md).ToArray());
        }

        [Fact]
        public void TestThrowsWithTheReasonInWords()
        {
            using (var server = new Endpoint())
            {
                server.Status = 401;
                server.Reply = "{\"error\":{\"message\":\"Invalid API key\"}}";
                // With a key, Test sends it as a Bearer header and turns a 401 JSON error into an
                // exception whose message holds the server's text.
                var ex = Assert.ThrowsAny<Exception>(() => Ai.Test(P("custom"), server.Url, "m", "sk-test"));
                Assert.Contains("Invalid API key", ex.Message);
                Assert.Equal("Bearer sk-test", server.LastAuth);

                // Gemini wraps its error in a list.
                server.Status = 400;
                server.Reply = "[{\"error\":{\"code\":400,\"message\":\"API key not valid. Please pass a valid API key.\"}}]";
                // The gemini provider must still surface the message from this list-wrapped form.
                ex = Assert.ThrowsAny<Exception>(() => Ai.Test(P("gemini"), server.Url, "m", "AIzaBad"));
                Assert.Contains("API key not valid", ex.Message);

                // A reply that isn't a chat answer.
                server.Status = 200;
                server.Reply = "<html>hello</html>";
                ex = Assert.ThrowsAny<Exception>(() => Ai.Test(P("custom"), server.Url, "m", null));
                Assert.Contains("can't read", ex.Message);

                server.Reply = Endpoint.Answer("OK");
                // A trailing slash on the base URL is accepted, and on success Test returns the
                // answer's content.
                Assert.Equal("OK", Ai.Test(P("custom"), server.Url + "/", "m", null));

                // A provider that needs a key asks for it before sending anything.
                server.LastBody = null;
                // A key of only whitespace counts as missing for gemini. LastBody was reset, so
                // the null check proves no request arrived.
                ex = Assert.ThrowsAny<Exception>(() => Ai.Test(P("gemini"), server.Url, "m", " "));
                Assert.Contains("API key", ex.Message);
                Assert.Null(server.LastBody);
            }
            // A fresh free port with nothing listening, so the connection fails and the message
            // must say the server couldn't be reached.
            var url = "http://127.0.0.1:" + Sandbox.FreePort() + "/v1";
            Assert.Contains("Couldn't reach", Assert.ThrowsAny<Exception>(() => Ai.Test(P("ollama"), url, "m", null)).Message);
            // An empty base URL is refused with a message about the server address.
            Assert.Contains("server address", Assert.ThrowsAny<Exception>(() => Ai.Test(P("custom"), "", "m", null)).Message);
        }

        [Fact]
        public void KeysAreEncryptedAndDecideConfigured()
        {
            var gemini = P("gemini");
            Core.Settings.AiProvider = "gemini";
            // With gemini selected and no stored key, the AI is not configured.
            Assert.False(Ai.Configured);
            try
            {
                // Surrounding spaces are trimmed before the key is stored, as the next line
                // checks.
                Ai.SetKey(gemini, "  AIzaSyTestKey0123456789  ");
                Assert.Equal("AIzaSyTestKey0123456789", Ai.GetKey(gemini));
                // Masked keeps the first four and last four characters around an ellipsis:
                // AIzaSyTestKey0123456789 becomes AIza…6789.
                Assert.Equal("AIza…6789", Ai.Masked(Ai.GetKey(gemini)));
                Assert.True(Ai.Configured);
                // The key lives in ai-gemini.key in the data directory and must not appear there
                // in plain text, nor in settings.json if that file exists.
                Assert.DoesNotContain("AIzaSy", File.ReadAllText(Core.P("ai-gemini.key")));
                Assert.DoesNotContain("AIzaSy", File.Exists(Core.P("settings.json")) ? File.ReadAllText(Core.P("settings.json")) : "");

                // Setting null removes the stored key, and Configured falls back to false.
                Ai.SetKey(gemini, null);
                Assert.Null(Ai.GetKey(gemini));
                Assert.False(Ai.Configured);
                // Ollama needs no key.
                Core.Settings.AiProvider = "ollama";
                Assert.True(Ai.Configured);
            }
            finally { Ai.SetKey(gemini, null); }
        }
    }
}
