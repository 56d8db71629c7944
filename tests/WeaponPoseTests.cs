using System.Linq;
using BetterFirstPerson;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WeaponPoseTests
    {
        [Fact]
        public void TheArmsAreLoweredBySurvivorAndSwayBehindTurns()
        {
            GameHost host = Host.FirstPerson("RailgunnerBody");
            Transform gun = host.Find("gun");
            Vector3 gunPose = new Vector3(0f, 0f, 0.1f);
            Assert.Equal(20f, host.ArmAngles().x, 1);
            Assert.NotEqual(gunPose, gun.localPosition);

            Host.Survivor(host).WeaponLowering.Value = 0f;
            host.Frame();
            Assert.Equal(0f, host.ArmAngles().x, 1);
            Host.Survivor(host).WeaponLowering.Value = 20f;

            // A quick turn: the arms trail against it, then settle back.
            host.Rig.yaw = 40f;
            host.Frames(3);
            Assert.True(host.ArmAngles().y < -0.5f);
            host.Frames(60);
            Assert.Equal(0f, host.ArmAngles().y, 1);

            host.PressKey(KeyCode.O);
            host.Frame();
            Assert.Equal(Quaternion.identity, host.Find("upper_arm.r").localRotation);
            Assert.Equal(gunPose, gun.localPosition);
        }

        [Fact]
        public void ArmsAndHeldWeaponPiecesAreFoundFromTheHands()
        {
            GameHost host = Host.FirstPerson("RailgunnerBody");
            Assert.Equal("'upper_arm.l', 'upper_arm.r', 'gun' (while held)",
                WeaponPose.Build(host.Model, host.Find("head"), host.Model.GetComponent<ChildLocator>(), 0.12f).Description);

            // A gun put down away from the hands stays where it is.
            Transform gun = host.Find("gun");
            gun.localPosition = new Vector3(0f, -1f, -1f);
            host.Frame();
            Assert.Equal(new Vector3(0f, -1f, -1f), gun.localPosition);
            Assert.Equal(20f, host.ArmAngles().x, 1);

            // A gun held out at the hands is held by where the game put the hands, not the lowered ones.
            gun.localPosition = new Vector3(0f, 0.05f, 0.6f);
            host.Frame();
            Assert.NotEqual(new Vector3(0f, 0.05f, 0.6f), gun.localPosition);
        }

        [Fact]
        public void WhatTheGameMovedIsLoweredFromThereAndTheSwayStaysInItsLimit()
        {
            GameHost host = Host.FirstPerson("RailgunnerBody");
            // The game's animation turns the arm between frames; the pose builds on that, not on the old pose.
            Transform arm = host.Find("upper_arm.r");
            Quaternion animated = Quaternion.Euler(0f, 0f, 30f);
            arm.localRotation = animated;
            host.Frame();
            Quaternion lowered = Quaternion.AngleAxis(20f, Vector3.right) * arm.parent.rotation * animated;
            Assert.Equal(lowered, arm.parent.rotation * arm.localRotation);

            Settings.WeaponSway.Value = 2f;
            float most = 0f;
            for (int i = 0; i < 90; i++)
            {
                host.Rig.yaw += 170f;
                host.Frame();
                most = Mathf.Max(most, Mathf.Abs(host.ArmAngles().y));
            }
            Assert.InRange(most, 5f, 10.01f);
        }
    }
}
