/*
 * Drives the hunting resource's radial menu through a test host by typing console commands, key
 * presses, NUI callbacks and events, then checking the NUI messages the host prints and its NUI
 * focus flag. Each test starts its own host and disposes it at the end, so no menu state carries
 * over between tests. Most tests open the menu first and then act on it: clicking items, going
 * back, closing, or toggling focus. Menu items reach the page as a JSON string nested inside each
 * message, which is why item fields appear with escaped quotes in the assertions.
 */
using System.Linq;
using FXServer;
using Xunit;

namespace TelleRen.Tests
{
    /// <summary>The radial menu (QuabeDex) inside TelleRen-Hunting, driven as the NUI page and a player would.</summary>
    public class RadialMenuTests
    {
        /// <summary>
        /// Creates a host and advances it 2000 ms, so startup work such as the SetKey message
        /// checked in the first test has already run before any input arrives.
        /// </summary>
        static Host Started()
        {
            var host = Hosts.Behind();
            host.Run(2000);
            return host;
        }


        [Fact]
        public void OpensFromItsCommandKeyAndEventsWithMenuJsonItems()
        {
            using var host = Started();
            // At startup the page is told the bound key F1 with no items; the loop below checks
            // that pressing that key opens the menu.
            Assert.True(host.Printed("{\"action\":\"SetKey\",\"items\":null,\"menuname\":\"F1\""));
            host.Input("/TelleRen-Hunting:OpenMenu");
            var render = host.Last("\"action\":\"RenderMenu\"");
            Assert.Contains("Start hunting", render);
            // The "more" item is the submenu that later tests click into.
            Assert.Contains("\\\"id\\\":\\\"more\\\"", render);
            Assert.Contains("\"menuname\":\"Hunting\"", render);
            // The root menu is shown with no back button.
            Assert.Contains("\"visible\":true,\"back\":false", render);
            Assert.True(host.Engine.NuiFocus);
            // Each of these four other openers must render the menu again. Clearing the output
            // first makes sure the assertion sees this input's render and not an earlier one. The
            // opener string is passed as the failure message, so a failing assertion names the
            // opener that failed.
            foreach (var open in new[] { "/hunting", "key F1", "event TelleRen-Hunting:OpenMenuEvent []", "event TelleRen-Hunting:OpenMenuCommand []" })
            {
                host.Output.Clear();
                host.Input(open);
                Assert.True(host.Printed("\"action\":\"RenderMenu\""), open);
            }
        }

        [Fact]
        public void ClickingACommandItemRunsItClosesAndHoldsTheMenuForASecond()
        {
            using var host = Started();
            host.Input("/TelleRen-Hunting:OpenMenu");
            host.Input("nui TelleRen-Hunting ItemClick {\"itemId\":\"map\"}");
            Assert.True(host.Printed("{\"action\":\"ShowMap\""));
            // A command item closes the menu: a Visible message with visible false and an empty
            // items string follows the map action.
            Assert.True(host.Printed("{\"action\":\"Visible\",\"items\":\"\",\"menuname\":\"Hunting\",\"subname\":null,\"visible\":false"));
            host.Output.Clear();
            host.Input("/TelleRen-Hunting:OpenMenu");
            // Reopening right after the click renders nothing. After 1000 more ms the same command
            // renders again, so the menu is held shut for about a second.
            Assert.False(host.Printed("RenderMenu"));
            host.Run(1000);
            host.Input("/TelleRen-Hunting:OpenMenu");
            Assert.True(host.Printed("RenderMenu"));
        }

        [Fact]
        public void ClientAndServerEventItemsAreTriggered()
        {
            using var host = Started();
            // Replaces the root items with two entries: c fires a client event that reopens the
            // menu, and s fires a server event with close set.
            host.Input("event TelleRen-Hunting:LoadMenu [\"[{\\\"id\\\":\\\"c\\\",\\\"actionType\\\":\\\"client\\\",\\\"action\\\":\\\"TelleRen-Hunting:OpenMenuEvent\\\"},{\\\"id\\\":\\\"s\\\",\\\"actionType\\\":\\\"server\\\",\\\"action\\\":\\\"TelleRen-Hunting:GetPaid\\\",\\\"close\\\":true}]\"]");
            host.Input("nui TelleRen-Hunting ItemClick {\"itemId\":\"c\"}");
            // Clicking c raises OpenMenuEvent, which renders the loaded items again.
            Assert.Contains("\\\"id\\\":\\\"c\\\"", host.Last("RenderMenu"));
            host.Input("nui TelleRen-Hunting ItemClick {\"itemId\":\"s\"}");
            // The server event needs a short run to reach the framework. The payout line shows
            // that it ran, and the close flag has released focus.
            host.Run(50);
            Assert.True(host.Printed("[framework] player 0 paid 0.00"));
            Assert.False(host.Engine.NuiFocus);
        }

        [Fact]
        public void ASubmenuOpensWithBackAndBackReturnsToTheRoot()
        {
            using var host = Started();
            host.Input("/TelleRen-Hunting:OpenMenu");
            host.Input("nui TelleRen-Hunting ItemClick {\"itemId\":\"more\"}");
            var sub = host.Last("RenderMenu");
            // The submenu header carries the parent's description as subname and turns the back
            // button on.
            Assert.Contains("\"subname\":\"More\",\"visible\":true,\"back\":true", sub);
            Assert.Contains("My kills", sub);
            Assert.DoesNotContain("Start hunting", sub);
            // Back restores the root list and hides the back button again.
            host.Input("nui TelleRen-Hunting Back {}");
            var root = host.Last("RenderMenu");
            Assert.Contains("Start hunting", root);
            Assert.Contains("\"back\":false", root);
        }

