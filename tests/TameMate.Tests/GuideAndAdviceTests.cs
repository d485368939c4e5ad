/*
 * Drives the one shared in-process host through scripted verbs and reads back what the game would
 * show: the tamed companion's hover panel, the floating damage numbers, the codex screen and the
 * advice queue. Each test in the first class spawns its creatures at its own map spot, then
 * removes them and moves the player back to the origin, because later tests play in the same
 * world. The second class does not join the "Host" collection. Each of its tests starts a separate
 * host process with a config folder of its own, so the start-up tips and the welcome are seen
 * fresh and the language can be set before start.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using TameMate.Host;
using TameMate.Lineages;
using TameMate.SoldaVia;
using Xunit;

namespace TameMate.Tests
{
    // Guides, hover and advice: the companion panel, the damage numbers, the
    // guidebook, Hugin's tips. Each in-process test plays in its own spot of the map.
    [Collection("Host")]
    public class GuideAndAdviceTests
    {
        private readonly HostSession host;

        /// <summary>
        /// xUnit passes in the collection's single HostFixture, so every class in the "Host"
        /// collection drives the same session and sees the state earlier tests left.
        /// </summary>
        public GuideAndAdviceTests(HostFixture fixture) { host = fixture.Session; }


        [Fact]
        public void TheCompanionPanelShowsItsLinesAndIsBlankWhileTheWheelIsOpen()
        {
            // TAME · SEL · the compact panel; the order is named as `tm status` names it.
            host.Run("pos 160 160");
            host.Run("spawn Boar 1 0 2 as HP");
            // Taming HP is what makes the hover switch to the companion panel checked below.
            host.Run("console tame");
            host.Run("look HP");
            host.Run("tick 1");
            // The panel is read from a second look after a frame has passed, not from the first
            // look.
            string panel = host.Run("look HP");
            // The fragments include the rich-text colour tags and, after the name, the newline, so
            // they match the raw markup rather than the rendered text.
            foreach (string line in new[] { "[Feral]</color> Boar\n", "Nv. RPG 1   •   0 / 200 EXP  (0%)", "❤</color> 10 / 10",
                "Defensivo  |  Orden: Seguir", "[<color=yellow><b>E</b></color>] Acariciar  |  [<color=yellow><b>Shift+E</b></color>] Renombrar" })
                Assert.Contains(line, panel);
            // The panel's "Orden: Seguir" and the status command's "orden=Follow" must name the
            // same order.
            Assert.Contains("orden=Follow", host.Run("console tm status"));
            // U toggles the wheel. The first press opens it and blanks the panel, and the second
            // closes it again, so the shared session is left with the wheel shut.
            host.Run("key U");
            Assert.DoesNotContain("Nv. RPG", host.Run("look HP"));
            host.Run("key U");
            Assert.Contains("Nv. RPG", host.Run("look HP"));
            // The creature is removed without a death, so no drops stay in the shared world. Going
            // back to the origin gives the next test the same start.
            HostFixture.Remove(host, "HP");
            host.Run("pos 0 0");
        }

        [Fact]
        public void DamageNumbersAreDoubledBoldAndColouredByWhoHit()
        {
            // A wild Greyling hits the companion (red), the companion hits it (green), the
            // player (white); the staggered Greyling then takes a critical (gold).
            host.Run("pos 160 100");
            host.Run("spawn Boar 1 0 2 as DB");
            host.Run("console tame");
            host.Run("spawn Greyling 1 0 4 as DG");
            // Each hit names its attacker after "from", and P is the player. The hit with no
            // "from" lands on the Greyling after it has been hit three times, and it is the one
            // expected in gold.
            host.Run("hit DB 2 from DG");
            host.Run("hit DG 3 from DB");
            host.Run("hit DG 5 from P");
            host.Run("hit DG 1");
            // All four numbers appear on the same tick, so one output is searched for each colour.
            string shown = host.Run("tick");
            Assert.Contains("[DamageText] 2 size 72 bold #FF3333", shown);
            Assert.Contains("[DamageText] 3 size 72 bold #44FF44", shown);
            // The player's number is matched by pattern only, so its value is not checked, only
            // its size, weight and white colour.
            Assert.Matches(@"\[DamageText\] \d+ size 72 bold #FFFFFF", shown);
            Assert.Contains("[DamageText] 1 size 72 bold #FFD700", shown);
            HostFixture.Remove(host, "DB", "DG");
            host.Run("pos 0 0");
        }

        [Fact]
        public void F11AndTheTomeOpenTheGuidebookAndF11AndEscapeCloseIt()
        {
            // The codex, a chapter by its index button and by the arrow; F11 closes it again.
            const string title = "📜 CÓDICE DE TAMEMATE v0.8.4 · GUÍA Y CONFIGURACIÓN";
            // F11 toggles the codex. Its title line is the marker for open or closed in every
            // check below.
            host.Run("key F11");
            string screen = host.Run("screen");
            Assert.Contains(title, screen);
            Assert.Contains("[🔴 Supreme]", screen);
            // The chapter is opened by clicking its index button label; the right arrow then steps
            // to the next chapter.
            host.Run("click 2. Duelos");
            Assert.Contains("2. 🐺 DOMESTICACIÓN UNIVERSAL Y DUELOS DE COMBATE", host.Run("screen"));
            host.Run("key RightArrow");
            Assert.Contains("3. 🎺 RUEDA DE SILBIDOS Y COMANDOS TÁCTICOS", host.Run("screen"));
            host.Run("key F11");
            Assert.DoesNotContain(title, host.Run("screen"));
            host.Run("give TM_TomeOfBeasts");
            host.Run("useitem TM_TomeOfBeasts");
            Assert.Contains(title, host.Run("screen"));
            host.Run("key Escape");
            Assert.DoesNotContain(title, host.Run("screen"));
            // m_knownTexts is private on Player, so Harmony's Traverse reads it. Both the Spanish
            // and the English guidebook texts must be known.
            var known = Traverse.Create(host.Player).Field("m_knownTexts").GetValue<Dictionary<string, string>>();
            Assert.Contains("TameMate (Español)", known.Keys);
            Assert.Contains("TameMate (English)", known.Keys);
            Inventory inv = host.Player.GetInventory();
            // The tome given above is removed again so the shared inventory does not keep it.
            inv.RemoveItem(inv.GetAllItems().First(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "TM_TomeOfBeasts"));
        }

        [Fact]
        public void TheCompanionPanelReadsBuffsRecoveryAndSeasonAsTheyAreWritten()
        {
            // Buff expiries and the recovery deadline are network-time milliseconds; Winter is 4; the
            // orders are named as CompanionOrder numbers them.
            host.Run("pos 160 40");
            host.Run("spawn Boar 1 0 2 as HV");
            host.Run("console tame");
            Character c = host.Find("HV").GetComponent<Character>();
            ZDO zdo = c.GetComponent<ZNetView>().GetZDO();
            try
            {
                // Season is switched through a global key. The three ticks let the season reading
                // catch up before the hover is built.
                host.Run("console setkey Season_Spring");
                host.Run("tick 3");
                // Network time in seconds is turned into milliseconds, the unit of the buff and
                // recovery values. For example, 1234.5 s becomes 1234500 ms, so the fury ends a
                // minute later and the veil ended 1 ms ago.
                long now = (long)(ZNet.instance.GetTimeSeconds() * 1000.0);
                zdo.Set("tm_buff_necro_fury", now + 60000L);
                zdo.Set("tm_buff_spectral_veil", now - 1L);
                zdo.Set("tm_recover_until", now + 5000L);
                // The formatter is called directly with an empty third argument, so no look is
                // needed and the ZDO values just written are read.
                string spring = CataclysmicHudFormatter.FormatCompactNordicHover(c.GetComponent<Tameable>(), c, "");
                Assert.Contains("Furia Necrótica activa", spring);
                Assert.DoesNotContain("Velo Espectral", spring);
                // 5000 ms ahead shows as 5 s.
                Assert.Contains("Recuperándose: 5 s", spring);
                Assert.DoesNotContain("Invierno", spring);
                host.Run("console removekey Season_Spring");
                host.Run("console setkey Season_Winter");
                host.Run("tick 3");
                Assert.Contains("Invierno (Vetrbarn)", CataclysmicHudFormatter.FormatCompactNordicHover(c.GetComponent<Tameable>(), c, ""));
            }
            finally
            {
                // Both season keys are cleared whatever failed, so no season carries into later
                // tests.
                host.Run("console removekey Season_Spring");
                host.Run("console removekey Season_Winter");
                host.Run("tick 3");
            }
            // CompanionOrder is looked up by name and parsed, so the numbers passed to
            // FormatOrderName come from the enum itself.
            Type order = typeof(Plugin).Assembly.GetType("TameMate.CompanionOrder");
            Assert.Equal("Quédate", CataclysmicHudFormatter.FormatOrderName((int)Enum.Parse(order, "Stay")));
            Assert.Equal("Seguir", CataclysmicHudFormatter.FormatOrderName((int)Enum.Parse(order, "Follow")));
            HostFixture.Remove(host, "HV");
            host.Run("pos 0 0");
        }

        [Fact]
        public void EveryAdviceIntroIsStrippedAndASeenTipIsNotQueuedAgain()
        {
            foreach (string name in new[] { "Nora", "Marta", "Brisa" })
            {
                // For each of the three names, the Spanish and English intros are stripped
                // together with the blank line after them, leaving only the body.
                Assert.Equal("Texto.", AdvicePresentation0737.Clean("Por si eres como la " + name + " toda olvidadisa aqui estoy yo para ensarte!\n\nTexto."));
                Assert.Equal("Text.", AdvicePresentation0737.Clean("In case you're as forgetful as " + name + ", I'm here to teach you!\n\nText."));
            }
            // Text with no intro passes through unchanged, and null gives an empty string.
            Assert.Equal("Otro texto.", AdvicePresentation0737.Clean("Otro texto."));
            Assert.Equal("", AdvicePresentation0737.Clean(null));
            // Once per character: a tip the player has read is not queued again.
            host.Player.SetSeenTutorial(AdvicePolicy.Key("tamemate_guide_tests_seen"));
            AdviceFeature.Queue("tamemate_guide_tests_seen", "TameMate", "Texto.", "tamemate_guide");
            // The pending queue is private on the static instance, so it is reached through
            // Traverse and each entry's Key field is compared.
            var pending = Traverse.Create(typeof(AdviceFeature)).Field("instance").Field("pending").GetValue<IEnumerable>();
            Assert.DoesNotContain(pending.Cast<object>(), a => Traverse.Create(a).Field("Key").GetValue<string>() == AdvicePolicy.Key("tamemate_guide_tests_seen"));
        }
    }

    // A host of its own, so Hugin's queue holds only the start-up tips and the ones played here.
    public class WelcomeAndRavenJobTests
    {
        [Fact]
        public void TheWelcomeAndHuginsTipsComeOnceEachInQueueOrder()
        {
            // The script is played by a separate host process. After the start-up ticks come seven
            // rounds of looking at the raven, using it and waiting seven seconds so each tip can
            // finish.
            var script = new StringBuilder("tick 1\ntick 5\n");
            for (int i = 0; i < 7; i++) script.Append("look Raven\nuse\ntick 7\n");
            // A wild Greyling hurts the new companion: after the first-tame tip comes the survival tip.
            script.Append("spawn Boar 1 0 2 as B\nconsole tame\nspawn Greyling 1 0 5 as G\nhit B 1 from G\ntick 7\n");
            // Three more rounds read out what the tame and the wild hit queued.
            for (int i = 0; i < 3; i++) script.Append("look Raven\nuse\ntick 7\n");
            // Each run gets a new config folder, and the whole output of the process is returned
            // as one string.
            string o = HostProcess.Play(script.Append("quit\n").ToString(), HostProcess.NewFolder("config"));
            Assert.Contains("[Center] <color=#FFD700>⚔ ¡Bienvenido a TameMate 0.8.5!</color>", o);
            Assert.Contains("[host] hover Raven(Raven): <color=#FFD700>Hugin · Guía TameMate</color>", o);
            Assert.Contains("[Raven 45s] TameMate: Los animales Feral iniciales siguen siendo accesibles.", o);
            // The greeting appears exactly once over all ten uses of the raven.
            Assert.Single(Regex.Matches(o, "¡Saludos, noble guerrero!"));
            Assert.Contains("[Raven 45s] Tus compañeros pueden defenderse: Las domas ordinarias frágiles", o);
            Assert.DoesNotContain("olvidadisa", o);
        }

        [Fact]
        public void TheEnglishWelcomeNamesTheF10AndF7Codices()
        {
            string config = HostProcess.NewFolder("config");
            // The config is written before the host starts, so English is in force from the first
            // frame.
            File.WriteAllText(Path.Combine(config, "solrerex.tamemate.cfg"), "[0 - Language]\nLanguage = English\n");
            string o = HostProcess.Play("tick 1\ntick 5\nquit\n", config);
            // The colour tags and the line break are matched exactly as written.
            Assert.Contains("Welcome to TameMate 0.8.5!</color>\n<size=15>Press <color=#55FF88>[F11]</color> for Difficulty, <color=#55FF88>[F10]</color> for RPG Archetypes or <color=#55FF88>[F7]</color> for Masteries.", o);
        }
    }
}
