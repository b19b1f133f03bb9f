// Stand-in for the engine: navigation (UnityEngine.AI: NavMeshAgent, NavMesh, NavMeshHit). Every collider surface
// counts as walkable; an agent moves in a straight line toward its destination each frame.
using System;
using System.Collections.Generic;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public int mask { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        /// <summary>Finds the nearest upward-facing collider surface within maxDistance of the point.</summary>
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = new NavMeshHit { position = sourcePosition, hit = false, distance = float.PositiveInfinity };
            float best = float.PositiveInfinity;
            foreach (RaycastHit h in Physics.RaycastAll(sourcePosition + Vector3.up * maxDistance, Vector3.down, maxDistance * 2f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                if (h.normal.y < 0.5f) continue;
                float d = Vector3.Distance(h.point, sourcePosition);
                if (d <= maxDistance && d < best) { best = d; hit = new NavMeshHit { position = h.point, normal = h.normal, distance = d, mask = 1, hit = true }; }
            }
            return hit.hit;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        private static readonly List<NavMeshAgent> s_Agents = new List<NavMeshAgent>();
        private Vector3 m_Destination;
        private bool m_HasPath, m_IsStopped;

        public NavMeshAgent() { s_Agents.Add(this); }

        public float speed { get; set; } = 3.5f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool updatePosition { get; set; } = true;
        public bool updateRotation { get; set; } = true;
        public int areaMask { get; set; } = -1;
        public Vector3 velocity { get; set; }
        /// <summary>
        /// True whenever the agent is enabled; in Unity the agent must also be placed on a baked
        /// NavMesh.
        /// </summary>
        public bool isOnNavMesh => m_EnabledState;
        public bool isStopped
        {
            get => m_IsStopped;
            set
            {
                if (!isOnNavMesh) { Debug.LogError("\"isStopped\" can only be called on an active agent that has been placed on a NavMesh."); return; }
                m_IsStopped = value;
            }
        }
        public Vector3 destination { get => m_HasPath ? m_Destination : transform.position; set => SetDestination(value); }

        public bool SetDestination(Vector3 target)
        {
            if (!isOnNavMesh) { Debug.LogError("\"SetDestination\" can only be called on an active agent that has been placed on a NavMesh."); return false; }
            m_Destination = target;
            m_HasPath = true;
            return true;
        }

        internal static void TickAll(float deltaTime)
        {
            s_Agents.RemoveAll(a => a.m_Destroyed);
            foreach (NavMeshAgent a in s_Agents.ToArray()) a.Tick(deltaTime);
        }

        private void Tick(float dt)
        {
            if (!m_EnabledState || !m_HasPath || m_IsStopped || dt <= 0f) { if (!m_HasPath || m_IsStopped) velocity = Vector3.zero; return; }
            Vector3 pos = transform.position;
            Vector3 to = m_Destination - pos;
            float dist = to.magnitude;
            if (dist <= Mathf.Max(stoppingDistance, 0.001f)) { velocity = Vector3.zero; return; }
            float step = Mathf.Min(speed * dt, dist - stoppingDistance);
            Vector3 dir = to / dist;
            velocity = dir * speed;
            if (updatePosition) transform.position = pos + dir * step;
            Vector3 flat = new Vector3(dir.x, 0f, dir.z);
            if (updateRotation && flat.sqrMagnitude > 1E-6f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }
    }
}
