using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using NightCamp;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NightCamp.Tests
{
    /// <summary>
    /// Starts NightCamp once per run the way the example does (the loader on the plug-in, the game's
    /// assets and room), loads a fresh level for each test and drives it through the scout's input.
    /// </summary>
    internal static class Host
    {
        public const float Step = 0.05f;
        public static readonly StringWriter Output = new StringWriter();
        static (FieldInfo field, object value)[] settings;

        public static Character Me => Character.localCharacter;

        static void Boot()
        {
            if (settings != null) return;
            Console.SetOut(Output);
            Directory.CreateDirectory("BepInEx/config");
            File.WriteAllText("BepInEx/config/torbedor.nightcamp.cfg", "[Night]\nWarningVolume = 0.5\n");
            Chainloader.LoadPlugins(typeof(Plugin).Assembly);
            GameLoader.LoadAssets();
            GameLoader.JoinRoom();
            settings = typeof(Plugin).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType.Name.StartsWith("ConfigEntry")).Select(f => (f, Value(f))).ToArray();
        }

        static object Value(FieldInfo f) => f.FieldType.GetProperty("Value").GetValue(f.GetValue(null));

        /// <summary>Leaves the level for the airport (every system resets), then loads a fresh level with the boot settings.</summary>
        public static void NewLevel()
        {
            Boot();
            foreach (var (field, value) in settings) field.FieldType.GetProperty("Value").SetValue(field.GetValue(null), value);
            PhotonNetwork.IsMasterClient = true;
            Keyboard.current = new Keyboard();
            Mouse.current = new Mouse();
            if (GameUtils.instance != null)
            {
                GameUtils.instance.m_inAirport = true;
                Engine.RunFrame(Step);
            }
            GameLoader.LoadLevel();
            Engine.RunFrame(Step);
            Output.GetStringBuilder().Clear();
        }

        /// <summary>Runs the game on for the given seconds, in frames of a fixed step.</summary>
        public static void Run(float seconds)
        {
            for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / Step)); i++) Engine.RunFrame(Step);
        }

        public static void Press(ButtonControl button, float seconds = 0f)
        {
            button.Press();
            Run(seconds);
            button.Release();
            Run(Step);
        }

        public static void Key(string name) => Press(Keyboard.current[name]);
        public static void Hold(float seconds) => Press(Keyboard.current.eKey, seconds);
        public static void Use(float seconds) => Press(Mouse.current.leftButton, seconds);

        public static void Goto(float x, float z)
        {
            Me.transform.position = new Vector3(x, 0f, z);
            Run(Step);
        }

        public static void LookAt(Vector3 point)
        {
            Me.data.lookDirection = (point - (Me.Center + Vector3.up * 0.6f)).normalized;
            Run(Step);
        }

        public static void SetTime(float hour, int day = 1) => DayNightManager.instance.RPCA_SyncTime(day, hour);

        public static Item Spawn(string name, Vector3 position)
        {
            var item = PhotonNetwork.InstantiateItemRoom(name, position, Quaternion.identity).GetComponent<Item>();
            item.SetKinematicNetworked(false, position + Vector3.up, Quaternion.identity);
            return item;
        }

        /// <summary>A pile placed through the host's branch request, then lit through its own state RPC.</summary>
        public static World.FirePit LitPit(Vector3 position)
        {
            World.FirePit.HostPlaceBranch(position, Quaternion.identity);
            var pit = World.FirePit.All.Last();
            pit.photonView.RPC("NC_State", RpcTarget.AllBuffered, Plugin.BranchesToBuild.Value, true);
            Run(Step);
            return pit;
        }

        public static bool Logged(string text) => Output.ToString().Contains(text);
    }
}
