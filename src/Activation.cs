/*
 * Decides at startup whether the activation dialog must appear, and builds that dialog. Ensure
 * reads the stored key and validates it; on success it sets License.Current. It tries a blocking
 * online renewal when the only failure is a missed online check. Otherwise it opens Show, once per
 * condition for the trial-ended and first-run cases, using flags kept in Storage. Show builds a
 * borderless window whose async handlers share a busy flag and an ok result. When SnapTo is set,
 * Show renders the card to a PNG instead of opening the window.
 */
using System;
using System.IO;
using System.Reflection.Emit;
using System.Security.Principal;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using System.Threading.Tasks;

namespace GarreRo {
public static class Activation
{
	/// <summary>
	/// When not null, this is a file path: Show writes a PNG of the dialog card there and returns
	/// false without showing any window.
	/// </summary>
	public static string SnapTo;

	/// <summary>
	/// Every path returns true, so startup is never blocked here; the outcome is seen through
	/// License.Current and Pro.TrialUsed.
	/// </summary>
	public static bool Ensure()
	{
		string key = License.Stored();
		if (key != null)
		{
			LicenseInfo online;
			string reason;
			if (License.Validate(key, out online, out reason))
			{
				License.Current = online;
                // An online license is renewed in the background without delaying startup.
                if (online.Online) LicenseOnline.RenewInBackground(online.Code);
				return true;
			}
			// Reasons are matched by exact text, so this only fires for that offline-check
			// message; a successful blocking renewal then counts as activated.
			if (online != null && online.Online && reason == "GarreRo needs to check your license online. Connect to the internet and try again." && LicenseOnline.Renew(online.Code, out reason)) return true;
			// Marks the trial as used, which hides the trial offer, and shows the dialog only the
			// first time, as recorded by the TrialEndShown flag.
			if (reason == "Your free trial has ended. Get a license key on Discord to keep using GarreRo.")
			{
				Pro.TrialUsed = true;
				if (Storage.Read("TrialEndShown") != "1")
				{
					Storage.Write("TrialEndShown", "1");
					Show(reason);
				}
				return true;
			}

			// Any other failure shows the dialog with its reason on every start.
			Show(reason);
			return true;
		}
		// With no stored key, the welcome dialog appears once only.
		if (Storage.Read("Welcomed") != "1")
		{
			Storage.Write("Welcomed", "1");
			Show(null);
		}
		return true;
	}

