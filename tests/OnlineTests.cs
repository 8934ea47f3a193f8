/*
 * Tests ServerConnection against an SSH host on this machine with the account galteto: a login
 * check, a whole online game played through the console player, and direct calls to
 * SendToServerOld and SendToServer. Before each game or send, PrepareTheCluster clears the job
 * folders of earlier runs and queues a job of the user's that is not the game's. Submitted reads
 * the number in /home/galteto/.pbs/last, which the tests compare before and after a call as a
 * count of submitted jobs. Each job's result.dat in its folder is what the scores and returned
 * values are checked against.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Assets.Script;
using Renci.SshNet;
using Xunit;

// needs the stand-in cluster of stubs/cluster/start on this machine
public class OnlineTests
{
    [Fact]
    public void ServerTestChecksTheLogin()
    {
        Assert.True(new ServerConnection("localhost", "galteto", "galteto").ServerTest());
        Assert.False(new ServerConnection("localhost", "galteto", "wrong").ServerTest());
    }

    // the job folders of earlier games, and another job of the user's, under a short name, in the queue all the while
    private static void PrepareTheCluster()
    {
        // The pattern "*_*" matches job folders such as "old_0" or a six-digit id with "_0", and
        // leaves the folder "other" in place.
        foreach (var earlier in Directory.GetDirectories("/home/galteto", "*_*"))
        {
            Directory.Delete(earlier, true);
        }
        using (var ssh = new SshClient("localhost", "galteto", "galteto"))
        {
            ssh.Connect();
            // The printf writes a two-line PBS script that names the job x and sleeps 30 seconds,
            // and qsub queues it.
            ssh.RunCommand("mkdir -p other && cd other && printf '#PBS -N x\\nsleep 30\\n' > run.pbs && qsub run.pbs");
        }
    }

    private static int Submitted()
    {
        return int.Parse(File.ReadAllText("/home/galteto/.pbs/last"));
    }

    [Fact]
    public void AnOnlineGameRacesWithTheCdThatEachClusterJobWrote()
    {
        PrepareTheCluster();
        var dir = Directory.CreateTempSubdirectory().FullName;
        // Typed input: Online, host, user and password into fields #1 to #3, OK, Red's slider #2
        // to 0.35, Next Galteto, slider #8 to 0.2, Start twice, then Exit; under de_DE the Cd
        // values print with a decimal comma, which Score accepts.
        var output = PlayerTests.Play("Online\n#1 localhost\n#2 galteto\n#3 galteto\nOK\n#2 0.35\nNext Galteto\n#8 0.2\nStart\nStart\nExit\n", dir, "de_DE.UTF-8");

        // The game's job folders are named by a six-digit number, an underscore and the car's
        // index, so the number before "_0" gives the prefix, for example "/home/galteto/123456_".
        var jobs = "/home/galteto/" + Regex.Match(output, @"\b(\d{6})_0\b").Groups[1].Value + "_";
        var score = PlayerTests.Score(output);
        foreach (var car in score)
        {
            // The car's place in the order Red, Green, Blue, Cyan is its folder index, and
            // Substring(3) skips the "cd:" before the number.
            var result = File.ReadAllText(jobs + Array.IndexOf(new[] { "Red", "Green", "Blue", "Cyan" }, car.Item2) + "/result.dat");
            Assert.Equal(float.Parse(result.Substring(3), CultureInfo.InvariantCulture), car.Item3);
        }
        Assert.Equal("Red", score[0].Item2);
        Assert.Equal("Green", score[3].Item2);
        Assert.Empty(Directory.GetFiles(dir, "*.stl"));
    }

    [Fact]
    public void SendToServerOldSubmitsEachCarOnceAndWaitsForItsCd()
    {
        PrepareTheCluster();
        var before = Submitted();
        var ids = new[] { "old_0", "old_1" };
        var stl = AppContext.BaseDirectory + "Resources/body.bytes";

        // new bool[2] passes false for both cars.
        var cds = new ServerConnection("localhost", "galteto", "galteto").SendToServerOld(ids, new[] { stl, stl }, new bool[2]);

        // Exactly one job is queued for each id.
        Assert.Equal(before + ids.Length, Submitted());
        Assert.StartsWith("cd:", cds[0]);
        // The returned strings are the whole result.dat contents, in the order of ids.
        Assert.Equal(ids.Select(id => File.ReadAllText("/home/galteto/" + id + "/result.dat")), cds);
    }

    [Fact]
    public void ASendWhoseUploadFailsSubmitsNothingAndThrows()
    {
        PrepareTheCluster();
        var before = Submitted();
        var sercon = new ServerConnection("localhost", "galteto", "galteto");
        // A file in a freshly created folder, so the upload has nothing to read.
        var missing = new[] { Directory.CreateTempSubdirectory().FullName + "/missing.stl" };

        Assert.ThrowsAny<Exception>(() => sercon.SendToServer(new[] { "failed_0" }, missing, new bool[1]));
        Assert.ThrowsAny<Exception>(() => sercon.SendToServerOld(new[] { "failed_1" }, missing, new bool[1]));
        // The unchanged count shows that neither call queued a job before failing.
        Assert.Equal(before, Submitted());
    }
}
