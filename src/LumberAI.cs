using System.Collections.Generic;
using UnityEngine;

namespace LumberCampMod
{
    // A lumberjack's brain. It thinks on the configured interval rather than every frame, and between
    // thinks it finishes the job it was given: walking, chopping, picking up what fell, or filling its chest.
    // Chopping is Character.StartAttack, picking up is Humanoid.Pickup, and depositing is a real inventory move.
    public class LumberAI : BaseAI
    {
        private enum State
        {
            Idle,
            Chop,
            Collect,
            Deposit,
            GoHome
        }

        private const float IdleRethinkSeconds = 3.0f;
        private const float OrphanGraceSeconds = 30f;
        private const float StuckSeconds = 8f;

        // Give the felled trunk a moment to go before planting in its place.
        private const float ReplantDelaySeconds = 1.0f;

        // Longer than this on one job and something is stuck in a way a distance bound cannot see.
        private const float ChopJobTimeoutSeconds = 90f;

        // Once successive ticks stop bringing the target any closer for this long, the pawn swings from
        // where it stands and the direct fallback does the damage if the swing does not.
        private const float ApproachStallSeconds = 2.5f;

        // How long after a swing ends before it is judged, since the swing animation outlives the hit.
        private const float MissGraceSeconds = 0.75f;

        // Layers the swing's own ray/sphere cast tests, with and without terrain.
        private static int s_swingMask;
        private static int s_swingMaskTerrain;
        private static readonly RaycastHit[] s_swingHits = new RaycastHit[32];
        private float m_orphanSince = -1f;

        private LumberWorker m_worker;
        private Humanoid m_humanoid;

        private State m_state = State.Idle;
        private float m_thinkTimer;
        private bool m_wasOwner;

        private bool m_depositSynced;
        private int m_lastDepositRequest;
        private bool m_forceDeposit;
        private float m_axeTimer;
        private float m_gearTimer;

        private Choppable m_target;
        private Vector3 m_targetLastPos;
        private float m_targetHealth = -1f;
        private int m_swingsWithoutProgress;
        private bool m_swingInProgress;
        private bool m_swingWillMiss;
        private float m_judgeSwingAt = -1f;
        private float m_jobSince;

        private float m_closestApproach = float.MaxValue;
        private float m_approachStallSince = -1f;

        private ItemDrop m_drop;
        private Container m_chest;

        private Vector3 m_lastChopPos;
        private bool m_hasChopPos;
        private float m_replantAt = -1f;
        private Vector3 m_replantPos;
        private string m_replantFamily;

        private readonly Dictionary<int, float> m_blacklist = new Dictionary<int, float>();
        private readonly List<Choppable> m_scratch = new List<Choppable>();

        // Set whenever the brain means the body to stand still, so the stuck check does not count it.
        // Cleared at the top of UpdateAI every tick.
        private bool m_holdingPosition;

        private Vector3 m_stuckPos;
        private float m_stuckTimer;
        private float m_nextBlacklistPrune;

        public override void Awake()
        {
            base.Awake();
            m_worker = GetComponent<LumberWorker>();
            m_humanoid = m_character as Humanoid;
        }

