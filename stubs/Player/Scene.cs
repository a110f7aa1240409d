// Stand-in for the game's scene: the objects the scripts expect to find, made in code as blank
// placeholders. Positions follow the shell's zones (Shell.ZoneAt): logs in the forest, ore in the
// quarry, fibre in the meadow, fish at the lake, the benches and boards round the crown.
using System.Collections.Generic;
using System.IO;
using Cyteren;
using Cyteren.Core;
using Unity.Multiplayer.Tools.NetworkSimulator.Runtime;
using Unity.Netcode;
using Unity.Netcode.Transports.UTP;
using UnityEngine;

namespace Player
{
    public static class Scene
    {
        static int s_NextId;

        public static void Build()
        {
            var cam = new GameObject("Main Camera");
            cam.AddComponent<Camera>();
            cam.AddComponent<ViewCamera>();

            // Made inactive, so fields are set before Awake runs, as a scene's are.
            var sun = new GameObject("Sun");
            sun.SetActive(false);
            sun.AddComponent<Light>();
            var dayNight = sun.AddComponent<DayNight>();
            dayNight.LampMaterial = new Material((Shader)null);
            dayNight.SeaMaterial = new Material((Shader)null);
            sun.SetActive(true);

            var ground = new GameObject("Shell");
            ground.AddComponent<MeshCollider>().sharedMesh = ShellMesh(96);

            // The networking: the settler is the player prefab, spawned for each client.
            var net = new GameObject("NetworkManager");
            var nm = net.AddComponent<NetworkManager>();
            var transport = net.AddComponent<UnityTransport>();
            net.AddComponent<NetworkSimulator>();
            nm.NetworkConfig.NetworkTransport = transport;
            nm.NetworkConfig.PlayerPrefab = Settler();

            var economy = PlayerLoop.Template("Economy");
            economy.AddComponent<NetworkObject>();
            economy.AddComponent<Economy>();

            var boot = new GameObject("Boot");
            boot.AddComponent<Boot>().EconomyPrefab = economy;
            boot.AddComponent<Hud>();
            boot.AddComponent<Interactor>();

            var data = GameData.FromJson(File.ReadAllText(Path.Combine(Application.streamingAssetsPath, "recipes.json")));
            Places(data);
            Dock(data);

            var giant = new GameObject("Giant");
            giant.transform.position = new Vector3(0f, Shell.SeaY, -Shell.RZ * 1.4f);
            var sea = new GameObject("Sea");
            sea.transform.position = new Vector3(0f, Shell.SeaY, 0f);
            giant.AddComponent<Giant>().Sea = sea.transform;
        }

        // The walkable dome as a grid of triangles over Shell.Y, reaching a little past its edge.
        static Mesh ShellMesh(int n)
        {
            var verts = new Vector3[(n + 1) * (n + 1)];
            for (int i = 0; i <= n; i++)
                for (int j = 0; j <= n; j++)
                {
                    float x = (i / (float)n * 2f - 1f) * Shell.RX * 1.1f, z = (j / (float)n * 2f - 1f) * Shell.RZ * 1.1f;
                    verts[i * (n + 1) + j] = Shell.Surface(x, z);
                }
            var tris = new List<int>();
            for (int i = 0; i < n; i++)
                for (int j = 0; j < n; j++)
                {
                    int a = i * (n + 1) + j, b = a + n + 1;
                    tris.AddRange(new[] { a, a + 1, b, b, a + 1, b + 1 });
                }
            var mesh = new Mesh { vertices = verts, triangles = tris.ToArray() };
            mesh.RecalculateBounds();
            return mesh;
        }

        // The settler prefab: body, capsule and one blank look per trade.
        static GameObject Settler()
        {
            var s = PlayerLoop.Template("Settler");
            s.AddComponent<NetworkObject>();
            s.AddComponent<Rigidbody>();
            var capsule = s.AddComponent<CapsuleCollider>();
            capsule.height = 1.8f;
            capsule.radius = 0.35f;
            var motor = s.AddComponent<PlayerMotor>();
            var looks = new List<GameObject>();
            foreach (var trade in Shell.TradeNames)
            {
                var look = PlayerLoop.Template("Look_" + trade, s.transform);
                look.AddComponent<MeshRenderer>();
                looks.Add(look);
            }
            s.AddComponent<SettlerLook>().Looks = looks.ToArray();
            motor.BodyRenderers = motor.TradeTinted = s.GetComponentsInChildren<MeshRenderer>(true);
            return s;
        }

