/*
 * Code-behind for an XAML-compiled content page that sets its title from
 * Data.Translate("ImportHelp") and then loads its markup.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace RCLiPoLog
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ImportHelpPage : ContentPage
    {
        public ImportHelpPage ()
        {
            Title = Data.Translate("ImportHelp");
            InitializeComponent();
        }
    }
}
