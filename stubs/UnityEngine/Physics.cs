// Stand-in for Unity's cameras and ray casts: each live collider answers a ray itself.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction
    {
        UseGlobal,
        Ignore,
        Collide
    }

    public struct Ray
    {
        public Ray(Vector3 origin, Vector3 direction)
        {
            this.origin = origin;
            direction.Normalize();
            this.direction = direction;
        }

        public Vector3 origin { get; }

        public Vector3 direction { get; }

        public Vector3 GetPoint(float distance)
        {
            return origin + direction * distance;
        }
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }

        public float distance { get; set; }

        public Collider collider { get; set; }
    }

    public abstract class Collider : Component
    {
        public abstract bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance);
    }

    public sealed class Camera : Behaviour
    {
        public static Camera main
        {
            get
            {
                // Any active camera counts here, while Unity's Camera.main returns the first
                // enabled camera tagged MainCamera.
                Camera[] cameras = FindObjectsOfType<Camera>();
                return cameras.Length > 0 ? cameras[0] : null;
            }
        }
    }

    public static class Physics
    {
        /// <summary>
        /// layerMask and queryTriggerInteraction are ignored; Unity filters hits by layer and
        /// trigger setting.
        /// </summary>
        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (Collider collider in Object.FindObjectsOfType<Collider>())
            {
                RaycastHit hit;
                if (collider.Raycast(ray, out hit, maxDistance))
                {
                    hits.Add(hit);
                }
            }
            return hits.ToArray();
        }
    }
}