        static void Places(GameData data)
        {
            // A node of each raw in its zone, the first of each kind with charges that regrow.
            var zone = new Dictionary<string, (float angle, float r)>
            {
                { "Log", (130f, 0.5f) }, { "Ore", (225f, 0.5f) }, { "Fiber", (45f, 0.5f) }, { "Fish", (317f, 0.55f) },
            };
            int k = 0;
            foreach (var refine in data.RefineByInput.Values)
            {
                var (angle, r) = zone.TryGetValue(refine.In, out var z) ? z : (k * 90f + 20f, 0.5f);
                Place(InteractKind.Node, refine.In, refine.In, Shell.At(angle, r), charges: 6);
                Place(InteractKind.Node, refine.In, refine.In, Shell.At(angle + 8f, r + 0.08f));
                k++;
            }
            // The benches in a ring round the crown, one per trade.
            for (int i = 0; i < data.TradeOrder.Count; i++)
                Place(InteractKind.Bench, data.TradeOrder[i], data.TradeOrder[i] + "'s bench", Shell.At(i * 90f + 45f, 0.2f));
            Place(InteractKind.Warehouse, null, "Warehouse", Shell.At(0f, 0.14f));
            Place(InteractKind.RequestBoard, null, "Request board", Shell.At(90f, 0.14f));
            Place(InteractKind.OrderBoard, null, "Villager orders", Shell.At(180f, 0.14f));
            Place(InteractKind.DockSite, null, "Landing Dock", Shell.At(90f, 0.8f));
            Place(InteractKind.Peddler, null, "Peddler", Shell.At(270f, 0.14f)).AddComponent<EventProp>().Effect = EventEffects.Peddler;
            for (int i = 0; i < 3; i++)
                Place(InteractKind.Cat, null, "Lost cat", Shell.At(i * 120f + 60f, 0.35f)).AddComponent<EventProp>().Effect = EventEffects.LostCat;
        }

        // An Interactable: a box on the surface, a stand point beside it and a world label.
        static GameObject Place(InteractKind kind, string item, string title, Vector3 surface, int charges = 0)
        {
            var g = new GameObject(title);
            g.SetActive(false);
            g.transform.position = surface + Vector3.up;
            g.AddComponent<BoxCollider>().size = new Vector3(1.5f, 2f, 1.5f);
            g.AddComponent<MeshRenderer>();
            // The stand point is two metres toward the crown, where the dome is higher.
            var toCentre = new Vector3(-surface.x, 0f, -surface.z).normalized;
            var stand = surface + toCentre * 2.2f;
            stand.y = Shell.Y(stand.x, stand.z) + 1.1f;
            var label = new GameObject(title + " label");
            label.transform.SetParent(g.transform, false);
            label.transform.localPosition = Vector3.up * 1.6f;
            label.AddComponent<TextMesh>().text = title;
            label.AddComponent<MeshRenderer>();
            var it = g.AddComponent<Interactable>();
            it.Id = s_NextId++;
            it.Kind = kind;
            it.Item = item;
            it.Title = title;
            it.Charges = charges;
            it.Stand = stand;
            it.HideWhenEmpty = new GameObject[0];
            it.DarkenWhenEmpty = new Renderer[0];
            g.SetActive(true);
            return g;
        }

        // The dock's pieces: three blank ones per stage, shown as the stage fills.
        static void Dock(GameData data)
        {
            var dock = new GameObject("Dock");
            dock.transform.position = Shell.At(90f, 0.95f);
            var pieces = new List<GameObject>();
            var stageOf = new List<int>();
            for (int s = 0; s < data.Stages.Count; s++)
                for (int i = 0; i < 3; i++)
                {
                    var piece = new GameObject($"Piece {s + 1}.{i + 1}");
                    piece.transform.SetParent(dock.transform, false);
                    piece.transform.localPosition = new Vector3(i * 2f - 2f, s * 0.5f, s * 2f);
                    piece.AddComponent<MeshRenderer>();
                    piece.AddComponent<GrowIn>();
                    pieces.Add(piece);
                    stageOf.Add(s);
                }
            var view = dock.AddComponent<DockView>();
            view.Pieces = pieces.ToArray();
            view.PieceStage = stageOf.ToArray();
        }
    }
}
