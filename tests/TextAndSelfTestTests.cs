/*
 * Two tests run through the shared plugin collection, and both drive the game by scripted commands
 * and read back the lines it prints. The first switches the game to German and plays three fresh
 * scenarios, adding all of their output to one string. That string must then hold each expected
 * German message, hover text and tooltip, and none of the plugin's English words or raw tokens.
 * The second checks when the self test may start: never without its environment variable, and not
 * without -savedir. It then runs the example as a child process and reads the last line of its
 * report. Both restore what they change in finally blocks, since the collection shares one game.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using WolfRiding.Dev;
using WolfRiding.Example;
using WolfRiding.Gameplay;
using Xunit;

namespace WolfRiding.Tests
{
    /// <summary>The plugin's texts in the game's language, and the self test's start.</summary>
    [Collection("plugin")]
    public class TextAndSelfTestTests
    {
        [Fact]
        public void GermanTextsReachThePlayer()
        {
            // BiteStamina is set to 100 in the third scenario, so the old value is kept here and
            // put back in finally; otherwise later tests in the collection would inherit it.
            var bite = Cfg.BiteStamina.Value;
            // Output from every scenario is added to one string, so each expected text may come
            // from any scenario.
            var text = "";
            try
            {
                Play.Fresh();
                text += Play.Commands("language German", "spawn Boar", "tame", "give WolfRiding_Saddle", "use WolfRiding_Saddle");
                // Play.Fresh resets the world between scenarios, but the German asserts below
                // cover output from all three, so they rely on the language set once staying in
                // force.
                Play.Fresh();
                // Using the harness before taming should give the tame-only refusal, and using it
                // again after taming the "already wears" refusal. The hovers and interactions then
                // collect the hover texts and the messages about open and non-empty saddlebags.
                text += Play.Commands("spawn Wolf", "give WolfRiding_LightWarHarness 3", "use WolfRiding_LightWarHarness", "tame",
                    "use WolfRiding_LightWarHarness", "give WolfRiding_Saddle", "use WolfRiding_Saddle", "hover",
                    "aim 0 1.0 0", "hover", "aim 0 0.6 -0.4", "hover", "interact", "interact alt",
                    "give Wood", "store Wood 1", "close", "interact alt");
                Play.Fresh();
                // With a bite costing 100 stamina, the second attack is expected to run out of
                // breath.
                text += Play.Commands("set BiteStamina 100", "spawn Wolf", "tame", "give WolfRiding_Saddle", "use WolfRiding_Saddle",
                    "aim 0 1.0 0", "interact", "control attack", "wait 2", "control attack");
                // Another player's Shift+E while it is ridden.
                text += Play.Lines(() => Host.Target.GetComponent<WolfGear>().RequestUnequip(Player.m_localPlayer));
                // The tooltip commands take an item name and a quality, so each piece's tooltip is
                // printed at the quality it was made with.
                text += Play.Commands("interact", "aim 0 1.0 0", "interact alt",
                    "tooltip WolfRiding_Saddle 1", "tooltip WolfRiding_LightBarding 1", "tooltip WolfRiding_HeavyBarding 4",
                    "tooltip WolfRiding_Saddlebags 1", "tooltip WolfRiding_LightWarHarness 3", "tooltip WolfRiding_HeavyWarHarness 3");

                // Tooltips put the name and the description on separate lines, so the expected
                // strings use \n, and carriage returns are removed from the output before
                // matching.
                foreach (var de in new[]
                {
                    // messages
                    "Wolfssattel: passt nur einem Wolf.", "Nur ein zahmer Wolf lässt sich etwas anlegen.",
                    "Wolf trägt jetzt: Leichtes Kriegsgeschirr (Stufe 3).", "Wolf trägt schon: Leichtes Kriegsgeschirr (Stufe 3). Nimm es zuerst ab.",
                    "Jemand hat die Satteltaschen offen.", "Leere zuerst die Satteltaschen.", "Wolf ist außer Atem.", "Jemand reitet diesen Wolf.", "Du nimmst Wolfssattel ab.",
                    "Biss [Mouse 1]  Ansprung [Mouse 3]  Satz [Space]  Absteigen [E]",
                    // hover texts
                    "Trägt: Leichtes Kriegsgeschirr (Stufe 3)", "Wolf – Leichtes Kriegsgeschirr (Stufe 3) | [<color=yellow><b>E</b></color>] Reiten",
                    "Leichtes Kriegsgeschirr abnehmen", "Satteltaschen (0/12) | [<color=yellow><b>E</b></color>] Satteltaschen öffnen",
                    // tooltips: every piece's name and what it does
                    "Leichter Wolfsharnisch\nEin gepolsterter Rock", "Schwerer Wolfsharnisch\nÜberlappende Platten", "Wolfs-Satteltaschen\nZwei Satteltaschen",
                    "Leichtes Kriegsgeschirr\nSattel, leichter", "Schweres Kriegsgeschirr\nSattel, schwerer", "Wolfssattel\nEin Reitsattel",
                    "Macht den Wolf reitbar", "Ausdauer des Reittiers:", "Rüstung des Wolfs:", "Leben des Wolfs:", "Tempo des Wolfs:",
                    "Widerstandsfähig gegen Feuer", "Satteltaschen: <color=orange>12</color> Plätze", "Gebunden aus Sattel, Leichter Wolfsharnisch",
                    "Auf einen zahmen Wolf anwenden", "Nächste Stufe an: Kunsthandwerkstisch",
                })
                    Assert.Contains(de, text.Replace("\r", ""));
                // No English text of the plugin and no token of it is left over.
                foreach (var en in new[] { "$wt_", "Wears", "quality ", "Take off", "Wolf Saddle", "saddlebags", "Ride", "out of breath" })
                    Assert.DoesNotContain(en, text);

                // A token without a text stays a token.
                Assert.Equal("$wt_nothing", Lang.T("wt_nothing"));
            }
            finally
            {
                Cfg.BiteStamina.Value = bite;
                Play.Commands("language English");
            }
        }

        [Fact]
        public void SelfTestStartsOnlyWithItsFolderAndASaveFolder()
        {
            // The folder name includes the process id, so runs in separate processes don't share
            // it. It is deleted first, so the later check that the save folder exists proves the
            // child made it.
            var dir = Path.Combine(Path.GetTempPath(), "wolfriding-selftest-" + Environment.ProcessId);
            if (Directory.Exists(dir)) Directory.Delete(dir, true);
            // TryStart is given this object; the assert below checks that no SelfTest component
            // gets added to it.
            var host = new GameObject("selftest host");
            var old = Environment.GetEnvironmentVariable("WOLFRIDING_SELFTEST");
            try
            {
                // Without the variable nothing happens; without -savedir (the test's own command line) it says so.
                Environment.SetEnvironmentVariable("WOLFRIDING_SELFTEST", null);
                // An empty string means TryStart wrote nothing at all.
                Assert.Equal("", Play.Lines(() => SelfTest.TryStart(host)));
                Environment.SetEnvironmentVariable("WOLFRIDING_SELFTEST", Path.Combine(dir, "out"));
                // The test process itself was started without -savedir, so only the message is
                // expected.
                Assert.Contains("Self test needs -savedir <scratch folder>; not starting it.", Play.Lines(() => SelfTest.TryStart(host)));
                Assert.Null(host.GetComponent<SelfTest>());

                // With both, the example runs it: the save folder is made, the report ends in its result, the game quits.
                var start = new ProcessStartInfo("dotnet") { WorkingDirectory = Directory.CreateDirectory(dir).FullName, RedirectStandardInput = true, RedirectStandardOutput = true };
                // The assembly that holds Host is run with dotnet as the example program.
                start.ArgumentList.Add(typeof(Host).Assembly.Location);
                start.ArgumentList.Add("-savedir");
                start.ArgumentList.Add(Path.Combine(dir, "save"));
                start.Environment["WOLFRIDING_SELFTEST"] = Path.Combine(dir, "out");
                using var run = Process.Start(start);
                run.StandardInput.Close();
                run.BeginOutputReadLine();
                // The child has up to 60 seconds to quit on its own.
                Assert.True(run.WaitForExit(60000), "the example did not quit");
                Assert.True(Directory.Exists(Path.Combine(dir, "save")));
                var report = File.ReadAllLines(Path.Combine(dir, "out", "report.txt"));
                // Only the last line of the report is checked; zero failures and zero passes are
                // both expected.
                Assert.Equal("RESULT pass 0 fail 0", report[^1]);
            }
            finally
            {
                // Restoring the saved value (null if it was unset) keeps later tests from seeing
                // the variable.
                Environment.SetEnvironmentVariable("WOLFRIDING_SELFTEST", old);
                UnityEngine.Object.DestroyImmediate(host);
            }
        }
    }
}
