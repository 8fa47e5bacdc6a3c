/*
 * Keeps a regenerating shoal of fish floating in formation beside a character and hands them out
 * as throws. Update tops the shoal up, all at once on the first live frame and then one fish at a
 * time once a pause after the last throw has passed, and it grows one larger fish only while the
 * shoal is full. Plan picks what a throw takes and stores it for TryCollect. Release then takes
 * those serials out, rebuilds the rest to match the order, and reports each thrown fish's position
 * and body. LateUpdate places every fish each frame from the body's facing, and Clear and
 * OnDisable drop them all.
 */
using System.Collections.Generic;
using GojoSatoruMod.Components;
using GojoSatoruMod.Dagon.Visuals;
using RoR2;
using UnityEngine;

namespace GojoSatoruMod.Dagon.Components
{
    internal sealed class DagonShoal : MonoBehaviour, IJujutsuAmmoPackRefill
    {
        /// <summary>
        /// Stock at level 1. CapacityAt adds one per level above that, up to MaxCapacity.
        /// </summary>
        internal const int BaseCapacity = 12;
        internal const int MaxCapacity = BaseCapacity * 2;
        internal const int FishPerLevel = 1;
        internal const int GrownLevel = 13;
        /// <summary>
        /// HasteAt scales from 1 at level 1 up to this value at GrownLevel and holds it there.
        /// </summary>
        internal const float GrownHaste = 2f;
        /// <summary>
        /// Scaled seconds per new fish in Update, and also the floor for the attack-speed term
        /// there.
        /// </summary>
        private const float FishInterval = 0.1f;
        /// <summary>
        /// Scaled seconds for the larger fish to grow from nothing to ready.
        /// </summary>
        private const float FerociousGrow = 0.6f;
        /// <summary>
        /// The number of fish a held throw waits for, and the size of each half of Wing.
        /// </summary>
        internal const int VolleySize = 6;
        internal const float HunterChance = 0.4f;

        private const float AppearSeconds = 0.18f;
        // How quickly a fish flows to the slot Slot() gives it — a glide, so a change of
        // slot reads as the shoal opening rather than the formation snapping.
        private const float FollowSeconds = 0.14f;
        /// <summary>
        /// Divided by Update's rate, so a faster owner resumes regrowth sooner after a throw.
        /// </summary>
        internal const float RegenDelay = 0.8f;

        internal const float HangScale = 0.55f;
        internal const float FerociousHangScale = 0.4f;

        /// <summary>
        /// Offsets are right, up and forward in the frame from Frame. Slot mirrors the x of indices
        /// 0 to 5 to the left side and uses them as given for indices 6 to 11.
        /// </summary>
        private static readonly Vector3[] Wing =
        {
            new Vector3(0.4f, 1.07f, -0.9f),
            new Vector3(1.02f, 0.93f, -1.25f),
            new Vector3(0.95f, 0.37f, -0.9f),
            new Vector3(1.13f, -0.16f, -1.25f),
            new Vector3(0.55f, -0.4f, -0.9f),
            new Vector3(0.22f, -0.78f, -1.25f),
        };

        /// <summary>
        /// Slots for capacity above BaseCapacity, filled in pairs: each row is used once mirrored
        /// and once as given.
        /// </summary>
        private static readonly Vector3[] OuterWing =
        {
            new Vector3(1.48f, 1.05f, -0.9f),
            new Vector3(1.7f, 0.62f, -1.25f),
            new Vector3(1.8f, 0.15f, -0.9f),
            new Vector3(1.76f, -0.33f, -1.25f),
            new Vector3(1.58f, -0.77f, -0.9f),
            new Vector3(1.18f, -0.98f, -1.25f),
        };

        private static readonly Vector3 FerociousSlot = new Vector3(0f, 0.3f, -1.1f);

        /// <summary>
        /// Waiting fish, kept in serial order starting at Head, with ushort wraparound.
        /// </summary>
        private readonly List<Waiting> fish = new List<Waiting>(MaxCapacity);
        private CharacterBody body;
        private ushort nextSerial;
        /// <summary>
        /// Starts at negative infinity so regrowth is never held back before the first throw.
        /// </summary>
        private float lastThrow = float.NegativeInfinity;
        /// <summary>
        /// Scaled time banked toward the next fish.
        /// </summary>
        private float regen;
        /// <summary>
        /// The last usable flattened facing, kept for frames where the facing has no horizontal
        /// part.
        /// </summary>
        private Vector3 frameForward = Vector3.forward;