        public override bool UpdateAI(float dt)
        {
            // Not the owner this tick: drop the cached bag so a later regain of ownership reloads
            // it from the ZDO instead of using stale contents.
            if (!base.UpdateAI(dt))
            {
                if (m_wasOwner)
                {
                    m_wasOwner = false;
                    if (m_worker != null)
                    {
                        m_worker.ForgetBag();
                    }
                }
                return false;
            }

            if (m_worker == null || m_humanoid == null)
            {
                return true;
            }

            // First tick as owner: load the bag and start from idle.
            if (!m_wasOwner)
            {
                m_wasOwner = true;
                m_worker.LoadBag();
                // A claim left over from before ownership changed hands is cleared, so other pawns
                // are not kept off that object.
                m_worker.Claim = ZDOID.None;
                m_state = State.Idle;
                m_thinkTimer = 0f;
            }

            // Every branch below that wants the pawn still sets this again. It must be cleared
            // first so a stale true from last tick cannot hide being stuck.
            m_holdingPosition = false;

            var camp = m_worker.ResolveCamp();
            if (camp == null)
            {
                TickOrphan();
                return true;
            }
            // A camp found again resets the grace clock, so a later absence starts a fresh 30 s.
            m_orphanSince = -1f;

            m_axeTimer -= dt;
            if (m_axeTimer <= 0f)
            {
                m_axeTimer = 2f;
                m_worker.EnsureAxe();
            }

            m_gearTimer -= dt;
            if (m_gearTimer <= 0f)
            {
                m_gearTimer = 2f;
                m_worker.EnsureGear();
            }

            // Replanting runs before the pause check, so a pending sapling still gets planted
            // while the camp is paused.
            TickReplant(camp);

            if (camp.Paused)
            {
                ClearJob();
                m_state = State.Idle;
                StayNear(dt, camp.transform.position, 4f);
                m_worker.SetStatus("Paused");
                return true;
            }

            // One bump of the counter queues one trip, and every pawn sees the same number.
            var depositRequest = camp.DepositRequest;
            if (!m_depositSynced)
            {
                // The first tick only records the counter, so an old request is not taken as a new one.
                m_depositSynced = true;
                m_lastDepositRequest = depositRequest;
            }
            else if (depositRequest != m_lastDepositRequest)
            {
                m_lastDepositRequest = depositRequest;
                // A request with nothing to carry is consumed without forcing a trip.
                if (m_worker.DepositableItems(m_worker.KeepSeeds).Count > 0)
                {
                    m_forceDeposit = true;
                    ClearJob();
                    m_state = State.Idle;
                    m_thinkTimer = 0f;
                }
            }

            m_thinkTimer -= dt;
            if (m_thinkTimer <= 0f)
            {
                m_thinkTimer = LumberCampConfig.ThinkInterval.Value;
                Think(camp);
            }

            switch (m_state)
            {
                case State.Chop:
                    TickChop(dt, camp);
                    break;
                case State.Collect:
                    TickCollect(dt);
                    break;
                case State.Deposit:
                    TickDeposit(dt);
                    break;
                case State.GoHome:
                    TickHome(dt, camp);
                    break;
                default:
                    StopMoving();
                    m_holdingPosition = true;
                    break;
            }

            TickStuck(dt);
            return true;
        }

        private void Think(LumberCamp camp)
        {
            // Pruning only removes entries that have already expired. IsBlacklisted checks the
            // time itself, so pruning affects memory only, not what is skipped.
            PruneBlacklist();

            // Keep working the thing in hand rather than restarting every think tick.
            switch (m_state)
            {
                case State.Chop:
                    if (m_target != null && m_target.IsAlive && camp.IsFamilyEnabled(m_target.Family))
                    {
                        return;
                    }
                    break;
                case State.Collect:
                    if (m_drop != null && m_drop.m_nview != null && m_drop.m_nview.IsValid())
                    {
                        return;
                    }
                    break;
                case State.Deposit:
                    if (m_chest != null && m_chest.m_nview != null && m_chest.m_nview.IsValid())
                    {
                        return;
                    }
                    break;
            }

            ClearJob();

            Vector3 center = camp.transform.position;
            Vector3 at = transform.position;
            float radius = camp.Radius;

            var carrying = m_worker.DepositableItems(m_worker.KeepSeeds);
            int carryingStacks = carrying.Count;
            bool full = m_worker.BagFull;

            // A bag that is only partly full deposits only when asked. Otherwise the pawn keeps
            // working until it is full.
            if (carryingStacks > 0 && (full || m_forceDeposit))
            {
                var chest = camp.FindChestFor(carrying, at, IsBlacklisted);
                if (chest != null)
                {
                    StartDeposit(chest);
                    return;
                }
                // A forced deposit with no chest that fits falls through to normal work; only a
                // full bag has to stop and go home.
                if (full)
                {
                    m_forceDeposit = false;
                    StartHome(camp.ChestCount == 0 ? "Bag full and no chest assigned" : "Bag full and every chest is full");
                    return;
                }
            }
            // The forced request is spent here whether or not it was served, so one bump never
            // causes more than one attempt.
            m_forceDeposit = false;

            // Clean up what is on the ground before hitting anything: the ground is what piles up.
            var anchor = m_hasChopPos ? m_lastChopPos : at;
            // The drop search reaches 6 units past the cleanup radius, so items rolling off the
            // edge of the camp are still found.
            var drop = WorldQuery.FindNearestDrop(center, WorldQuery.CleanupRadius(radius) + 6f, anchor,
                d => !IsBlacklisted(d.GetInstanceID()) && m_worker.CanCarry(d.m_itemData) &&
                     !LumberWorker.IsClaimedByAnother(d.m_nview.GetZDO().m_uid, m_worker));
            if (drop != null)
            {
                m_drop = drop;
                m_worker.Claim = drop.m_nview.GetZDO().m_uid;
                m_jobSince = Time.time;
                SetState(State.Collect);
                m_worker.SetStatus("Picking up " + Localization.instance.Localize(drop.m_itemData.m_shared.m_name));
                return;
            }

            WorldQuery.FindChoppables(center, radius, m_scratch);
            Choppable best = null;
            float bestScore = float.MaxValue;
            int tier = LumberCampConfig.ToolTier.Value;
            for (int i = 0; i < m_scratch.Count; i++)
            {
                var c = m_scratch[i];
                if (!camp.IsFamilyEnabled(c.Family) || c.MinToolTier > tier || IsBlacklisted(c.Id) ||
                    LumberWorker.IsClaimedByAnother(c.NetView.GetZDO().m_uid, m_worker))
                {
                    continue;
                }

                // Split wood before felling: it is already down.
                float score = (int)c.Kind * 1000f + Vector3.Distance(at, c.Position);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = c;
                }
            }

