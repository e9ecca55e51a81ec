using System;

using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
	[XamlCompilation(XamlCompilationOptions.Compile)]
	public partial class ModelFilterPage : ContentPage
	{
		public ModelFilterPage()
		{
			// Creates the named controls from the XAML, so sortOrder and the switches stay null
			// until this runs.
			InitializeComponent();
		}

        void ResetButton_Clicked(System.Object sender, EventArgs e)
        {
        }

        void OnReverseSort(System.Object sender, EventArgs e)
        {
        }
    }
}
