using System;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using Assets.Script;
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

    [Fact]
    public void AnOnlineGameRacesWithTheCdThatEachClusterJobWrote()
    {
        foreach (var earlier in Directory.GetDirectories("/home/galteto", "*_*"))
        {
            Directory.Delete(earlier, true);
        }
        var dir = Directory.CreateTempSubdirectory().FullName;
        var output = PlayerTests.Play("Online\n#1 localhost\n#2 galteto\n#3 galteto\nOK\n#2 0.35\nNext Galteto\n#8 0.2\nStart\nStart\nExit\n", dir);

        var jobs = "/home/galteto/" + Regex.Match(output, @"\b(\d{6})_0\b").Groups[1].Value + "_";
        var score = PlayerTests.Score(output);
        foreach (var car in score)
        {
            var result = File.ReadAllText(jobs + Array.IndexOf(new[] { "Red", "Green", "Blue", "Cyan" }, car.Item2) + "/result.dat");
            Assert.Equal(float.Parse(result.Substring(3), CultureInfo.InvariantCulture), car.Item3);
        }
        Assert.Equal("Red", score[0].Item2);
        Assert.Equal("Green", score[3].Item2);
        Assert.Empty(Directory.GetFiles(dir, "*.stl"));
    }
}
