/*
 * Shows a tabbed view of the given batteries' charge log and IR chart, with a toolbar button that
 * pops back to the navigation root.
 */
namespace RCLiPoLog
{
    using System.Collections.Generic;
    using Xamarin.Forms;
    using Xamarin.Forms.Xaml;

    public partial class ChargeLogTabPage : TabbedPage
    {
        public ChargeLogTabPage(List<Battery> bats)
        {
            this.InitializeComponent();

            // The title is set here only when exactly one battery is passed.
            if (bats.Count == 1)
            {
                this.Title = bats[0].Name;
            }

            this.Children.Add(new ChargeLogPage(bats));
            this.Children.Add(new IRChartPage(bats));
            this.ToolbarItems.Add(new ToolbarItem("Home", "Home.png", async () => { await this.Navigation.PopToRootAsync(); }));
        }
    }
}
