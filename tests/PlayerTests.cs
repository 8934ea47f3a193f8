/*
 * Starts the console player, Player.dll, as a separate process, types input lines into it and
 * checks what it prints: each control the GUI draws becomes a line, a button's text clicks it, and
 * "#n value" fills the n-th field or slider. Play sets the working folder, TMPDIR and locale,
 * Shown drops lines repeated from frame to frame, and Score parses the results screen and checks
 * its ranking. The tests play an offline game, export and import sliders, cycle and rename cars,
 * stop a race, and reset and randomize sliders. OnlineTests uses Play and Score too.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

// runs the console player as its users do, with typed input
public class PlayerTests
{
    public static string Play(string typed, string dir, string locale = "C.UTF-8")
    {
        var start = new ProcessStartInfo("dotnet", "\"" + AppContext.BaseDirectory + "Player.dll\"")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, WorkingDirectory = dir
            };
        // TMPDIR points into dir, so the player's temporary files land in the test's own folder.
        start.Environment["TMPDIR"] = dir + "/";
        // LC_ALL sets the culture the player formats numbers with, such as a decimal comma under
        // de_DE.
        start.Environment["LC_ALL"] = locale;
        using (var player = Process.Start(start))
        {
            // Reading starts before input is written, so the player cannot stall on a full output
            // pipe while the test is still writing.
            var output = player.StandardOutput.ReadToEndAsync();
            player.StandardInput.Write(typed);
            // Closing standard input ends the typed input; the wait allows 300000 ms, five
            // minutes.
            player.StandardInput.Close();
            Assert.True(player.WaitForExit(300000));
            return output.Result;
        }
    }

    private static string Play(string typed)
    {
        return Play(typed, Directory.CreateTempSubdirectory().FullName);
    }

    // the lines that start with prefix, each change once
    private static List<string> Shown(string output, string prefix)
    {
        var seen = new List<string>();
        foreach (var line in output.Split('\n').Where(l => l.StartsWith(prefix)))
        {
            // Only repeats in a row are dropped, so lines A, A, B, A give A, B, A.
            if (seen.Count == 0 || seen[seen.Count - 1] != line)
            {
                seen.Add(line);
            }
        }
        return seen;
    }

    // the Score screen's lines as place, name and Cd (with a decimal point or comma); checks that the places follow the Cd
    public static List<Tuple<int, string, float>> Score(string output)
    {
        // Takes the text after the last "== Results ==", skips that header and stops at the first
        // button line; a line such as "1. Green  Cd=0,2882" splits into place, name and Cd.
        var score = output.Substring(output.LastIndexOf("== Results ==")).Split('\n').Skip(1).TakeWhile(l => !l.StartsWith("[")).Select(l =>
            {
                var parts = l.Split(new[] { ". ", "  Cd=" }, StringSplitOptions.None);
                return Tuple.Create(int.Parse(parts[0]), parts[1], float.Parse(parts[2].Replace(',', '.'), CultureInfo.InvariantCulture));
            }).ToList();
        Assert.Equal(4, score.Count);
        Assert.Equal(1, score[0].Item1);
        for (var i = 1; i < score.Count; i++)
        {
            Assert.True(score[i].Item3 >= score[i - 1].Item3);
            // Tied Cd values share a place and the next Cd gets the next place, so Cd 0.28, 0.29,
            // 0.29, 0.30 give places 1, 2, 2, 3.
            Assert.Equal(score[i - 1].Item1 + (score[i].Item3 == score[i - 1].Item3 ? 0 : 1), score[i].Item1);
        }
        return score;
    }

    [Fact]
    public void AnOfflineGameRacesToTheScoreByCd()
    {
        // Red's slider #2 goes to 0.35, Green's slider #5 to -0.8, then Start twice runs the race
        // and Exit leaves.
        var output = Play("Offline\nOK\n#2 0.35\nNext Galteto\n#5 -0.8\nStart\nStart\nExit\n");

        Assert.Contains("lights: red yellow", output);
        var score = Score(output);
        Assert.Equal(Tuple.Create(1, "Green", 0.2882f), score[0]);
        Assert.Equal(2, score[1].Item1);
        Assert.Equal(2, score[2].Item1);
        Assert.Equal(Tuple.Create(3, "Red", 0.3044f), score[3]);
        Assert.EndsWith("[Exit]\nlights: green\n", output);
    }

    [Fact]
    public void ExportThenImportRestoresTheSliders()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Slider #2 goes to 0.2 and is exported, set to -0.1, imported back to 0.2; renamed
        // Nobody, a second Import leaves it and prints a NullReferenceException; Reset returns it
        // to 0.
        var output = Play("Offline\nOK\n#2 0.2\nExport\n#2 -0.1\nImport\n#1 Nobody\nImport\nReset\n", dir);

        Assert.Equal(
            new[] { "#2 slider 0.000", "#2 slider 0.200", "#2 slider -0.100", "#2 slider 0.200", "#2 slider 0.000" },
            Shown(output, "#2 slider").Select(l => l.Substring(0, l.IndexOf(" ("))));
        Assert.Equal(new[] { "Red", "1.2", "?" }, File.ReadAllLines(dir + "/Red.galteto").Select(l => l.Split(';')[0]));
        // A binary STL has an 84-byte header and count, then 50 bytes a triangle: 60 triangles
        // give 3084 bytes.
        Assert.Equal(84 + 5 * 12 * 50, new FileInfo(dir + "/Red.stl").Length);
        Assert.Contains("NullReferenceException", output);
    }

    [Fact]
    public void NextGaltetoCyclesTheCarsAndTheNameFieldRenamesOne()
    {
        // Red is renamed Speedy, then four Next Galteto steps go through Green, Blue and Cyan back
        // to Speedy.
        var output = Play("Offline\nOK\n#1 Speedy\nNext Galteto\nNext Galteto\nNext Galteto\nNext Galteto\n");

        // The first #1 field is the login screen's host field, drawn disabled in the offline game.
        Assert.Equal(
            new[] { "#1 text \"cluster.hpc.example\" (disabled)", "#1 text \"Red\"", "#1 text \"Speedy\"", "#1 text \"Green\"", "#1 text \"Blue\"", "#1 text \"Cyan\"", "#1 text \"Speedy\"" },
            Shown(output, "#1 text"));
    }

    [Fact]
    public void StopParksTheCarsAndGoesBackToTheLineup()
    {
        // 120 idle mouse lines give the cars time to drive before Stop is clicked.
        var waitForTheCarsToDrive = string.Concat(Enumerable.Repeat("mouse 0 0\n", 120));
        var output = Play("Offline\nOK\nStart\nStart\n" + waitForTheCarsToDrive + "Stop\nNext Galteto\n");

        // Only the output after the last green light, that is after the race began, is checked.
        var afterStop = output.Substring(output.LastIndexOf("lights: green"));
        Assert.Contains("lights: red\n", afterStop);
        Assert.Contains("#1 text \"Red\"", afterStop);
        Assert.EndsWith("#1 text \"Green\"", Shown(afterStop, "#1 text").Last());
    }

    [Fact]
    public void ResetAndRandomizeKeepTheSlidersInRange()
    {
        var output = Play("Offline\nOK\nRandomize\nRandomize All\nNext Galteto\nReset\n");

        // A line such as "#3 slider 0.120 (-0.5 .. 0.5)" splits on spaces and brackets; dropping
        // empty words and "..", and skipping "#3" and "slider", leaves value, left end and right
        // end.
        var sliders = output.Split('\n').Where(l => l.Contains(" slider ")).Select(l => l.Split(' ', '(', ')').Where(w => w.Length > 0 && w != "..").Skip(2)
            .Select(w => float.Parse(w, CultureInfo.InvariantCulture)).ToArray()).ToList();
        // The value printed to three decimals may lie up to 0.0005 past an end.
        Assert.All(sliders, s => Assert.InRange(s[0], s[1] - 0.0005f, s[2] + 0.0005f));
        Assert.Contains(sliders, s => s[0] != 0);
        // The last 11 slider lines, after Reset, all read zero.
        Assert.All(sliders.Skip(sliders.Count - 11), s => Assert.Equal(0, s[0]));
    }
}
