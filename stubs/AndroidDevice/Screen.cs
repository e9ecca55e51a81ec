// Stand-in for the phone's screen: Xamarin.Forms' Android renderers and the user's finger. It shows the page on top
// as text and drives it by commands (used by Program.cs on standard input/output and in-process by the tests).
//
// Output of Show() / Run():
//   == <title> ==                       title of the page on top (the innermost page with a title)
//   tabs: [1] About *[2] Models         tabs of the innermost TabbedPage shown; * marks the selected one
//   toolbar: [t1] Home [t2] Filter      toolbar items, numbered apart from the elements: `tap t1`
//   [N] Kind: text                      each visible element in tree order; list items are numbered too, as
//   [N]   - text | text                 "  - " lines under their list (the texts of the cell's labels)
//   alert: Title | Message | [Yes] [No] an open alert or action sheet ("sheet: ..."), answered by `answer TEXT`
//   !! Exception: message               an exception the app threw while the command ran (kept in Errors)
//   ?? message                          a command that does not apply
// Commands: tap N|tN, type N TEXT, pick N INDEX, toggle N, date N yyyy-MM-dd (or HH:mm for a TimePicker), tab N,
// back, answer TEXT, scan TEXT, nfc TAGID, photo PATH, go N URL, quit.
using System;
using System.Collections.Generic;
using Stopwatch = System.Diagnostics.Stopwatch;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace AndroidDevice
{
	/// <summary>The text screen over a loaded Xamarin.Forms application.</summary>
	public class Screen
	{
		readonly Application app;
		readonly TextWriter output;
		readonly List<object> alerts = new List<object>();
		List<Page> shown = new List<Page>();
		readonly List<object> numbered = new List<object>();
		readonly List<ToolbarItem> tools = new List<ToolbarItem>();

		/// <summary>The activity that loaded the app (target of `nfc`).</summary>
		public Android.App.Activity Activity { get; set; }
		/// <summary>Exceptions the app threw while commands ran.</summary>
		public List<Exception> Errors { get; } = new List<Exception>();
		/// <summary>True after `quit`.</summary>
		public bool Quit { get; private set; }
		/// <summary>The page on top: the innermost page shown (modal first, then navigation, then the tab).</summary>
		public Page Top => Chain().LastOrDefault();

		public Screen(Application app, TextWriter output = null)
		{
			this.app = app;
			this.output = output;
			MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (p, a) => alerts.Add(a));
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (p, a) => alerts.Add(a));
		}

		/// <summary>Lets queued work finish and returns the text of the page on top.</summary>
		public string Show() => OnUiThread(() => { Pump(); return Render(); });

		/// <summary>Runs one command, prints and returns its result and the page shown after it.</summary>
		public string Run(string command)
		{
			string text = OnUiThread(() =>
			{
				string note = null;
				try { note = Execute((command ?? "").Trim()); }
				catch (CommandException e) { note = "?? " + e.Message; }
				catch (Exception e) { note = Error(e); }
				if (Quit) return note ?? "";
				Pump();
				return (note == null ? "" : note + "\n") + Render();
			});
			output?.Write(text);
			output?.Flush();
			return text;
		}

		T OnUiThread<T>(Func<T> f)
		{
			idleThreads = BusyThreads();
			var previous = SynchronizationContext.Current;
			SynchronizationContext.SetSynchronizationContext(UiContext.Instance);
			try { return f(); }
			finally { SynchronizationContext.SetSynchronizationContext(previous); }
		}

		string Error(Exception e)
		{
			while (e is System.Reflection.TargetInvocationException || e is AggregateException && e.InnerException != null)
				e = e.InnerException;
			Errors.Add(e);
			return "!! " + e.GetType().Name + ": " + e.Message;
		}

		string pumpErrors = "";

		/// <summary>Runs the main thread's queue until it stays quiet, waiting while background work is under way.</summary>
		void Pump()
		{
			var total = Stopwatch.StartNew();
			var quiet = Stopwatch.StartNew();
			while (total.ElapsedMilliseconds < 10000)
			{
				bool ran;
				try { ran = MainThread.RunPending() || SyncShown(); }
				catch (Exception e) { pumpErrors += Error(e) + "\n"; ran = true; }
				if (ran)
				{
					quiet.Restart();
					continue;
				}
				int waitMs = UiContext.Instance.Outstanding > 0 && alerts.Count == 0 ? 150 : 40;
				if (BackgroundBusy())
					quiet.Restart();
				if (quiet.ElapsedMilliseconds >= waitMs)
					break;
				Thread.Sleep(2);
			}
		}

		/// <summary>Whether async work of the app is still under way on pool threads beyond those busy before.</summary>
		bool BackgroundBusy() => UiContext.Instance.Outstanding > 0 && (ThreadPool.PendingWorkItemCount > 0 || BusyThreads() > idleThreads);

		int idleThreads;

		static int BusyThreads()
		{
			ThreadPool.GetMaxThreads(out int max, out _);
			ThreadPool.GetAvailableThreads(out int free, out _);
			return max - free;
		}

		/// <summary>The pages shown, outermost first: the top modal (or main page), then current pages down.</summary>
		List<Page> Chain()
		{
			var list = new List<Page>();
			var modals = app.MainPage?.Navigation.ModalStack;
			Page p = modals != null && modals.Count > 0 ? modals[modals.Count - 1] : app.MainPage;
			while (p != null)
			{
				list.Add(p);
				p = (p as IPageContainer<Page>)?.CurrentPage;
			}
			return list;
		}

		/// <summary>Enables the platform on every page in the stacks and sends appearing/disappearing to pages
		/// entering or leaving the screen. Returns whether anything changed.</summary>
		bool SyncShown()
		{
			var pages = new List<Page>();
			void Collect(Page p)
			{
				if (p == null || pages.Contains(p)) return;
				pages.Add(p);
				if (p is NavigationPage n)
					foreach (var c in n.Navigation.NavigationStack) Collect(c);
				if (p is MultiPage<Page> m)
					foreach (var c in m.Children) Collect(c);
			}
			Collect(app.MainPage);
			foreach (var m in app.MainPage?.Navigation.ModalStack ?? new List<Page>()) Collect(m);
			foreach (var p in pages)
				if (!p.IsPlatformEnabled) p.IsPlatformEnabled = true;

			var now = Chain();
			if (now.SequenceEqual(shown)) return false;
			var old = shown;
			shown = now;
			foreach (var p in Enumerable.Reverse(old).Where(p => !now.Contains(p))) p.SendDisappearing();
			foreach (var p in now.Where(p => !old.Contains(p))) p.SendAppearing();
			// The renderer gives each page shown the display's size in device-independent units.
			foreach (var p in now) p.Layout(new Rectangle(0, 0, 1080 / 2.625, 1920 / 2.625));
			return true;
		}

		string Render()
		{
			var chain = Chain();
			var sb = new StringBuilder(pumpErrors);
			pumpErrors = "";
			numbered.Clear();
			tools.Clear();
			string title = chain.Select(p => p.Title).LastOrDefault(t => !string.IsNullOrEmpty(t));
			sb.Append("== ").Append(title).Append(" ==\n");
			var tabbed = chain.OfType<TabbedPage>().LastOrDefault();
			if (tabbed != null)
				sb.Append("tabs:").Append(string.Concat(tabbed.Children.Select((c, i) =>
					" " + (c == tabbed.CurrentPage ? "*" : "") + "[" + (i + 1) + "] " + TabTitle(c)))).Append('\n');
			foreach (var p in chain) tools.AddRange(p.ToolbarItems);
			if (tools.Count > 0)
				sb.Append("toolbar:").Append(string.Concat(tools.Select((t, i) =>
					" [t" + (i + 1) + "] " + (string.IsNullOrEmpty(t.Text) ? Source(t.IconImageSource) : t.Text)))).Append('\n');
			var top = chain.LastOrDefault();
			if (top != null)
				foreach (var child in ((IElementController)top).LogicalChildren) Walk(child, sb);
			foreach (var a in alerts)
			{
				if (a is AlertArguments al)
					sb.Append("alert: ").Append(al.Title).Append(" | ").Append(al.Message).Append(" |")
						.Append(al.Accept == null ? "" : " [" + al.Accept + "]").Append(al.Cancel == null ? "" : " [" + al.Cancel + "]").Append('\n');
				else if (a is ActionSheetArguments s)
					sb.Append("sheet: ").Append(s.Title).Append(" |").Append(string.Concat(Buttons(s).Select(b => " [" + b + "]"))).Append('\n');
			}
			return sb.ToString();
		}

		/// <summary>A tab's title, else its icon (the tabs of this app show icons).</summary>
		static string TabTitle(Page p) => new[] { p, (p as NavigationPage)?.RootPage }.Where(x => x != null)
			.Select(x => !string.IsNullOrEmpty(x.Title) ? x.Title : Source(x.IconImageSource)).FirstOrDefault(t => !string.IsNullOrEmpty(t));

		static IEnumerable<string> Buttons(ActionSheetArguments s) =>
			(s.Buttons ?? new string[0]).Concat(new[] { s.Destruction, s.Cancel }).Where(b => b != null);

		void Walk(Element e, StringBuilder sb)
		{
			if (e is VisualElement ve && !ve.IsVisible) return;
			string line = Describe(e);
			if (line != null)
			{
				numbered.Add(e);
				sb.Append('[').Append(numbered.Count).Append("] ").Append(line).Append('\n');
			}
			if (e is ListView lv)
			{
				var cells = (IReadOnlyList<Cell>)((ITemplatedItemsView<Cell>)lv).TemplatedItems;
				for (int i = 0; i < cells.Count; i++)
				{
					numbered.Add(new ListRow { List = lv, Index = i, Cell = cells[i] });
					sb.Append('[').Append(numbered.Count).Append("]   - ").Append(CellText(cells[i])).Append('\n');
				}
				return;
			}
			if (e is ItemsView items && !(e is CarouselView))
			{
				foreach (var item in items.ItemsSource ?? new object[0])
				{
					var template = items.ItemTemplate is DataTemplateSelector sel ? sel.SelectTemplate(item, items) : items.ItemTemplate;
					var view = template?.CreateContent() as View;
					if (view != null) view.BindingContext = item;
					numbered.Add(new ListRow { Items = items, Item = item });
					sb.Append('[').Append(numbered.Count).Append("]   - ").Append(view == null ? item?.ToString() : Texts(view)).Append('\n');
				}
				return;
			}
			if (line != null && e.GetType().GetProperty("Summary") != null) return;
			foreach (var child in ((IElementController)e).LogicalChildren) Walk(child, sb);
		}

		/// <summary>One row of a ListView or CollectionView, as numbered on the screen.</summary>
		class ListRow
		{
			public ListView List;
			public int Index;
			public Cell Cell;
			public ItemsView Items;
			public object Item;
		}

		static string CellText(Cell c) => c switch
		{
			TextCell t => string.IsNullOrEmpty(t.Detail) ? t.Text : t.Text + " | " + t.Detail,
			SwitchCell s => s.Text + " " + (s.On ? "on" : "off"),
			EntryCell en => en.Label + " " + en.Text,
			ViewCell v => Texts(v.View),
			_ => c?.BindingContext?.ToString(),
		};

		/// <summary>The texts of the visible labels (and buttons) inside a view, joined.</summary>
		static string Texts(Element e)
		{
			var parts = new List<string>();
			void Add(Element x)
			{
				if (x is VisualElement v && !v.IsVisible) return;
				if (x is Label l && LabelText(l) is string s && s.Length > 0) parts.Add(s);
				else if (x is Button b && !string.IsNullOrEmpty(b.Text)) parts.Add("[" + b.Text + "]");
				else if (x is Switch sw) parts.Add(sw.IsToggled ? "on" : "off");
				else if (x is CheckBox cb) parts.Add(cb.IsChecked ? "on" : "off");
				else if (x is Entry en) parts.Add(en.Text ?? "");
				foreach (var c in ((IElementController)x).LogicalChildren) Add(c);
			}
			if (e != null) Add(e);
			return string.Join(" | ", parts);
		}

		/// <summary>The views of type T inside a row's view, in tree order.</summary>
		static List<T> Inside<T>(Element e) where T : Element =>
			e == null ? new List<T>() : (e is T t ? new List<T> { t } : new List<T>())
				.Concat(((IElementController)e).LogicalChildren.SelectMany(Inside<T>)).ToList();

		static string LabelText(Label l) => l.Text ?? l.FormattedText?.ToString();

		static string Source(ImageSource s) => s switch
		{
			FileImageSource f => f.File,
			UriImageSource u => u.Uri?.ToString(),
			null => null,
			_ => s.GetType().Name,
		};

		static bool Tappable(View v) => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any();

		/// <summary>The screen line of an element, or null for plain layout.</summary>
		static string Describe(Element e)
		{
			string line = e switch
			{
				Label l => "Label: " + LabelText(l),
				Button b => "Button: " + (string.IsNullOrEmpty(b.Text) ? "(" + Source(b.ImageSource) + ")" : b.Text),
				ImageButton ib => "ImageButton: " + Source(ib.Source),
				Entry en => "Entry: " + en.Text + (string.IsNullOrEmpty(en.Placeholder) ? "" : " (hint: " + en.Placeholder + ")"),
				Editor ed => "Editor: " + ed.Text + (string.IsNullOrEmpty(ed.Placeholder) ? "" : " (hint: " + ed.Placeholder + ")"),
				SearchBar sb => "SearchBar: " + sb.Text,
				Picker p => "Picker: " + p.Title + " = " + (p.SelectedIndex >= 0 && p.SelectedIndex < p.Items.Count ? p.Items[p.SelectedIndex] : "") +
					" (" + string.Join("|", p.Items.Take(15).Select((s, i) => i + " " + s)) + (p.Items.Count > 15 ? "|..." : "") + ")",
				Switch s => "Switch: " + (s.IsToggled ? "on" : "off"),
				CheckBox c => "CheckBox: " + (c.IsChecked ? "on" : "off"),
				DatePicker d => "DatePicker: " + d.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
				TimePicker t => "TimePicker: " + t.Time.ToString(@"hh\:mm", CultureInfo.InvariantCulture),
				Stepper st => "Stepper: " + st.Value.ToString(CultureInfo.InvariantCulture),
				Slider sl => "Slider: " + sl.Value.ToString(CultureInfo.InvariantCulture),
				ProgressBar pb => "ProgressBar: " + pb.Progress.ToString("0.##", CultureInfo.InvariantCulture),
				Image i => "Image: " + Source(i.Source),
				WebView w => "WebView: " + ((w.Source as UrlWebViewSource)?.Url ?? (w.Source as HtmlWebViewSource)?.Html),
				ListView lv => "ListView: " + ((IReadOnlyList<Cell>)((ITemplatedItemsView<Cell>)lv).TemplatedItems).Count + " items",
				ItemsView iv => iv.GetType().Name + ": " + (iv.ItemsSource?.Cast<object>().Count() ?? 0) + " items",
				_ => e.GetType().GetProperty("Summary")?.GetValue(e) is string summary ? e.GetType().Name + ": " + summary : null,
			};
			if (e is View v && Tappable(v))
				line = (line ?? v.GetType().Name + ":") + " (tap)";
			if (line != null && e is VisualElement ve && !ve.IsEnabled)
				line += " (disabled)";
			return line;
		}

		object Find(string n)
		{
			if (!int.TryParse(n, out int i) || i < 1 || i > numbered.Count)
				throw new CommandException("no element " + n);
			return numbered[i - 1];
		}

		/// <summary>Runs one command; returns a note to print before the page, or null.</summary>
		string Execute(string command)
		{
			if (command.Length == 0) return null;
			if (numbered.Count == 0 && tools.Count == 0) Render();
			var words = command.Split(new[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
			string arg = words.Length > 1 ? words[1] : null;
			string rest = command.Substring(words[0].Length).Trim();
			string third = words.Length > 2 ? words[2] : "";
			switch (words[0])
			{
				case "tap":
					if (arg != null && arg.StartsWith("t"))
					{
						int t = int.Parse(arg.Substring(1));
						if (t < 1 || t > tools.Count) throw new CommandException("no toolbar item " + arg);
						((IMenuItemController)tools[t - 1]).Activate();
						return null;
					}
					return Tap(Find(arg));
				case "type":
					switch (Find(arg))
					{
						case Entry en: en.Text = third; ((IEntryController)en).SendCompleted(); return null;
						case Editor ed: ed.Text = third; return null;
						case ListRow r when r.Cell is ViewCell vc: // a row's entries in order, texts split by '|'
							var texts = third.Split('|');
							var entries = Inside<Entry>(vc.View);
							for (int k = 0; k < texts.Length && k < entries.Count; k++) entries[k].Text = texts[k];
							return null;
						case SearchBar sb: sb.Text = third; ((ISearchBarController)sb).OnSearchButtonPressed(); return null;
						case Stepper st: st.Value = double.Parse(third, CultureInfo.InvariantCulture); return null;
						case Slider sl: sl.Value = double.Parse(third, CultureInfo.InvariantCulture); return null;
					}
					break;
				case "pick":
					if (Find(arg) is Picker p)
					{
						p.SelectedIndex = int.Parse(third);
						return null;
					}
					break;
				case "toggle":
					switch (Find(arg))
					{
						case Switch s: s.IsToggled = !s.IsToggled; return null;
						case CheckBox c: c.IsChecked = !c.IsChecked; return null;
						case ListRow r when r.Cell is ViewCell vc && Inside<CheckBox>(vc.View).FirstOrDefault() is CheckBox rc:
							rc.IsChecked = !rc.IsChecked; return null;
					}
					break;
				case "date":
					var target = Find(arg);
					if (target is TimePicker tp)
					{
						tp.Time = TimeSpan.ParseExact(third, @"hh\:mm", CultureInfo.InvariantCulture);
						return null;
					}
					var date = DateTime.ParseExact(third, "yyyy-MM-dd", CultureInfo.InvariantCulture);
					if (target is DatePicker dp)
					{
						dp.Date = date;
						return null;
					}
					var tapDate = target.GetType().GetMethod("TapDate", new[] { typeof(DateTime) });
					if (tapDate != null)
					{
						tapDate.Invoke(target, new object[] { date });
						return null;
					}
					break;
				case "tab":
					var tabbed = Chain().OfType<TabbedPage>().LastOrDefault() ?? throw new CommandException("no tabs");
					int tab = int.Parse(arg) - 1;
					if (tab < 0 || tab >= tabbed.Children.Count) throw new CommandException("no tab " + arg);
					tabbed.CurrentPage = tabbed.Children[tab];
					return null;
				case "back":
					var chain = Chain();
					if (chain.Count == 0 || chain[0].SendBackButtonPressed()) return null;
					if (app.MainPage.Navigation.ModalStack.Count > 0)
					{
						app.MainPage.Navigation.PopModalAsync();
						return null;
					}
					return "(back not handled: the app would close)";
				case "answer":
					var open = alerts.LastOrDefault() ?? throw new CommandException("no alert open");
					if (open is AlertArguments al && (rest == al.Accept || rest == al.Cancel))
					{
						alerts.Remove(al);
						al.SetResult(rest == al.Accept);
						return null;
					}
					if (open is ActionSheetArguments sh && Buttons(sh).Contains(rest))
					{
						alerts.Remove(sh);
						sh.SetResult(rest);
						return null;
					}
					throw new CommandException("no button " + rest);
				case "scan":
					if (Top is ZXing.Net.Mobile.Forms.ZXingScannerPage scanner)
					{
						scanner.RaiseScanResult(new ZXing.Result(rest, null, null, ZXing.BarcodeFormat.QR_CODE));
						return null;
					}
					throw new CommandException("no scanner shown");
				case "nfc":
					var id = Enumerable.Range(0, rest.Length / 2).Select(i => Convert.ToByte(rest.Substring(i * 2, 2), 16)).ToArray();
					var intent = new Android.Content.Intent(Android.Nfc.NfcAdapter.ActionTagDiscovered);
					intent.PutExtra(Android.Nfc.NfcAdapter.ExtraTag, Android.Nfc.Tag.FromId(id));
					intent.PutExtra(Android.Nfc.NfcAdapter.ExtraId, id);
					(Activity ?? throw new InvalidOperationException("no activity")).PerformNewIntent(intent);
					return null;
				case "photo":
					Xamarin.Essentials.MediaPicker.PhotoPath = rest;
					return null;
				case "go":
					if (Find(arg) is WebView web)
					{
						var source = new UrlWebViewSource { Url = third };
						var navigating = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, third);
						((IWebViewController)web).SendNavigating(navigating);
						if (!navigating.Cancel)
							((IWebViewController)web).SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, third, WebNavigationResult.Success));
						return navigating.Cancel ? "(navigation cancelled)" : null;
					}
					break;
				case "quit":
					Quit = true;
					return null;
				default:
					throw new CommandException("unknown command " + words[0]);
			}
			throw new CommandException(words[0] + " does not apply to element " + arg);
		}

		/// <summary>A finger on element or row: a button clicks, a row is tapped, else the nearest tap gesture fires.</summary>
		string Tap(object target)
		{
			if (target is ListRow row)
			{
				if (row.List != null) row.List.NotifyRowTapped(row.Index, row.Cell);
				else if (row.Items is SelectableItemsView sel) sel.SelectedItem = row.Item;
				return null;
			}
			if (target is VisualElement ve && !ve.IsEnabled) return "(disabled)";
			switch (target)
			{
				case IButtonController b: b.SendClicked(); return null;
				case Switch s: s.IsToggled = !s.IsToggled; return null;
				case CheckBox c: c.IsChecked = !c.IsChecked; return null;
			}
			for (var e = target as Element; e != null; e = e.Parent)
				if (e is View v && Tappable(v))
				{
					foreach (var g in v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList()) g.SendTapped(v);
					return null;
				}
			return "(nothing to tap)";
		}
	}

	/// <summary>A command the screen cannot carry out (printed as "?? message", not an app error).</summary>
	class CommandException : Exception
	{
		public CommandException(string message) : base(message) { }
	}

	/// <summary>The phone's main-thread synchronization context: continuations go to the main-thread queue, and async
	/// void methods under way are counted so the screen waits for them.</summary>
	class UiContext : SynchronizationContext
	{
		/// <summary>The started app's context; each start gets a new one, so work an earlier start left waiting is not counted.</summary>
		public static UiContext Instance = new UiContext();
		int outstanding;
		public int Outstanding => Volatile.Read(ref outstanding);
		public override void Post(SendOrPostCallback d, object state) => MainThread.Post(() => d(state));
		public override void Send(SendOrPostCallback d, object state) => d(state);
		public override void OperationStarted() => Interlocked.Increment(ref outstanding);
		public override void OperationCompleted() => Interlocked.Decrement(ref outstanding);
		public override SynchronizationContext CreateCopy() => this;
	}
}
