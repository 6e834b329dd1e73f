/*
 * Runs the plug-in in a Photon room. The MasterRoom fixture makes one master start with seed 3 and
 * copies everything its tests read: room properties, the plan, spawned vines, ropes and supplies,
 * the extra food, sent RPCs and the clean-up timings. It does this because every later Run.Start
 * resets the engine. Guest starts load the room file it saved and check that the guest follows the
 * master's plan or stays vanilla. Other tests check how trap touches travel as events, the version
 * banner, TryReadLevel, PickFreeSceneIds and republishing of the master's settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;
using Xunit;

namespace SkyfallIsles.Tests
{
    /// <summary>
    /// One master run in a room, kept as plain data: the engine is reset by the next start, so
    /// everything the tests read is taken here. While it runs, two items are put down floating in
    /// the island region, one before each clean-up, as a player could drop them.
    /// </summary>
    public sealed class MasterRoom
    {
        /// <summary>
        /// Only the seed is set, so every other setting keeps its default, and the tests below rely
        /// on seed 3 showing up as "seed=3;" in the published config.
        /// </summary>
        public const string Config = "[General]\nFixedSeed = 3\n";
        public readonly Run Run;
        public readonly string RoomFile;
        /// <summary>
        /// Copied into a new dictionary so the values outlive the room once a guest start replaces
        /// it.
        /// </summary>
        public readonly Dictionary<object, object> Props;
        public readonly int Seed;
        public readonly Vector3[] Tops;
        public readonly List<(int id, Vector3 from, Vector3 to)> PlanVines;
        public readonly List<(Vector3 anchor, float segments)> PlanRopes;
        public readonly List<string> PlanRoles;
        /// <summary>
        /// Holds only the vines that the instantiation-data check in the constructor marks as the
        /// plug-in's own.
        /// </summary>
        public readonly List<(int id, string name, bool built, Vector3 from, Vector3 to, bool roomView)> Vines = new();
        public readonly List<(string name, Vector3 at, float segments, bool roomView)> Ropes = new();
        public readonly List<string> Supplies = new();
        public readonly List<Vector3> Food = new();
        public readonly List<IslandSpec> FoodHosts;
        public readonly List<RpcCall> Rpcs;
        public readonly float FoodAt;
        /// <summary>
        /// For each floating item, the time the wait ended and whether the item was both destroyed
        /// and its clean-up logged.
        /// </summary>
        public readonly List<(float at, bool gone)> Cleared = new();
        public readonly bool SuppliesKept;

        public MasterRoom()
        {
            // The true argument joins as master, and the room is entered before the level loads
            // through the edit hook.
            Run = Run.Start(l => PhotonHost.JoinRoom("Isles", true), Config);
            RoomTests.Until(Run, "✓ 第一关已替换成浮空群岛", 30f);
            var plan = World.Instance.plan;
            Seed = plan.seed;
            Tops = plan.islands.Select(s => s.top).ToArray();
            PlanVines = plan.vines.Select(v => (v.id, v.from, v.to)).ToList();
            PlanRopes = plan.ropes.Select(x => (x.anchor, x.segments)).ToList();
            PlanRoles = plan.items.Select(x => x.role).ToList();
            FoodHosts = plan.islands.Where(s => s.kind == IslandKind.Step || s.kind == IslandKind.Treasure).ToList();
            Props = new Dictionary<object, object>(PhotonNetwork.CurrentRoom.CustomProperties);
            RoomFile = Path.Combine(Run.Root, "room.txt");
            // Saved right after the build so guest starts can load the same room properties with
            // LoadRoom.
            PhotonHost.SaveRoom(RoomFile);

            // The item list is snapshotted after the ropes are placed and before the food line, so
            // the difference afterwards holds only the extra food.
            RoomTests.Until(Run, "天顶↔营火 绳子放好", 30f);
            var before = Item.ALL_ITEMS.ToList();
            FoodAt = RoomTests.Until(Run, "额外散落食物", 10f);
            // Only items with a rig count as food, which leaves out anything else spawned in the
            // same window.
            foreach (var it in Item.ALL_ITEMS.Except(before)) if (it.rig != null) Food.Add(it.transform.position);
            // A vine is counted only if its instantiation data is a three-item array starting with
            // "SKI"; its second item is the plan id.
            foreach (var jv in UnityEngine.Object.FindObjectsByType<JungleVine>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (jv.photonView.InstantiationData is object[] d && d.Length == 3 && d[0] as string == "SKI")
                    Vines.Add(((int)d[1], jv.name, jv.built, jv.from, jv.to, jv.photonView.IsRoomView));
            foreach (var a in UnityEngine.Object.FindObjectsByType<RopeAnchorProjectile>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Ropes.Add((a.name, a.shotAt, a.segments, a.photonView.IsRoomView));
            // Supplies are room-view items in a loaded scene that have no Rigidbody, so loose
            // physics items like the food are not counted.
            var supplies = Item.ALL_ITEMS.Where(i => i != null && i.gameObject.scene.IsValid() && i.photonView.IsRoomView && i.GetComponent<Rigidbody>() == null).ToList();
            Supplies.AddRange(supplies.Select(i => i.name));
            Rpcs = PhotonHost.Rpcs.ToList();

            // Put down where nothing solid lies below, inside the island region.
            var area = plan.region;
            // The point sits 15 m outside the region's minimum corner on x and z and at its centre
            // height, so nothing built lies under it.
            var floating = new Vector3(area.min.x - 15f, area.center.y, area.min.z - 15f);
            // Each is placed right after the one before is cleared and must last until its clean-up.
            foreach (string when in new[] { "第一次", "第二次" })
            {
                var item = PhotonNetwork.InstantiateItemRoom("RopeSpool", floating, Quaternion.identity, true);
                float end = Time.time + 16f;
                while (item != null && !Run.Has("清理悬空物品（" + when + "）") && Time.time < end) EngineLoop.Step();
                // The item counts as gone only if it was destroyed and the matching clean-up line
                // was logged; timing out after 16 s leaves gone false.
                Cleared.Add((Time.time, item == null && Run.Has("清理悬空物品（" + when + "）")));
            }
            // Checked after both clean-ups, so a supply removed by either clean-up makes this
            // false.
            SuppliesKept = supplies.All(i => i != null);
        }
    }

    public class RoomTests : IClassFixture<MasterRoom>
    {
        /// <summary>
        /// Shared by every test in this class; xUnit builds it once, so its start is run only once.
        /// </summary>
        readonly MasterRoom _m;

        public RoomTests(MasterRoom m) { _m = m; }

        /// <summary>Steps frames until the log has the text; returns the time it showed.</summary>
        internal static float Until(Run r, string text, float seconds)
        {
            float end = Time.time + seconds;
            while (!r.Has(text))
            {
                Assert.True(Time.time < end, $"no \"{text}\" within {seconds} s");
                EngineLoop.Step();
            }
            return Time.time;
        }

        [Fact]
        public void MasterPublishesItsLevelAndAGuestWithOtherSettingsBuildsTheSamePlan()
        {
            var p = _m.Props;
            Assert.Equal(NetSync.ThisVersion, p[NetSync.KeyVersion]);
            Assert.Equal(true, p[NetSync.KeyOn]);
            Assert.StartsWith("seed=3;", (string)p[NetSync.KeyCfg]);
            Assert.Equal("Level_0", p[NetSync.KeyScene]);
            Assert.Equal(_m.Seed, p[NetSync.KeySeed]);
            Assert.IsType<int>(p[NetSync.KeyStamp]);
            // The master publishes exactly 120 luggage ids in the room.
            Assert.Equal(120, ((int[])p[NetSync.KeyLugIds]).Length);

            // The guest uses its own seed 4321 and size 0.8, yet its island tops must equal the
            // master's, so the plan comes from the room and not from the local config.
            var g = Run.Start(l => { PhotonHost.JoinRoom("Isles", false); PhotonHost.LoadRoom(_m.RoomFile); },
                              "[General]\nFixedSeed = 4321\n[Layout]\nSizeScale = 0.8\n");
            Until(g, "✓ 第一关已替换成浮空群岛", 30f);
            Assert.True(g.Has($"收到房主的地图: 种子 {_m.Seed}"));
            Assert.Equal(_m.Tops, World.Instance.plan.islands.Select(s => s.top));

            // The guest's own character sets off traps too.
            var rock = World.Instance.builder.Shaky.Values.First();
            rock.GetComponent<CollisionModifier>().Collide(Character.localCharacter, null, null);
            var sent = Assert.Single(PhotonHost.Events, e => e.Code == NetSync.EventCode);
            Assert.Equal(ReceiverGroup.All, sent.Receivers);
            Assert.Equal(new object[] { 1, rock.id, 0f }, (object[])sent.Content);
            Assert.True(g.Has($"石头 #{rock.id} 开始抖动"));
        }

        [Theory]
        [InlineData("nothing", "25 秒内没收到房主的地图信息（房主版本: 没装 mod）")]
        [InlineData("off", "房主关闭了 mod，本局保持原版")]
        [InlineData("version", "房主版本 0.1.40 和我 0.1.49 不同")]
        public void GuestStaysVanilla(string host, string line)
        {
            // In the "nothing" case the guest joins a room with no properties, so the only way out
            // is the timeout; the other cases load the master's room and then turn the mod off or
            // change the version to 0.1.40.
            var g = Run.Start(l =>
            {
                PhotonHost.JoinRoom("Isles", false);
                if (host == "nothing") return;
                PhotonHost.LoadRoom(_m.RoomFile);
                var set = new Hashtable();
                if (host == "off") set[NetSync.KeyOn] = false;
                else set[NetSync.KeyVersion] = "0.1.40";
                PhotonNetwork.CurrentRoom.SetCustomProperties(set);
            });
            float at = Until(g, line, 27f);
            // The timeout case must not end before 25 s, and the 27 s limit leaves two seconds of
            // margin.
            Assert.True(host != "nothing" || at >= 25f);
            // One more second confirms that no late build happens after the guest decided to stay
            // vanilla.
            g.For(1f);
            Assert.False(World.Instance.built);
            Assert.Null(GameObject.Find("SkyfallIsles_Root"));
        }

        [Fact]
        public void HudWarnsOfPlayersWithoutThePluginOrOnAnotherVersion()
        {
            var bob = new Player(2, "Bob");
            var eve = new Player(3, "Eve");
            eve.CustomProperties[NetSync.KeyVersion] = "0.1.40";
            // The mod is switched off in config, yet the banner still names Bob, who has no
            // version, and Eve, who has 0.1.40, after 2.5 s.
            var r = Run.Start(l => PhotonHost.JoinRoom("Isles", true, bob, eve), "[General]\nEnabled = false\n").For(2.5f);
            Assert.Contains(GUI.Drawn, d => d.text == "Skyfall Isles: 没装 Skyfall Isles: Bob  版本不同: Eve(0.1.40)（你是 0.1.49）");

            // Once both players publish this version, the banner must vanish within 2 s and the
            // log must report that all players match.
            foreach (var p in new[] { bob, eve }) p.SetCustomProperties(new Hashtable { { NetSync.KeyVersion, NetSync.ThisVersion } });
            r.For(2f);
            Assert.DoesNotContain(GUI.Drawn, d => d.text != null && d.text.StartsWith("Skyfall Isles: "));
            Assert.True(r.Has("版本检查: 房间里所有人都装了同一版本"));
        }

        [Fact]
        public void TrapTouchesGoOutAsEventsAndComeBackThroughOnEvent()
        {
            var r = Run.Start(l => PhotonHost.JoinRoom("Isles", true, new Player(2, "Bob")), MasterRoom.Config);
            Until(r, "✓ 第一关已替换成浮空群岛", 30f);
            var me = Character.localCharacter;
            var rocks = World.Instance.builder.Shaky.Values.Take(3).ToArray();

            rocks[0].GetComponent<CollisionModifier>().Collide(me, null, null);
            var sent = Assert.Single(PhotonHost.Events, e => e.Code == NetSync.EventCode);
            Assert.Equal(ReceiverGroup.All, sent.Receivers);
            Assert.Equal(new object[] { 1, rocks[0].id, 0f }, (object[])sent.Content);
            // The master's own touch comes back through OnEvent as actor 1, so the shake happens
            // on the event's return and not directly.
            Assert.True(r.Has($"收到 kind=1 id={rocks[0].id} f=0.00 来自 actor 1"));
            Assert.True(r.Has($"石头 #{rocks[0].id} 开始抖动"));

            // An event from actor 2 with no local touch must also start a shake.
            PhotonHost.Receive(NetSync.EventCode, new object[] { 1, rocks[1].id, 0f }, 2);
            Assert.True(r.Has($"石头 #{rocks[1].id} 开始抖动"));

            // Out of the room and in offline mode, a touch still shakes the rock, and the Single
            // check proves that no second event was sent.
            PhotonHost.LeaveRoom();
            PhotonNetwork.OfflineMode = true;
            rocks[2].GetComponent<CollisionModifier>().Collide(me, null, null);
            Assert.True(r.Has($"石头 #{rocks[2].id} 开始抖动"));
            Assert.Single(PhotonHost.Events, e => e.Code == NetSync.EventCode);
        }

        [Fact]
        public void MasterSpawnsVinesRopesSuppliesAndHivesAsRoomObjects()
        {
            Assert.NotEmpty(_m.PlanVines);
            Assert.Equal(_m.PlanVines.Select(v => v.id).OrderBy(i => i), _m.Vines.Select(v => v.id).OrderBy(i => i));
            foreach (var v in _m.Vines)
            {
                var planned = _m.PlanVines.Single(p => p.id == v.id);
                Assert.True(v.built && v.roomView && v.name == "ChainVine(Clone)");
                Assert.Equal((planned.from, planned.to), (v.from, v.to));
            }
            // Each planned vine must have exactly one buffered ForceBuildVine_RPC to all, so
            // players who join later still build it.
            Assert.Equal(_m.PlanVines.Count, _m.Rpcs.Count(c => c.Method == "ForceBuildVine_RPC" && c.Target == RpcTarget.AllBuffered));

            Assert.NotEmpty(_m.PlanRopes);
            Assert.Equal(_m.PlanRopes.Count, _m.Ropes.Count);
            // A rope must match its planned anchor within 0.01 m horizontally, while up to 5 m of
            // height difference is allowed, and it must keep the planned segment count.
            foreach (var planned in _m.PlanRopes)
                Assert.Contains(_m.Ropes, x => x.roomView && x.name == "RopeAnchorWithRope(Clone)" && x.segments == planned.segments
                    && new Vector2(x.at.x - planned.anchor.x, x.at.z - planned.anchor.z).magnitude < 0.01f && Mathf.Abs(x.at.y - planned.anchor.y) <= 5f);

            // Maps each planned role to its prefab name; comparing the sorted lists checks counts
            // per kind and not just presence.
            var prefab = new Dictionary<string, string> { ["rope"] = "RopeSpool", ["piton"] = "ClimbingSpike", ["beehive"] = "Beehive", ["vineshooter"] = "VineShooter", ["ropeshooter"] = "RopeShooter" };
            Assert.Contains("beehive", _m.PlanRoles);
            Assert.Equal(_m.PlanRoles.Select(x => prefab[x] + "(Clone)").OrderBy(n => n), _m.Supplies.OrderBy(n => n));
        }

        [Fact]
        public void ExtraFoodOnStepAndTreasureIslandsAndFloatingItemsCleared()
        {
            // Each of the eight food items must lie, horizontally, within half its host island's
            // radius plus 0.5 m of that island's top; for a radius of 10 that is 5.5 m.
            Assert.Equal(8, _m.Food.Count);
            foreach (var f in _m.Food)
                Assert.Contains(_m.FoodHosts, s => new Vector2(f.x - s.top.x, f.z - s.top.z).magnitude <= s.radius * 0.5f + 0.5f);
            Assert.True(_m.Cleared[0].gone && _m.Cleared[1].gone && _m.SuppliesKept);
            // The first clean-up comes about 4 s after the food line and the second about 19 s
            // after it, so the two are about 15 s apart.
            Assert.InRange(_m.Cleared[0].at - _m.FoodAt, 3.9f, 4.1f);
            Assert.InRange(_m.Cleared[1].at - _m.FoodAt, 18.9f, 19.1f);
        }

        [Theory]
        [InlineData("ready")]
        [InlineData("other scene")]
        [InlineData("no stamp")]
        [InlineData("not in a room")]
        public void TryReadLevelAcceptsOnlyTheSameSceneWithSeedAndStamp(string room)
        {
            // Reset first so the "not in a room" case really has no room left over from earlier
            // tests.
            PhotonHost.ResetAll();
            if (room != "not in a room")
            {
                PhotonHost.JoinRoom("Isles", false);
                PhotonNetwork.CurrentRoom.SetCustomProperties(new Hashtable
                {
                    { NetSync.KeyCfg, new GenSettings { ExtraFood = 3 }.Serialize() }, { NetSync.KeyOn, true }, { NetSync.KeyVersion, "0.1.40" },
                    { NetSync.KeyScene, room == "other scene" ? "Level_1" : "Level_0" }, { NetSync.KeySeed, 42 }, { NetSync.KeyStamp, room == "no stamp" ? null : 7 },
                });
            }
            // Only "ready" passes: another scene name or a null stamp fails even though seed,
            // config and on are set.
            bool ok = NetSync.TryReadLevel("Level_0", out int seed, out GenSettings gen, out bool on, out string version);
            Assert.Equal(room == "ready", ok);
            // On failure, seed is 0, gen is null and on is false, even though the room says on;
            // the version is still read whenever a room exists.
            Assert.Equal(ok ? 42 : 0, seed);
            Assert.Equal(ok ? 3 : (int?)null, gen?.ExtraFood);
            Assert.Equal(ok, on);
            Assert.Equal(room == "not in a room" ? null : "0.1.40", version);
        }

        [Fact]
        public void PickFreeSceneIdsSkipsIdsHeldEvenByInactiveViews()
        {
            EngineLoop.Reset();
            PhotonHost.ResetAll();
            // The inactive view holds 999 through sceneViewId and the live one holds 997 through
            // ViewID.
            var held = new GameObject("Held").AddComponent<PhotonView>();
            held.sceneViewId = 999;
            held.gameObject.SetActive(false);
            new GameObject("Live").AddComponent<PhotonView>().ViewID = 997;
            // Three ids are picked counting down from 999 past both held ones: 998, 996, 995.
            Assert.Equal(new[] { 998, 996, 995 }, NetSync.PickFreeSceneIds(3));
        }

        [Theory]
        [InlineData("setting", 2)]
        [InlineData("switch", 2)]
        [InlineData("room lost the version", 2)]
        [InlineData("nothing", 1)]
        public void MasterRepublishesItsSettingsWhenTheRoomDiffers(string change, int publishes)
        {
            // Even with the mod off, the master publishes its settings exactly once in the first
            // 2.5 s.
            var r = Run.Start(l => PhotonHost.JoinRoom("Isles", true), "[General]\nEnabled = false\n").For(2.5f);
            Assert.Equal(1, r.Count("房主设置已发布"));
            var room = PhotonNetwork.CurrentRoom;
            // Changing a setting, turning the mod on, or clearing the room's version must each
            // cause one more publish within 2 s, while no change must cause none.
            if (change == "setting") Cfg.ExtraFood.Value = 3;
            if (change == "switch") Cfg.Enabled.Value = true;
            if (change == "room lost the version") room.SetCustomProperties(new Hashtable { { NetSync.KeyVersion, null } });
            r.For(2f);
            Assert.Equal(publishes, r.Count("房主设置已发布"));
            // Whatever happened, the room ends up matching the current config, the on switch and
            // this version.
            Assert.Equal(Cfg.ToGen().Serialize(), room.CustomProperties[NetSync.KeyCfg]);
            Assert.Equal(Cfg.Enabled.Value, room.CustomProperties[NetSync.KeyOn]);
            Assert.Equal(NetSync.ThisVersion, room.CustomProperties[NetSync.KeyVersion]);
        }
    }
}