            if (best != null)
            {
                m_target = best;
                m_worker.Claim = best.NetView.GetZDO().m_uid;
                m_targetLastPos = best.Position;
                m_targetHealth = best.Health(-1f);
                m_swingsWithoutProgress = 0;
                m_swingInProgress = false;
                m_swingWillMiss = false;
                m_closestApproach = float.MaxValue;
                m_approachStallSince = -1f;
                m_jobSince = Time.time;
                SetState(State.Chop);
                m_worker.SetStatus(VerbFor(best) + " a " + best.Describe());
                Log("job: " + m_target.Name + " (" + m_target.Kind + ")");
                return;
            }

            if (carryingStacks > 0)
            {
                var chest = camp.FindChestFor(carrying, at, IsBlacklisted);
                if (chest != null)
                {
                    StartDeposit(chest);
                    return;
                }
            }

            StartHome(carryingStacks > 0 ? "Nothing left to cut; holding wood" : "Nothing left to cut");
        }

        private void StartDeposit(Container chest)
        {
            m_chest = chest;
            m_jobSince = Time.time;
            SetState(State.Deposit);
            m_worker.SetStatus("Carrying wood to a chest");
        }

        private void StartHome(string status)
        {
            SetState(State.GoHome);
            // Going home delays the next think by three seconds instead of the configured
            // interval, so a camp with nothing to do is not searched every tick.
            m_thinkTimer = IdleRethinkSeconds;
            m_worker.SetStatus(status);
        }

        private void SetState(State state)
        {
            m_state = state;
            // Each new state starts its stuck measurement from the current spot.
            m_stuckTimer = 0f;
            m_stuckPos = transform.position;
        }

        private void ClearJob()
        {
            m_target = null;
            m_drop = null;
            m_chest = null;
            m_swingInProgress = false;
            m_swingWillMiss = false;
            m_judgeSwingAt = -1f;
            m_closestApproach = float.MaxValue;
            m_approachStallSince = -1f;
            // Releasing the claim lets other pawns take the object on their next think.
            m_worker.Claim = ZDOID.None;
        }

        private static string VerbFor(Choppable c)
        {
            if (c.Kind == ChopKind.Log)
            {
                return "Splitting";
            }
            return c.IsStump ? "Clearing" : "Felling";
        }

