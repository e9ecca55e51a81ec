/*
 * Lists the stored models by name, reloading them each time the page appears, and opens a setup
 * page to edit a tapped model or to add a new one, subject to a free-version limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ModelsPage : ContentPage
	{
		public ModelsPage ()
		{
			InitializeComponent ();
			Title = Data.Translate("Models");

			modelList.ItemTapped += ModelList_ItemTapped;

		}


		async void ModelList_ItemTapped(object sender, ItemTappedEventArgs e)
		{
			// Passes false with the tapped item, where OnAddModel passes true with null; e.Item as
			// Model gives null if the item is not a Model.
			await Navigation.PushAsync(new ModelSetupPage(false, e.Item as Model));

		}
		List<Model> listModels;

		protected override void OnAppearing()
		{
			base.OnAppearing();
			listModels = Data.GetModels();
			var sortedModels = listModels.OrderBy(m => m.Name);
			// Clearing ItemsSource first makes the list rebind to the freshly sorted sequence.
			modelList.ItemsSource = null;
			modelList.ItemsSource = sortedModels;
		}

		/// <summary>
		/// The count comes from listModels as loaded by the last OnAppearing, so it reflects the
		/// models when the page was shown.
		/// </summary>
		private async void OnAddModel(object sender, EventArgs e)
		{
			// don't allow more than 2 models in the free version
			if (!Data.FullVersion && !Data.Unlocked && listModels.Count >= 2)
			{
				await Navigation.PushAsync(new UnlockHelpPage());
			}
			else
			{	
				await Navigation.PushAsync(new ModelSetupPage(true,null));
			}
		}

	}
}
