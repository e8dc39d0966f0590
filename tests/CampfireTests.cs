/*
 * Runs the plug-in through the Host harness under xUnit. Each test starts from Host.NewLevel, may
 * change Plugin settings or PhotonNetwork.IsMasterClient, and moves the scout with Goto and
 * LookAt. It presses interact with Hold or Use and advances time with Run or SetTime, then checks
 * branches, tents, fire pits, safe zones or the Cold status. The helpers below wrap the steps that
 * repeat: Place carries a fresh branch to a spot, Offered tells whether the prompt names a bush,
 * and Box and Terrain add scenery. Settings changed inside a test are not restored here.
 */
using System.Linq;
using NightCamp.Items;
using NightCamp.Net;
using NightCamp.Systems;
using NightCamp.World;
using Photon.Pun;
using UnityEngine;
using Xunit;
using static CharacterAfflictions.STATUSTYPE;

namespace NightCamp.Tests
{
    public class CampfireTests
    {
        static readonly Vector3 BushA = new Vector3(-3, 0.6f, 4);
        static Character Me => Host.Me;
        /// <summary>
        /// The items are copied into an array when read, so a count taken in a test does not change
        /// as more branches spawn.
        /// </summary>
        static Item[] Branches => Item.ALL_ITEMS.Where(ItemRegistry.IsBranches).ToArray();
        static Item[] Tents => Item.ALL_ITEMS.Where(ItemRegistry.IsTent).ToArray();
        static string Prompt => GUIManager.instance.interactPromptText.text;
        static float C(Character c) => c.refs.afflictions.GetCurrentStatus(Cold);

        /// <summary>
        /// Returns the change the status really took, not v. At a lit pit the ColdPatch test asks
        /// for 0.2 and gets 0.04 back.
        /// </summary>
        static float Add(Character c, float v)
        {
            float b = C(c);
            c.refs.afflictions.AddStatus(Cold, v);
            return C(c) - b;
        }

        /// <summary>
        /// Spawns a branch at p and presses interact on it for zero seconds, which leaves it in the
        /// scout's hands for the next Use or Hold.
        /// </summary>
        static void Take(Vector3 p)
        {
            var b = Host.Spawn("NC_Branches", p);
            Host.LookAt(b.Center());
            Host.Hold(0);
        }

        // Picks up a branch beside the scout and places it 2 m ahead, at (x, z).
        static void Place(float x, float z)
        {
            // The scout stands 2 m short of the target, the branch spawns 1 m to its side, and Use
            // lasts 1.2 s. For example, Place(0, 2) stands at (0, 0), takes the branch at (1, 0,
            // 0) and aims at (0, 0, 2).
            Host.Goto(x, z - 2);
            Take(new Vector3(x + 1, 0, z - 2));
            Host.LookAt(new Vector3(x, 0, z));
            Host.Use(1.2f);
        }

        /// <summary>
        /// True only when the hovered object is named "Bush", so aiming at anything else counts as
        /// not offered.
        /// </summary>
        static bool Offered(float x, float z, Vector3 look)
        {
            Host.Goto(x, z);
            Host.LookAt(look);
            return GUIManager.instance.interactNameText.text == "Bush";
        }

        /// <summary>
        /// A cube mesh with a renderer but no collider, scaled to size, so only the bush index can
        /// notice it.
        /// </summary>
        static void Box(string name, Vector3 p, float size)
        {
            var go = new GameObject(name);
            go.transform.position = p;
            go.transform.localScale = Vector3.one * size;
            go.AddComponent<MeshFilter>().sharedMesh = Art.Cube;
            go.AddComponent<MeshRenderer>();
        }

        /// <summary>
        /// A 200 m wide slab on the terrain layer, tilted about the X axis by tilt degrees.
        /// </summary>
        static void Terrain(Vector3 p, float tilt)
        {
            var go = new GameObject("T") { layer = HelperFunctions.TerrainLayer };
            go.transform.position = p;
            go.transform.rotation = Quaternion.Euler(tilt, 0, 0);
            go.AddComponent<BoxCollider>().size = new Vector3(200, 1, 200);
        }

