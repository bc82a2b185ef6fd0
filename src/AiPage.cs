/*
 * Renders an AI chat page in one of two modes: a setup form for choosing a provider, API key,
 * model and server address, or a chat view with suggested questions, the message history,
 * suggested catalog tweaks and an input box. Build picks the setup form whenever Ai is not
 * configured or the editing flag is set. Form values and the unsent draft live in fields rather
 * than controls, because every Refresh rebuilds the whole tree and these fields are how typed text
 * survives a rebuild. StartEditing seeds the form, Save tests the connection before writing the
 * key and settings, and both Save and Cancel clear the form so the next edit seeds it again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GarreRo
{
    public class AiPage : Page
    {
        /// <summary>
        /// editing forces the setup form even when a provider is configured; scrollToEnd is raised
        /// by Ai.Changed and consumed once by the next input Loaded; hooked keeps the Ai.Changed
        /// subscription to a single handler.
        /// </summary>
        bool editing, scrollToEnd, hooked;
        /// <summary>
        /// formProvider being null means the form has not been seeded yet; formModel being null
        /// means the model box shows Ai.Model for the chosen provider.
        /// </summary>
        string formProvider, formModel, formBase;
        string draft = "";
        string formKey = "";

        public override string Title { get { return "AI Assistant"; } }
        public override string Subtitle { get { return "Ask about FPS, stutter and latency. Uses your own AI key"; } }

        public override UIElement Build()
        {
            // Build runs on every Refresh, so without this flag each rebuild would add another
            // Ai.Changed handler and one change would trigger several refreshes.
            if (!hooked)
            {
                hooked = true;
                // The page refreshes only while it is the current page, but scrollToEnd is still
                // set so the next time it is built it scrolls to the newest answer.
                Ai.Changed += delegate { scrollToEnd = true; if (Host != null && Host.IsCurrent(this)) Refresh(); };
            }

            var root = new StackPanel();
            if (!Ai.Configured || editing)
            {
                BuildSetup(root);
                return root;
            }

            var p = Ai.Provider;
            // Busy is read once so that every control built in this pass agrees on it; a later
            // change comes back through Ai.Changed and a fresh Build.
            bool busy = Ai.Busy;

            root.Children.Add(U.Card(U.Cols(16, new[] { "Auto", "*", "Auto" },
                U.Icon("\uE99A", 26, Theme.Orange),
                U.V(2, U.H("AI Assistant · " + p.Name, 16),
                    U.Sub("Model " + Ai.Model(p) + (p.Id == "ollama" ? " · runs on this PC" : " · your key, sent straight from this PC"), 12)),
                U.Hs(8,
                    U.Tip(U.Ghost("What it sees", ShowContext, "\uE7B3"), "The exact PC summary sent with each question"),
                    Ai.Chat.Count > 0 && !busy ? U.Ghost("New chat", Ai.Clear, "\uE710") : null,
                    U.Ghost("AI settings", delegate { StartEditing(); Refresh(); }, "\uE713"))), 18));

            if (Ai.Chat.Count == 0)
                BuildSuggestions(root);

            foreach (var m in Ai.Chat)
                U.Add(root, m.User ? UserBubble(m) : AiCard(m), 14);

            if (busy)
                U.Add(root, U.Card(U.Hs(10, U.Icon("\uE9F5", 14, Theme.Orange), U.Sub("Thinking… checking your PC and the tweak catalog", 12.5)), 16), 14);

            var box = new TextBox { Text = draft, Height = 44, Padding = new Thickness(14, 0, 14, 0),
                VerticalContentAlignment = VerticalAlignment.Center, IsEnabled = !busy };
            // Keeping draft in sync lets the rebuilt TextBox start with whatever the user had
            // typed before the refresh.
            box.TextChanged += delegate { draft = box.Text; };
            box.KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Marking Return as handled stops the TextBox from acting on the key itself; Send
                // applies its own busy and empty checks.
                if (e.Key == Key.Return) { e.Handled = true; Send(box.Text); }
            };

            var field = U.WithPlaceholder(box, "Ask anything: \"Why does FiveM stutter?\", \"Best tweaks for my laptop?\"");
            field.HorizontalAlignment = HorizontalAlignment.Stretch;
            var send = U.Btn("Send", () => Send(box.Text), cls: "PrimaryButton", icon: "\uE724");
            send.IsEnabled = !busy;
            var input = U.Cols(10, new[] { "*", "Auto" }, field, send);
            U.Add(root, input, 18);
            U.Add(root, U.Sub("AI can be wrong. GarreRo only lets it suggest tweaks from the catalog, and every change is previewed and backed up before it's applied.", 11.5), 8);

            // When a new answer arrives, bring it into view (and the input once it's done).
            input.Loaded += delegate
            {
                if (!busy) box.Focus();
                if (scrollToEnd)
                {
                    // The flag is cleared before scheduling, so only the first load after a change
                    // scrolls. ContextIdle priority runs BringIntoView after layout has finished,
                    // when the new content has a size.
                    scrollToEnd = false;
                    input.Dispatcher.BeginInvoke(new Action(delegate { input.BringIntoView(); }), DispatcherPriority.ContextIdle);
                }
            };
            return root;
        }

        void Send(string text)
        {
            // Whitespace-only input such as "   " trims to length 0 and is ignored, as is anything
            // sent while a request is in progress.
            if (Ai.Busy || (text ?? "").Trim().Length == 0) return;
            // draft is cleared before Ai.Send so that the rebuild caused by the new message shows
            // an empty box.
            draft = "";
            Ai.Send(text);
        }

        /// <summary>
        /// Returns label/prompt pairs: the Key is shown on a button and the Value is the full
        /// question sent. There are five fixed entries, plus a sixth at index 0 when a game is
        /// active.
        /// </summary>
        public static List<KeyValuePair<string, string>> Ideas()
        {
            // Stays null when there is no watcher or no active game, in which case no
            // game-specific idea is added.
            var game = Core.Watcher != null && Core.Watcher.ActiveGame != null ? Core.Watcher.ActiveGame.Name : null;
            var list = new List<KeyValuePair<string, string>>
            {
                new KeyValuePair<string, string>("Optimize my PC", "Look at my PC and recommend the tweaks that will help gaming the most, most important first. Skip anything already active."),
                new KeyValuePair<string, string>("Fix stutter", "My games stutter and the frame time isn't smooth. What are the likely causes on this PC, and what should I try first?"),
                new KeyValuePair<string, string>("Lower input latency", "I want the lowest input latency for competitive games. What should I change on this PC?"),
                new KeyValuePair<string, string>("Is my hardware the bottleneck?", "Is anything in my hardware or Windows setup holding back gaming performance? Include manual fixes like BIOS, RAM or driver settings."),
                new KeyValuePair<string, string>("Explain what's active", "Explain the GarreRo tweaks that are already active on my PC, in simple words, and whether any of them could cause problems."),
            };
            if (game != null)
                list.Insert(0, new KeyValuePair<string, string>("Tune for " + game, "I'm playing " + game + " right now. What should I change for the best and smoothest performance in it?"));
            return list;
        }

        void BuildSuggestions(StackPanel root)
        {
            U.Add(root, U.Section("Try asking", "Answers use your hardware, last scan and which tweaks are active"), 26);
            var cards = Ideas().Select<KeyValuePair<string, string>, UIElement>(delegate(KeyValuePair<string, string> i)
            {
                // Clicking a card sends the full prompt text, not the label, through the same Send
                // guard used by the input box.
                var b = U.Ghost(i.Key, delegate { Send(i.Value); }, "\uE8BD");
                b.HorizontalAlignment = HorizontalAlignment.Stretch;
                b.HorizontalContentAlignment = HorizontalAlignment.Left;
                return b;
            });
            U.Add(root, U.Flow(220, cards), 12);
        }

        UIElement UserBubble(AiMessage m)
        {
            return new Border
            {
                Background = Theme.Tint(Theme.DeepOrange, 40), CornerRadius = new CornerRadius(10),
                Padding = new Thickness(14, 10, 14, 10), HorizontalAlignment = HorizontalAlignment.Right, MaxWidth = 640,
                Child = U.T(m.Text, 13)
            };
        }

        UIElement AiCard(AiMessage m)
        {
            if (m.Error)
                return U.Card(U.Cols(12, new[] { "Auto", "*", "Auto" },
                    U.Icon("\uE7BA", 16, Theme.Caution), U.T(m.Text, 12.5),
                    U.Ghost("AI settings", delegate { StartEditing(); Refresh(); })), 16);

            var body = U.V(6);
            foreach (var line in Ai.Plain(m.Text))
                U.Add(body, line.Length == 0 ? new Border { Height = 4 } : U.T(line, 13));

            // Ids that Catalog.Get cannot resolve come back null and are dropped, so unknown ids
            // from the answer never reach the card list.
            var tweaks = m.TweakIds.Select(Catalog.Get).Where(t => t != null).ToList();
            if (tweaks.Count > 0)
            {
                var todo = tweaks.Where(t => t.SupportIssue() == null && !t.IsApplied()).ToList();
                var batch = todo.Count > 1 ? U.Btn("Apply " + todo.Count + " suggested", async delegate
                {
                    if (!Dlg.Confirm("Apply " + todo.Count + " AI suggestions",
                        "Review the exact changes. Every value is backed up first and can be restored from Backups.",
                        content: U.ChangeList(todo), okText: "Apply " + todo.Count + " changes", danger: false)) return;
                    await Flows.Apply(todo, "AI Assistant");
                }, cls: "PrimaryButton", icon: "\uE73E") : null;
                // An empty Border fills the Auto column when there is no batch button.
                U.Add(body, U.Cols(10, new[] { "*", "Auto" }, U.Label("Suggested tweaks · click a row for the exact change"), batch ?? (UIElement)new Border()), 14);
                U.Add(body, U.RowPanel(tweaks.Select(t => Shared.TweakCard(t)).ToArray()), 8);
            }

            // Copies the same plain lines that are displayed, joined with newlines.
            var copy = U.Link("Copy answer", delegate { U.Copy(string.Join("\n", Ai.Plain(m.Text))); });
            copy.HorizontalAlignment = HorizontalAlignment.Left;
            U.Add(body, copy, 10);

            return U.Card(U.Cols(14, new[] { "Auto", "*" }, U.Icon("\uE99A", 18, Theme.Orange), body), 18);
        }

        void ShowContext()
        {
            string summary;
            // If building the summary throws, its message is shown in place of the summary so the
            // dialog still opens.
            try { summary = Ai.Context(); }
            catch (Exception e) { summary = e.Message; }
            var scroll = new ScrollViewer
            {
                MaxHeight = 460, VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = U.Mono(summary, 11).With(t => t.TextWrapping = TextWrapping.Wrap)
            };
            Dlg.Info("What the AI sees", "This summary (plus GarreRo's safety rules and your chat) is sent to " + Ai.Provider.Name + " with each question. No files, passwords, license key or personal data.", scroll, true);
        }

        void StartEditing()
        {
            editing = true;
            // Falls back to the first provider when none is saved. The key box always starts blank
            // so a saved key is never put into the form, and a null model makes the box show the
            // current model.
            formProvider = Core.Settings.AiProvider ?? Ai.Providers[0].Id;
            formKey = "";
            formModel = null;
            formBase = Core.Settings.AiBaseUrl ?? "";
        }

        void BuildSetup(StackPanel root)
        {
            // The setup form can be reached without StartEditing, for example when nothing is
            // configured yet, so the form is seeded here.
            if (formProvider == null) StartEditing();
            // An unknown provider id falls back to the first provider.
            var choice = Ai.Providers.FirstOrDefault(x => x.Id == formProvider) ?? Ai.Providers[0];
            var saved = Ai.GetKey(choice);

            var head = U.Cols(16, new[] { "Auto", "*" },
                U.Icon("\uE99A", 30, Theme.Orange),
                U.V(6, U.H("Connect your AI", 20),
                    U.Sub("Use your own AI key to get advice for your exact PC and games. Google Gemini has a free key that takes a minute to make. Your key is encrypted for your Windows account and stays on this PC. Questions go straight to the AI provider, not through GarreRo, and usage counts against your own key.", 12.5)));
            root.Children.Add(U.Card(head, 22));

            var rows = new List<UIElement>();
            rows.Add(U.OptionRow("Provider", "Gemini is free for normal use. Ollama runs a model on this PC, offline, with no key.",
                U.Dropdown(Ai.Providers.Select(x => new KeyValuePair<string, string>(x.Id, x.Name)).ToList(), choice.Id,
                    delegate(string id) { formProvider = id; formKey = ""; formModel = null; Refresh(); }, 280)));

            if (choice.Id == "custom")
            {
                var b = U.Input(formBase, 340);
                b.TextChanged += delegate { formBase = b.Text; };
                rows.Add(U.OptionRow("Server address", "OpenAI-compatible endpoint, e.g. LM Studio, Groq, DeepSeek or Mistral.",
                    U.WithPlaceholder(b, "https://…/v1")));
            }

            // The custom provider always gets a key field, whether or not it reports NeedsKey.
            if (choice.NeedsKey || choice.Id == "custom")
            {
                var ki = U.Input(formKey, 340);
                ki.TextChanged += delegate { formKey = ki.Text; };
                // When a key is already stored, the placeholder shows its masked form instead of
                // the provider's hint.
                var field = U.WithPlaceholder(ki, saved != null ? "Saved " + Ai.Masked(saved) + " · paste to replace" : (choice.KeyHint ?? "API key"));
                var ctrl = choice.KeyUrl != null
                    ? U.Hs(10, field, U.Link("Get a key", delegate { Shell.Open(choice.KeyUrl); }))
                    : (UIElement)field;
                rows.Add(U.OptionRow("API key", saved != null
                    ? "A key is saved for this provider. Leave this empty to keep it."
                    : "Paste your API key. It's checked with a tiny test request before saving.", ctrl));
            }
            else if (choice.KeyUrl != null)
            {
                // This branch covers providers that need no key but have a download link, and its
                // text assumes that provider is Ollama.
                rows.Add(U.OptionRow("Ollama", "Install Ollama, then run \"ollama pull " + choice.DefaultModel + "\" once. GarreRo talks to it on this PC.",
                    U.Link("Download Ollama", delegate { Shell.Open(choice.KeyUrl); })));
            }

            var m = U.Input(formModel ?? Ai.Model(choice), 280);
            m.TextChanged += delegate { formModel = m.Text; };
            rows.Add(U.OptionRow("Model", choice.DefaultModel.Length > 0 ? "Default: " + choice.DefaultModel + ". Change it only if you want a specific model." : "The model name your server expects.",
                U.WithPlaceholder(m, "model name")));

            U.Add(root, U.RowPanel(rows.ToArray()), 14);

            var actions = U.Hs(10,
                U.Btn("Test & save", delegate { Save(choice); }, cls: "PrimaryButton", icon: "\uE73E"),
                Ai.Configured ? U.Ghost("Cancel", delegate { editing = false; formProvider = null; Refresh(); }) : null,
                saved != null ? U.Ghost("Remove key", delegate
                {
                    if (!Dlg.Confirm("Remove " + choice.Name + " key", "The saved key is deleted from this PC.", okText: "Remove", danger: true)) return;
                    Ai.SetKey(choice, null);
                    // If the removed key belonged to the active provider and that provider needs a
                    // key, the active provider is also unset and the settings are saved.
                    if (Core.Settings.AiProvider == choice.Id && choice.NeedsKey) { Core.Settings.AiProvider = null; Core.SaveSettings(); }
                    Refresh();
                }, "\uE74D") : null);
            U.Add(root, actions, 16);
        }

        async void Save(AiProvider p)
        {
            // An empty key box falls back to the stored key, so saving again without pasting a key
            // keeps the existing one.
            var key = formKey.Trim().Length > 0 ? formKey.Trim() : Ai.GetKey(p);
            var model = (formModel ?? Ai.Model(p)).Trim();
            var baseUrl = p.Id == "custom" ? (formBase ?? "").Trim().TrimEnd('/') : p.BaseUrl;

            try
            {
                // Any exception from the test request shows its message and returns before the key
                // or any setting is written.
                await Dlg.Progress("Checking your AI connection", r => { r("Sending a tiny test request to " + p.Name + "…"); return Ai.Test(p, baseUrl, model, key); });
            }
            catch (Exception ex)
            {
                Dlg.Info("Couldn't connect", ex.Message);
                return;
            }

            // The key is stored only when a new one was typed, so a fallback key is not rewritten.
            if (formKey.Trim().Length > 0) Ai.SetKey(p, key);
            var settings = Core.Settings;
            settings.AiProvider = p.Id;
            if (settings.AiModels == null) settings.AiModels = new Dictionary<string, string>();
            // A model equal to the default is removed instead of stored, so only real overrides
            // are kept in AiModels.
            if (model == p.DefaultModel) settings.AiModels.Remove(p.Id); else settings.AiModels[p.Id] = model;
            // Only the custom provider stores a server address in settings.
            if (p.Id == "custom") settings.AiBaseUrl = baseUrl;
            Core.SaveSettings();
            // Resetting the form fields returns Build to the chat view, and the next edit seeds
            // the form again.
            editing = false;
            formProvider = null;
            formKey = "";
            Refresh();
        }
    }
}
