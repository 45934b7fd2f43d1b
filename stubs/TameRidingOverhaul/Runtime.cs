// Stand-in for the TameRidingOverhaul plug-in (uk.ainzworth.valheim.tameridingoverhaul): the ride's own steps.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Ainzworth.TameRidingOverhaul.Runtime
{
    // Which saddle the local player rides.
    public static class MountRuntime
    {
        public static Sadle Local;

        public static bool IsLocalSadle(Sadle sadle) => sadle != null && sadle == Local;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Begin(Sadle sadle)
        {
            Local = sadle;
            MountSteering.Reset(sadle);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void End(Sadle sadle)
        {
            MountDirectInput.ForceStop(sadle);
            if (Local == sadle) Local = null;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void Clear()
        {
            Local = null;
            MountSteering.Clear();
        }
    }

    // Turns the mount toward where the rider looks.
    public static class MountSteering
    {
        public static float Yaw;

        public static void Reset(Sadle sadle)
        {
            Yaw = sadle && sadle.GetCharacter() ? sadle.GetCharacter().transform.eulerAngles.y : 0f;
        }

        public static void Clear()
        {
            Yaw = 0f;
        }

        public static void Apply(Sadle sadle, ref Vector3 moveDir, ref Vector3 lookDir, ref bool block)
        {
            Yaw = Quaternion.LookRotation(lookDir).eulerAngles.y;
        }

        public static void TurnAround(Sadle sadle)
        {
            Yaw = Mathf.Repeat(Yaw + 180f, 360f);
        }

        public static void ApplyStationaryFacingLock(Sadle sadle)
        {
            if (sadle && sadle.GetCharacter()) sadle.GetCharacter().SetLookDir(Quaternion.Euler(0f, Yaw, 0f) * Vector3.forward);
        }
    }

    // The rider's keys, read straight from the input.
    public static class MountDirectInput
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyBeforeVanilla(Sadle sadle, ref Vector3 moveDir, ref Vector3 lookDir, ref bool run, ref bool block)
        {
            if (!MountRuntime.IsLocalSadle(sadle)) return;
            float forward = (ZInput.GetButton("Forward") ? 1f : 0f) - (ZInput.GetButton("Backward") ? 1f : 0f);
            moveDir = new Vector3(moveDir.x, 0f, forward);
            run = ZInput.GetButton("Run");
            if (ZInput.GetButtonDown("Block")) ForceStop(sadle);
            MountSteering.Apply(sadle, ref moveDir, ref lookDir, ref block);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void ApplyAfterVanilla(Sadle sadle)
        {
            if (MountRuntime.IsLocalSadle(sadle) && sadle.m_speed == Sadle.Speed.Turn) sadle.m_speed = Sadle.Speed.Stop;
        }

        public static void ForceStop(Sadle sadle)
        {
            if (sadle) sadle.m_speed = Sadle.Speed.Stop;
        }
    }

    // Stamina spent while riding.
    public static class MountStamina
    {
        private static float captured;

        public static void CaptureBeforeVanilla(Sadle sadle)
        {
            captured = sadle ? sadle.GetStamina() : 0f;
        }

        public static void ApplyAfterVanilla(Sadle sadle)
        {
            if (!sadle || !TameRidingOverhaulPlugin.StaminaEnabled.Value || sadle.m_speed != Sadle.Speed.Run) return;
            float drain = TameRidingOverhaulPlugin.SprintDrainPerSecond.Value * Time.fixedDeltaTime;
            if (sadle.GetStamina() > captured - drain) sadle.UseStamina(drain);
        }

        public static void SpendAttack(Sadle sadle, float cost)
        {
            if (sadle && TameRidingOverhaulPlugin.StaminaEnabled.Value) sadle.UseStamina(cost);
        }
    }

    // Scales the ridden mount's speeds by the multipliers.
    public static class MountMovement
    {
        private static readonly Dictionary<Character, float[]> Originals = new();

        public static void Update(Character character)
        {
            if (!character.HaveRider())
            {
                Restore(character);
                return;
            }
            if (Originals.ContainsKey(character)) return;
            Originals[character] = new[] { character.m_speed, character.m_runSpeed };
            character.m_speed *= TameRidingOverhaulPlugin.MoveSpeedMultiplier.Value;
            character.m_runSpeed *= TameRidingOverhaulPlugin.SprintSpeedMultiplier.Value;
        }

        public static void Restore(Character character)
        {
            if (!Originals.TryGetValue(character, out var original)) return;
            character.m_speed = original[0];
            character.m_runSpeed = original[1];
            Originals.Remove(character);
        }

        public static void RestoreAll()
        {
            foreach (var character in new List<Character>(Originals.Keys)) Restore(character);
        }
    }

    // A ridden mount tramples what grows under its feet.
    public static class TrampleSystem
    {
        private static readonly Dictionary<Collider, float> Ignored = new();

        public static void Update(Character mount)
        {
            if (!mount.HaveRider()) return;
            foreach (Collider collider in Physics.OverlapSphere(mount.transform.position, 1f))
            {
                GameObject target = collider.attachedRigidbody ? collider.attachedRigidbody.gameObject : collider.gameObject;
                if (!IsTrampleable(target, collider)) continue;
                var health = target.GetComponent<Destructible>();
                if (health) health.Damage(new HitData { m_damage = { m_damage = 1000f } });
            }
        }

        public static bool IsTrampleable(GameObject target, Collider hitCollider)
        {
            return target && (target.GetComponent<Plant>() || target.GetComponent<Pickable>());
        }

        public static void RestoreExpiredCollisions()
        {
            foreach (var pair in new List<KeyValuePair<Collider, float>>(Ignored))
                if (pair.Value < Time.time) Ignored.Remove(pair.Key);
        }
    }
}
