using System.Text.RegularExpressions;
using TameMate.Host;
using Xunit;

namespace TameMate.Tests
{
    // Jobs whose missing pieces were written for the build: the saddlebag open route (003) and
    // companion equipment (001).
    [Collection("Host")]
    public class CompanionJobTests
    {
        private readonly HostSession host;

        public CompanionJobTests(HostFixture fixture) { host = fixture.Session; }

        [Fact]
        public void ShiftEOpensTheSaddlebagsThroughTheAuthorizedRoute()
        {
            // With Lineages loaded, only OpenAuthorized opens the bag (it takes the server lock).
            host.Run("pos 0 0");
            host.Run("spawn Boar 1 0 3 as SB");
            host.Run("console tame");
            host.Run("look SB");
            Assert.Contains("[InventoryGui] Alforjas de", host.Run("use alt"));
            Assert.Contains("tm_sb_user = " + GameStart.PlayerID, host.Run("zdo SB"));
            host.Run("key Escape");
            host.Run("tick 1");
            // What is put in stays with the creature, in the game's own encoding, through a reopening.
            host.Run("give Wood 5");
            host.Run("put SB Wood 5");
            host.Run("look SB");
            Assert.Contains("(3x2, 1 item(s))", host.Run("use alt"));
            host.Run("key Escape");
            host.Run("tick 1");
            host.Run("give Stone 3");
            host.Run("put SB Stone 3");
            string zdo = host.Run("zdo SB");
            string items = Regex.Match(zdo, @"^\s*items = (\S+)", RegexOptions.Multiline).Groups[1].Value;
            Assert.Contains("tm_saddlebags = " + items, zdo);
            Assert.DoesNotContain("byte[", zdo);
            Assert.Contains("Stone (Stone) x3", host.Run("inv SB"));
        }

        [Fact]
        public void EquipmentIsRefusedToBeastsAndToLowLevels()
        {
            // A beast cannot wear gear; a humanoid below the item's level is refused; the
            // item stays with the player either way.
            host.Run("pos 0 0");
            host.Run("give AxeStone");
            host.Run("spawn Boar 1 0 3 as EB");
            host.Run("console tame");
            Assert.Contains("no admite equipo", host.Run("look EB"));
            host.Run("give HelmetLeather");
            Assert.Contains("no admite equipo", host.Run("useitem HelmetLeather"));
            Assert.DoesNotContain("tm_eq_helm", host.Run("zdo EB"));
            host.Run("useitem HelmetLeather"); // refused again, the player takes off what the game put on him
            host.Run("spawn Greyling 1 2 2 as EG");
            host.Run("console tame");
            Assert.DoesNotContain("no admite equipo", host.Run("look EG"));
            Assert.Contains("requiere Nivel 2 para equipar AxeStone", host.Run("useitem AxeStone"));
            Assert.DoesNotContain("tm_eq_right", host.Run("zdo EG"));
            Assert.Contains("(AxeStone) x1", host.Run("inv"));
            host.Run("drop AxeStone");
            host.Run("drop HelmetLeather");
        }
    }
}