        [Fact]
        public void ClosingHidesTheMenuAndReleasesFocus()
        {
            using var host = Started();
            host.Input("/TelleRen-Hunting:OpenMenu");
            // The page's close callback hides the menu, replies "ok" to the page and drops focus.
            host.Input("nui TelleRen-Hunting MenuClosed {}");
            Assert.Contains("\"visible\":false", host.Last("\"action\":\"Visible\""));
            Assert.True(host.Printed("[nui reply TelleRen-Hunting/MenuClosed] \"ok\""));
            Assert.False(host.Engine.NuiFocus);
        }

        [Fact]
        public void MenusLoadedByEventAndCustomSubmenusRender()
        {
            using var host = Started();
            // LoadMenu replaces the default root, so the hunting items are gone from the next
            // render.
            host.Input("event TelleRen-Hunting:LoadMenu [\"[{\\\"id\\\":\\\"x\\\",\\\"description\\\":\\\"Only\\\"}]\"]");
            host.Input("event TelleRen-Hunting:OpenMenuCommand []");
            var render = host.Last("RenderMenu");
            Assert.Contains("Only", render);
            Assert.DoesNotContain("Start hunting", render);
            // Opens a custom submenu under the parent id x. It renders only after the host has run
            // for a while, and it takes its subname from the parent's description, "Only".
            host.Input("event TelleRen-Hunting:OpenCustomMenuEvent [\"[{\\\"id\\\":\\\"c1\\\",\\\"description\\\":\\\"Custom\\\"}]\", \"x\"]");
            host.Run(200);
            Assert.Contains("\"subname\":\"Only\"", host.Last("RenderMenu"));
            Assert.Contains("Custom", host.Last("RenderMenu"));
            // A parent id that matches no item logs a warning instead of rendering anything.
            host.Input("event TelleRen-Hunting:OpenCustomMenuEvent [\"[]\", \"nobody\"]");
            host.Run(50);
            Assert.True(host.Printed("Dynamic Custom menu needs a parent?"));
        }

        [Fact]
        public void FocusTogglesFromThePageAndTheAltKey()
        {
            using var host = Started();
            host.Input("/TelleRen-Hunting:OpenMenu");
            // ToggleFocus sends visible false and drops focus. ToggleShowFocus then sends visible
            // true and restores focus.
            host.Input("nui TelleRen-Hunting ToggleFocus {}");
            Assert.Contains("\"visible\":false", host.Last("togglefocus"));
            Assert.False(host.Engine.NuiFocus);
            host.Input("nui TelleRen-Hunting ToggleShowFocus {}");
            Assert.Contains("\"visible\":true", host.Last("toggleshowfocus"));
            Assert.True(host.Engine.NuiFocus);
            // The key press takes effect only on the next frame, so Frame must run before the
            // result is checked.
            host.Input("press 19");
            host.Frame();
            Assert.Contains("\"visible\":false", host.Last("togglefocus"));
            Assert.False(host.Engine.NuiFocus);
            host.Input("nui TelleRen-Hunting ItemClick {\"itemId\":\"more\"}");
            host.Output.Clear();
            host.Input("press 19");
            host.Frame();
            // With the submenu open, a single press still sends exactly one togglefocus, and focus
            // stays off.
            Assert.Equal(1, host.Count("\"action\":\"togglefocus\""));
            Assert.False(host.Engine.NuiFocus);
        }

        [Fact]
        public void AnotherMenuOpenTakesTheAltKeyAndItsCloseHidesIt()
        {
            using var host = Started();
            host.Input("event TelleRen-Hunting:OtherMenuOpen []");
            // Even when OtherMenuOpen arrives twice, one press yields only one toggleshowfocus,
            // and it carries visible false.
            host.Input("event TelleRen-Hunting:OtherMenuOpen []");
            host.Input("press 19");
            host.Frame();
            Assert.Equal(1, host.Count("toggleshowfocus"));
            Assert.Contains("\"visible\":false", host.Last("toggleshowfocus"));
            // Closing the other menu hides it through ShowVisible and drops focus. After that, the
            // same key sends nothing that mentions focus.
            host.Input("nui TelleRen-Hunting MenuOtherClosed {}");
            Assert.Contains("\"visible\":false", host.Last("\"action\":\"ShowVisible\""));
            Assert.False(host.Engine.NuiFocus);
            host.Output.Clear();
            host.Input("press 19");
            host.Frame();
            Assert.False(host.Printed("focus"));
        }

        [Fact]
        public void UnknownItemsAndClicksWithoutAnIdAreRefused()
        {
            using var host = Started();
            host.Input("nui TelleRen-Hunting ItemClick {\"itemId\":\"nope\"}");
            // An unknown id is logged by name. A click with no itemId instead gets an error object
            // back as the NUI reply.
            Assert.True(host.Printed("[TelleRen-Hunting] Could not find nope"));
            host.Input("nui TelleRen-Hunting ItemClick {}");
            Assert.True(host.Printed("[nui reply TelleRen-Hunting/ItemClick] {\"message\":\"Item ID not specified!\"}"));
        }
    }
}
