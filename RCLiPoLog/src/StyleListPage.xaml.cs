/*
 * Lets the user add and delete flight styles in a list. On appearing, the page copies the stored
 * styles into an observable working collection bound to the list. The add and delete handlers edit
 * that collection, and leaving the page writes it back to the options and saves them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.CodeDom.Compiler;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
	{
	[XamlCompilation (XamlCompilationOptions.Compile)]
	public partial class StyleListPage : ContentPage
		{
		/// <summary>
		/// Working copy shown by the list; the stored options only change at delete or when the
		/// page disappears.
		/// </summary>
		private ObservableCollection<FlightStyle> styles;

		public StyleListPage ()
			{
			InitializeComponent ();
			Title = Data.Translate ("FlightStyles");
			}

		void StyleList_ItemSelected (object sender, SelectedItemChangedEventArgs e)
			{
			styleDeleteButton.IsEnabled = (e.SelectedItem != null);
			}

		protected override void OnAppearing ()
			{ // Called when page is navigated TO
			base.OnAppearing ();
			styles = new ObservableCollection<FlightStyle> (Data.options.Styles);
			styleList.ItemsSource = styles;
			styleList.SelectedItem = null;
			styleDeleteButton.IsEnabled = false;
			}

		protected override void OnDisappearing ()
			{ // Called when page is navigated AWAY from
			base.OnDisappearing ();
			// Persists adds and deletes made while the page was shown.
			Data.options.Styles = styles.ToList ();
			Data.SaveOptions ();
			}

		public void OnCheckChanged (object sender, CheckedChangedEventArgs e)
			{
			styleDeleteButton.IsEnabled = false;
			// The delete button is enabled if at least one style is checked; an empty list leaves
			// it disabled.
			foreach (var S in styles)
				{
				if (S.Selected)
					styleDeleteButton.IsEnabled = true;
				}
			}

		protected void OnAddStyle (object sender, EventArgs e)
			{
			styles.Add (new FlightStyle ("New style"));
			}

		protected void OnDeleteStyle (object sender, EventArgs e)
			{
			Data.options.Styles = styles.ToList ();
			// Removing from the end keeps lower indices aligned with styles; with indices 1 and 3
			// checked, index 3 goes first, then index 1.
			for (int i = styles.Count - 1; i >= 0; --i)
				{
				if (styles [i].Selected)
					Data.options.Styles.RemoveAt (i);
				}
			this.styles = new ObservableCollection<FlightStyle> (Data.options.Styles);
			styleList.ItemsSource = this.styles;
			styleDeleteButton.IsEnabled = false;
			}
		}
	}
