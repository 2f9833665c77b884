using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

namespace Tides.Tests
{
    [Collection("Engine")]
    public class ZoneTests
    {
        static readonly string Data = Directory.CreateTempSubdirectory("tides-zones").FullName;

        /// <summary>The engine booted in this process with the game, as the start does it (no server: the menus stay at login).</summary>
        static void Boot()
        {
            Environment.SetEnvironmentVariable("TIDES_DATA", Data);
            Host.Reset();
            Host.Boot(typeof(Game).Assembly);
            Host.Frame();
        }

        /// <summary>The zone built as Game.LoadZone builds it: a new "Zona id" root, ZoneRuntime.Build run a frame a step.</summary>
        static ZoneRuntime Build(string id)
        {
            var g = Game.I;
            if (g.Zone) { UnityEngine.Object.Destroy(g.Zone.gameObject); g.Zone = null; }
            Host.Frame();
            g.Zone = new GameObject("Zona " + id).AddComponent<ZoneRuntime>();
            for (var e = g.Zone.Build(GameData.Zones[id]); e.MoveNext();) Host.Frame();
            return g.Zone;
        }

        /// <summary>A zone built through the engine stand-in gives, at its spawn, the height of the ground built there.</summary>
        [Fact]
        public void GroundYAtTheSpawnIsOnTheBuiltTerrain()
        {
            Boot();
            var def = GameData.Zones["bosque"];
            var zone = Build("bosque");
            float y = ZoneRuntime.GroundY(def.SpawnX, def.SpawnZ);   // as PlacePlayer with no spawn from the server

            var t = zone.Terrain;
            Assert.True(t && t.transform.IsChildOf(zone.transform), "no terrain built");
            float lo = t.transform.position.y;
            Assert.InRange(y, lo, lo + t.terrainData.size.y);
            Assert.True(Physics.Raycast(new Vector3(def.SpawnX, 600f, def.SpawnZ), Vector3.down, out var hit, 1100f, Game.GroundMask, QueryTriggerInteraction.Ignore));
            Assert.IsType<TerrainCollider>(hit.collider);
            Assert.True(hit.transform.IsChildOf(zone.transform));
            Assert.Equal(hit.point.y, y, 0.05f);
        }

        public static IEnumerable<object[]> ZoneIds()
        {
            GameData.Build();
            return GameData.Zones.Keys.Select(id => new object[] { id });
        }

        /// <summary>Each zone of GameData.Zones builds, as Game.LoadZone builds it, without an exception
        /// (thrown, or caught by the builders and logged).</summary>
        [Theory]
        [MemberData(nameof(ZoneIds))]
        public void ZoneBuilds(string id)
        {
            Boot();
            var failed = new List<string>();
            Application.LogCallback logged = (text, stack, type) =>
            {
                if (type == LogType.Exception || type == LogType.Error || type == LogType.Assert) failed.Add(type + ": " + text + "\n" + stack);
            };
            Application.logMessageReceived += logged;
            try { Build(id); }
            finally { Application.logMessageReceived -= logged; }
            Assert.True(failed.Count == 0, string.Join("\n\n", failed));
        }

        /// <summary>-mapdump DIR writes the raw and the styled map photo of the zone entered.</summary>
        [Fact]
        public void MapDumpWritesTheZonesPhotos()
        {
            using var srv = new Server();
            Flows.Seed(srv.Game, "mapa_1");
            var dir = Directory.CreateTempSubdirectory("tides-mapdump").FullName;
            using var c = new Client("-server", srv.Url, "-mapdump", dir);
            Flows.EnterWorld(c, "mapa_1");
            var files = new[] { "mapa_porto_bruto.png", "mapa_porto.png" }.Select(f => Path.Combine(dir, f)).ToArray();
            var until = DateTime.UtcNow.AddSeconds(60);
            while (!files.All(File.Exists) && DateTime.UtcNow < until) c.Do("wait 0.5");
            c.Do("wait 0.1");   // the frame that wrote the last file is over
            foreach (var f in files)
            {
                Assert.True(File.Exists(f), f + " not written");
                var tex = new Texture2D(2, 2);
                Assert.True(tex.LoadImage(File.ReadAllBytes(f)), f + " is no PNG");
                Assert.Equal((2048, 2048), (tex.width, tex.height));   // a city's photo
            }
        }
    }
}