	public static bool Show(string initialError)
	{
		bool ok = false;
		var w = new Window
		{
			Title = "Activate GarreRo", Width = 560, SizeToContent = SizeToContent.Height,
			WindowStyle = WindowStyle.None, AllowsTransparency = true, Background = Brushes.Transparent,
			ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterScreen,
			FontFamily = Theme.Body, Foreground = Theme.Text, Icon = Logo.Render(64, true), Topmost = false
		};

		string hwid = Hwid.Get();
		// One status line is shared by every handler for progress, errors and confirmations; it
		// starts with the error passed in.
		var status = U.T(initialError ?? "", 12.5, Theme.Danger, true);
		var keyBox = new TextBox { Height = 64, TextWrapping = TextWrapping.Wrap, AcceptsReturn = false,
			VerticalContentAlignment = VerticalAlignment.Top, Padding = new Thickness(10, 8, 10, 8), FontFamily = Theme.Mono, FontSize = 11.5 };

		Button activateBtn = null;
		// The activate, trial and restore handlers are async and the UI stays live while they
		// await, so this flag stops a second action from starting mid-run.
		bool busy = false;
		// Codes that pass LooksLikeCode are checked online on a worker thread with the controls
		// disabled; any other text is validated locally.
		Action activate = async delegate
		{
			if (busy) return;
			string text = keyBox.Text.Trim();
			if (LicenseOnline.LooksLikeCode(text))
			{
				busy = true;
				activateBtn.IsEnabled = keyBox.IsEnabled = false;
				status.Foreground = Theme.Sub;
				status.Text = "Checking your key…";
				string e2 = null;
				// e2 is captured by the lambda and filled through the out parameter on the worker
				// thread, and it is read only after the await.
				LicenseInfo online = await Task.Run(() => LicenseOnline.Activate(text, out e2));
				busy = false;
				activateBtn.IsEnabled = keyBox.IsEnabled = true;
				if (online != null) { License.Current = online; ok = true; w.Close(); }
				else { status.Foreground = Theme.Danger; status.Text = e2; keyBox.Focus(); }
				return;
			}
			string reason; LicenseInfo info;
			// A local key is saved only after it validates.
			if (License.Validate(text, out info, out reason)) { License.Save(text); License.Current = info; ok = true; w.Close(); }
			else { status.Foreground = Theme.Danger; status.Text = reason; }
		};
		activateBtn = U.Btn("Activate", activate, "PrimaryButton", "\uE8D7");

		// True only when the dialog was opened with the exact trial-ended message. It hides the
		// trial card, changes the heading, allows the restore row and restyles the buttons.
		bool triedThisTime = initialError == "Your free trial has ended. Get a license key on Discord to keep using GarreRo.";

		Button trialBtn = null;
		var trial = new Border
		{
			Background = new LinearGradientBrush(Theme.C("#FF111216"), Theme.C("#FF0F1013"), 90),
			BorderBrush = Theme.B("#24262C"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(10),
			Padding = new Thickness(16, 14, 14, 14),
			Visibility = LicenseOnline.Enabled && !triedThisTime && !Pro.TrialUsed ? Visibility.Visible : Visibility.Collapsed,
			Child = U.Cols(14, new[] { "*", "Auto" }, new UIElement[]
			{
				U.V(2, new UIElement[]
				{
					U.T("Try GarreRo Pro free for 24 hours", 14, Theme.Text, true).With(delegate(TextBlock x) { x.FontWeight = FontWeights.SemiBold; }),
					U.Sub("Auto Gaming Mode, all tweaks, FPS uncap, cfx ping and more. No key needed.", 12)
				}),
				(trialBtn = U.Btn("Start free trial", async delegate()
				{
					if (busy) return;
					busy = true;
					trialBtn.IsEnabled = activateBtn.IsEnabled = false;
					status.Foreground = Theme.Sub;
					status.Text = "Starting your free trial…";
					string e2 = null;
					LicenseInfo info = await Task.Run(() => LicenseOnline.StartTrial(out e2));
					// This is set whether or not the trial started, so a failed attempt also uses
					// up the trial.
					Pro.TrialUsed = true;
					busy = false;
					trialBtn.IsEnabled = activateBtn.IsEnabled = true;
					if (info != null) { License.Current = info; ok = true; w.Close(); }
					else { status.Foreground = Theme.Danger; status.Text = e2; }
				}, "PrimaryButton", ""))
			})
		};

		var get = U.Ghost("Get a key on Discord", delegate { Shell.Open("https://discord.example"); }, "");
		// Backups load lazily; a load failure leaves them null, which makes revertable 0.
		if (Core.Backups == null) { try { Core.Backups = BackupStore.Load(); } catch {} }
		int revertable = Core.Backups == null ? 0 : Core.Backups.Active().Count;
		UIElement restoreRow = null;
		Button restoreLink = null;
		// With three active backups after a trial ends, this row reads "Undo all 3 change(s)".
		if (revertable > 0 && triedThisTime)
			restoreRow = U.Hs(6, new UIElement[] { U.Sub("Want your PC exactly as before? Undo all " + revertable + " change(s):", 12), restoreLink = U.Link("Restore my PC", async delegate
				{
					if (busy) return;
					busy = true;
					restoreLink.IsEnabled = false;
					status.Foreground = Theme.Sub;
					status.Text = "Restoring every change GarreRo made…";
					// The restore runs off the UI thread; restoreLink stays disabled afterwards.
					ApplyResult r = await Task.Run(delegate { return SafetyEngine.RestoreAll(null); });
					busy = false;
					// Zero failures gives a success message, plus a restart hint when needed;
					// otherwise the result's own Summary is shown in the caution colour.
					status.Foreground = r.Failed == 0 ? Theme.Safe : Theme.Caution;
					status.Text = r.Failed == 0 ? "Done: " + r.Applied + " value(s) put back to how they were before GarreRo." + (r.NeedsReboot ? " Restart Windows to finish." : "") : r.Summary;
				})});

		var content = U.V(16, new UIElement[]
		{
			U.Hs(14, new UIElement[]
			{
				new Image { Source = Logo.Image(true), Width = 56, Height = 56 },
				U.V(2, new UIElement[]
				{
					U.H(triedThisTime ? "Your Pro trial has ended" : "Unlock GarreRo Pro", 22, null),
					U.Sub(triedThisTime ? "You're on GarreRo Free now. Get a license key on Discord to keep the Pro features." : "Enter your license key, start a free trial, or continue with the Free version.", 12.5)
					.With(delegate(TextBlock x) { x.TextWrapping = TextWrapping.Wrap; x.MaxWidth = 360; })
				})
			}),
			trial,
			U.V(6, new UIElement[]
			{
				U.Label("License key"),
				U.WithPlaceholder(keyBox, LicenseOnline.Enabled ? "OC-XXXXX-XXXXX-XXXXX-XXXXX" : "OPTI-…")
					.With(delegate(Grid g) { g.HorizontalAlignment = HorizontalAlignment.Stretch; }),
				U.Hs(8, new UIElement[] { U.Sub("Hardware ID", 11.5), U.Mono(hwid, 11.5, Theme.Sub), U.Link("Copy", delegate { U.Copy(hwid); status.Foreground = Theme.Safe; status.Text = "Hardware ID copied (only needed for offline OPTI- keys)."; }) })
			}),
			status,
			restoreRow,
			U.Cols(10, new[] { "Auto", "*", "Auto", "Auto" }, new UIElement[] { get, new Border(), U.Ghost(Pro.HasPro ? "Cancel" : "Continue with Free", delegate { w.Close(); }, null), activateBtn })
		});

        // The heading already explains the ended trial, so the passed-in message is cleared.
        // Getting a key becomes the primary button and Activate becomes secondary.
        if (triedThisTime)
        {
            status.Text = "";
            get.Style = (Style)Application.Current.FindResource("PrimaryButton");
            activateBtn.Style = (Style)Application.Current.FindResource("GhostButton");
        }
		// AcceptsReturn is false, so Enter in the key box runs the same activate action instead of
		// adding a line.
		keyBox.KeyDown += delegate(object s, KeyEventArgs e) { if (e.Key == Key.Return) activate(); };
		var card = new Border
		{
			CornerRadius = new CornerRadius(14),
			Background = new LinearGradientBrush(Theme.C("#FF111216"), Theme.C("#FF0F1013"), 90),
			BorderBrush = Theme.B("#24262C"), BorderThickness = new Thickness(1),
			Padding = new Thickness(28), Margin = new Thickness(24),
			Child = content,
			Effect = new System.Windows.Media.Effects.DropShadowEffect { BlurRadius = 40, ShadowDepth = 0, Opacity = .6, Color = Colors.Black }
		};
		// With WindowStyle None there is no title bar, so the card drags the window; DragMove can
		// throw when the left button is not held, hence the catch.
		card.MouseLeftButtonDown += delegate { try { w.DragMove(); } catch {} };
		w.Content = card;
		w.Loaded += delegate
		{
			keyBox.Focus();
		};
		if (SnapTo != null)
		{
			// The card is not in a shown window, so it is measured and arranged by hand before
			// rendering. The bitmap gets 48 extra pixels in each dimension, matching the card's
			// 24-unit margin.
			card.Measure(new Size(w.Width, double.PositiveInfinity));
			card.Arrange(new Rect(card.DesiredSize));
			card.UpdateLayout();
			var bmp = new RenderTargetBitmap((int)card.ActualWidth + 48, (int)card.ActualHeight + 48, 96, 96, PixelFormats.Pbgra32);
			bmp.Render(card);
			var enc = new PngBitmapEncoder();
			enc.Frames.Add(BitmapFrame.Create(bmp));
			using (var fs = File.Create(SnapTo)) enc.Save(fs);
			return false;
		}
		// ShowDialog blocks until the window closes; ok is true only if a handler set a license
		// before closing it.
		w.ShowDialog();
		return ok;
	}
}
}
