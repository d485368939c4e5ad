using System;
using TameMate.Host;
using TameMate.Lineages;
using Xunit;

namespace TameMate.Tests
{
    // The companion's saddlebags: eating from them, resources gathered into them, and the
    // rules of their stored form and lock.
    [Collection("Host")]
    public class SaddlebagTests
    {
        private readonly HostSession host;

        public SaddlebagTests(HostFixture fixture) { host = fixture.Session; }

        [Fact]
        public void AHurtCompanionEatsFromItsOwnBag()
        {
            // A Mushroom put in the bag is eaten when the boar is hurt (or hungry), and heals it.
            host.Run("pos 0 0");
            host.Run("spawn Boar 1 0 3 as FB");
            host.Run("console tame");
            host.Run("tick 1");
            host.Run("give Mushroom 1");
            host.Run("put FB Mushroom 1");
            host.Run("hit FB 5");
            Assert.Contains("comió Mushroom de sus alforjas", host.Run("tick 8"));
            Assert.Contains("(empty)", host.Run("inv FB"));
            Assert.Contains("health = 10", host.Run("zdo FB"));
        }

        [Fact]
        public void ACompanionGathersItsResourceIntoTheBagOverTime()
        {
            // Every 300 s a tamed Lox gathers a Cloudberry into its bag.
            host.Run("pos 0 0");
            host.Run("spawn Lox 1 0 8 as GL");
            host.Run("console tame");
            host.Run("tick 1");
            Assert.Contains("Lox (Lox) generated 1x $item_cloudberry into saddlebags (1/20).", host.Run("tick 310"));
            Assert.Contains("TameMate_LastPassiveGen", host.Run("zdo GL"));
        }

        [Fact]
        public void TheBagIsKeptAsTheGamesBase64AndOldByteArraysMoveIntoIt()
        {
            byte[] newer = { 106, 0, 0, 0, 1, 0 }, older = { 106, 0, 0, 0, 2, 0 };
            // The game's string wins over a stale byte array, which is dropped.
            ZDO both = new ZDO();
            both.Set(ZDOVars.s_items, Convert.ToBase64String(newer));
            both.Set(ZDOVars.s_items, older);
            Assert.Equal(newer, CompanionSaddlebagsSync.GetSaddlebagBytes(both, out bool migrated));
            Assert.False(migrated);
            Assert.Null(both.GetByteArray(ZDOVars.s_items));
            // An old byte array alone becomes the string and its backup.
            ZDO old = new ZDO();
            old.Set(CompanionSaddlebagsSync.BackupSaddlebagsKey, older);
            Assert.Equal(older, CompanionSaddlebagsSync.GetSaddlebagBytes(old, out migrated));
            Assert.True(migrated);
            Assert.Equal(Convert.ToBase64String(older), old.GetString(ZDOVars.s_items));
            Assert.Equal(Convert.ToBase64String(older), old.GetString(CompanionSaddlebagsSync.BackupSaddlebagsKey));
            Assert.Null(old.GetByteArray(CompanionSaddlebagsSync.BackupSaddlebagsKey));
            // Lost items come back from the backup string.
            ZDO lost = new ZDO();
            lost.Set(CompanionSaddlebagsSync.BackupSaddlebagsKey, Convert.ToBase64String(newer));
            Assert.Equal(newer, CompanionSaddlebagsSync.GetSaddlebagBytes(lost, out migrated));
            Assert.Equal(Convert.ToBase64String(newer), lost.GetString(ZDOVars.s_items));
        }

        [Fact]
        public void TheServerAscensionTakesFromTheGamesBagAndLocksItOnTheBagClock()
        {
            ZDO zdo = new ZDO();
            zdo.Set(ZDOVars.s_tamed, true);
            Inventory bag = new Inventory("bag", null, 3, 2);
            bag.AddItem(ObjectDB.instance.GetItemPrefab("Mushroom"), 1);
            ZPackage pkg = new ZPackage();
            bag.Save(pkg);
            zdo.Set(ZDOVars.s_items, pkg.GetBase64());
            var result = EvolutionAscensionEngine.ExecuteServerSaddlebagAscensionInternal(zdo, 0L, "Mushroom", 1, 2, 1L);
            Assert.True(result.Success, result.Reason);
            Inventory after = new Inventory("after", null, 3, 2);
            after.Load(new ZPackage(zdo.GetString(ZDOVars.s_items)));
            Assert.Equal(0, after.NrOfItems());
            Assert.Equal(zdo.GetString(ZDOVars.s_items), zdo.GetString(CompanionSaddlebagsSync.BackupSaddlebagsKey));
            // One player at a time: the lock written then keeps another player out, not its holder,
            // until it is 15 s old.
            zdo.Set(CompanionSaddlebagsSync.KeySaddlebagUser, 7L);
            Assert.True(CompanionSaddlebagsSync.IsInUseNetwork(zdo, 8L));
            Assert.False(CompanionSaddlebagsSync.IsInUseNetwork(zdo, 7L));
            zdo.Set(CompanionSaddlebagsSync.KeySaddlebagTime, zdo.GetLong(CompanionSaddlebagsSync.KeySaddlebagTime) - CompanionSaddlebagsSync.MaxSaddlebagLockAgeMs);
            Assert.False(CompanionSaddlebagsSync.IsInUseNetwork(zdo, 8L));
        }
    }
}