        [Fact]
        public void BranchScatter_HostScatters15To50mFromTheScout_UpToTheCap_AndTheStartingTentComesOnce()
        {
            Host.NewLevel();
            // A fixed seed makes the scatter positions repeatable.
            Random.InitState(5);
            Plugin.MaxBranchesNearPlayers.Value = 4;
            // No tent exists at 7.5 s but one exists by 8.5 s. Destroying it then checks that 35
            // more seconds bring no second tent.
            Host.Run(7.5f);
            Assert.Empty(Tents);
            Host.Run(1f);
            PhotonNetwork.Destroy(Assert.Single(Tents).gameObject);
            Host.Run(35f);
            Assert.Empty(Tents);
            var bs = Branches;
            Assert.Equal(4, bs.Length);
            // The cap of 4 holds, and each branch lies 15 to 50 m from the origin on the ground
            // plane, with 0.1 m of slack at both ends.
            Assert.All(bs, b => Assert.InRange(new Vector2(b.transform.position.x, b.transform.position.z).magnitude, 14.9f, 50.1f));
        }

        [Fact]
        public void BranchScatter_NothingOnAClient_NoTentBesideAWornOrPitchedOne_NoBranchOnSlopesOver40DegOrLedgesOver25m()
        {
            Host.NewLevel();
            // As a client the scatter must not run, and it must not even log a refusal.
            PhotonNetwork.IsMasterClient = false;
            Host.Run(11f);
            Assert.False(Host.Logged("BranchScatter") || Host.Logged("Only the host"));

            Host.NewLevel();
            // Wearing the tent backpack stops the starting tent, and the raised plateau puts every
            // candidate spot on a ledge.
            Me.player.backpackSlot.backpackType = ItemRegistry.TentType;
            Terrain(new Vector3(0, 29.5f, 0), 0); // a plateau 29 m above the scout
            Host.Run(11f);
            Assert.Empty(Branches);
            Assert.Empty(Tents);

            Host.NewLevel();
            PhotonNetwork.InstantiateRoomObject("NC_PlacedTent", new Vector3(5, 0, 5), Quaternion.identity);
            // With the level's Ground collider disabled, ray casts can only hit the 45 degree
            // slope, and the pitched tent at (5, 0, 5) stops the starting tent.
            Object.FindObjectsByType<BoxCollider>(FindObjectsSortMode.None).First(c => c.name == "Ground").enabled = false;
            Terrain(Vector3.zero, 45); // only a 45 degree slope through the scout
            Host.Run(11f);
            Assert.Empty(Branches);
            Assert.Empty(Tents);
        }

        [Fact]
        public void Bushes_LookingOffersTheSearch_SearchingMarksItAndDropsABranch_ASecondSearchDoesNothing()
        {
            Host.NewLevel();
            Plugin.BushBranchChance.Value = 1f;
            // Chance 1 makes every search drop a branch, and a cap of 0 stops the scatter, so
            // Single counts only the bush's drop.
            Plugin.MaxBranchesNearPlayers.Value = 0;
            Host.Run(3.2f);
            Assert.True(Offered(-3, 6, BushA));
            Assert.Equal("Search for branches", Prompt);
            Host.Hold(1.6f);
            Assert.Equal("Already searched", Prompt);
            Assert.Single(Branches);
            Host.Hold(1.6f);
            // A direct request for a bush that is already searched must leave the count at one.
            ModNet.RequestSearchBush(BushA, 1f); // as from another scout at once
            Assert.Single(Branches);
        }

