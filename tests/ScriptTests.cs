/*
 * Tests the car's scripts outside the scene: the Cd that CalculateCw takes from each section's
 * table, LinearScaling's line through its points, saving and loading .galteto files with Export,
 * writing and reading binary and ASCII STL, the file names AllExport writes, and Box. Galteto
 * objects are made over new GameObjects named "car", and a slider value reaches ScaleValues
 * through ModSliderVal. STL files are read back with ReadBinaryFile at zero offset and unit scale,
 * three vertices to a triangle. Dir is one temporary folder for the STL tests, and other tests
 * make their own folders.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AssemblyCSharp;
using Assets.Script;
using UnityEngine;
using Xunit;

// in one collection with SceneTests: both make GameObjects, which Unity keeps in one list
[Collection("GameObjects")]
public class ScriptTests
{
    private static readonly string Dir = Directory.CreateTempSubdirectory().FullName;

    /// <summary>
    /// Eleven 1s, one for each scaling section.
    /// </summary>
    private static readonly float[] Unscaled = Enumerable.Repeat(1f, 11).ToArray();

    /// <summary>
    /// A fresh car with only the given section scaled from the slider value, and CalculateCw's
    /// result for it.
    /// </summary>
    private static float CwWith(int section, float slider)
    {
        var car = new Galteto(new GameObject("car"), "car");
        car.ScaleValues[section] = Galteto.ModSliderVal(slider);
        return Galteto.CalculateCw(car);
    }

    private static float Length(Vector3[] vectors)
    {
        return vectors.Max(v => v.z) - vectors.Min(v => v.z);
    }

    [Fact]
    public void CalculateCwFollowsTheTableOfEachSection()
    {
        // All sliders at 0 give Cd 0.2981; each section's slider at its min or max end must give
        // that section's table value to four places.
        Assert.Equal(0.2981, CwWith(0, 0), 4);
        for (var i = 0; i < Galteto.ScalingSections.Length; i++)
        {
            Assert.Equal(Galteto.CwMinValues[i], CwWith(i, Galteto.ScaleSliderMinValues[i]), 4);
            Assert.Equal(Galteto.CwMaxValues[i], CwWith(i, Galteto.ScaleSliderMaxValues[i]), 4);
        }
    }

    [Fact]
    public void LinearScalingExtrapolatesPastItsEnds()
    {
        // The points are given out of order; through (1, 10) and (2, 20) the line is y = 10x, so 3
        // gives 30 and 0 gives 0, and a single point gives its value everywhere.
        var ls = new LinearScaling(new List<Vector2> { new Vector2(2, 20), new Vector2(1, 10) });
        Assert.Equal(30, ls.GetValueFor(3), 4);
        Assert.Equal(0, ls.GetValueFor(0), 4);
        Assert.Equal(5, new LinearScaling(new List<Vector2> { new Vector2(1, 5) }).GetValueFor(9));
    }

    [Fact]
    public void ScalingsRoundTripThroughGaltetoFiles()
    {
        var exporter = new Export();
        var folder = Directory.CreateTempSubdirectory().FullName;
        // Red's Cd is not computed, so the last line of its file is "?", while Blue's is 0.31 and
        // computed.
        var scalings = new[] { 1.5f, 0.8f, 1, 1, 1, 1, 1, 1, 1, 1, 1.25f };
        exporter.ExportScalings(folder + "/Red.galteto", new GaltetoValues("Red", scalings, 0.3f, false));
        exporter.ExportScalings(folder + "/Blue.galteto", new GaltetoValues("Blue", Unscaled, 0.31f, true));

        var red = exporter.ImportScalings(folder + "/Red.galteto");
        Assert.Equal("Red", red.Name);
        Assert.Equal(scalings, red.ScalingValues);
        Assert.False(red.CdComputed);
        Assert.Equal("?", File.ReadLines(folder + "/Red.galteto").Last());

        // Files are read in no set order, so they are sorted by name before the checks.
        var all = exporter.AllTatrasInFolder(folder).OrderBy(v => v.Name).ToArray();
        Assert.Equal(new[] { "Blue", "Red" }, all.Select(v => v.Name));
        Assert.True(all[0].CdComputed);
        Assert.Equal(0.31f, all[0].Cd);

        // A missing file gives null rather than an exception.
        Assert.Null(exporter.ImportScalings(folder + "/Missing.galteto"));
    }

    [Fact]
    public void NewExportWritesTheScaledCarAsBinaryStl()
    {
        var exporter = new Export();
        var longer = (float[])Unscaled.Clone();
        longer[0] = Galteto.ModSliderVal(Galteto.ScaleSliderMaxValues[0]);
        exporter.NewExport(Dir + "/car.stl", Galteto.ScalingSections, Unscaled);
        exporter.NewExport(Dir + "/longer.stl", Galteto.ScalingSections, longer);

        var car = Export.ReadBinaryFile(Dir + "/car.stl", Vector3.zero, new Vector3(1, 1, 1));
        // Five parts of 12 triangles each give 5 × 12 × 3 = 180 vertices.
        Assert.Equal(5 * 12 * 3, car.Length);
        // With section 0 at its maximum, the car grows by more than 0.1 along z.
        Assert.True(Length(Export.ReadBinaryFile(Dir + "/longer.stl", Vector3.zero, new Vector3(1, 1, 1))) > Length(car) + 0.1f);

        var res = System.AppContext.BaseDirectory + "Resources/";
        var fromFiles = MorphGalteto.LoadFromFile(
            res + "body.bytes", res + "front_left.bytes", res + "front_right.bytes", res + "rear_left.bytes", res + "rear_right.bytes");
        MorphGalteto.WriteToFile(fromFiles, Dir + "/fromFiles.stl");
        // The five resource meshes written out unscaled give the same bytes as NewExport with no
        // scaling.
        Assert.Equal(File.ReadAllBytes(Dir + "/car.stl"), File.ReadAllBytes(Dir + "/fromFiles.stl"));
    }

    [Fact]
    public void GameObjectsAreWrittenWithoutTheirProxySubmeshes()
    {
        var part = new GameObject("part");
        var mesh = new Mesh { vertices = new[] { Vector3.zero, new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1) } };
        // Submesh 0 holds two triangles with the body material; submesh 1 holds one triangle with
        // the proxy material.
        mesh.SetTriangles(new[] { 0, 1, 2, 0, 2, 3 }, 0);
        mesh.SetTriangles(new[] { 0, 3, 1 }, 1);
        part.AddComponent<Renderer>().materials = new[] { new Material { name = "body_stribro_mat (Instance)" }, new Material { name = Export.PROXY_MAT_NAME } };

        Export.WriteFileBinaryGOs(new[] { part }, new[] { mesh }, Dir + "/part.stl");
        var culture = CultureInfo.CurrentCulture;
        // Under de-DE numbers default to a decimal comma, so the check below shows the ASCII
        // writer's numbers carry none.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Export.WriteFileAsciiGOs(new[] { part }, new[] { mesh }, Dir + "/part.txt");
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }

        // Only the two triangles of submesh 0 are written, six vertices and two facets.
        Assert.Equal(2 * 3, Export.ReadBinaryFile(Dir + "/part.stl", Vector3.zero, new Vector3(1, 1, 1)).Length);
        Assert.Equal(2, File.ReadLines(Dir + "/part.txt").Count(l => l.StartsWith("facet normal")));
        Assert.DoesNotContain(",", File.ReadAllText(Dir + "/part.txt"));
    }

    [Fact]
    public void AllExportWritesTheCarAndEachSectionAtItsEnds()
    {
        var folder = Directory.CreateTempSubdirectory().FullName;
        new Export().AllExport(folder + "/out", Galteto.ScalingSections);

        var names = Directory.GetFiles(folder).Select(Path.GetFileName).ToArray();
        // The car plus a min and a max file for each of the 11 sections.
        Assert.Equal(1 + 2 * 11, names.Length);
        // The names are joined with a backslash, so on this system "out\car.stl" is one file name
        // inside folder.
        Assert.Contains("out\\car.stl", names);
        Assert.Contains("out\\car_10_max.stl", names);
        Assert.Contains("out\\car_0_min.stl", names);
    }

    [Fact]
    public void BoxHoldsItsInsideAndEdges()
    {
        // Read as corner and size, the box spans (1, 1, 1) to (2, 3, 4); the far corner counts as
        // inside, and y = 3.1 lies outside.
        var box = new Box(new Vector3(1, 1, 1), new Vector3(1, 2, 3));
        Assert.True(box.IsInside(new Vector3(1.5f, 2, 3)));
        Assert.True(box.IsInside(new Vector3(2, 3, 4)));
        Assert.False(box.IsInside(new Vector3(1.5f, 3.1f, 3)));
    }
}
