/*
 * Builds the console player's scene inside this process through the Player fixture, one scene
 * shared by all tests of the class, and checks the scene's cars and camera. Galteto objects are
 * made over the scene's car GameObjects, and player.Frame advances the scene one frame so that
 * wheel and camera updates run. The tests cover mesh and wheel scaling, torque and brakes in Move,
 * wheel spin and mouse look.
 */
using System.Linq;
using Assets.Script;
using UnityEngine;
using Xunit;

// the scene that the console player builds, run in this process
[Collection("GameObjects")]
public class SceneTests : IClassFixture<Player>
{
    private readonly Player player;

    public SceneTests(Player player)
    {
        this.player = player;
    }

    private static Transform Child(string car, string name)
    {
        var t = GameObject.Find(car).transform;
        // First throws when the car has no direct child of that name.
        return Enumerable.Range(0, t.childCount).Select(t.GetChild).First(c => c.gameObject.name == name);
    }

    [Fact]
    public void ASliderMovesTheVerticesAndWheelsBehindItsPlane()
    {
        var car = new Galteto(GameObject.Find("galteto0"), "Red");
        var mesh = car.BodyObjects[0].GetComponent<MeshFilter>().mesh;
        var before = mesh.vertices;
        var rear = Child("galteto0", "wheelRL").localPosition;
        var front = Child("galteto0", "wheelFL").localPosition;

        car.Scaling(0, Galteto.ModSliderVal(0.35f), false);

        var after = mesh.vertices;
        for (var i = 0; i < before.Length; i++)
        {
            // Section 0's plane lies at z = -1.447; a vertex behind it moves back by 0.35 times
            // its distance past the plane, so z = -2 becomes -2.1936, while vertices in front
            // stay.
            var behind = before[i].z < -1.447f ? -before[i].z - 1.447f : 0;
            Assert.Equal(before[i].z - 0.35f * behind, after[i].z, 0.001);
        }
        // The rear wheel moves as a point at z = -1.6 would, by 0.35 × 0.153 ≈ 0.054, and the
        // front wheel does not move.
        Assert.Equal(rear.z - 0.35f * (1.6f - 1.447f), Child("galteto0", "wheelRL").localPosition.z, 0.001);
        Assert.Equal(front.z, Child("galteto0", "wheelFL").localPosition.z);
    }

    [Fact]
    public void MoveCutsTheTorquePastTheTopSpeedAndStillBrakesAgainstIt()
    {
        var car = new Galteto(GameObject.Find("galteto3"), "Cyan");
        var wheels = new[] { "wcFL", "wcFR", "wcRL", "wcRR" }.Select(n => Child("galteto3", n).gameObject.GetComponent<WheelCollider>()).ToArray();
        // Sets the rear-left rpm so that rpm × 60 × 2πr / 1000 gives topSpeed + 10.
        wheels[2].rpm = (float)((car.topSpeed + 10) * 1000 / (60 * 2 * System.Math.PI * wheels[2].radius));

        car.Move(1f);
        Assert.All(wheels, w => Assert.Equal(0, w.motorTorque));

        car.Move(-1f);
        Assert.All(wheels, w => Assert.Equal(car.maxBrakeTorque, w.brakeTorque));
    }

    [Fact]
    public void CcarTurnsTheWheelsWhileTheCarMoves()
    {
        var wheel = Child("galteto1", "wheelFL");
        var before = wheel.localEulerAngles.x;
        // A velocity of -5 along z with wheel radius 0.5 gives -5 / (2π × 0.5) × 60 ≈ -95.49 rpm.
        GameObject.Find("galteto1").rigidbody.velocity = new Vector3(0, 0, -5);

        player.Frame();

        var rpm = Child("galteto1", "wcFL").gameObject.GetComponent<WheelCollider>().rpm;
        Assert.Equal(-5 / (2 * System.Math.PI * 0.5) * 60, rpm, 0.01);
        // In one 0.02 s frame the wheel turns rpm × 360 × 0.02 / 60 ≈ -11.46 degrees; adding 360
        // keeps the angle positive before the modulo.
        Assert.Equal((before + 360 + rpm * 360 * 0.02 / 60) % 360, wheel.localEulerAngles.x, 0.01);
    }

    [Fact]
    public void MouseLookTurnsTheCamera()
    {
        var camera = GameObject.Find("Main Camera").transform;
        player.Frame();
        var yaw = camera.localEulerAngles.y;

        Input.SetAxis("Mouse X", 2);
        Input.SetAxis("Mouse Y", 1);
        player.Frame();
        Input.SetAxis("Mouse X", 0);
        Input.SetAxis("Mouse Y", 0);

        // Mouse X of 2 turns the yaw by 2 × 15 = 30 degrees; Mouse Y of 1 tilts the pitch by -15,
        // shown as 345.
        Assert.Equal((yaw + 2 * 15) % 360, camera.localEulerAngles.y, 0.01);
        Assert.Equal(360 - 15, camera.localEulerAngles.x, 0.01);
    }
}