        private void TickChop(float dt, LumberCamp camp)
        {
            if (m_target == null || !m_target.IsAlive)
            {
                OnTargetGone(camp);
                return;
            }

            if (Time.time - m_jobSince > ChopJobTimeoutSeconds)
            {
                // A job that runs over 90 s is put aside for 120 s, longer than the 60 s used for
                // unreachable targets.
                Blacklist(m_target.Id, 120f, "could not finish");
                ClearJob();
                m_state = State.Idle;
                m_thinkTimer = 0f;
                return;
            }

            Vector3 at = transform.position;
            m_targetLastPos = m_target.Position;

            // The aim point and the reach come from the equipped weapon's own attack, so the range is the
            // player's melee test rather than a fixed number. A swing that the cast says would land counts
            // as close enough; otherwise the pawn walks in, unless its approach has stalled within reach.
            Vector3 castOrigin;
            float castRange;
            float rayWidth;
            bool cast = AttackCast(out castOrigin, out castRange, out rayWidth);

            Vector3 aim = m_target.ClosestPoint(cast ? castOrigin : at + Vector3.up);
            float dist = Utils.DistanceXZ(at, aim);
            float reach = CloseQuarters();
            bool lands = SwingWouldLand(aim);

            // Close needs both: within the larger of body reach and weapon range, and either
            // within body reach or stalled. So a pawn inside weapon range but outside body reach
            // keeps walking until it stops gaining ground.
            bool close = dist <= Mathf.Max(reach, castRange)
                && (dist <= reach || ApproachStalled(dist));
            if (!lands && !close)
            {
                // Stopping at 80% of reach leaves a margin, so arrival lands inside the close test
                // rather than on its edge.
                MoveTo(dt, aim, reach * 0.8f, dist > 12f);
                m_swingInProgress = false;
                m_swingWillMiss = false;
                m_judgeSwingAt = -1f;
                return;
            }

            m_holdingPosition = true;
            StopMoving();
            LookAt(aim);

            // Judge the result only once the swing has had time to land. Busy with the swing's own
            // animation, or never started, both look like "no progress", and counting them as misses would
            // cut down a reachable tree.
            bool attacking = m_humanoid.InAttack();
            // The swing has just ended. Start the grace clock and remember where the work is, so
            // the next think searches for drops from here.
            if (m_swingInProgress && !attacking)
            {
                m_swingInProgress = false;
                m_judgeSwingAt = Time.time + MissGraceSeconds;
                m_hasChopPos = true;
                m_lastChopPos = m_target.Position;
            }

            // A negative value means there is no swing waiting to be judged.
            if (m_judgeSwingAt >= 0f)
            {
                if (Time.time < m_judgeSwingAt)
                {
                    // While the grace period runs, no new swing starts, so each swing is judged
                    // before the next one begins.
                    return;
                }
                m_judgeSwingAt = -1f;

                float now = m_target.Health(-1f);
                // Progress is health appearing where it was unknown, or health dropping. Health
                // returning -1 on both reads, or staying the same, counts as no progress.
                if ((now >= 0f && m_targetHealth < 0f) || (now >= 0f && m_targetHealth >= 0f && now < m_targetHealth))
                {
                    m_swingsWithoutProgress = 0;
                }
                else
                {
                    m_swingsWithoutProgress++;
                    // A swing the cast already expected to miss, or two in a row without progress, fall
                    // back to the direct hit.
                    if (m_swingWillMiss || m_swingsWithoutProgress >= 2)
                    {
                        DirectHit();
                    }
                }
                m_swingWillMiss = false;
                m_targetHealth = m_target.Health(-1f);
            }

            if (attacking)
            {
                return;
            }

            float interval = AttackInterval();
            if (m_character.GetTimeSinceLastAttack() < interval)
            {
                return;
            }

            // A swing only starts while facing the aim within the weapon's angle, so the pawn
            // turns before it attacks.
            if (!IsLookingAt(aim, AttackAngle(), false))
            {
                return;
            }

            if (m_humanoid.StartAttack(null, false))
            {
                m_swingInProgress = true;
                // A swing the cast did not expect to land is remembered, so it falls back to
                // DirectHit even if the health check alone would have waited for a second miss.
                m_swingWillMiss = !lands;
                // The baseline is read at swing start so the later judgement compares against
                // health before this hit. Passing the old value as the fallback keeps it when
                // health cannot be read.
                m_targetHealth = m_target.Health(m_targetHealth);
            }
            else if (++m_swingsWithoutProgress >= 6)
            {
                // StartAttack has refused several times straight: do the damage directly instead.
                DirectHit();
            }
        }

