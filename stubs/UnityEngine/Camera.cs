// Plain stand-in for Unity's UnityEngine.Camera: a perspective camera (60 degrees vertical field
// of view) looking along its transform's forward (+Z), over the whole Screen. Not Unity's code;
// only what the plugin and the other stand-ins call.
using System;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        private const float HalfFovTan = 0.57735026f; // tan(30 degrees)

        private static float Aspect => Screen.height > 0 ? (float)Screen.width / Screen.height : 1f;

        // The first enabled camera on an active GameObject (tags are not modelled).
        public static Camera main
        {
            get
            {
                foreach (GameObject go in GameObject.s_all)
                {
                    Camera camera = go.activeInHierarchy ? go.GetComponent<Camera>() : null;
                    if (camera != null && camera.enabled)
                    {
                        return camera;
                    }
                }
                return null;
            }
        }

        // Screen pixels from the bottom left; z is the depth in front of the camera (negative
        // behind it).
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float depth = local.z != 0f ? local.z : 1e-6f;
            float x = local.x / (depth * HalfFovTan * Aspect);
            float y = local.y / (depth * HalfFovTan);
            return new Vector3((x * 0.5f + 0.5f) * Screen.width, (y * 0.5f + 0.5f) * Screen.height, local.z);
        }

        // The viewport point (0..1, 0..1) as a ray from the camera's position.
        public Ray ViewportPointToRay(Vector3 pos)
        {
            var local = new Vector3((pos.x * 2f - 1f) * HalfFovTan * Aspect, (pos.y * 2f - 1f) * HalfFovTan, 1f);
            return new Ray(transform.position, transform.rotation * local);
        }
    }
}
