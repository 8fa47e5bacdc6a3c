using System.Collections.Generic;
using EntityStates;
using GojoSatoruMod.Components;
using GojoSatoruMod.Config;
using GojoSatoruMod.Content;
using GojoSatoruMod.Dagon.Components;
using GojoSatoruMod.Dagon.Visuals;
using GojoSatoruMod.Visuals;
using JetBrains.Annotations;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace GojoSatoruMod.Dagon.States {
  // Special – Bathynomus: the shared windup cast (DagonCastState.TakeClip),
  // sending the isopod pair at the body under the crosshair, or at the
  // nearest target around the aim point otherwise
  // (DagonBathynomusController.Launch).
  [PublicAPI]
  public sealed class DagonBathynomusState : DagonCastState {
    internal const float GrabRadius = 15f;
    const float Duration = 0.6f;
    const float FireAt = 0.25f;
    const float HuntRange = 80f;
    internal const float HuntConeDegrees = 15f;
    const float OpenAirReach = 40f;

    /// <summary>
    /// Passed as an empty exclusion set so the fallback search skips nobody; it is shared and must
    /// never be written to.
    /// </summary>
    static readonly HashSet<HealthComponent> nothingExcluded = new HashSet<HealthComponent>();

    bool fired;
    Vector3 aimOrigin;
    Vector3 aimDirection;
    byte throwId;
    //Victim choice rides the cast: the authority picks it (or nobody in
    //range) and serializes it, so every peer throws at the same body.
    NetworkInstanceId victimId;
    Vector3 aimPoint;
    bool fromWire;

    public override void OnEnter() {
      base.OnEnter();
      characterBody.SetAimTimer(1f);
      // Only the authority aims and picks; peers receive these fields through OnDeserialize, which
      // sets fromWire before OnEnter runs.
      if (!fromWire) {
        var aim = GetAimRay();
        aimOrigin = aim.origin;
        aimDirection = aim.direction;
        throwId = DagonBathynomusKey.NextThrowId();
        Choose(aim);
      }
      JujutsuSfxAssets.PlayLightWhoosh(characterBody.corePosition, 0.9f);
      TakeClip(DagonClipWork.Heave, 0f, DagonClipWork.HeaveTop, FireAt);
    }

    void Choose(Ray aim) {
      var team = GetTeam();
      // Without a world hit within HuntRange, the fallback aim point is OpenAirReach along the
      // ray, so the nearest-target search still has a centre.
      var crosshairEnd = Physics.Raycast(aim, out var surface, HuntRange, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
        ? surface.point
        : aim.origin + aim.direction * OpenAirReach;
      // A body on the aim ray wins; only when there is none does the search fall back to the
      // nearest body around the crosshair point.
      var target = DagonHunt.First(team, aim, HuntRange, HuntConeDegrees, characterBody);
      if (!target) target = DagonHunt.Nearest(team, crosshairEnd, Vector3.zero, GrabRadius, nothingExcluded, characterBody);
      // Invalid stands for no victim, and the throw still proceeds.
      victimId = target && target.networkIdentity ? target.networkIdentity.netId : NetworkInstanceId.Invalid;
      aimPoint = crosshairEnd;
    }

    public override void OnSerialize(NetworkWriter writer) {
      base.OnSerialize(writer);
      // The write order must match OnDeserialize field for field.
      writer.Write(aimOrigin);
      writer.Write(aimDirection);
      writer.Write(throwId);
      writer.Write(victimId);
      writer.Write(aimPoint);
    }

    public override void OnDeserialize(NetworkReader reader) {
      base.OnDeserialize(reader);
      aimOrigin = reader.ReadVector3();
      aimDirection = reader.ReadVector3();
      throwId = reader.ReadByte();
      victimId = reader.ReadNetworkId();
      aimPoint = reader.ReadVector3();
      fromWire = true;
    }

    public override void FixedUpdate() {
      base.FixedUpdate();
      if (!fired && fixedAge >= FireAt) {
        fired = true;
        Fire();
      }
      if (fixedAge >= Duration && isAuthority) outer.SetNextStateToMain();
    }

    //The core flies even with no victim, so the cast charge is used either
    //way.
    void Fire() {
      // Only the peer that chose the throw records its id, since the id came from its own counter.
      if (!fromWire) DagonBathynomusKey.NoteThrow(gameObject, throwId);
      DagonBathynomusController.Launch(gameObject, GetTeam(), Victim(), aimPoint, damageStat, throwId);
      JujutsuMotes.Burst(aimOrigin + aimDirection * 1.8f, aimDirection, DagonFishSkin.IsopodGlow, 1.6f, JujutsuMoteKind.Spark, 12);
    }

    CharacterBody Victim() {
      // Resolves to null when the victim is not present on this peer, so the throw then aims at
      // aimPoint.
      if (DagonBathynomusSync.Missing(victimId)) return null;
      var victim = Util.FindNetworkObject(victimId);
      return victim ? victim.GetComponent<CharacterBody>() : null;
    }

    public override void OnExit() {
      // If the state ends before firing, the authority returns the cast's cost.
      if (!fired && isAuthority) CursedEnergySkillDef.Refund(activatorSkillSlot);
      base.OnExit();
    }

    public override InterruptPriority GetMinimumInterruptPriority() {
      return InterruptPriority.PrioritySkill;
    }
  }

  //The skills' common half: a looping heavy clip seeded on enter, the
  //pose-layer handoff (IPosedState), and the seeded clip's release on exit.
  [PublicAPI]
  public abstract class DagonCastState : BaseSkillState, IPosedState {
    protected bool heldClip;

    //Seed and enter a looping heavy clip from fromSeconds, its speed fitted
    //so anchorSeconds of clip lands at fireSeconds.
    protected bool TakeClip(string clip, float fromSeconds, float anchorSeconds, float fireSeconds) {
      var speed = DagonClipWork.SpeedFor(anchorSeconds, fromSeconds, fireSeconds);
      // The last hold is one physics step short of the fire time, kept between 0.035 and 0.12
      // seconds.
      var holdLast = Mathf.Clamp(fireSeconds - Time.fixedDeltaTime, DagonClipWork.SeamFloor, DagonClipWork.SeamCeiling);
      return heldClip = DagonClipWork.Loop(characterBody, clip, fromSeconds, speed, holdLast);
    }

    public override void OnExit() {
      // Only releases a clip this state actually seeded, so a failed Loop is never released.
      if (heldClip) {
        DagonClipWork.Release(characterBody);
        heldClip = false;
      }
      base.OnExit();
    }

    bool IPosedState.DrivesPose {
      get { return heldClip; }
    }

    GojoCpuPose IPosedState.Pose {
      get { return GojoCpuPose.Still; }
    }

    float IPosedState.PosePhase {
      get { return 0f; }
    }

    float IPosedState.PoseBob {
      get { return 0f; }
    }

    float IPosedState.PosePitch {
      get { return 0f; }
    }

    bool IPosedState.HoldsSlashPose {
      get { return false; }
    }

    int IPosedState.PosePriority {
      get { return 20; }
    }
  }
}