        // The fallback for when the swing itself will not progress: the same kind of chop damage, applied
        // once directly through IDestructible.Damage instead of through an animation.
        private void DirectHit()
        {
            if (m_target == null || !m_target.IsAlive)
            {
                return;
            }

            var dest = m_target.Target.GetComponent<IDestructible>() ??
                       m_target.Target.GetComponentInParent<IDestructible>();
            if (dest == null)
            {
                return;
            }

            Vector3 point = m_target.ClosestPoint(transform.position + Vector3.up);
            var hit = new HitData();
            hit.m_damage.m_chop = LumberCampConfig.ChopDamage.Value;
            hit.m_toolTier = (short)LumberCampConfig.ToolTier.Value;
            hit.m_point = point;
            hit.m_dir = (point - transform.position).normalized;
            hit.m_hitType = HitData.HitType.EnemyHit;
            hit.m_skill = Skills.SkillType.WoodCutting;
            hit.SetAttacker(m_character);
            dest.Damage(hit);
            // The miss count restarts after a direct hit, so the next fallback needs fresh misses.
            m_swingsWithoutProgress = 0;
            Log("swing did not register on " + m_target.Name + "; chopped it directly");
        }

        private void OnTargetGone(LumberCamp camp)
        {
            var gone = m_target;
            m_target = null;
            m_swingInProgress = false;
            m_worker.Claim = ZDOID.None;

            if (gone != null)
            {
                m_hasChopPos = true;
                // The stored position is used because the target's own transform may already be
                // gone.
                m_lastChopPos = m_targetLastPos;

                // The flag is checked again when the delay runs out, in case it was switched off meanwhile.
                if (gone.IsStump && camp.Replant)
                {
                    m_replantAt = Time.time + ReplantDelaySeconds;
                    m_replantPos = m_targetLastPos;
                    m_replantFamily = gone.Family;
                }
            }

            m_state = State.Idle;
            m_thinkTimer = 0f;
        }

        // How close counts as close enough to swing from: the pawn's own radius plus a little headroom.
        private float CloseQuarters()
        {
            return m_character.GetRadius() + 0.6f;
        }

        // True once the pawn is within reach but has stopped getting any closer for ApproachStallSeconds.
        // Progress toward the target resets the clock rather than arming it.
        private bool ApproachStalled(float dist)
        {
            // The record resets when the pawn gains more than 0.15 or falls back more than 1.5;
            // drifting inside that band keeps the stall clock running. Example: best 2.0, now 1.9
            // keeps it, now 1.8 resets it.
            if (dist < m_closestApproach - 0.15f || dist > m_closestApproach + 1.5f)
            {
                m_closestApproach = dist;
                m_approachStallSince = Time.time;
                return false;
            }
            if (m_approachStallSince < 0f)
            {
                m_approachStallSince = Time.time;
                return false;
            }
            return Time.time - m_approachStallSince > ApproachStallSeconds;
        }

        private bool AttackCast(out Vector3 origin, out float range, out float rayWidth)
        {
            origin = transform.position + Vector3.up * 1.2f;
            range = 1.5f;
            rayWidth = 0f;

            var attack = m_humanoid.GetCurrentWeapon()?.m_shared?.m_attack;
            if (attack == null)
            {
                return false;
            }

            var from = transform;
            if (!string.IsNullOrEmpty(attack.m_attackOriginJoint))
            {
                var visual = m_character.GetVisual();
                var joint = visual != null ? Utils.FindChild(visual.transform, attack.m_attackOriginJoint) : null;
                if (joint != null)
                {
                    from = joint;
                }
            }

            origin = from.position + Vector3.up * attack.m_attackHeight + transform.right * attack.m_attackOffset;
            range = Mathf.Max(0.1f, attack.m_attackRange);
            rayWidth = Mathf.Max(0f, attack.m_attackRayWidth);
            return true;
        }

