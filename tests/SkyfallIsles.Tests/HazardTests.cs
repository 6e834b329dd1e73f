/*
 * Tests the island hazards of a built game world with xUnit: each test places the local character,
 * sets its state, steps engine frames, then checks statuses, applied forces, warps, recorded RPCs,
 * drawn text and log entries. HazardWorld builds one world from an INI-style config, adds a cactus
 * model and a wind clip to the host's level, and waits until the world is built and its chains
 * exist. The classes in the "hazard world" collection share that world, while VanillaFallTests
 * gets its own VanillaFallWorld. Because xUnit creates a new test-class instance for each test,
 * HazardBase's constructor runs before every test: it resets the character and the recorders, then
 * moves the shared network clock to a stretch with no gust. Time-driven hazards are reached by
 * setting PhotonHost.TimeOffset, and NetMax keeps a later test from starting the network clock
 * behind where an earlier one left it.
 */
using System;
using System.Linq;
using Example;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace SkyfallIsles.Tests
{
    /// <summary>
    /// One built world shared by the hazard tests: a fixed seed whose islands carry every hazard but
    /// the tornado pads, a short respawn time, a quieter gust sound. The host's level gets a cactus
    /// model in the jungle and a wind recording, as the game's levels have.
    /// </summary>
    public class HazardWorld
    {
        /// <summary>
        /// RespawnSeconds = 10 is the figure the chain and bridge tests wait out, and GustVolume =
        /// 0.5 is the leading factor in the gust test's expected volume.
        /// </summary>
        public const string Config = "[General]\nFixedSeed = 115\n[Hazards]\nRespawnSeconds = 10\n[Sound]\nGustVolume = 0.5\n";
        public readonly Run Run;
        /// <summary>The network time that tests have reached; it only moves forward.</summary>
        public double NetMax;
        /// <summary>Local time of the last fall rescue, so a test can wait out its 4 s guard.</summary>
        public float LastWarp = -99f;

        /// <summary>
        /// Used by xUnit for the shared collection fixture; subclasses pass their own config
        /// through the protected constructor.
        /// </summary>
        public HazardWorld() : this(Config) { }

        protected HazardWorld(string config)
        {
            // Dress is passed in so the level can be furnished before the world reads it.
            Run = Run.Start(Dress, config);
            // Steps frames at the default length, up to 600 of them, until the world reports
            // itself built; the assert on the next line fails the whole fixture if that never
            // happens.
            for (int i = 0; i < 600 && !(World.Instance != null && World.Instance.built); i++) EngineLoop.Step();
            Assert.True(World.Instance.built);
            // The master spawns the chains a few seconds after the build; the world registers them.
            for (int i = 0; i < 200 && Run.Count("藤蔓生成") == 0; i++) EngineLoop.Step(0.1f);
            // After the spawn log entry appears, 12 more frames of 0.1 s let the spawned chains
            // settle before any test runs.
            EngineLoop.Run(1.2f, 0.1f);
        }

        /// <summary>
        /// Adds objects that the world is expected to pick up from the host's level: a cactus with
        /// one LOD level in the first segment, and a clip named wind_gust.
        /// </summary>
        static void Dress(Level level)
        {
            var cactus = new GameObject("Cactus_A");
            cactus.transform.SetParent(level.segment1.transform, false);
            // The parent sits at y 79; the 3-unit-tall cube below is centred at 80.5, so it spans
            // 79 to 82 and stands on that point.
            cactus.transform.position = new Vector3(-20, 79, 430);
            var model = GameObject.CreatePrimitive(PrimitiveType.Cube);
            model.name = "Cactus_A_LOD0";
            // Placed on the host's terrain layer, so it counts as terrain like the level's own
            // meshes.
            model.layer = Host.TerrainLayer;
            model.transform.SetParent(cactus.transform, false);
            model.transform.position = new Vector3(-20, 80.5f, 430);
            model.transform.localScale = new Vector3(0.8f, 3f, 0.8f);
            // A single LOD with a 0.1 screen-height cutoff that holds only this cube's renderer.
            cactus.AddComponent<LODGroup>().SetLODs(new[] { new LOD(0.1f, new Renderer[] { model.GetComponent<Renderer>() }) });
            // A 3-second mono clip at 44100 Hz; the gust test later asserts that the one-shot it
            // hears has this name.
            AudioClip.Create("wind_gust", 44100 * 3, 1, 44100, false);
        }
    }

    /// <summary>
    /// xUnit makes one HazardWorld for every class marked [Collection("hazard world")] and runs
    /// those classes one after another, so tests share one world and clock but never overlap.
    /// </summary>
    [CollectionDefinition("hazard world")]
    public class HazardWorldCollection : ICollectionFixture<HazardWorld> { }

    /// <summary>What the game does to its character: places it, sets its state, steps frames.</summary>
    public abstract class HazardBase
    {
        /// <summary>
        /// The shared world. Tests write to it (NetMax, LastWarp) and change hazard objects on it,
        /// so those changes carry over into later tests.
        /// </summary>
        internal readonly HazardWorld W;
        /// <summary>
        /// The level's local character, which every test moves and inspects.
        /// </summary>
        internal Character C => W.Run.Level.local;
        internal static World World => World.Instance;
        internal static Builder B => World.Instance.builder;
        internal static Plan P => World.Instance.plan;
        /// <summary>
        /// The torso rigidbody. The constructor makes it kinematic, and the launch and tornado
        /// tests switch it back to a free body.
        /// </summary>
        internal Rigidbody Torso => C.GetBodypart(BodypartType.Torso).Rig;
        internal float Status(CharacterAfflictions.STATUSTYPE t) => C.refs.afflictions.GetCurrentStatus(t);

        /// <summary>
        /// Undoes whatever the previous test left on the shared character and recorders, so counts
        /// such as Assert.Single see only this test's events.
        /// </summary>
        protected HazardBase(HazardWorld w)
        {
            W = w;
            var c = C;
            // Warps left from the previous test mean a fall rescue happened at or before now, so
            // now is a safe late estimate for WaitRescueGuard.
            if (c.warps.Count > 0) W.LastWarp = Time.time;
            Torso.isKinematic = true;
            Torso.linearVelocity = Vector3.zero;
            // The torso sits one unit above the character root with no rotation. Put depends on
            // this offset to land the torso exactly on its target point.
            Torso.transform.localPosition = Vector3.up;
            Torso.transform.localRotation = Quaternion.identity;
            // A fresh CharacterData means stamina and flags start from their defaults; the
            // slippery-cliff test assumes stamina starts at 1.
            c.data = new CharacterData();
            // Zeroes every affliction value, so tests can assert exact amounts such as 0.2 injury.
            Array.Clear(c.refs.afflictions.currentStatuses);
            c.refs.afflictions.thorns.Clear();
            c.forces.Clear(); c.warps.Clear(); c.falls.Clear();
            c.refs.climbing.climbingStamMinimumMultiplier = 1f;
            // Clears RPCs, camera shakes and one-shot sounds recorded by earlier tests, so the
            // Contains, Single and NotEmpty checks only see this test's.
            PhotonHost.Rpcs.Clear();
            GamefeelHandler.instance.shakes.Clear();
            World.GetComponent<AudioSource>().oneShots.Clear();
            // The neutral start point; tests also return the character here to leave a hazard's
            // area.
            Put(new Vector3(0, 1, 2));
            // Starts each test on a stretch of the shared clock with no gust for the next 40 s.
            double t = Math.Max(W.NetMax, PhotonNetwork.Time);
            while (Enumerable.Range(0, 81).Any(i => Gust(t + i * 0.5) != "-")) t += 5;
            // The search above calls Gust, which overwrites TimeOffset, so the clock is set again
            // here. It samples 81 points 0.5 s apart (0 to 40 s) and moves in 5 s steps, and it
            // never starts below NetMax.
            NetNextFrame(t);
            // One frame makes the new network time and the reset state take effect before the test
            // body runs.
            EngineLoop.Step();
        }

        /// <summary>The global gust's state at network time t as the HUD's debug line shows it: 预警, 进行中 or -.</summary>
        internal static string Gust(double t)
        {
            // Changes the shared clock as a side effect. Any caller must set the clock again
            // afterwards, as the constructor and the gust test do with NetNextFrame.
            PhotonHost.TimeOffset = t - Time.timeAsDouble;
            string line = World.DebugLine();
            // The active marker is checked before the warning marker, so a line that carried both
            // would report the gust as active.
            return line.Contains("进行中") ? "进行中" : line.Contains("预警") ? "预警" : "-";
        }

        /// <summary>
        /// The current network time. It follows from local time plus TimeOffset, as Gust and
        /// NetNextFrame treat it.
        /// </summary>
        internal static double Net => PhotonNetwork.Time;

        /// <summary>Puts the character's centre (its torso) at p.</summary>
        internal void Put(Vector3 p) { C.transform.rotation = Quaternion.identity; C.transform.position = p - Vector3.up; }

        /// <summary>Steps frames of dt for the given simulated seconds, calling each before every frame.</summary>
        internal static void For(float seconds, Action each = null, float dt = 1f / 30f)
        {
            // The half-frame margin stops float drift from adding a frame. For example, with 1 s
            // and dt 1/30, the loop stops after exactly 30 steps instead of sometimes 31.
            float end = Time.time + seconds - dt * 0.5f;
            // The callback runs before each step, so repeated actions (standing on a spot,
            // stepping on a plank) apply on every frame.
            while (Time.time < end) { each?.Invoke(); EngineLoop.Step(dt); }
        }

        /// <summary>Steps frames until done holds (true) or max seconds pass (false).</summary>
        internal static bool Until(Func<bool> done, float max, Action each = null, float dt = 1f / 30f)
        {
            float end = Time.time + max;
            // The condition is checked before the deadline, so a condition that is already true
            // returns true with no frame stepped.
            while (!done())
            {
                // The deadline is only checked once a frame is done, so the loop can run one frame
                // past max before it gives up.
                if (Time.time > end) return false;
                each?.Invoke();
                EngineLoop.Step(dt);
            }
            return true;
        }

        /// <summary>Sets the shared network clock to read t on the next frame.</summary>
        internal void NetNextFrame(double t, float dt = 1f / 30f)
        {
            // The next frame advances local time by dt, and network time is local time plus
            // TimeOffset. The offset is therefore t minus the coming frame's local time, so the
            // clock reads t on that frame.
            PhotonHost.TimeOffset = t - (Time.timeAsDouble + dt);
            // Records the furthest time reached, so later tests never start the clock behind it.
            W.NetMax = Math.Max(W.NetMax, t);
        }

        /// <summary>Sets the network clock 0.1 s before the vent's next puff.</summary>
        internal void NextPuff(SteamVent vent)
        {
            // Puffs come when network time plus phase is a multiple of the period. Adding 1.0
            // picks a puff at least a second ahead.
            double t = Net + 1.0 + vent.phase;
            // Example: Net 100, phase 0.5, period 4 gives t 101.5 and ceil(25.375) times 4 = 104.
            // Subtracting the phase gives a puff at network 103.5, so the clock is set to 103.4.
            NetNextFrame(Math.Ceiling(t / vent.period) * vent.period - vent.phase - 0.1);
        }

        /// <summary>
        /// True if any label drawn through GUI this run has exactly this text.
        /// </summary>
        internal static bool Drawn(string text) => GUI.Drawn.Any(d => d.text == text);

        /// <summary>
        /// Keeps only the horizontal part of a vector, for distances and magnitudes measured along
        /// the ground.
        /// </summary>
        internal static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// Finds the position of the first transform named SKI_WindBreak under the island's visual.
        /// First throws if the island has none.
        /// </summary>
        internal static Vector3 WindBreak(IslandSpec isle) => B.Islands[isle.id].visual.GetComponentsInChildren<Transform>().First(t => t.name == "SKI_WindBreak").position;

        /// <summary>
        /// Waits until 4.1 s after the last rescue, 0.1 s past the 4 s guard, in quarter-second
        /// frames. If that time has passed, the length is 0 and For steps nothing.
        /// </summary>
        internal void WaitRescueGuard() => For(Math.Max(0f, W.LastWarp + 4.1f - Time.time), null, 0.25f);

        /// <summary>
        /// Finds objects without sorting, so the First and Last picks in tests depend on the order
        /// the engine returns.
        /// </summary>
        internal static T[] All<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None);
    }

    /// <summary>
    /// Joins the shared HazardWorld fixture.
    /// </summary>
    [Collection("hazard world")]
    public class HazardTests : HazardBase
    {
        public HazardTests(HazardWorld w) : base(w) { }

        [Fact]
        public void RottenChainShakesSnapsDropsTheClimberAndRespawns()
        {
            // InstantiationData[1] holds the chain's index into the plan's vines. Of the chains
            // marked rotten, the one with the earliest rotTime is picked, so the test has the
            // least time to wait.
            var jv = All<JungleVine>().Where(v => P.vines[(int)v.photonView.InstantiationData[1]].rot)
                                      .OrderBy(v => P.vines[(int)v.photonView.InstantiationData[1]].rotTime).First();
            int id = (int)jv.photonView.InstantiationData[1];
            float rotTime = P.vines[id].rotTime;
            // The first renderer below the root is the visible model, whose local position the
            // shaking moves.
            var model = jv.GetComponentsInChildren<Renderer>().First(r => r.transform != jv.transform).transform;
            Put(jv.transform.position);
            // Makes the character hold the chain, so the snap has a climber to drop.
            C.data.isVineClimbing = true;
            C.data.heldVine = jv;

            For(1f);
            Assert.Equal("铁链在晃……", World.ChainText);
            Assert.True(Drawn("铁链在晃……"));
            Assert.NotEqual(Vector3.zero, model.localPosition);
            Assert.NotEmpty(GamefeelHandler.instance.shakes);

            // The snap must come within rotTime, checked at 0.1 s frames; snapped is then correct
            // to within one such frame.
            Assert.True(Until(() => W.Run.Has($"腐朽藤蔓 #{id} 断了！"), rotTime, null, 0.1f));
            float snapped = Time.time;
            Assert.False(C.data.isVineClimbing);
            Assert.Null(C.data.heldVine);
            Assert.False(jv.colliderRoot.gameObject.activeSelf);
            For(3f, null, 0.25f);
            // Uses the engine's equality, under which a destroyed object equals null, to check the
            // chain was removed.
            Assert.True(jv == null);

            Func<bool> back = () => All<JungleVine>().Any(v => (int)v.photonView.InstantiationData[1] == id);
            // Moves to 9.5 s after the snap, half a second before the 10 s RespawnSeconds, when
            // the chain must still be missing; it must then reappear within one more second.
            For(snapped + 9.5f - Time.time, null, 0.25f);
            Assert.False(back());
            Assert.True(Until(back, 1f, null, 0.1f));
        }

        [Fact]
        public void TouchedShakyRockShakesFallsVanishesAndRegrows()
        {
            // Picks a rock that is present, visible and not already shaking (its visual still at
            // local zero), so the shake can be seen as an offset.
            var rock = B.Shaky.Values.First(r => r.col.enabled && r.visual.gameObject.activeSelf && r.visual.localPosition == Vector3.zero);
            var home = rock.transform.position;
            Put(home + Vector3.up * 1.5f);
            var cm = rock.GetComponent<CollisionModifier>();

            // Calls the collision handler directly, as a touch from the torso would.
            cm.Collide(C, null, C.GetBodypart(BodypartType.Torso));
            For(1f);
            Assert.True(W.Run.Has($"石头 #{rock.id} 开始抖动"));
            Assert.NotEqual(Vector3.zero, rock.visual.localPosition);
            Assert.NotEmpty(GamefeelHandler.instance.shakes);

            Assert.True(Until(() => W.Run.Has($"石头 #{rock.id} 掉落"), rock.shakeTime, null, 0.1f));
            For(1.5f, null, 0.1f);
            // The rock must drop more than 3 units within 1.5 s of the fall log entry.
            Assert.True(rock.transform.position.y < home.y - 3f);
            For(1.2f, null, 0.1f);
            Assert.False(rock.visual.gameObject.activeSelf);
            Assert.False(rock.col.enabled);

            // Checks the rock is still gone a second before rock.respawn, then expects it back
            // within 1.5 s more. It comes back at its home position, scaled under half, and grows
            // to full size within 1.1 s.
            For(rock.respawn - 1f, null, 0.25f);
            Assert.False(rock.col.enabled);
            Assert.True(Until(() => rock.col.enabled, 1.5f, null, 0.1f));
            Assert.True(rock.visual.localScale.x < 0.5f);
            Assert.Equal(home, rock.transform.position);
            For(1.1f, null, 0.1f);
            Assert.Equal(Vector3.one, rock.visual.localScale);
        }

        [Fact]
        public void SteppedBridgeCreaksCollapsesPlankByPlankAndComesBack()
        {
            var bridge = B.Bridges.Values.First();
            // Makes every step break the bridge. This changes the shared bridge, and the cooldown
            // test sets its own value for the same reason.
            bridge.breakChance = 1f;
            var first = bridge.planks[0];
            var last = bridge.planks[bridge.planks.Count - 1];
            var home = bridge.planks.Select(p => p.localPosition).ToList();
            var plank = first.GetComponent<CollisionModifier>();
            // The shared log already holds entries from earlier tests, so the check compares
            // against a starting count instead of looking for any entry.
            int creaks = W.Run.Count($"木桥 #{bridge.id} 被踩到");
            // Puts the character on the first plank and reports a collision each 0.1 s frame until
            // a new creak is logged, for up to 10 s.
            Assert.True(Until(() => W.Run.Count($"木桥 #{bridge.id} 被踩到") > creaks, 10f,
                              () => { Put(first.position + Vector3.up); plank.Collide(C, null, C.GetBodypart(BodypartType.Torso)); }, 0.1f));

            // It shakes for a while, then the planks drop one after another.
            Assert.True(Until(() => !first.GetComponent<Collider>().enabled, 6f, null, 0.1f));
            Assert.NotEmpty(GamefeelHandler.instance.shakes);
            // The last plank still has its collider when the first has lost it, which shows the
            // planks drop one at a time instead of all at once.
            Assert.True(last.GetComponent<Collider>().enabled);
            Assert.True(Until(() => !last.GetComponent<Collider>().enabled, 2f, null, 0.1f));
            // By then the first plank has sunk below the last.
            Assert.True(first.localPosition.y < last.localPosition.y);
            Assert.True(Until(() => !last.gameObject.activeSelf, 3f, null, 0.1f));
            Assert.All(bridge.planks, p => Assert.False(p.gameObject.activeSelf));

            // RespawnSeconds less half a second after the last plank vanished, the bridge is still
            // down; it must return within the next second.
            For(P.g.RespawnSeconds - 0.5f, null, 0.25f);
            Assert.False(first.gameObject.activeSelf);
            Assert.True(Until(() => first.gameObject.activeSelf, 1f, null, 0.1f));
            // Every plank returns to the local position recorded before the collapse.
            Assert.Equal(home, bridge.planks.Select(p => p.localPosition));
            Assert.All(bridge.planks, p => Assert.True(p.GetComponent<Collider>().enabled));
            Assert.True(W.Run.Has($"木桥 #{bridge.id} 恢复"));
        }

        [Fact]
        public void GroundedCharacterOnSpikePlateIsStabbedAndPushedUpThenCooldown()
        {
            var trap = B.Spikes.Values.First();
            // Stands 0.6 units off the plate's centre along +x; the later check that push.x is
            // positive shows the push points away from the centre.
            Action stand = () => Put(trap.transform.position + new Vector3(0.6f, 1f, 0f));
            // Airborne first: 0.8 s over the plate must cause no injury, because only a grounded
            // character is stabbed.
            C.data.isGrounded = false;
            For(0.8f, stand, 0.1f);
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Injury));

            C.data.isGrounded = true;
            For(1f, stand, 0.1f);
            // One stab adds 0.2 injury, matching the logged minus 20 percent.
            Assert.Equal(0.2f, Status(CharacterAfflictions.STATUSTYPE.Injury), 4);
            // Only the stab's push has y above 90, so Single also checks that there was exactly
            // one stab.
            var push = Assert.Single(C.forces, f => f.y > 90f);
            Assert.True(push.y > 90f && push.x > 0f);
            Assert.True(W.Run.Has($"被尖刺陷阱 #{trap.id} 扎到了（-20%）"));

            // Retracting and the cooldown after it keep a player standing there safe for a while.
            For(2.6f, stand, 0.1f);
            // Still one stab after 2.6 s more of standing there; a second one must follow within
            // the next 1.5 s.
            Assert.Equal(1, C.forces.Count(f => f.y > 90f));
            Assert.True(Until(() => C.forces.Count(f => f.y > 90f) == 2, 1.5f, stand, 0.1f));
        }

        [Fact]
        public void ThornsPrickCactiStickFungusPoisonsOnClimbAndTouchSporesAddSpores()
        {
            var torso = C.GetBodypart(BodypartType.Torso);
            var thorns = All<ThornBush>().First();
            Put(thorns.transform.position + Vector3.up);
            thorns.GetComponent<CollisionModifier>().Collide(C, null, torso);
            // One touch adds one thorn entry and a nonzero thorn status.
            Assert.Single(C.refs.afflictions.thorns);
            Assert.True(Status(CharacterAfflictions.STATUSTYPE.Thorns) > 0f);

            // The copied cactus model gets the game's sticking part on its collider, and no harm of its own.
            var cactus = All<StickyCactus>().First();
            // The sticking part sits under a copy whose name starts with SKI_Tree_Cactus, which is
            // not the Cactus_A object made in Dress.
            Assert.StartsWith("SKI_Tree_Cactus", cactus.transform.parent.name);
            Assert.NotNull(cactus.GetComponent<Collider>());
            cactus.GetComponent<CollisionModifier>().Collide(C, null, torso);
            // Forces and injury were cleared in the constructor, so any harm from the cactus would
            // show up here.
            Assert.Empty(C.forces);
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Injury));

            var fungus = All<ClimbModifierSurface>().First(s => s.applyStatus && s.statusType == CharacterAfflictions.STATUSTYPE.Poison);
            // A 0.1 s climb adds 0.03 poison; the touch that follows adds 0.035, making 0.065.
            fungus.Climb(C, 0.1f);
            Assert.Equal(0.03f, Status(CharacterAfflictions.STATUSTYPE.Poison), 4);
            fungus.GetComponent<CollisionModifier>().Collide(C, null, torso);
            Assert.Equal(0.065f, Status(CharacterAfflictions.STATUSTYPE.Poison), 4);

            // Each spore zone's x, y, z give its centre and its w gives its reach, since a point w
            // + 1 to the right is expected to be outside.
            var zone = B.SporeZones.First();
            Put(new Vector3(zone.x, zone.y + 1f, zone.z));
            For(1.1f);
            // At least 0.04 spores after 1.1 s inside the zone.
            Assert.True(Status(CharacterAfflictions.STATUSTYPE.Spores) >= 0.04f);
            float before = Status(CharacterAfflictions.STATUSTYPE.Spores);
            Put(new Vector3(zone.x, zone.y + 1f, zone.z) + Vector3.right * (zone.w + 1f));
            For(1.1f);
            // Outside the zone, spores stay exactly where they were.
            Assert.Equal(before, Status(CharacterAfflictions.STATUSTYPE.Spores));
        }

        [Fact]
        public void SlipperyCliffCostsMoreStaminaClimbsSlowerAndKeepsSlippy()
        {
            // Excludes shaky islands, so the cliff's climb surface has only the slippery effect.
            var isle = B.Islands.Values.First(i => i.spec.slippery && !i.spec.shaky);
            var cliff = isle.GetComponent<ClimbModifierSurface>();
            C.data.isClimbing = true;
            // Climb returns the climb speed factor: 0.85 on a slippery cliff.
            float speed = cliff.Climb(C, 1f);
            Assert.Equal(0.85f, speed);
            // Starting from stamina 1, a 1 s climb costs 0.1 times 1.5, leaving 0.85.
            Assert.Equal(1f - 0.1f * 1.5f, C.data.currentStamina, 4);
            Assert.Equal(0.6f, C.data.slippy);
            // A slipperiness already above the cliff's 0.6 must stay as it is after climbing.
            C.data.slippy = 0.9f;
            cliff.Climb(C, 0.1f);
            Assert.Equal(0.9f, C.data.slippy);
        }

        [Fact]
        public void GustWarnsThenPushesTheOpenButNotTheShelteredCharacter()
        {
            var isle = P.islands.First(x => x.theme == Theme.Wind);
            // Steps the network time in 0.1 s until the gust's warning state starts, then starts
            // the test 0.2 s into the warning.
            double t = Net;
            while (Gust(t) != "预警") t += 0.1;
            NetNextFrame(t + 0.2);
            var open = isle.top + Vector3.up * 15f;
            Put(open);
            // Airborne, so the character is not holding a wall and the gust can push it.
            C.data.isGrounded = false;
            For(0.5f);
            Assert.Equal("!! 狂风将至！抓紧岩壁，或者躲到石头后面！ !!", World.GustText);
            Assert.True(Drawn(World.GustText));
            Assert.Empty(C.forces);
            var (clip, volume) = Assert.Single(World.GetComponent<AudioSource>().oneShots);
            Assert.Equal("wind_gust", clip.name);
            // Volume is GustVolume (0.5) times 0.4 plus 0.6 times the height fraction between
            // P.S.y and P.apexY. Halfway up, that is 0.5 times 0.7 = 0.35.
            Assert.Equal(0.5f * (0.4f + 0.6f * (open.y - P.S.y) / (P.apexY - P.S.y)), volume, 3);

            Assert.True(Until(() => World.GustText == "!! 阵风 !!", 2.5f));
            For(0.3f);
            Assert.NotEmpty(C.forces);
            // Force scales with the same height fraction. Halfway up: 48.6 times 0.625 times 0.55
            // = 16.71.
            float strength = 48.6f * (0.25f + 0.75f * (open.y - P.S.y) / (P.apexY - P.S.y)) * 0.55f;
            Assert.All(C.forces, f => Assert.Equal(strength, f.magnitude, 2));
            Vector3 dir = C.forces[0].normalized;
            // The gust pushes only sideways.
            Assert.Equal(0f, dir.y);

            C.forces.Clear();
            // 4.5 units downwind of the wind-break rock is in its lee, so no force may be applied
            // there.
            Put(WindBreak(isle) + dir * 4.5f);
            For(0.5f);
            Assert.Equal("阵风（你在背风处）", World.GustText);
            Assert.Empty(C.forces);
        }

        [Fact]
        public void WindIslandBlowsItsCrossWindOnItsOwnCycle()
        {
            var isle = P.islands.First(x => x.theme == Theme.Wind);
            Put(isle.top + Vector3.up * 15f);
            C.data.isGrounded = false;
            double t = Net;
            // Moves the network clock ahead 0.5 s per frame, for at most 40 frames (20 s), until
            // the island's cross-wind warning shows.
            for (int i = 0; i < 40 && World.GustText != "风口岛：横风要来了！躲到挡风石后面！"; i++)
            {
                NetNextFrame(t += 0.5);
                EngineLoop.Step();
            }
            Assert.Equal("风口岛：横风要来了！躲到挡风石后面！", World.GustText);
            C.forces.Clear();
            // A frame in the warning phase adds no force; the push only starts once the text turns
            // into the active cross-wind line.
            EngineLoop.Step();
            Assert.Empty(C.forces);
            Assert.True(Until(() => World.GustText == "!! 横风 !!", 2.6f));
            For(0.3f);
            Assert.NotEmpty(C.forces);
            // The cross-wind force does not depend on height: the wind direction times 56 times
            // 0.55, a magnitude of 30.8.
            Assert.All(C.forces, f => Assert.True(Vector3.Distance(isle.windDir.normalized * 56f * 0.55f, f) < 0.01f));

            // Shelter: both the body and the head must be behind the rock.
            var rock = WindBreak(isle);
            C.forces.Clear();
            Put(rock + isle.windDir.normalized * 4.5f);
            For(0.3f);
            Assert.Equal("横风（你在背风处，安全）", World.GustText);
            Assert.Empty(C.forces);
            // Casts down from 20 units above the rock over 25 units and keeps the highest hit on
            // the rock's own collider, giving the rock's top.
            var top = Physics.RaycastAll(rock + Vector3.up * 20f, Vector3.down, 25f).Where(h => h.collider.name == "SKI_WindBreak").Max(h => h.point.y);
            // The torso goes 0.3 below the rock's top, so the head, which is higher, sticks out
            // into the wind and the character counts as exposed.
            Put(new Vector3(rock.x, top - 0.3f, rock.z) + isle.windDir.normalized * 4.5f);
            For(0.3f);
            Assert.Equal("!! 横风 !!", World.GustText);
            Assert.NotEmpty(C.forces);
        }

        [Fact]
        public void FeatherSectionLightensTheLocalCharacterOnlyInsideIt()
        {
            var isle = P.islands.First(x => x.theme == Theme.Feather);
            var move = C.refs.movement;
            Put(isle.top + Vector3.up * 3f);
            C.data.isGrounded = false;
            // A long time since grounding is set on purpose, so the check that it is cut to 1.2
            // shows the feather section changed it.
            C.data.sinceGrounded = 5f;
            For(0.3f);
            // Inside the section, float is 0.42 and jump is 1.3; back at the start point, both
            // return to 1.
            Assert.Equal(0.42f, move.balloonFloatMultiplier, 4);
            Assert.Equal(1.3f, move.balloonJumpMultiplier, 4);
            Assert.Equal(1.2f, C.data.sinceGrounded);

            Put(new Vector3(0, 1, 2));
            For(0.3f);
            Assert.Equal(1f, move.balloonFloatMultiplier);
            Assert.Equal(1f, move.balloonJumpMultiplier);
        }

        [Fact]
        public void FallIntoTheSeaInjuresWarpsToThePreviousMainIslandAndShowsTheRescueText()
        {
            // A rescue within 4 s of the last would be held back by the guard, so the test waits
            // it out first.
            WaitRescueGuard();
            var throne = P.Get(P.route[P.route.Count - 1]);
            Put(throne.top + Vector3.up);
            // Standing on the route's last island for half a second makes it the latest main
            // island reached before the fall.
            For(0.5f);
            C.data.isGrounded = false;
            Put(new Vector3(60f, P.seaY - 2f, 100f));
            EngineLoop.Step();

            // The previous main island is the second-to-last route entry; its index is also the
            // island number the rescue text shows.
            int node = P.route.Count - 2;
            var back = P.Get(P.route[node]);
            var to = Assert.Single(C.warps);
            // The warp lands within 6.1 units across and 4 units up or down of that island's top.
            Assert.True(Flat(to - back.top).magnitude < 6.1f && Math.Abs(to.y - back.top.y) < 4f);
            Assert.Contains(PhotonHost.Rpcs, r => r.Method == "WarpPlayerRPC" && r.Target == RpcTarget.All);
            // This fall from the last island costs the full FallInjury, unlike the half charged
            // for short falls.
            Assert.Equal(P.g.FallInjury, Status(CharacterAfflictions.STATUSTYPE.Injury), 4);
            Assert.Equal($"落海！-15% · 回到第 {node} 座主岛", World.RescueText);
            For(0.5f);
            Assert.True(Drawn(World.RescueText));
            // The text is still shown 3.7 s after the fall and gone by 4.2 s.
            For(3.2f, null, 0.1f);
            Assert.NotEqual("", World.RescueText);
            For(0.5f, null, 0.1f);
            Assert.Equal("", World.RescueText);
        }

        [Fact]
        public void DriftingIslandMovesWithTheSharedClockTheSameForEveryClient()
        {
            // Needs an island with an amplitude over 0.5, so a quarter period makes a movement
            // large enough to measure.
            var drift = All<DriftIsland>().First(d => d.amp > 0.5f);
            double t = Net + 1.0;
            NetNextFrame(t);
            EngineLoop.Step();
            var a = drift.transform.position;
            NetNextFrame(t + drift.period * 0.25);
            EngineLoop.Step();
            var b = drift.transform.position;
            // A quarter period apart, the island has moved more than 0.3 units.
            Assert.True(Vector3.Distance(a, b) > 0.3f);

            // Another client, whose own clock reads something else, at the same network time.
            For(1.3f);
            NetNextFrame(t);
            EngineLoop.Step();
            // At the same network time the position matches within 0.001, so it depends on network
            // time alone.
            Assert.True(Vector3.Distance(a, drift.transform.position) < 1e-3f);
            // Puts the clock back at the furthest time reached, since it was just moved back to t.
            NetNextFrame(W.NetMax);
        }

        [Fact]
        public void SpiderDropsOnAClimberBelowAndBites()
        {
            var spider = B.Spiders.Values.First();
            var lurk = spider.body.position;
            // Four units straight below the spider; while the character is not climbing, the
            // spider stays put for 0.8 s.
            Put(spider.transform.position + Vector3.down * 4f);
            For(0.8f, null, 0.1f);
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Poison));

            // Climbing below is what sets the spider off: within 0.4 s its body drops more than a
            // unit.
            C.data.isClimbing = true;
            For(0.4f);
            Assert.True(spider.body.position.y < lurk.y - 1f);
            For(0.5f);
            // The bite adds 0.1 poison and takes 0.4 stamina from 1, leaving 0.6, as the log text
            // says.
            Assert.Equal(0.1f, Status(CharacterAfflictions.STATUSTYPE.Poison), 4);
            Assert.Equal(0.6f, C.data.currentStamina, 4);
            Assert.Contains(new Vector3(8f, 0.4f, 15f), GamefeelHandler.instance.shakes);
            Assert.True(W.Run.Has("被蜘蛛咬了：中毒 +10%，体力 -40%"));
        }

        [Fact]
        public void BounceMushroomLaunchesAlongItsTiltWithoutHarm()
        {
            var cap = All<CollisionModifier>().First(m => m.name == "BounceCollider");
            Put(cap.transform.position + Vector3.up);
            C.data.currentStamina = 0.5f;
            cap.Collide(C, null, C.GetBodypart(BodypartType.Torso));
            var push = Assert.Single(C.forces);
            // The push is the cap's forward axis times 25; a y above 20 shows that axis points
            // mostly upward.
            Assert.True(Vector3.Distance(cap.transform.forward * 25f, push) < 0.01f);
            Assert.True(push.y > 20f);
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Injury));
            // Bouncing adds 0.1 stamina, from 0.5 to 0.6.
            Assert.Equal(0.6f, C.data.currentStamina, 4);
        }

        [Fact]
        public void SteamVentPuffsTheCharacterStandingOnItUp()
        {
            var vent = B.Vents.First(v => !v.launcher);
            Action stand = () => Put(vent.transform.position + Vector3.up);
            // Sets the clock 0.1 s before the next puff, so the first push must come within 0.3 s.
            NextPuff(vent);
            Assert.True(Until(() => C.forces.Any(f => f == Vector3.up * 26f), 0.3f, stand));
            For(0.6f, stand);
            int puffs = C.forces.Count(f => f == Vector3.up * 26f);
            // At 30 frames a second the 0.6 s alone holds 18 frames, so 20 to 25 pushes means the
            // puff pushes on nearly every frame while it lasts.
            Assert.InRange(puffs, 20, 25);
        }

        [Fact]
        public void LaunchVentFlingsTheCharacterToTheNextIsland()
        {
            var vent = B.Vents.First(v => v.launcher);
            // The torso is a free body in flight; until then the player stands still on the vent.
            Torso.isKinematic = false;
            C.data.isGrounded = false;
            // Until launch, the torso is put back on the vent each frame with its speed zeroed, so
            // gravity cannot carry it away early.
            Action stand = () => { Put(vent.transform.position + Vector3.up * 1.2f); Torso.linearVelocity = Vector3.zero; };
            NextPuff(vent);
            // 0.02 s frames let the launch log entry come within the 0.3 s right after the puff.
            Assert.True(Until(() => W.Run.Has($"喷气口 #{vent.id}: 起飞"), 0.3f, stand, 0.02f));
            // Steered along its arc, it comes down on the target; the stand-in has no feet to stop it there.
            float nearest = float.MaxValue;
            // Tracks the closest the character's centre gets to the vent's target over 2 s of
            // flight.
            For(2f, () => nearest = Math.Min(nearest, Vector3.Distance(C.Center, vent.target)));
            Assert.True(nearest < 1.5f);
        }

        [Fact]
        public void FireJetBurnsOnlyWhileItIsOn()
        {
            var jet = B.Fires[B.Fires.Count - 1];
            Action stand = () => Put(jet.transform.position + new Vector3(0.5f, 1f, 0f));
            // frac is where the jet is within its cycle, measured as network time plus phase
            // modulo the period.
            double frac = (Net + jet.phase) % jet.period;
            // Moves the clock to 0.3 s before a cycle ends. Adding a period before the modulo
            // keeps the jump positive. Example: period 4, phase 1, Net 10 gives frac 3 and a jump
            // of 4.7 mod 4 = 0.7.
            NetNextFrame(Net + (jet.period - 0.3 - frac + jet.period) % jet.period);
            For(0.15f, stand);
            Assert.False(jet.On);
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Hot));
            Assert.True(Until(() => jet.On, 0.3f, stand));
            For(0.1f, stand);
            // One burn adds 0.07 heat and 0.05 injury.
            Assert.Equal(0.07f, Status(CharacterAfflictions.STATUSTYPE.Hot), 4);
            Assert.Equal(0.05f, Status(CharacterAfflictions.STATUSTYPE.Injury), 4);
            var push = Assert.Single(C.forces, f => f.y == 30f);
            // The push is 30 up and 45 across, along +x, away from the jet on the side where the
            // character stands.
            Assert.Equal(45f, Flat(push).magnitude, 3);
            Assert.True(push.x > 0f);
            // While it burns it hits again every 0.6 s; once off, it leaves the player alone.
            Assert.True(Until(() => !jet.On, jet.onTime, stand));
            // Three hits while the jet is on, one every 0.6 s; none in the 0.8 s after it turns
            // off, so heat totals 3 times 0.07 = 0.21.
            Assert.Equal(3, C.forces.Count(f => f.y == 30f));
            For(0.8f, stand);
            Assert.Equal(3, C.forces.Count(f => f.y == 30f));
            Assert.Equal(0.21f, Status(CharacterAfflictions.STATUSTYPE.Hot), 4);
        }

        [Fact]
        public void TemplePlateRaisesThePillarsAndTheySinkAfter()
        {
            var temple = B.Temples.Values.First();
            var pillar = temple.pillars[0];
            float low = pillar.position.y;
            float plate = temple.plate.localPosition.y;
            // Standing on the plate's centre holds it down.
            Put(temple.plateCenter + Vector3.up);
            For(2f, null, 0.1f);
            Assert.True(temple.Held);
            Assert.True(pillar.position.y > low + 0.5f);
            // A held plate sinks 0.1 below its resting height and comes back once released.
            Assert.Equal(plate - 0.1f, temple.plate.localPosition.y, 4);
            Assert.Equal("神殿机关：石柱正在升起！快往上爬！", World.HintText);

            Put(new Vector3(0, 1, 2));
            For(1f, null, 0.1f);
            Assert.False(temple.Held);
            // A second after the character steps off, the plate is released; the pillars must then
            // sink from this height.
            float high = pillar.position.y;
            For(1f, null, 0.1f);
            Assert.True(pillar.position.y < high - 0.01f);
            Assert.Equal(plate, temple.plate.localPosition.y, 4);
        }

        [Fact]
        public void HintNamesTheNearbyMechanism()
        {
            var temple = B.Temples.Values.First();
            // The hint is chosen by nearness: 4 units from the plate, 2.5 from the launch vent, 3
            // from the first jet.
            Put(temple.plateCenter + new Vector3(4f, 1f, 0f));
            EngineLoop.Step();
            Assert.Equal("神殿机关：站在金色石板上，神殿旁的石柱会升起来", World.HintText);
            Assert.True(Drawn(World.HintText));

            var vent = B.Vents.First(v => v.launcher);
            Put(vent.transform.position + new Vector3(2.5f, 1f, 0f));
            EngineLoop.Step();
            Assert.Equal("喷气口：站到冒白汽的石头上，等它喷气", World.HintText);

            var jet = B.Fires[0];
            Put(jet.transform.position + new Vector3(3f, 1f, 0f));
            EngineLoop.Step();
            // The jet's hint depends on whether it is burning at that moment, so the expected text
            // follows jet.On.
            Assert.Equal(jet.On ? "!! 喷火中 !!" : "喷火柱：冒火星的时候马上要喷了，等火停再过", World.HintText);

            var feather = P.islands.First(x => x.theme == Theme.Feather);
            Put(feather.top + Vector3.up * 3f);
            // The feather hint needs the character airborne over the section, as the lightening
            // itself does.
            C.data.isGrounded = false;
            For(0.3f);
            Assert.Equal("羽毛段：重力变小了，大胆往远处跳", World.HintText);
        }
    }

    /// <summary>
    /// Shares the hazard world; the tests here all wait out the rescue guard left by earlier falls.
    /// </summary>
    [Collection("hazard world")]
    public class FallRescueTests : HazardBase
    {
        public FallRescueTests(HazardWorld w) : base(w) { }

        [Fact]
        public void FallOfEightMetresOrLessTakesHalfTheInjury()
        {
            WaitRescueGuard();
            // Stands on the ground first, so the fall is measured from here; the test needs the
            // drop from this point down to below the sea to be within the short-fall limit.
            Put(new Vector3(0f, 1f, 30f));
            For(0.2f);
            C.data.isGrounded = false;
            Put(new Vector3(0f, P.seaY - 1f, 60f));
            EngineLoop.Step();
            Assert.Single(C.warps);
            // A short fall costs half of FallInjury.
            Assert.Equal(P.g.FallInjury * 0.5f, Status(CharacterAfflictions.STATUSTYPE.Injury), 4);
        }

        [Fact]
        public void ShallowWaterByTheBeachIsLeftAloneButAFastDiveFarOutIsCaughtAboveTheWater()
        {
            WaitRescueGuard();
            C.data.isGrounded = false;
            // At z 30, near the beach, being under water for 0.3 s causes no rescue.
            Put(new Vector3(0f, P.seaY - 1f, 30f));
            For(0.3f);
            Assert.Empty(C.warps);

            // At z 60, 3 units above the water, no rescue comes while the character falls slowly.
            Put(new Vector3(0f, P.seaY + 3f, 60f));
            For(0.3f);
            Assert.Empty(C.warps);
            // A downward average speed of 15 makes the rescue start above the water.
            C.data.avarageVelocity = Vector3.down * 15f;
            EngineLoop.Step();
            Assert.Single(C.warps);
        }

        [Fact]
        public void ASecondFallWithinFourSecondsWaitsForTheGuard()
        {
            WaitRescueGuard();
            C.data.isGrounded = false;
            // Put back in the sea on every frame, so only the guard can hold back a second rescue.
            Action sea = () => Put(new Vector3(0f, P.seaY - 2f, 60f));
            sea();
            EngineLoop.Step();
            Assert.Single(C.warps);
            // No second rescue within 3.8 s, then one within the next 0.5 s: the guard lasts about
            // 4 s.
            For(3.8f, sea, 0.25f);
            Assert.Single(C.warps);
            For(0.5f, sea, 0.1f);
            Assert.Equal(2, C.warps.Count);
        }
    }

    [Collection("hazard world")]
    public class HazardCooldownTests : HazardBase
    {
        public HazardCooldownTests(HazardWorld w) : base(w) { }

        [Fact]
        public void ThornBushPricksAtMostOnceInOneAndAHalfSeconds()
        {
            // The last bush found, probably not the one the thorn test touched, so its cooldown
            // starts fresh; both tests' thorns are cleared in the constructor anyway.
            var bush = All<ThornBush>().Last();
            var hit = bush.GetComponent<CollisionModifier>();
            Put(bush.transform.position + Vector3.up);
            hit.Collide(C, null, C.GetBodypart(BodypartType.Torso));
            For(0.7f);
            // A second touch 0.7 s later adds no thorn; one 1.6 s after the first does.
            hit.Collide(C, null, C.GetBodypart(BodypartType.Torso));
            Assert.Single(C.refs.afflictions.thorns);
            For(0.9f);
            hit.Collide(C, null, C.GetBodypart(BodypartType.Torso));
            Assert.Equal(2, C.refs.afflictions.thorns.Count);
        }

        [Fact]
        public void BridgeThatHoldsCreaksThenIgnoresStepsForSixSeconds()
        {
            var bridge = B.Bridges.Values.First();
            // Makes every step hold, so only the creak and its cooldown are tested.
            bridge.breakChance = 0f;
            var plank = bridge.planks[bridge.planks.Count / 2];
            Action step = () => { Put(plank.position + Vector3.up); plank.GetComponent<CollisionModifier>().Collide(C, null, C.GetBodypart(BodypartType.Torso)); };
            string held = $"木桥 #{bridge.id} 吱呀一声，这次撑住了";
            // Counts from this entry, because earlier tests may already have logged creaks for
            // this bridge.
            int before = W.Run.Count(held);
            Assert.True(Until(() => W.Run.Count(held) > before, 25f, step, 0.1f));
            // Steps again every 0.2 s for 6.4 s without any new creak; the next one must come
            // within the second after that.
            For(6.4f, step, 0.2f);
            Assert.Equal(before + 1, W.Run.Count(held));
            Assert.All(bridge.planks, p => Assert.True(p.GetComponent<Collider>().enabled));
            Assert.True(Until(() => W.Run.Count(held) > before + 1, 1f, step, 0.1f));
        }
    }

    [Collection("hazard world")]
    public class HazardClockTests : HazardBase
    {
        public HazardClockTests(HazardWorld w) : base(w) { }

        [Fact]
        public void FireJetCycleFollowsTheSharedNetworkClock()
        {
            var jet = B.Fires[0];
            double frac = (Net + jet.phase) % jet.period;
            // Picks a network time at least 1 s ahead. Example: period 4, phase 1, Net 10 gives
            // frac 3, (1.2) mod 4 = 1.2, and on = 12.2; 12.2 plus 1 is 13.2, which is 1.2 s into a
            // cycle.
            double on = Net + 1.0 + (jet.period - frac + 0.2) % jet.period;
            NetNextFrame(on);
            EngineLoop.Step();
            Assert.True(jet.On);
            // 0.3 s past the end of onTime the jet must be off.
            NetNextFrame(on + jet.onTime + 0.3);
            EngineLoop.Step();
            Assert.False(jet.On);
            For(0.9f);
            // After 0.9 s of local time, setting the same network time turns the jet back on, so
            // its cycle follows network time alone.
            NetNextFrame(on);
            EngineLoop.Step();
            Assert.True(jet.On);
            // Puts the clock back at the furthest time reached, since it was just moved back to
            // on.
            NetNextFrame(W.NetMax);
        }
    }

    /// <summary>
    /// A second world, for what needs other settings: falls left to the game (FallRespawn =
    /// Vanilla), on a seed whose islands carry tornado pads.
    /// </summary>
    public class VanillaFallWorld : HazardWorld
    {
        /// <summary>
        /// Goes through the same build and Dress steps as HazardWorld, on seed 1 with falls left to
        /// the game.
        /// </summary>
        public VanillaFallWorld() : base("[General]\nFixedSeed = 1\n[Fall]\nFallRespawn = Vanilla\n") { }
    }

    /// <summary>
    /// Not in the shared collection; xUnit builds one VanillaFallWorld for this class's tests only.
    /// </summary>
    public class VanillaFallTests : HazardBase, IClassFixture<VanillaFallWorld>
    {
        public VanillaFallTests(VanillaFallWorld w) : base(w) { }

        [Fact]
        public void VanillaFallRespawnLeavesTheFallToTheGame()
        {
            C.data.isGrounded = false;
            Put(new Vector3(60f, P.seaY - 2f, 100f));
            For(0.5f);
            // Falling into the sea here brings no rescue, no injury and no rescue text.
            Assert.Empty(C.warps);
            Assert.Equal(0f, Status(CharacterAfflictions.STATUSTYPE.Injury));
            Assert.Equal("", World.RescueText);
        }

        [Fact]
        public void TornadoPadSpinsUpThenSteersToTheHigherIsland()
        {
            var pad = B.Pads.First();
            // The torso must move freely for the pad to spin it and throw it.
            Torso.isKinematic = false;
            Action stand = () => { Put(pad.transform.position + Vector3.up); Torso.linearVelocity = Vector3.zero; };
            // Stands still on the pad each 0.02 s frame until a fall is recorded, within 1.5 s.
            Assert.True(Until(() => C.falls.Count > 0, 1.5f, stand, 0.02f));
            Assert.True(W.Run.Has($"旋风跳台 #{pad.id}: 起飞"));
            var spin = C.forces.Where(f => f.y == 30f).ToList();
            // The spin-up pushes 30 upward on each of 30 to 40 frames, each with more than 6 units
            // of sideways push.
            Assert.InRange(spin.Count, 30, 40);
            Assert.All(spin, f => Assert.True(Flat(f).magnitude > 6f));
            // The recorded fall lasts 2.4, and the fall is also sent to every client as an RPC.
            Assert.Equal(2.4f, C.falls[0]);
            Assert.Contains(PhotonHost.Rpcs, r => r.Method == "RPCA_Fall" && r.Target == RpcTarget.All);

            C.data.isGrounded = false;
            float nearest = float.MaxValue;
            // Tracks the closest approach to the pad's aim point over 4 s of airborne flight; that
            // point lies more than 3 units above the pad.
            For(4f, () => nearest = Math.Min(nearest, Vector3.Distance(C.Center, pad.aim)));
            Assert.True(nearest < 2f);
            Assert.True(pad.aim.y > pad.transform.position.y + 3f);
            // Grounding the character is what makes the landing get logged within 4 s.
            C.data.isGrounded = true;
            Assert.True(Until(() => W.Run.Has($"旋风跳台 #{pad.id}: 落地"), 4f));
        }
    }
}