        /// <summary>
        /// Null until GrowBig first sees growth above zero.
        /// </summary>
        private Waiting big;
        private float bigGrowth;
        /// <summary>
        /// Set on the first live Update so the shoal fills at once; OnDisable clears it.
        /// </summary>
        private bool filled;

        /// <summary>
        /// The last order from Plan, handed out once by TryCollect.
        /// </summary>
        private Order pending;
        private bool hasPending;

        internal int Count => fish.Count;
        internal bool BigReady => bigGrowth >= 1f;

        // The stock, for everything that reads how many there are.
        internal int Capacity => CapacityAt(body ? body.level : 1f);

        /// <summary>
        /// Example: level 5.7 floors to 5, giving 12 + 4 = 16. Level 20 would give 31 and is capped
        /// at 24.
        /// </summary>
        internal static int CapacityAt(float level)
        {
            int extra = Mathf.Max(0, Mathf.FloorToInt(level) - 1);
            return Mathf.Min(BaseCapacity + extra, MaxCapacity);
        }

        /// <summary>
        /// Example: level 7 gives t = 6 / 12 = 0.5 and a haste of 1.5. Level 13 and above give 2.
        /// </summary>
        internal static float HasteAt(float level)
        {
            float t = Mathf.Clamp01((Mathf.Floor(level) - 1f) / (GrownLevel - 1f));
            return Mathf.Lerp(1f, GrownHaste, t);
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>();
        }

        // A fresh consume throws even a single fish; a held one waits for a full volley
        // or the grown one.
        internal bool CanThrow(bool fresh) =>
            fish.Count >= VolleySize || BigReady || (fresh && fish.Count > 0);

        /// <summary>
        /// Checks a full volley first, then the larger fish, then a fresh press that empties what
        /// is left, so the larger fish is thrown only when fewer than six wait. With none of these
        /// the order is empty but is still stored as pending. Example: 8 fish with Head 10 give
        /// Count 6 and Remaining 2.
        /// </summary>
        internal Order Plan(bool fresh)
        {
            var order = new Order { Head = Head };

            if (fish.Count >= VolleySize)
            {
                order.Count = VolleySize;
            }
            else if (BigReady)
            {
                order.Big = true;
            }
            else if (fresh && fish.Count > 0)
            {
                order.Count = (byte)fish.Count;
            }

            // For a larger-fish order Count is zero, so every waiting fish remains.
            order.Remaining = (byte)(fish.Count - order.Count);

            if (!order.IsEmpty)
            {
                // An empty order leaves the regrowth pause alone.
                lastThrow = Time.time;
            }

            pending = order;
            hasPending = true;
            return order;
        }

        /// <summary>
        /// Returns true once per Plan; a second call hands back the same order but returns false.
        /// </summary>
        internal bool TryCollect(out Order order)
        {
            order = pending;
            bool had = hasPending;
            hasPending = false;
            return had;
        }

        /// <summary>
        /// The serials left afterwards depend only on the order, not on what was waiting. Example:
        /// Head 10, Count 6 and Remaining 3 throw serials 10 to 15, keep 16 to 18 (creating any
        /// that are missing), and set nextSerial to 19.
        /// </summary>
        internal void Release(Order order, List<Thrown> into)
        {
            into.Clear();
            lastThrow = Time.time;
            // Restarts the regrowth pause and drops banked progress.
            regen = 0f;

            // Released at the capacity the caster cast at, so the formation a volley flew
            // out of is the one its serials slot back into.
            int capacity = Capacity;

            Frame(out var anchor, out var right, out var forward);

            if (order.Big)
            {
                // The larger fish goes out under the order's Head serial. If it was never placed,
                // the throw starts from its slot.
                into.Add(new Thrown
                {
                    Serial = order.Head,
                    Hunter = false,
                    Position = big != null && big.Placed ? big.Nose : Place(anchor, right, forward, FerociousSlot),
                    Body = big?.Body,
                });

                big = null;
                bigGrowth = 0f;
            }

            for (uint i = 0; i < order.Count; i++)
            {
                var serial = (ushort)(order.Head + i);
                // A fish that is not present is still thrown, starting from its slot with no body.
                var one = Take(serial);

                into.Add(new Thrown
                {
                    Serial = serial,
                    Hunter = IsHunter(serial),
                    Position = one != null && one.Placed
                        ? one.Nose
                        : Place(anchor, right, forward, Slot(serial, capacity)),
                    Body = one?.Body,
                });
            }

            var end = (ushort)(order.Head + order.Count);

            for (int i = fish.Count - 1; i >= 0; i--)
            {
                // Unsigned subtraction measures the offset from end with wraparound, so only
                // serials from end to end + Remaining - 1 survive.
                if ((ushort)(fish[i].Serial - end) >= order.Remaining)
                {
                    fish[i].Body?.Destroy();
                    fish.RemoveAt(i);
                }
            }

            for (uint i = 0; i < order.Remaining; i++)
            {
                var serial = (ushort)(end + i);
                if (Find(serial) == null)
                {
                    Insert(serial, end);
                }
            }

            nextSerial = (ushort)(end + order.Remaining);
        }

