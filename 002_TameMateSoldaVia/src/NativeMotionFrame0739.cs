/*
 * Holds one physics step's motion record for a creature (its rigidbody and collider, velocity
 * before and after, applied impulse and force mode, velocity write, root motion and push) and
 * formats it as a single log line.
 */
using BepInEx.Logging;
using UnityEngine;

namespace TameMate.SoldaVia
{
    public sealed class NativeMotionFrame0739
    {
        public Rigidbody Body;
        public Collider Collider;
        public Vector3 Before;
        public Vector3 Impulse;
        public Vector3 VelocityWrite;
        public Vector3 After;
        public Vector3 RootMotion;
        public Vector3 Push;
        public bool AttachedBefore;
        public bool AttachedAfter;
        public bool ForceSeen;
        public bool WriteSeen;
        public bool ForceBodyMatches;
        public bool WriteBodyMatches;
        public ForceMode Mode;
        public int Steps;

        public string Summary()
        {
            // Body and Collider may be null or destroyed: a missing body reports zero velocity,
            // mass and damping, and a missing collider or material reports friction as missing.
            return "steps=" + Steps
                + " attached=" + AttachedBefore + "/" + AttachedAfter
                + " forceSeen=" + ForceSeen + " impulse=" + Impulse + " mode=" + Mode
                + " before=" + Before
                + " writeSeen=" + WriteSeen + " velocityWrite=" + VelocityWrite
                + " after=" + After + " rootMotion=" + RootMotion + " push=" + Push
                + " bodyMatches=" + ForceBodyMatches + "/" + WriteBodyMatches
                + " bodyVelocity=" + (Body ? Body.linearVelocity : Vector3.zero)
                + " mass=" + (Body ? Body.mass : 0f)
                + " damping=" + (Body ? Body.linearDamping : 0f)
                + " friction=" + (Collider && Collider.sharedMaterial
                    ? Collider.sharedMaterial.staticFriction + "/" + Collider.sharedMaterial.dynamicFriction
                    : "missing");
        }
    }
}