        // Casts the equipped weapon's own ray, or sphere when it has a ray width, from AttackCast()'s origin
        // toward the aim point, and reports whether the first object it hits is this target.
        private bool SwingWouldLand(Vector3 aim)
        {
            if (m_target == null || !m_target.IsAlive || !AttackCast(out var origin, out var range, out var rayWidth))
            {
                return false;
            }

            Vector3 dir = aim - origin;
            dir.y = 0f;
            // Aim straight above or below the origin has no horizontal direction to cast along.
            // Treat it as a hit rather than normalising a zero vector.
            if (dir.sqrMagnitude < 0.0001f)
            {
                return true;
            }
            dir.Normalize();

            var attack = m_humanoid.GetCurrentWeapon()?.m_shared?.m_attack;
            int mask = SwingMask(attack);

            int hits = rayWidth > 0f
                ? Physics.SphereCastNonAlloc(origin, rayWidth, dir, s_swingHits,
                    Mathf.Max(0f, range - rayWidth), mask, QueryTriggerInteraction.Ignore)
                : Physics.RaycastNonAlloc(origin, dir, s_swingHits, range, mask, QueryTriggerInteraction.Ignore);

            var self = m_character.gameObject;
            GameObject first = null;
            float best = float.MaxValue;
            // NonAlloc results are not sorted by distance, so the nearest non-self hit is searched
            // for explicitly. Results past the 32-entry buffer are never seen.
            for (int i = 0; i < hits && i < s_swingHits.Length; i++)
            {
                var col = s_swingHits[i].collider;
                if (col == null || col.gameObject == self)
                {
                    continue;
                }
                var obj = Projectile.FindHitObject(col);
                if (obj == null || obj == self)
                {
                    continue;
                }
                if (s_swingHits[i].distance < best)
                {
                    best = s_swingHits[i].distance;
                    first = obj;
                }
            }

            // Only the nearest object counts. A tree behind a rock or another character reports a
            // miss even when it is in range.
            return first != null && first == m_target.Target.gameObject;
        }

