/*
 * Snaps a ground hit on a box collider onto the highest stored mesh triangle near the contact, so
 * the reported point and normal follow the visible floor rather than the box. A hit is matched to
 * a Surface through its collider's MeshFilter shared mesh. Hits on other colliders, or on meshes
 * with no Surface, are returned untouched with true.
 */
using UnityEngine;

namespace RaccoonHeist {
  /// <summary>
  /// Corrects ordinary floor hits on box colliders whose render mesh deforms independently of the box.
  /// The hit is moved onto the supporting surface triangle below the contact.
  /// </summary>
  public sealed class RaccoonGroundGeometry : ScriptableObject {
    [SerializeField] private Surface[] surfaces = new Surface[0];

    [Tooltip("Maximum difference between the collision proxy and visible floor, in world metres.")]
    [SerializeField, Range(0.01f, 0.2f)] private float maximumCorrection = 0.12f;

    /// <summary>
    /// Adjusts an ordinary hit against the stored surface triangles. Returns false when a matching
    /// surface has no supporting triangle within range.
    /// </summary>
    public bool TryResolveContact(ref RaycastHit hit) {
      if (!(hit.collider is BoxCollider) || !hit.collider.TryGetComponent(out MeshFilter filter)) return true;

      Surface surface = null;
      foreach (Surface candidate in surfaces)
        if (candidate.mesh == filter.sharedMesh) {
          surface = candidate;
          break;
        }

      if (surface == null) return true;

      // The ray starts maximumCorrection above the hit and closest caps its length at twice that,
      // so triangles up to maximumCorrection above or below the contact qualify.
      Vector3 start = hit.point + Vector3.up * maximumCorrection;
      Matrix4x4 toLocal = filter.transform.worldToLocalMatrix;
      Vector3 origin = toLocal.MultiplyPoint3x4(start);
      // Using the unnormalized image of world down keeps the ray parameter in world metres even
      // under a scaled transform.
      Vector3 direction = toLocal.MultiplyVector(Vector3.down);
      // Transposing worldToLocal gives the inverse transpose of localToWorld, which carries
      // normals correctly under non-uniform scale.
      Matrix4x4 toWorldNormal = toLocal.transpose;
      float closest = maximumCorrection * 2f;
      Vector3 normal = Vector3.up;
      bool found = false;

      for (int triangle = 0; triangle + 2 < surface.triangles.Length; triangle += 3) {
        Vector3 a = surface.vertices[surface.triangles[triangle]];
        Vector3 edgeB = surface.vertices[surface.triangles[triangle + 1]] - a;
        Vector3 edgeC = surface.vertices[surface.triangles[triangle + 2]] - a;
        Vector3 rayCross = Vector3.Cross(direction, edgeC);
        float determinant = Vector3.Dot(edgeB, rayCross);
        if (Mathf.Abs(determinant) < 0.0000001f) continue;

        float inverse = 1f / determinant;
        Vector3 offset = origin - a;
        float u = Vector3.Dot(offset, rayCross) * inverse;
        if (u < 0f || u > 1f) continue;

        Vector3 offsetCross = Vector3.Cross(offset, edgeB);
        float v = Vector3.Dot(direction, offsetCross) * inverse;
        if (v < 0f || u + v > 1f) continue;

        float correction = Vector3.Dot(edgeC, offsetCross) * inverse;
        if (correction < 0f || correction > closest) continue;

        Vector3 localNormal = Vector3.Cross(edgeB, edgeC).normalized;
        Vector3 worldNormal = toWorldNormal.MultiplyVector(localNormal).normalized;
        // Rejects slopes steeper than about 57 degrees, and triangles whose winding turns the
        // normal downward.
        if (worldNormal.y < 0.55f) continue;

        closest = correction;
        normal = worldNormal;
        found = true;
      }

      if (!found) return false;

      hit.point = start + Vector3.down * closest;
      hit.normal = normal;
      // Example: a hit at y 1.0 and a triangle at 0.95 with maximumCorrection 0.12 give closest
      // 0.17, so the point drops to 0.95 and distance grows by 0.05.
      hit.distance += closest - maximumCorrection;
      return true;
    }

    [System.Serializable] public sealed class Surface {
      public Mesh mesh;
      public Vector3[] vertices;
      public int[] triangles;
    }
  }
}