        [Fact]
        public void Bushes_IndexesOnlyKeywordNamedMeshesOf0_3To6m()
        {
            Host.NewLevel();
            // With this keyword list BushA is no longer offered, and the two rock boxes sit just
            // outside the size range at 0.25 m and 6.5 m.
            Plugin.BushNameKeywords.Value = " rock ,";
            Box("Rock_S", new Vector3(20, 0.125f, 0), 0.25f);
            Box("Rock_L", new Vector3(40, 3.25f, 0), 6.5f);
            Host.Run(3.2f);
            Assert.True(Offered(8, 6, new Vector3(8, 0.5f, 8)));
            Assert.False(Offered(-3, 6, BushA));
            Assert.False(Offered(20, -1, new Vector3(20, 0.125f, 0)));
            Assert.False(Offered(40, -5, new Vector3(40, 3.25f, 0)));
        }

        [Fact]
        public void Bushes_ReachIs2mPastTheRim_AimWithinItsAngularRadiusPlus5Deg_AndAClientMarksItFromTheHostsBroadcast()
        {
            Host.NewLevel();
            Host.Run(3.2f);
            // From z 6.5 and 6.95 the rim is 1.8 m and 2.2 m away, on either side of the 2 m
            // reach.
            Assert.True(Offered(-3, 6.5f, BushA)); // rim 1.8 m away
            Assert.False(Offered(-3, 6.95f, BushA)); // rim 2.2 m away
            // from here Bush_A spans 21.8 degrees: 24 off is offered, 30 off is not
            Assert.True(Offered(-3, 6, BushA + Vector3.right));
            Assert.False(Offered(-3, 6, BushA + Vector3.right * 1.3f));
            // A client never searched the bush itself, so the host's broadcast alone must mark it.
            PhotonNetwork.IsMasterClient = false;
            ModNet.BroadcastBushSearched(BushA);
            Assert.True(Offered(-3, 6, BushA));
            Assert.Equal("Already searched", Prompt);
        }

        [Fact]
        public void Campfire_PlacingStartsAPile_AddingGrowsIt_AFullPileLights_AndNightEndPutsItOut()
        {
            Host.NewLevel();
            Place(0, 2);
            var pit = Assert.Single(FirePit.All);
            Assert.Equal(1, pit.branchCount);
            // Two placements at 0, 2 and 0, 3 land in one pile, and holding a branch on the pit
            // for 1 s adds the third.
            Place(0, 3);
            Assert.Equal(2, pit.branchCount);
            Host.Goto(0, 0);
            Take(new Vector3(1, 0, 0));
            Host.LookAt(pit.Center());
            Host.Hold(1f);
            Assert.Equal(3, pit.branchCount);
            Assert.False(pit.lit);
            // Three branches make a full pile, and a 3.2 s hold lights it. It stays lit at 22:00
            // and goes out once the clock moves to 6.5.
            Host.Hold(3.2f);
            Assert.True(pit.lit);
            Host.SetTime(22);
            Host.Run(0.2f);
            Assert.True(pit.lit);
            Host.SetTime(6.5f, 2);
            Host.Run(0.2f);
            Assert.False(pit.lit);
        }

        [Fact]
        public void FirePit_JoinsWithin2_5m_CapsTheCount_RefusesLightingBelowIt_ALitPileTakesNoBranch_OnlyTheHostPutsItOut()
        {
            Host.NewLevel();
            Place(0, 2);
            // The second branch lands 2.4 m from the first and joins it. A third at 2.6 m starts a
            // second pit.
            Place(0, 4.4f);
            var pit = Assert.Single(FirePit.All);
            Place(0, 4.6f);
            Assert.Equal(2, FirePit.All.Count);
            Assert.Equal(2, pit.branchCount);
            // A light request with two branches must be refused.
            pit.photonView.RPC("NC_RequestLight", RpcTarget.MasterClient);
            Assert.False(pit.lit);
            Place(0, 2);
            // Two more placements stop at the cap of three.
            Place(0, 2);
            Assert.Equal(3, pit.branchCount);
            Host.Goto(0, 0);
            Host.LookAt(pit.Center());
            Host.Hold(3.2f);
            Assert.True(pit.lit);
            // Placing a branch on the lit pile must leave it lit.
            Place(0, 2);
            Assert.True(pit.lit);
            Host.SetTime(22);
            Host.Run(0.1f);
            // Once this side is no longer the master client, morning must not put the fire out.
            PhotonNetwork.IsMasterClient = false;
            Host.SetTime(7, 2);
            Host.Run(0.1f);
            Assert.True(pit.lit);
        }

