// Stand-in for the game's executable (not the game itself): lays out a game folder, boots the
// engine stand-in with the game's menu-time objects, runs BepInEx's chainloader over
// BepInEx/plugins, and runs frames until every plugin has started. Boot is the one reusable start:
// Program.Main and the tests call it alike.
using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using Mono.Cecil;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Game
{
    public static class GameHost
    {
        public static string Root { get; private set; }
        public static string LogPath => Path.Combine(Root, "BepInEx", "LogOutput.log");

        // Lays out <root>/BepInEx (plugins: PeldaRex.dll and every mod stand-in built beside this
        // program; config kept if already there) and starts the game up to its main menu.
        public static void Boot(string root)
        {
            Root = Path.GetFullPath(root);
            string plugins = Path.Combine(Root, "BepInEx", "plugins");
            Directory.CreateDirectory(plugins);
            Directory.CreateDirectory(Path.Combine(Root, "BepInEx", "config"));
            foreach (string dll in Directory.GetFiles(AppContext.BaseDirectory, "*.dll").Where(HoldsPlugin))
            {
                File.Copy(dll, Path.Combine(plugins, Path.GetFileName(dll)), true);
            }
            Application.dataPath = Path.Combine(Root, "Lethal Company_Data");
            Application.persistentDataPath = Path.Combine(Root, "save");
            Application.temporaryCachePath = Path.Combine(Root, "cache");
            Directory.CreateDirectory(Application.persistentDataPath);
            Directory.CreateDirectory(Application.temporaryCachePath);

            // The game's own tags (bodies are tagged for players 0 to 3 only).
            EngineHost.DefineTags("AINode", "OutsideAINode", "PlayerRagdoll", "PlayerRagdoll1", "PlayerRagdoll2", "PlayerRagdoll3");
            // The game's scan node layer (scan nodes are on it, with a trigger BoxCollider).
            WorldHost.SetLayerName(22, "ScanNode");
            // The menu scene's objects, present before BepInEx starts the plugins.
            var network = new GameObject("NetworkManager");
            var manager = network.AddComponent<NetworkManager>();
            manager.NetworkConfig.NetworkTransport = network.AddComponent<UnityTransport>();
            network.AddComponent<GameNetworkManager>();
            UnityEngine.Object.DontDestroyOnLoad(network);
            new GameObject("MenuManager").AddComponent<MenuManager>();
            // Unity loads every assembly of the game's Managed folder at start, before BepInEx:
            // the libraries the game ships (Newtonsoft.Json...) are there for the plugins' type
            // lookups by name, not only once the game first calls them.
            foreach (System.Reflection.AssemblyName shipped in typeof(GameNetworkManager).Assembly.GetReferencedAssemblies())
            {
                System.Reflection.Assembly.Load(shipped);
            }

            Chainloader.Initialize(Root);
            Chainloader.Start();
            // Unity calls Start before a component's first frame: one frame starts every plugin.
            EngineHost.Frame();
        }

        // The game's own quit: Application.quitting, then every object is destroyed.
        public static void Quit() => Application.Quit();

        private static bool HoldsPlugin(string path)
        {
            try
            {
                using (var module = ModuleDefinition.ReadModule(path))
                {
                    return module.Types.Any(t => t.CustomAttributes.Any(a => a.AttributeType.FullName == "BepInEx.BepInPlugin"));
                }
            }
            catch (BadImageFormatException)
            {
                return false;
            }
        }
    }

    public static class Program
    {
        // dotnet run --project stubs/Game [game folder]: starts the game and quits it; the log goes
        // to the console as it is written (BepInEx's console) and to BepInEx/LogOutput.log.
        public static int Main(string[] args)
        {
            string root = args.Length > 0 ? args[0] : Path.Combine(Directory.GetCurrentDirectory(), "game");
            GameHost.Boot(root);
            GameHost.Quit();
            return 0;
        }
    }
}
