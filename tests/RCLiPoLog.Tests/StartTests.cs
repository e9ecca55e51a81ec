/*
 * Starts the app clean, checks the main screen's tab line and free-edition mark, then taps each
 * button of the fourth tab, expecting a new page that back closes.
 */
using System.Linq;
using Xunit;

namespace RCLiPoLog.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartShowsTheFourTabsAndEverySetupButtonOpensItsPage()
        {
            var screen = TestPhone.Start();
            var main = screen.Show();
            Assert.Contains("tabs: *[1] Info [2] Plane [3] Storage [4] Cog", main);
            Assert.Contains("(Free edition)", main);
            var setup = screen.Run("tab 4");
            var buttons = setup.Split('\n').Count(l => l.Contains("] Button: "));
            Assert.Equal(9, buttons);
            // Taps by element number, so the buttons must be elements 1 through the counted nine.
            for (int i = 1; i <= buttons; i++)
            {
                screen.Run("tap " + i);
                Assert.NotEqual("SetupTabPage", screen.Top.GetType().Name);
                screen.Run("back");
                Assert.Equal("SetupTabPage", screen.Top.GetType().Name);
            }
            Assert.Empty(screen.Errors);
        }
    }
}
