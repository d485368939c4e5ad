/*
 * Starts the game host once for every test in the "Host" collection, gives those tests helpers to
 * clear what they spawned, and checks start-up and the host's command verbs. Parallel tests are
 * off for the whole assembly because the game world is static. HostFixture owns the single
 * HostSession, and HostCollection ties it to the collection name that each in-process test class
 * uses, so all of them share the world earlier tests left. HostStartTests reads the start-up log,
 * runs a tamed companion for five seconds, checks how bad input is reported and runs each verb
 * once.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using TameMate.Host;
using Xunit;

// The game world is static (one per process): the host's tests must not run at the same time as other tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TameMate.Tests
{
    // Starts the game and the plug-ins once, as `dotnet run --project example/Host` does.
    public sealed class HostFixture
    {
        /// <summary>
        /// Built once when xUnit first creates the fixture. Live output goes to TextWriter.Null,
        /// and tests read what Run returns instead.
        /// </summary>
        public HostSession Session { get; } = HostSession.Start(output: TextWriter.Null);

        /// <summary>Takes the test's creatures and objects out of the shared world without a death (no drops); an id that is gone already is skipped.</summary>
        public static void Remove(HostSession host, params string[] ids)
        {
            foreach (string id in ids)
            {
                UnityEngine.GameObject go;
                // Find throws for an unknown id. That throw is caught so an id that is already
                // gone is skipped and cleanup goes on.
                try { go = host.Find(id); } catch (Exception) { continue; }
                // Destroying through ZNetScene takes the object out without a kill, so there is no
                // death and there are no drops.
                if (go != null) ZNetScene.instance.Destroy(go);
            }
            // One tick lets the removals take effect before the caller goes on.
            host.Run("tick 1");
        }

        /// <summary>Takes out the companions earlier tests left: they follow the player and join its fights.</summary>
        public static void RemoveCompanions(HostSession host)
        {
            // Iterates over a copy of the character list while destroying tamed ones.
            foreach (Character c in Character.GetAllCharacters().ToArray()) if (c.IsTamed()) ZNetScene.instance.Destroy(c.gameObject);
            host.Run("tick 1");
        }
    }

    /// <summary>
    /// ICollectionFixture makes xUnit build one HostFixture and hand it to every class marked
    /// [Collection("Host")].
    /// </summary>
    [CollectionDefinition("Host")]
    public sealed class HostCollection : ICollectionFixture<HostFixture> { }

    [Collection("Host")]
    public class HostStartTests
    {
        private readonly HostSession host;

        public HostStartTests(HostFixture fixture) { host = fixture.Session; }

        [Fact]
        public void ThePluginsStartWithTheirOwnStartLines()
        {
            string log = host.StartLog;
            // The core's Harmony pass and its start line; no class fails.
            Match m = Regex.Match(log, @"TameMate: (\d+) clases de parches Harmony aplicadas correctamente\.");
            Assert.True(m.Success, log);
            Assert.True(int.Parse(m.Groups[1].Value) > 0);
            Assert.DoesNotContain("Error aplicando parche Harmony en", log);
            Assert.Contains("TameMate 0.7.45 cargado. Companion & Riding Overhaul activo.", log);
            // Jotunn's OnVanillaPrefabsAvailable ran: the items, the ocean content and 002's Feature.Register.
            Assert.Contains("TameMate: 9 objetos, esencias y elixires registrados con éxito.", log);
            Assert.Contains("Cuerno de las Mareas registrado", log);
            Assert.Contains("Cuerno de las Mareas registrados con éxito", log);
            // Patch owners are matched by Harmony id, so at least one method must carry a patch
            // from the second plug-in.
            Assert.True(Harmony.GetAllPatchedMethods().Any(o => Harmony.GetPatchInfo(o).Owners.Contains("solrerex.tamemate.soldavia")), "002's Harmony patches are applied");
            // The Lineages banner and its subsystems' own lines.
            Assert.Contains("TAMEMATE 0.8.5 — GP-04 COMPATIBILITY HOTFIX", log);
            Assert.Contains("0.7.42 taming rules active", log);
            Assert.Contains("[PriorityFixes] D-09.9.8 Initialization State: FullyOperational", log);
            Assert.Contains("All patches verified and active", log);
            // The GP045 integrity pin stays in force; it is the only line that reports something off.
            Assert.Contains("GP045 disabled: InvalidOperationException", log);
            // Any line with an error marker, "Exception", a whole-word "inactive" or "disabled:"
            // counts as bad, except the one expected GP045 line. The failure message lists the bad
            // lines.
            string[] bad = log.Split('\n')
                .Where(l => l.Contains("[Error") || l.Contains("Exception") || Regex.IsMatch(l, @"\binactive\b|disabled:", RegexOptions.IgnoreCase))
                .Where(l => !l.Contains("GP045 disabled: InvalidOperationException"))
                .ToArray();
            Assert.True(bad.Length == 0, string.Join("\n", bad));
        }

        [Fact]
        public void FiveSecondsWithATamedCompanionRunClean()
        {
            host.Run("pos 0 0");
            Assert.Contains("spawned Boar id=HB", host.Run("spawn Boar 1 0 2 as HB"));
            // The regex rejects a count of 0, so at least one creature must be tamed.
            Assert.Matches(@"Tamed [1-9]\d* creature\(s\)", host.Run("console tame"));
            host.Run("look HB");
            // Five seconds of frames run with the companion, and any exception or error printed
            // fails the test.
            string frames = host.Run("tick 5");
            Assert.DoesNotContain("Exception", frames);
            Assert.DoesNotContain("[Error", frames);
            string zdo = host.Run("zdo HB");
            Assert.Contains("tamed = 1", zdo);
            // The owner stored on the ZDO must equal the host player's id.
            Assert.Contains("tm_owner = " + GameStart.PlayerID, zdo);
            Assert.NotNull(Player.m_localPlayer);
        }

        [Fact]
        public void UnknownVerbsAndBadIdsAreReported()
        {
            // Each bad verb or id returns a message instead of throwing; the last step shows the
            // session still takes commands.
            Assert.Contains("unknown verb 'frob'", host.Run("frob"));
            Assert.Contains("no object with id 'Z9'", host.Run("look Z9"));
            Assert.Contains("unknown prefab 'NoSuch'", host.Run("spawn NoSuch"));
            Assert.Contains("unknown item 'NoItem'", host.Run("give NoItem"));
            Assert.Contains("unknown key", host.Run("key NoKey"));
            // The session goes on.
            Assert.Contains("gave Wood x2", host.Run("give Wood 2"));
        }

        [Fact]
        public void EachVerbPrintsWhatTheGameShows()
        {
            host.Run("pos 0 0");
            // Spawn and look outputs are joined, so the hover line may come from either.
            Assert.Contains("hover Greyling(HG)", host.Run("spawn Greyling 1 2 2 as HG") + host.Run("look HG"));
            Assert.Contains("health", host.Run("hit HG 5 from P"));
            Assert.Contains("gave Raspberry x3", host.Run("give Raspberry 3"));
            Assert.Contains("(Raspberry) x", host.Run("inv"));
            Assert.Contains("dropped Raspberry x1", host.Run("drop Raspberry 1"));
            // The chest is spawned and filled in one expression, and inv HC then lists its
            // contents.
            Assert.Contains("put Raspberry x1 into piece_chest_wood(HC): done", host.Run("spawn piece_chest_wood 1 -2 2 as HC") + host.Run("put HC Raspberry 1"));
            Assert.Contains("(Raspberry) x1", host.Run("inv HC"));
            host.Run("key F11");
            Assert.Contains("CÓDICE DE TAMEMATE", host.Run("screen"));
            Assert.Contains("clicked", host.Run("click Cerrar"));
            Assert.DoesNotContain("CÓDICE DE TAMEMATE", host.Run("screen"));
            // The section and key are passed as one string, then the setting is set back to false
            // for later tests.
            Assert.Contains("= True", host.Run("config 4 - Care Recovery instead of death true"));
            host.Run("config 4 - Care Recovery instead of death false");
            Assert.Contains("environment: Rain", host.Run("env Rain"));
            // Replace lets the check pass whether the reset weather is reported as "none" or as
            // "Clear".
            Assert.Contains("environment: none", host.Run("env none").Replace("Clear", "none"));
            Assert.Contains("(night)", host.Run("day 3 night"));
            Assert.Contains("(day)", host.Run("day 4"));
            Assert.Contains("Mountain", host.Run("biome Mountain"));
            Assert.Contains("(Meadows)", host.Run("teleport 20 20"));
            Assert.Contains("map:", host.Run("map"));
            Assert.Contains("max_health", host.Run("zdo HG"));
            Assert.Contains("(dead)", host.Run("kill HG"));
            // use acts on the object most recently looked at, here the entrance HD.
            Assert.Contains("use dungeon_entrance(HD): done", host.Run("spawn dungeon_entrance 1 0 2 as HD") + host.Run("look HD") + host.Run("use"));
            host.Run("pos 0 0");
            Assert.Contains("craft TM_Elixir_Alpha", host.Run("craft TM_Elixir_Alpha"));
            Assert.Contains("Unknown command nosuchcmd", host.Run("console nosuchcmd"));
            Assert.Contains("Player: hola", host.Run("chat hola"));
        }
    }
}
