/*
 * Lists a model's tasks and keeps that list in step with the model. Each time the page appears,
 * every task gets a font size from the large-text option and the bound collection is rebuilt from
 * the model. Tapping or adding a task opens the setup page. When the page disappears, the
 * collection is copied back to the model and the models are saved.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class TaskListPage : ContentPage
	{
		/// <summary>
		/// Rebuilt in OnAppearing, so OnAddTask and OnDisappearing need the page to have appeared
		/// first.
		/// </summary>
		ObservableCollection<ModelTask> tasks;
		Model model;

		public TaskListPage (Model m)
		{
			InitializeComponent ();
			model = m;
			if (Device.RuntimePlatform == Device.iOS) {
				Title = Data.Translate ("TaskList");
			} else {
				Title = model.Name + " " + Data.Translate ("TaskList");
			}
			taskList.ItemTapped += TaskList_ItemTapped;
		}

		async void TaskList_ItemTapped (object sender, ItemTappedEventArgs e)
		{
			if (e.Item != null)
				await Navigation.PushAsync (new TaskSetupPage (model, e.Item as ModelTask, false));
		}

		protected override void OnAppearing ()
		{
			base.OnAppearing ();
			foreach (ModelTask task in model.TaskList) {
				task.fontsize = Data.options.LargeText ? 
           Device.GetNamedSize(NamedSize.Default, typeof(Editor)) : 
           Device.GetNamedSize(NamedSize.Small, typeof(Editor));
			}
			tasks = new ObservableCollection<ModelTask> (model.TaskList);
			taskList.ItemsSource = tasks;
			// Clears the row highlight left by the tap that opened the setup page.
			taskList.SelectedItem = null;
		}

		protected override void OnDisappearing ()
		{
			base.OnDisappearing ();
			// Copies back so that tasks added through OnAddTask are kept in the model's list.
			model.TaskList = tasks.ToList ();
			Data.SaveModels (Data.GetModels ());
		}

		protected async void OnAddTask (object sender, EventArgs e)
		{
			ModelTask task = new ModelTask (string.Empty);
			task.fontsize = Data.options.LargeText ? 
         Device.GetNamedSize (NamedSize.Default, typeof(Editor)) : 
         Device.GetNamedSize (NamedSize.Small, typeof(Editor));
			// The task is added before the setup page opens, so it is stored with the list when
			// this page disappears, even with an empty name.
			tasks.Add (task);
			await Navigation.PushAsync (new TaskSetupPage (model, task, true));
		}
	}
}
