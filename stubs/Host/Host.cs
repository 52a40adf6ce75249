// The host example: stands in for the game running BepInEx on Unity. It sets up the game's scene,
// loads the plugin as BepInEx does, runs frames and feeds the player's input, read as commands
// from standard input (one a line, '#' starts a comment). See README.md for the commands.
using System;
using System.Globalization;
using System.Linq;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitPlacement;
using PhysicsCastleBuilder;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PhysicsCastleBuilderHost
{
    public sealed class Host : IDisposable
    {
        private readonly BaseGameMode gameMode;
        private GameObject pluginObject;

        public Host()
        {
            Engine.Reset();
            Engine.LayerNames[8] = "Ground";
            Engine.LayerNames[9] = "Unit";
            Engine.LayerNames[10] = "Projectile";
            Physics.IgnoreLayerCollision(8, 9, true);

            GameObject ground = GameObject.CreatePrimitive(PrimitiveType.Cube);
            ground.name = "MapGround";
            ground.layer = 8;
            ground.transform.position = new Vector3(0f, -0.5f, 0f);
            ground.transform.localScale = new Vector3(100f, 1f, 100f);

            GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
            cameraObject.AddComponent<Camera>();
            cameraObject.transform.position = new Vector3(0f, 20f, -25f);
            cameraObject.transform.rotation = Quaternion.LookRotation(-cameraObject.transform.position, Vector3.up);

            PlacementCursor cursor = new GameObject("UnitPlacementCursor").AddComponent<PlacementCursor>();
            cursor.PrimaryActionMask = 1 << 8;
            cursor.InvalidUnitPlacementMask = (1 << 0) | (1 << 9);
            gameMode = new GameObject("GameMode").AddComponent<BaseGameMode>();

            pluginObject = new GameObject("BepInEx Plugins");
            pluginObject.AddComponent<PhysicsCastleBuilderPlugin>();
        }

        public static void Main()
        {
            using (Host host = new Host())
            {
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    if (Console.IsInputRedirected && line.Trim().Length > 0) Console.WriteLine("> " + line.Trim());
                    if (!host.Execute(line)) break;
                }
            }
        }

        /// <summary>Runs one command line; returns false after quit.</summary>
        public bool Execute(string line)
        {
            int comment = line.IndexOf('#');
            string[] words = (comment >= 0 ? line.Substring(0, comment) : line)
                .Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return true;

            try
            {
                switch (words[0].ToLowerInvariant())
                {
                    case "key":
                        KeyCode[] keys = words[1].Split('+').Select(k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)).ToArray();
                        // A chord such as LeftControl+S is fed within one frame. Every key but the
                        // last counts as held and the last as pressed, and all of them are cleared
                        // after that single frame, whereas a player in the game presses and
                        // releases keys over several frames.
                        foreach (KeyCode held in keys.Take(keys.Length - 1)) Engine.HeldKeys.Add(held);
                        Engine.PressedKeys.Add(keys[keys.Length - 1]);
                        Engine.Frame();
                        Engine.HeldKeys.Clear();
                        Engine.PressedKeys.Clear();
                        break;
                    case "aim":
                        Vector3 screen = Camera.main.WorldToScreenPoint(Vector(words, 1));
                        Engine.MousePosition = new Vector3(screen.x, screen.y, 0f);
                        break;
                    case "mouse":
                        Engine.MousePosition = new Vector3(Number(words[1]), Number(words[2]), 0f);
                        break;
                    case "click":
                        Engine.PressedMouseButton = int.Parse(words[1], CultureInfo.InvariantCulture);
                        // The button counts as pressed for exactly one frame and is then set back
                        // to -1, so a click here never leaves the button held across frames the
                        // way a real mouse can.
                        Engine.Frame();
                        Engine.PressedMouseButton = -1;
                        break;
                    case "wait":
                        int frames = (int)Math.Round(Number(words[1]) / Engine.FrameSeconds);
                        for (int i = 0; i < frames; i++) Engine.Frame();
                        break;
                    case "battle":
                        gameMode.OnEnterBattleState();
                        break;
                    case "reset":
                        gameMode.ResetMatch();
                        break;
                    case "restart":
                        gameMode.RestartMatch();
                        break;
                    case "shoot":
                        Shoot(words);
                        break;
                    case "units":
                        Units(words);
                        break;
                    case "look":
                        Look();
                        break;
                    case "quit":
                        Dispose();
                        return false;
                    default:
                        Console.WriteLine("Unknown command: " + words[0]);
                        break;
                }
            }
            catch (Exception exception) when (exception is FormatException || exception is ArgumentException || exception is IndexOutOfRangeException)
            {
                Console.WriteLine("Could not read the command '" + line.Trim() + "': " + exception.Message);
            }
            return true;
        }

        /// <summary>The plugin's object is destroyed, as when the game closes.</summary>
        public void Dispose()
        {
            if (pluginObject == null) return;
            Object.Destroy(pluginObject);
            pluginObject = null;
            Engine.Frame();
        }

        private static float Number(string word)
        {
            return float.Parse(word, CultureInfo.InvariantCulture);
        }

        private static Vector3 Vector(string[] words, int first)
        {
            return new Vector3(Number(words[first]), Number(words[first + 1]), Number(words[first + 2]));
        }

        /// <summary>shoot NAME X Y Z VX VY VZ MASS [radius R] [trigger]</summary>
        private static void Shoot(string[] words)
        {
            GameObject shot = new GameObject(words[1]);
            shot.transform.position = Vector(words, 2);
            shot.transform.localScale = new Vector3(0.3f, 0.3f, 0.3f);
            BoxCollider collider = shot.AddComponent<BoxCollider>();
            Rigidbody body = shot.AddComponent<Rigidbody>();
            body.mass = Number(words[8]);
            body.useGravity = false;
            body.velocity = Vector(words, 5);
            for (int i = 9; i < words.Length; i++)
            {
                if (words[i] == "trigger") collider.isTrigger = true;
                if (words[i] == "radius") shot.AddComponent<Explosion>().originalExplosionRadius = Number(words[++i]);
            }
        }

        /// <summary>units N X Y Z: unit boxes standing on the ground in a row along x, 0.6 m apart.</summary>
        private static void Units(string[] words)
        {
            int count = int.Parse(words[1], CultureInfo.InvariantCulture);
            Vector3 start = Vector(words, 2);
            for (int i = 0; i < count; i++)
            {
                GameObject unit = new GameObject("Unit_" + (i + 1)) { layer = 9 };
                unit.transform.position = start + new Vector3(0.6f * i, 0.9f, 0f);
                unit.transform.localScale = new Vector3(0.5f, 1.8f, 0.5f);
                unit.AddComponent<BoxCollider>();
            }
        }

        private static void Look()
        {
            foreach (string text in GUI.Drawn) Console.WriteLine("  " + text);
            foreach (BuilderStructure structure in Object.FindObjectsOfType<BuilderStructure>())
            {
                BuilderBrick[] bricks = structure.GetComponentsInChildren<BuilderBrick>(true);
                string span = bricks.Length == 0 ? string.Empty : string.Format(CultureInfo.InvariantCulture,
                    ", x {0:0.00}..{1:0.00} y {2:0.00}..{3:0.00} z {4:0.00}..{5:0.00}",
                    bricks.Min(b => b.transform.position.x), bricks.Max(b => b.transform.position.x),
                    bricks.Min(b => b.transform.position.y), bricks.Max(b => b.transform.position.y),
                    bricks.Min(b => b.transform.position.z), bricks.Max(b => b.transform.position.z));
                Console.WriteLine(structure.name + ": " + bricks.Length + " bricks, " +
                    bricks.Count(b => b.IsDynamic) + " dynamic" + span);
            }

            Console.WriteLine("fragments: " + Object.FindObjectsOfType<BrickDebris>().Length);
            foreach (Transform part in Object.FindObjectsOfType<Transform>().Where(t => t.name.Contains("Flag") && t.GetComponent<BuilderStructure>() == null))
            {
                Rigidbody body = part.GetComponent<Rigidbody>();
                Console.WriteLine("flag part " + part.name + (body != null ? " kinematic=" + body.isKinematic : string.Empty) +
                    " at " + part.position);
            }
        }
    }
}
