/*
 * Detaches a pole segment from what holds it when it is struck hard enough, either by a collision
 * or by a rigidbody entering a trigger on it. Initialize supplies the body, joint and speed
 * threshold. Both hit handlers work out a push direction pointing away from the hit and pass it,
 * with the speed, to BreakUpperPole. The broken flag lets that method run only once. On release
 * the segment is unparented, pushed and spun, and destroyed after 18 seconds.
 */
using UnityEngine;

namespace PhysicsCastleBuilder
{
    public sealed class BreakableFlagPoleSegment : MonoBehaviour
    {
        private Rigidbody upperBody;
        private FixedJoint connectingJoint;
        /// <summary>
        /// Used if Initialize is never called.
        /// </summary>
        private float breakSpeed = 5f;
        private bool broken;

        public void Initialize(Rigidbody body, FixedJoint joint, float minimumImpactSpeed)
        {
            upperBody = body;
            connectingJoint = joint;
            // A floor of 1 keeps small or negative inputs from breaking on the lightest touch, for
            // example 0.3 becomes 1.
            breakSpeed = Mathf.Max(1f, minimumImpactSpeed);
        }

        private void OnCollisionEnter(Collision collision)
        {
            if (broken || collision == null)
            {
                return;
            }

            float impactSpeed = collision.relativeVelocity.magnitude;
            if (impactSpeed >= breakSpeed)
            {
                Vector3 contactPoint = transform.position;
                if (collision.contacts != null && collision.contacts.Length > 0)
                {
                    contactPoint = collision.contacts[0].point;
                }

                Vector3 direction = transform.position - contactPoint;
                // A contact at the pole's own position would normalize to zero, so the relative
                // velocity is used instead.
                if (direction.sqrMagnitude < 0.001f)
                {
                    direction = collision.relativeVelocity;
                }

                BreakUpperPole(direction.normalized, impactSpeed);
            }
        }

        private void OnTriggerEnter(Collider other)
        {
            if (broken || other == null)
            {
                return;
            }

            Rigidbody otherBody = other.attachedRigidbody;
            // Trigger events carry no relative velocity, so the other body's own speed is compared
            // to the threshold.
            if (otherBody == null || otherBody.velocity.magnitude < breakSpeed)
            {
                return;
            }

            Vector3 direction = transform.position - other.ClosestPoint(transform.position);
            if (direction.sqrMagnitude < 0.001f)
            {
                direction = otherBody.velocity;
            }

            BreakUpperPole(direction.normalized, otherBody.velocity.magnitude);
        }

        private void BreakUpperPole(Vector3 direction, float impactSpeed)
        {
            if (broken)
            {
                return;
            }

            broken = true;
            if (connectingJoint != null)
            {
                Destroy(connectingJoint);
            }

            // Keeps the world pose while leaving the parent, so the segment falls on its own.
            transform.SetParent(null, true);
            Destroy(gameObject, 18f);

            if (upperBody == null)
            {
                upperBody = GetComponent<Rigidbody>();
            }

            if (upperBody != null)
            {
                upperBody.isKinematic = false;
                upperBody.useGravity = true;
                upperBody.collisionDetectionMode = CollisionDetectionMode.ContinuousDynamic;
                upperBody.WakeUp();
                // Push strength is clamped to 1 to 4. Speed 20 gives 2.4, speeds under about 8.3
                // give 1, and speeds over about 33.3 give 4. A fixed 0.8 upward lift is always
                // added.
                upperBody.AddForce(direction * Mathf.Clamp(impactSpeed * 0.12f, 1f, 4f) + Vector3.up * 0.8f, ForceMode.Impulse);
                upperBody.AddTorque(Random.insideUnitSphere * 0.8f, ForceMode.Impulse);
            }

            Debug.Log("[Physics Castle Builder] Flag pole separated: upper segment released from lower segment.");
        }
    }
}