        /// <summary>
        /// Mixes the serial and the owner's network id into 16 bits and compares them with a fixed
        /// threshold, so the same serial and owner always give the same answer. A body with no
        /// network identity uses 0.
        /// </summary>
        internal bool IsHunter(ushort serial)
        {
            var owner = body && body.networkIdentity ? body.networkIdentity.netId.Value : 0u;
            int mixed = serial * -1640531535 ^ ((int)owner + -1640531527) * 40503;
            mixed = (mixed ^ (int)((uint)mixed >> 15)) * -2048144777;
            mixed = (mixed ^ (int)((uint)mixed >> 13)) * -1028477379;
            return (uint)((mixed ^ (int)((uint)mixed >> 16)) & 0xFFFF) < 26214u;
        }

        /// <summary>
        /// The oldest waiting serial, or the next serial to arrive when the shoal is empty.
        /// </summary>
        private ushort Head => fish.Count > 0 ? fish[0].Serial : nextSerial;

        /// <summary>
        /// Example at capacity 16: serial 29 gives index 13 and extra 1, so OuterWing[0] as given.
        /// Serial 3 gives Wing[3] mirrored, and serial 9 gives Wing[3] as given. The clamp keeps a
        /// capacity of zero from dividing.
        /// </summary>
        private static Vector3 Slot(ushort serial, int capacity)
        {
            int index = serial % Mathf.Clamp(capacity, 1, MaxCapacity);

            if (index < BaseCapacity)
            {
                var pair = Wing[index % VolleySize];
                if (index < VolleySize)
                {
                    pair.x = -pair.x;
                }

                return pair;
            }

            int extra = index - BaseCapacity;
            var ring = OuterWing[extra / 2];
            if ((extra & 1) == 0)
            {
                ring.x = -ring.x;
            }

            return ring;
        }

        private Waiting Find(ushort serial)
        {
            for (int i = 0; i < fish.Count; i++)
            {
                if (fish[i].Serial == serial)
                {
                    return fish[i];
                }
            }

            return null;
        }

        private Waiting Take(ushort serial)
        {
            for (int i = 0; i < fish.Count; i++)
            {
                if (fish[i].Serial == serial)
                {
                    var one = fish[i];
                    fish.RemoveAt(i);
                    return one;
                }
            }

            return null;
        }

        // Kept in serial order from `origin`.
        private void Insert(ushort serial, ushort origin)
        {
            // Hunters get the shark body and its length; the others get the piranha.
            var hunter = IsHunter(serial);
            var one = Make(serial, hunter, hunter ? DagonFishController.HunterBodyLength : DagonFishController.BodyLength,
                hunter ? DagonFishBody.Kind.Shark : DagonFishBody.Kind.Piranha,
                "DagonShoalFish");

            int at = fish.Count;
            // Walks back from the end while the previous fish lies further from origin, so the
            // newest serial lands at the end in one step.
            while (at > 0 && (ushort)(fish[at - 1].Serial - origin) > (ushort)(serial - origin))
            {
                at--;
            }

            fish.Insert(at, one);
        }

        private void Arrive()
        {
            // Ordered from Head, so a serial that wraps past 65535 still sorts after the older
            // ones.
            Insert(nextSerial, Head);
            nextSerial++;
        }

        /// <summary>
        /// Tops up at once and drops banked progress. Does nothing while the body is missing or
        /// dead.
        /// </summary>
        internal void Fill()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                return;
            }