        private static int SwingMask(Attack attack)
        {
            // The masks are built on first use and then reused. Zero means "not built yet", since
            // the named layers always add bits.
            if (s_swingMask == 0)
            {
                s_swingMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "piece_nonsolid",
                    "character", "character_net", "character_ghost", "hitbox", "character_noenv", "vehicle");
                s_swingMaskTerrain = s_swingMask | LayerMask.GetMask("terrain");
            }
            return attack != null && attack.m_hitTerrain ? s_swingMaskTerrain : s_swingMask;
        }

        private float AttackInterval()
        {
            var weapon = m_humanoid.GetCurrentWeapon();
            // The weapon's AI interval is clamped to 0.4–3 s; with no weapon data, 1 s is used.
            return Mathf.Clamp(weapon?.m_shared != null ? weapon.m_shared.m_aiAttackInterval : 1f, 0.4f, 3f);
        }

        private float AttackAngle()
        {
            var weapon = m_humanoid.GetCurrentWeapon();
            float angle = weapon?.m_shared != null ? weapon.m_shared.m_aiAttackMaxAngle : 0f;
            // A zero or negative max angle from the weapon would make every facing test fail, so
            // it falls back to 20 degrees.
            return angle > 0f ? angle : 20f;
        }

        // A cleared stump is replaced by a sapling of the same family, so the camp's trees grow back.
        private void TickReplant(LumberCamp camp)
        {
            if (m_replantAt < 0f || Time.time < m_replantAt)
            {
                return;
            }
            // The pending replant is consumed before any check, so a failed attempt is never
            // retried.
            m_replantAt = -1f;

            if (!camp.Replant)
            {
                return;
            }

            SaplingInfo sapling = TreeFamilies.SaplingFor(m_replantFamily);
            if (sapling == null)
            {
                Log("no sapling exists for " + m_replantFamily);
                return;
            }

            var inventory = m_humanoid.GetInventory();
            ItemDrop.ItemData seed = null;

            // Unless replanting is free, it costs one matching seed from the bag.
            if (!LumberCampConfig.FreeReplant.Value)
            {
                foreach (var item in inventory.GetAllItems())
                {
                    if (item.m_shared != null && item.m_shared.m_name == sapling.SeedToken && item.m_stack > 0)
                    {
                        seed = item;
                        break;
                    }
                }
            }

            // FreeReplant skips the seed search entirely, so seed stays null and nothing is taken
            // from the bag.
            if (seed == null && !LumberCampConfig.FreeReplant.Value)
            {
                LumberCampPlugin.Log.LogInfo(
                    "Lumberjack cleared a " + m_replantFamily.ToLowerInvariant() + " stump but carries no " +
                    Localization.instance.Localize(sapling.SeedToken) + " to replant it.");
                m_worker.SetStatus("No seed to replant a " + TreeFamilies.DisplayName(m_replantFamily).ToLowerInvariant());
                return;
            }

            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(sapling.SaplingPrefab) : null;
            if (prefab == null)
            {
                return;
            }

            Vector3 pos = WorldQuery.SnapToGround(m_replantPos);
            var go = Object.Instantiate(prefab, pos, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            if (go == null)
            {
                return;
            }

            // The seed is removed only after the sapling exists, so a failed spawn costs nothing.
            if (seed != null)
            {
                inventory.RemoveOneItem(seed);
            }

            var piece = go.GetComponent<Piece>();
            if (piece != null && piece.m_placeEffect != null)
            {
                piece.m_placeEffect.Create(pos, Quaternion.identity);
            }

            m_worker.SetStatus("Planted a " + TreeFamilies.DisplayName(m_replantFamily).ToLowerInvariant() + " sapling");
            Log("replanted " + sapling.SaplingPrefab);
        }

        private void TickCollect(float dt)
        {
            if (m_drop == null || m_drop.m_nview == null || !m_drop.m_nview.IsValid())
            {
                m_drop = null;
                m_state = State.Idle;
                m_thinkTimer = 0f;
                return;
            }

            Vector3 at = m_drop.transform.position;
            float dist = Utils.DistanceXZ(transform.position, at);
            if (dist > 1.6f)
            {
                MoveTo(dt, at, 1.2f, dist > 12f);
                return;
            }

            m_holdingPosition = true;
            StopMoving();
            LookAt(at);
            // Asking for ownership does not make this tick's pickup succeed; the pickup is retried
            // each tick until it works or 6 s have passed.
            if (!m_drop.m_nview.IsOwner())
            {
                m_drop.RequestOwn();
            }

            if (m_humanoid.Pickup(m_drop.gameObject, false, false))
            {
                m_drop = null;
                m_state = State.Idle;
                m_thinkTimer = 0f;
            }
            else if (Time.time - m_jobSince > 6f)
            {
                // Timeouts here and in the chest wait are measured from m_jobSince, so they
                // include the walk to the object.
                Blacklist(m_drop.GetInstanceID(), 60f, "could not pick up");
                m_drop = null;
                m_state = State.Idle;
                m_thinkTimer = 0f;
            }
        }

        private void TickDeposit(float dt)
        {
            if (m_chest == null || m_chest.m_nview == null || !m_chest.m_nview.IsValid())
            {
                m_chest = null;
                m_state = State.Idle;
                m_thinkTimer = 0f;
                return;
            }

            Vector3 at = m_chest.transform.position;
            float dist = Utils.DistanceXZ(transform.position, at);
            if (dist > 2.4f)
            {
                MoveTo(dt, at, 1.8f, dist > 12f);
                return;
            }

            m_holdingPosition = true;
            StopMoving();
            LookAt(at);

            // Wait while someone has the chest open, and give up on it if that lasts too long.
            if (WorldQuery.ChestInUse(m_chest))
            {
                m_worker.SetStatus("Waiting for someone to close the chest");
                // The wait runs from when the deposit job started, not from arrival, so a long
                // walk shortens the wait.
                if (Time.time - m_jobSince > 30f)
                {
                    Blacklist(m_chest.GetInstanceID(), 20f, "chest stayed open");
                    m_chest = null;
                    m_state = State.Idle;
                    m_thinkTimer = 0f;
                }
                return;
            }

            // Moving an item changes the chest's ZDO, so claim the chest before moving anything into it.
            if (!m_chest.m_nview.IsOwner())
            {
                m_chest.m_nview.ClaimOwnership();
            }

            var chestInv = m_chest.GetInventory();
            var bagInv = m_humanoid.GetInventory();
            int moved = 0;

            foreach (var item in m_worker.DepositableItems(m_worker.KeepSeeds))
            {
                // Each stack goes in only if it fits whole, so a stack is never split between bag
                // and chest.
                if (chestInv.CanAddItem(item, item.m_stack))
                {
                    chestInv.MoveItemToThis(bagInv, item);
                    moved++;
                }
            }

            if (moved == 0)
            {
                // The chest filled between the think that picked it and arriving: try another rather than
                // holding the whole load until somebody empties one.
                Blacklist(m_chest.GetInstanceID(), 30f, "no room in");
            }
            else
            {
                // The bag is saved only when something was moved.
                m_worker.SaveBag();
                Log("stored " + moved + " stack(s)");
            }

            // After one attempt the job always ends, and the next think picks again for anything
            // left over.
            m_chest = null;
            m_state = State.Idle;
            m_thinkTimer = 0f;
        }

        private void TickHome(float dt, LumberCamp camp)
        {
            Vector3 center = camp.transform.position;
            float dist = Utils.DistanceXZ(transform.position, center);
            if (dist > 3f)
            {
                MoveTo(dt, center, 2.5f, dist > 15f);
            }
            else
            {
                StopMoving();
                m_holdingPosition = true;
                m_state = State.Idle;
            }
        }

        private void StayNear(float dt, Vector3 point, float dist)
        {
            if (Utils.DistanceXZ(transform.position, point) > dist)
            {
                MoveTo(dt, point, dist * 0.8f, false);
            }
            else
            {
                StopMoving();
                m_holdingPosition = true;
            }
        }

        // The camp can be unloaded for a while, or gone for good. Standing still and saying so is the
        // right answer for the first; the second is only acted on after a grace period.
        private void TickOrphan()
        {
            StopMoving();
            m_holdingPosition = true;
            m_worker.SetStatus("Waiting for its camp");

            if (m_orphanSince < 0f)
            {
                m_orphanSince = Time.time;
            }
            else if (Time.time - m_orphanSince > OrphanGraceSeconds && m_worker.CampIsGone())
            {
                LumberCampPlugin.Log.LogInfo("A lumberjack's camp no longer exists; sending it home.");
                m_worker.Dismiss();
            }
        }

        private void TickStuck(float dt)
        {
            // Idle, deliberate waiting and swinging all count as not stuck, and each resets the
            // reference spot.
            if (m_state == State.Idle || m_holdingPosition || m_humanoid.InAttack())
            {
                m_stuckTimer = 0f;
                m_stuckPos = transform.position;
                return;
            }

            // Moving more than 0.3 units resets the timer, so only 8 s within a 0.3 radius counts
            // as stuck.
            if (Vector3.Distance(transform.position, m_stuckPos) > 0.3f)
            {
                m_stuckPos = transform.position;
                m_stuckTimer = 0f;
                return;
            }

            m_stuckTimer += dt;
            if (m_stuckTimer < StuckSeconds)
            {
                return;
            }

            // Standing still with work in hand: that thing is not reachable as it stands, so choosing the
            // same one again next think would park it again.
            int blamed = m_target != null ? m_target.Id :
                         m_drop != null ? m_drop.GetInstanceID() :
                         m_chest != null ? m_chest.GetInstanceID() : 0;
            if (blamed != 0)
            {
                Blacklist(blamed, 60f, "could not reach");
            }

            ClearJob();
            m_state = State.Idle;
            m_thinkTimer = 0f;
            m_stuckTimer = 0f;
        }

        private bool IsBlacklisted(int id)
        {
            return m_blacklist.TryGetValue(id, out float until) && Time.time < until;
        }

        private void Blacklist(int id, float seconds, string why)
        {
            // Blacklisting again overwrites the old expiry rather than extending it.
            m_blacklist[id] = Time.time + seconds;
            Log(why + " target " + id + "; ignoring it for " + seconds + "s");
        }

        private void PruneBlacklist()
        {
            if (Time.time < m_nextBlacklistPrune || m_blacklist.Count == 0)
            {
                return;
            }
            // A full scan runs at most every 30 s. The list of expired keys lets them be removed
            // after the dictionary loop, not during it.
            m_nextBlacklistPrune = Time.time + 30f;

            var expired = new List<int>();
            foreach (var kv in m_blacklist)
            {
                if (Time.time >= kv.Value)
                {
                    expired.Add(kv.Key);
                }
            }
            foreach (int id in expired)
            {
                m_blacklist.Remove(id);
            }
        }

        private void Log(string message)
        {
            if (LumberCampConfig.DebugLogging.Value)
            {
                LumberCampPlugin.Log.LogInfo("[lumberjack " + GetInstanceID() + "] " + message);
            }
        }
    }
}