        [Fact]
        public void SafeZones_UnlitFiresGiveNoSafety_ACampfireReachesTheLargerOfItsRadiusAndFireZoneRadius()
        {
            Host.NewLevel();
            Place(30, 0);
            var c = Campfire.ALL_CAMPFIRES[0];
            // Before any campfire is lit, neither the placed pit at (30, 0) nor the level campfire
            // counts as safe.
            Assert.False(SafeZones.IsInSafeZone(new Vector3(30, 0, 0.5f)));
            Assert.False(SafeZones.IsInSafeZone(new Vector3(0, 0, 11)));
            c.Lit = true;
            Assert.True(SafeZones.IsInSafeZone(new Vector3(0, 0, 5)));
            Assert.False(SafeZones.IsInSafeZone(new Vector3(0, 0, 3)));
            // Raising the campfire's own radius to 10 extends the zone to the point at z 3.
            c.moraleBoostRadius = 10;
            Assert.True(SafeZones.IsInSafeZone(new Vector3(0, 0, 3)));
        }

        [Fact]
        public void Warmth_AtALitPitAtNight_ColdMelts_AndIncomingColdIsCutByColdProtection()
        {
            Host.NewLevel();
            Host.SetTime(22);
            Me.refs.afflictions.AddStatus(Cold, 0.5f);
            Host.LitPit(new Vector3(0, 0, 2));
            float c0 = C(Me);
            Host.Run(1f);
            // a second melts 0.05 and lets in a fifth of the night's 0.01
            Assert.InRange(c0 - C(Me), 0.0475f, 0.0485f);
        }

        [Fact]
        public void ColdPatch_CutsOnlyAddedCold_OnlyForTheLocalScout_OnlyAtALitPlayerBuiltPit()
        {
            Host.NewLevel();
            Place(30, 0);
            // Far from any lit pit, the whole 0.2 arrives.
            Assert.Equal(0.2f, Add(Me, 0.2f), 4);
            Campfire.ALL_CAMPFIRES[0].Lit = true;
            Host.Goto(0, 10);
            Assert.Equal(0.2f, Add(Me, 0.2f), 4);
            Host.LitPit(new Vector3(0, 0, 2));
            Host.Goto(0, 0);
            // A fifth of 0.2 gets through at the lit pit, and removing cold is not cut.
            Assert.Equal(0.04f, Add(Me, 0.2f), 4);
            Assert.Equal(-0.1f, Add(Me, -0.1f), 4);
            // the bot stands 7.3 m from the pit
            Assert.Equal(0.2f, Add(Character.AllCharacters.First(c => c.isBot), 0.2f), 4);
        }

        [Fact]
        public void Cooking_HoldingFoodAtTheLitPitForTheCookTime_CooksIt()
        {
            Host.NewLevel();
            var pit = Host.LitPit(new Vector3(0, 0, 2));
            var m = Item.ALL_ITEMS.First(i => i.cooking != null);
            Host.LookAt(m.Center());
            Host.Hold(0);
            Host.LookAt(pit.Center());
            // After 4.5 s of holding the food is still raw, and after 5.2 s more it has cooked
            // once.
            Host.Hold(4.5f);
            Assert.Equal(0, m.cooking.timesCooked);
            Host.Hold(5.2f);
            Assert.Equal(1, m.cooking.timesCooked);
        }
    }
}