            int capacity = Capacity;
            while (fish.Count < capacity)
            {
                Arrive();
            }

            regen = 0f;
        }

        void IJujutsuAmmoPackRefill.RefillFromAmmoPack()
        {
            Fill();
        }

        private static Waiting Make(ushort serial, bool hunter, float length, DagonFishBody.Kind kind, string name)
        {
            var one = new Waiting
            {
                Serial = serial,
                Hunter = hunter,
                Length = length,
                Body = DagonFishBody.Create(kind, name, length),
            };

            one.Spine = one.SpineAt;
            return one;
        }

        /// <summary>
        /// Example at attack speed 1 and level 1: the rate is 1, so regrowth waits 0.8 s after a
        /// throw and then adds one fish every 0.1 s. Once the shoal is full, the larger fish is
        /// ready in 0.6 s. At level 13 the rate doubles, which halves each of these times.
        /// </summary>
        private void Update()
        {
            if (!body || !body.healthComponent || !body.healthComponent.alive)
            {
                Clear();
                return;
            }

            int capacity = Capacity;
            if (!filled)
            {
                filled = true;
                while (fish.Count < capacity)
                {
                    Arrive();
                }

                // The first fill also makes the larger fish ready at once.
                GrowBig(1f);
            }

            // The fish's own tick rides the owner's attack speed and level.
            float interval = Mathf.Max(FishInterval, body.attackSpeed) * HasteAt(body.level);

            // A throw within the scaled delay stops both regrowth and the larger fish's growth.
            if (Time.time - lastThrow < RegenDelay / interval)
            {
                return;
            }

            float time = Time.deltaTime * interval;

            if (fish.Count < capacity)
            {
                regen += time;
                while (regen >= FishInterval)
                {
                    // Capacity can be reached inside the loop; any leftover regen carries over.
                    if (fish.Count >= capacity)
                    {
                        break;
                    }

                    regen -= FishInterval;
                    Arrive();
                }
            }
            else if (!BigReady)
            {
                GrowBig(bigGrowth + time / FerociousGrow);
            }
        }

        /// <summary>
        /// Growth is clamped to 0..1. The fish object is made with serial 0 on the first positive
        /// growth and reused until Release or Clear drops it.
        /// </summary>
        private void GrowBig(float growth)
        {
            bigGrowth = Mathf.Clamp01(growth);

            if (big == null && bigGrowth > 0f)
            {
                big = Make(0, false, DagonFerociousController.BodyLength, DagonFishBody.Kind.Shark, "DagonShoalFerocious");
            }
        }

        /// <summary>
        /// Uses the aim direction as the heading and falls back to the flat forward when aim is
        /// missing or near zero.
        /// </summary>
        private void LateUpdate()
        {
            if (fish.Count == 0 && big == null)
            {
                return;
            }

            Frame(out var anchor, out var right, out var forward);
            var heading = body && body.inputBank ? body.inputBank.aimDirection : forward;
            if (heading.sqrMagnitude < 0.0001f)
            {
                heading = forward;
            }

            heading.Normalize();
            float dt = Time.deltaTime;
            int capacity = Capacity;

            for (int i = 0; i < fish.Count; i++)
            {
                var one = fish[i];
                one.Age += dt;

                // New fish scale up from zero to HangScale over AppearSeconds.
                Hang(one, Place(anchor, right, forward, Slot(one.Serial, capacity)), heading,
                    Mathf.Clamp01(one.Age / AppearSeconds) * HangScale, dt);
            }

            if (big != null)
            {
                big.Age += dt;
                // The larger fish shows at 20% size with zero growth and reaches full
                // FerociousHangScale when ready.
                Hang(big, Place(anchor, right, forward, FerociousSlot), heading,
                    Mathf.Lerp(0.2f, 1f, bigGrowth) * FerociousHangScale, dt);
            }
        }

        /// <summary>
        /// Right is Cross(up, forward), the side that positive x offsets go to.
        /// </summary>
        private void Frame(out Vector3 anchor, out Vector3 right, out Vector3 forward)
        {
            anchor = body ? body.corePosition : transform.position;

            var facing = body && body.characterDirection ? body.characterDirection.forward : transform.forward;
            facing.y = 0f;
            if (facing.sqrMagnitude > 0.0001f)
            {
                frameForward = facing.normalized;
            }

            forward = frameForward;
            right = Vector3.Cross(Vector3.up, forward);
        }

        // Walks the line from the anchor and stops short of the first wall it would meet.
        private static Vector3 Place(Vector3 anchor, Vector3 right, Vector3 forward, Vector3 offset)
        {
            var point = anchor + right * offset.x + Vector3.up * offset.y + forward * offset.z;

            if (Physics.Linecast(anchor, point, out var hit, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
            {
                // Backs off 0.4 units from the hit along the line so the point sits in front of
                // the wall.
                point = hit.point - (point - anchor).normalized * 0.4f;
            }

            return point;
        }

        private static void Hang(Waiting one, Vector3 slot, Vector3 heading, float grow, float dt)
        {
            // Its phase rides the serial, so the wing never sways as one piece.
            float phase = one.Serial * 1.7f;
            // The bob height scales with body length, 0.09 lengths each way.
            slot += Vector3.up * (Mathf.Sin(Time.time * 2.1f + phase) * 0.09f * one.Length);

            // The first placement snaps; later frames glide with SmoothDamp.
            if (!one.Placed)
            {
                one.Placed = true;
                one.Position = slot;
            }
            else
            {
                one.Position = Vector3.SmoothDamp(one.Position, slot, ref one.Velocity, FollowSeconds,
                    float.PositiveInfinity, dt);
            }

            // The nose sits half the scaled length ahead along the heading; Release also throws
            // from it.
            one.Nose = one.Position + heading * (one.Length * grow * 0.5f);

            if (one.Body == null)
            {
                return;
            }

            // Falls back when the heading is straight up or down, where the first cross product
            // vanishes.
            var side = Vector3.Cross(heading, Vector3.up);
            if (side.sqrMagnitude < 0.0001f)
            {
                side = Vector3.Cross(heading, Vector3.right);
            }

            side.Normalize();

            one.Forward = heading;
            one.Side = side;
            one.Beat = Time.time * 7f + phase;
            one.Grow = grow;
            one.Sway = 0.1f * one.Length;

            one.Body.Grow = grow;
            float wriggle = Mathf.Sin(Time.time * 5f + phase);
            one.Body.Redraw(one.Spine, heading, 10f + 4f * wriggle, 15f + 5f * wriggle);
        }

        /// <summary>
        /// Leaves filled set, so after a death Update regrows the shoal gradually instead of
        /// refilling it.
        /// </summary>
        private void Clear()
        {
            for (int i = 0; i < fish.Count; i++)
            {
                fish[i].Body?.Destroy();
            }

            fish.Clear();

            big?.Body?.Destroy();
            big = null;
            bigGrowth = 0f;
        }

        /// <summary>
        /// Clearing filled makes the next live Update fill the shoal and the larger fish at once.
        /// </summary>
        private void OnDisable()
        {
            Clear();
            filled = false;
        }

        /// <summary>
        /// Head is the first serial thrown, and Count fish follow from it. Remaining is how many
        /// stay, starting right after them.
        /// </summary>
        internal struct Order
        {
            internal ushort Head;
            internal byte Count;
            internal bool Big;
            internal byte Remaining;

            internal bool IsEmpty => Count == 0 && !Big;
        }

        private sealed class Waiting
        {
            internal ushort Serial;
            internal bool Hunter;
            internal float Length;
            internal DagonFishBody Body;

            internal Vector3 Position;
            internal Vector3 Velocity;
            internal bool Placed;
            internal float Age;

            /// <summary>
            /// Bound to SpineAt once in Make. Body.Redraw samples it, reading the fields below as
            /// Hang last set them.
            /// </summary>
            internal System.Func<float, Vector3> Spine;

            // The fish's own frame, rebuilt by each Hang before Spine is read.
            internal Vector3 Nose;
            internal Vector3 Forward;
            internal Vector3 Side;
            internal float Beat;
            internal float Grow;
            internal float Sway;

            /// <summary>
            /// t = 0 is the nose and t = 1 lies a full scaled length behind it, with a side wave
            /// whose width grows toward the tail.
            /// </summary>
            internal Vector3 SpineAt(float t)
            {
                return Nose - Forward * (t * Length * Grow)
                    + Side * (Mathf.Sin(t * 5.5f - Beat) * Sway * Grow * t);
            }
        }

        internal struct Thrown
        {
            internal ushort Serial;
            internal bool Hunter;
            internal Vector3 Position;
            internal DagonFishBody Body;
        }
    }
}
