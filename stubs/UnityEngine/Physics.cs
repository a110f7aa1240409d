// Stand-in for the engine's physics: box, capsule and mesh colliders, ray and sphere casts that
// really test them, and rigidbodies that fall under gravity and come to rest on the collider below.
// Nothing more: no pushing, no lateral collisions, no joints.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
    public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }

    public struct Ray
    {
        Vector3 m_Origin, m_Direction;
        public Ray(Vector3 origin, Vector3 direction) { m_Origin = origin; m_Direction = direction.normalized; }
        public Vector3 origin { get => m_Origin; set => m_Origin = value; }
        public Vector3 direction { get => m_Direction; set => m_Direction = value.normalized; }
        public override string ToString() => $"Origin: {m_Origin}, Dir: {m_Direction}";
    }

    public struct RaycastHit
    {
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider { get; internal set; }
        public Transform transform => collider != null ? collider.transform : null;
        public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
    }

    public abstract class Collider : Component
    {
        bool m_Enabled = true;
        public bool enabled { get => m_Enabled; set => m_Enabled = value; }
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => m_GameObject?.GetComponentInParent<Rigidbody>(true);
        public abstract Bounds bounds { get; }
        public abstract Vector3 ClosestPoint(Vector3 position);

        internal bool Live => !m_Destroyed && m_Enabled && m_GameObject != null && m_GameObject.activeInHierarchy;

        // First entry (t >= 0) of a sphere of radius r moving from o along the unit dir d.
        internal abstract bool Cast(Vector3 o, Vector3 d, float r, float maxDist, out float t, out Vector3 normal);

        // Ray against the box lo..hi from outside; t and the face normal of entry.
        internal static bool Slab(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float tEnter, out Vector3 n)
        {
            tEnter = float.NegativeInfinity; float tExit = float.PositiveInfinity; n = Vector3.zero;
            for (int a = 0; a < 3; a++)
            {
                if (MathF.Abs(d[a]) < 1e-12f)
                {
                    if (o[a] < lo[a] || o[a] > hi[a]) return false;
                    continue;
                }
                float t1 = (lo[a] - o[a]) / d[a], t2 = (hi[a] - o[a]) / d[a];
                float sign = -1f;
                if (t1 > t2) { (t1, t2) = (t2, t1); sign = 1f; }
                if (t1 > tEnter) { tEnter = t1; n = Vector3.zero; n[a] = sign; }
                tExit = MathF.Min(tExit, t2);
                if (tEnter > tExit) return false;
            }
            return tEnter >= 0f;
        }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        public override Bounds bounds
        {
            get
            {
                var t = transform; Vector3 h = size * 0.5f;
                var b = new Bounds(t.TransformPoint(center), Vector3.zero);
                for (int i = 0; i < 8; i++)
                    b.Encapsulate(t.TransformPoint(center + new Vector3((i & 1) != 0 ? h.x : -h.x, (i & 2) != 0 ? h.y : -h.y, (i & 4) != 0 ? h.z : -h.z)));
                return b;
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            var t = transform; Vector3 l = t.InverseTransformPoint(p), lo = center - size * 0.5f, hi = center + size * 0.5f;
            return t.TransformPoint(new Vector3(Mathf.Clamp(l.x, lo.x, hi.x), Mathf.Clamp(l.y, lo.y, hi.y), Mathf.Clamp(l.z, lo.z, hi.z)));
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float maxDist, out float t, out Vector3 normal)
        {
            // In the box's own space; the ray's parameter stays the world distance.
            var tr = transform; Vector3 s = tr.lossyScale;
            Vector3 grow = new Vector3(r / Math.Max(1e-6f, MathF.Abs(s.x)), r / Math.Max(1e-6f, MathF.Abs(s.y)), r / Math.Max(1e-6f, MathF.Abs(s.z)));
            Vector3 half = new Vector3(MathF.Abs(size.x), MathF.Abs(size.y), MathF.Abs(size.z)) * 0.5f + grow;
            normal = Vector3.zero;
            if (!Slab(tr.InverseTransformPoint(o), tr.InverseTransformVector(d), center - half, center + half, out t, out Vector3 n) || t > maxDist)
                return false;
            normal = (tr.rotation * new Vector3(n.x / s.x, n.y / s.y, n.z / s.z)).normalized;
            return true;
        }
    }

    public class CapsuleCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        public float height { get; set; } = 2f;
        public int direction { get; set; } = 1;

        // The world segment and radius.
        void Segment(out Vector3 a, out Vector3 b, out float r)
        {
            var t = transform; Vector3 s = t.lossyScale;
            float sa = MathF.Abs(s[direction]), o1 = MathF.Abs(s[(direction + 1) % 3]), o2 = MathF.Abs(s[(direction + 2) % 3]);
            r = radius * MathF.Max(o1, o2);
            float half = MathF.Max(0f, height * sa * 0.5f - r);
            Vector3 axis = Vector3.zero; axis[direction] = 1f;
            Vector3 c = t.TransformPoint(center), w = t.TransformDirection(axis).normalized * half;
            a = c + w; b = c - w;
        }

        static Vector3 OnSegment(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a; float l = ab.sqrMagnitude;
            return l < 1e-12f ? a : a + ab * Mathf.Clamp01(Vector3.Dot(p - a, ab) / l);
        }

        public override Bounds bounds
        {
            get
            {
                Segment(out var a, out var b, out float r);
                var bb = new Bounds(a, Vector3.one * 2f * r);
                bb.Encapsulate(new Bounds(b, Vector3.one * 2f * r));
                return bb;
            }
        }

        public override Vector3 ClosestPoint(Vector3 p)
        {
            Segment(out var a, out var b, out float r);
            Vector3 q = OnSegment(p, a, b), d = p - q;
            return d.magnitude <= r ? p : q + d.normalized * r;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float rs, float maxDist, out float t, out Vector3 normal)
        {
            Segment(out var a, out var b, out float rc);
            float R = rc + rs;
            t = float.PositiveInfinity; normal = Vector3.zero;
            if ((o - OnSegment(o, a, b)).sqrMagnitude <= R * R) return false;   // starts inside
            Vector3 ab = b - a; float abl = ab.magnitude;
            if (abl > 1e-6f)
            {
                // The cylinder's side: |(o + d t - a) x u| = R.
                Vector3 u = ab / abl, ao = o - a;
                Vector3 dp = d - u * Vector3.Dot(d, u), op = ao - u * Vector3.Dot(ao, u);
                float A = dp.sqrMagnitude, B = 2f * Vector3.Dot(dp, op), C = op.sqrMagnitude - R * R;
                float disc = B * B - 4f * A * C;
                if (A > 1e-12f && disc >= 0f)
                {
                    float tc = (-B - MathF.Sqrt(disc)) / (2f * A);
                    float along = Vector3.Dot(ao + d * tc, u);
                    if (tc >= 0f && along >= 0f && along <= abl) t = tc;
                }
            }
            foreach (var c in new[] { a, b })
            {
                Vector3 oc = o - c;
                float B = Vector3.Dot(oc, d), C = oc.sqrMagnitude - R * R, disc = B * B - C;
                if (disc < 0f) continue;
                float ts = -B - MathF.Sqrt(disc);
                if (ts >= 0f && ts < t) t = ts;
            }
            if (t > maxDist) return false;
            Vector3 p = o + d * t;
            normal = (p - OnSegment(p, a, b)).normalized;
            return true;
        }
    }

    // A mesh collider is tested by its triangles (both faces), in world space, through a grid
    // over the mesh's two widest axes so that a short cast only looks at nearby triangles.
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The convex flag is stored but never read, so a convex mesh is still tested triangle by
        /// triangle, whereas Unity tests a convex mesh collider against its convex hull.
        /// </summary>
        public bool convex { get; set; }

        [NonSerialized] Vector3[] m_World;
        [NonSerialized] int[] m_Tris;
        [NonSerialized] Matrix4x4 m_Matrix;
        [NonSerialized] Mesh m_For;
        [NonSerialized] int m_Version = -1;
        [NonSerialized] Bounds m_Bounds;
        [NonSerialized] int m_A0, m_A1, m_N0, m_N1;
        [NonSerialized] List<int>[] m_Cells;
        [NonSerialized] int[] m_Stamp;
        [NonSerialized] int m_Query;

        bool Refresh()
        {
            if (sharedMesh == null) return false;
            var m = transform.localToWorldMatrix;
            if (m_World != null && ReferenceEquals(m_For, sharedMesh) && m_Version == sharedMesh.m_Version && Same(m, m_Matrix)) return true;
            var v = sharedMesh.vertices;
            m_World = new Vector3[v.Length];
            for (int i = 0; i < v.Length; i++) m_World[i] = m.MultiplyPoint3x4(v[i]);
            m_Tris = sharedMesh.triangles;
            m_Matrix = m; m_For = sharedMesh; m_Version = sharedMesh.m_Version;
            m_Bounds = new Bounds(v.Length > 0 ? m_World[0] : m.MultiplyPoint3x4(Vector3.zero), Vector3.zero);
            foreach (var p in m_World) m_Bounds.Encapsulate(p);
            BuildGrid();
            return true;
        }

        void BuildGrid()
        {
            Vector3 size = m_Bounds.size;
            int thin = size.x <= size.y && size.x <= size.z ? 0 : size.y <= size.z ? 1 : 2;
            m_A0 = (thin + 1) % 3; m_A1 = (thin + 2) % 3;
            int tris = m_Tris.Length / 3, n = Math.Clamp((int)MathF.Sqrt(tris / 2f), 1, 128);
            m_N0 = m_N1 = n;
            m_Cells = new List<int>[n * n];
            m_Stamp = new int[tris];
            for (int t = 0; t < tris; t++)
            {
                Vector3 a = m_World[m_Tris[3 * t]], b = m_World[m_Tris[3 * t + 1]], c = m_World[m_Tris[3 * t + 2]];
                Cell(MathF.Min(a[m_A0], MathF.Min(b[m_A0], c[m_A0])), MathF.Min(a[m_A1], MathF.Min(b[m_A1], c[m_A1])), out int i0, out int j0);
                Cell(MathF.Max(a[m_A0], MathF.Max(b[m_A0], c[m_A0])), MathF.Max(a[m_A1], MathF.Max(b[m_A1], c[m_A1])), out int i1, out int j1);
                for (int i = i0; i <= i1; i++)
                    for (int j = j0; j <= j1; j++) (m_Cells[i * m_N1 + j] ??= new List<int>()).Add(t);
            }
        }

        void Cell(float u, float w, out int i, out int j)
        {
            Vector3 lo = m_Bounds.min, size = m_Bounds.size;
            i = size[m_A0] > 0f ? Math.Clamp((int)((u - lo[m_A0]) / size[m_A0] * m_N0), 0, m_N0 - 1) : 0;
            j = size[m_A1] > 0f ? Math.Clamp((int)((w - lo[m_A1]) / size[m_A1] * m_N1), 0, m_N1 - 1) : 0;
        }

        static bool Same(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++) if (a[i / 4, i % 4] != b[i / 4, i % 4]) return false;
            return true;
        }

        public override Bounds bounds => Refresh() ? m_Bounds : new Bounds(transform.position, Vector3.zero);

        public override Vector3 ClosestPoint(Vector3 p)
        {
            if (!Refresh() || m_Tris.Length < 3) return transform.position;
            Vector3 best = p; float bestD = float.PositiveInfinity;
            for (int i = 0; i + 2 < m_Tris.Length; i += 3)
            {
                Vector3 q = ClosestOnTriangle(p, m_World[m_Tris[i]], m_World[m_Tris[i + 1]], m_World[m_Tris[i + 2]]);
                float dd = (q - p).sqrMagnitude;
                if (dd < bestD) { bestD = dd; best = q; }
            }
            return best;
        }

        internal override bool Cast(Vector3 o, Vector3 d, float r, float maxDist, out float t, out Vector3 normal)
        {
            t = float.PositiveInfinity; normal = Vector3.zero;
            if (!Refresh() || m_Tris.Length < 3) return false;
            // The part of the cast inside the (grown) bounds, then the grid cells under it.
            var bb = m_Bounds; bb.extents += Vector3.one * (r + 1e-3f);
            if (!SlabRange(o, d, bb.min, bb.max, out float t0, out float t1)) return false;
            t0 = MathF.Max(t0, 0f); t1 = MathF.Min(t1, maxDist);
            if (t0 > t1) return false;
            Vector3 p0 = o + d * t0, p1 = o + d * t1;
            Cell(MathF.Min(p0[m_A0], p1[m_A0]) - r, MathF.Min(p0[m_A1], p1[m_A1]) - r, out int i0, out int j0);
            Cell(MathF.Max(p0[m_A0], p1[m_A0]) + r, MathF.Max(p0[m_A1], p1[m_A1]) + r, out int i1, out int j1);
            int stamp = ++m_Query;
            for (int i = i0; i <= i1; i++)
                for (int j = j0; j <= j1; j++)
                {
                    var cell = m_Cells[i * m_N1 + j];
                    if (cell == null) continue;
                    foreach (int tri in cell)
                    {
                        if (m_Stamp[tri] == stamp) continue;
                        m_Stamp[tri] = stamp;
                        Vector3 a = m_World[m_Tris[3 * tri]], b = m_World[m_Tris[3 * tri + 1]], c = m_World[m_Tris[3 * tri + 2]];
                        Vector3 n = Vector3.Cross(b - a, c - a).normalized;
                        if (n.sqrMagnitude == 0f) continue;
                        // Both faces count here, while Unity's queries skip the back faces of a
                        // mesh collider by default.
                        if (Vector3.Dot(n, d) > 0f) n = -n;   // the face the cast comes at
                        // A sphere touches the face when its centre meets the face pushed out by r.
                        Vector3 off = n * r;
                        if (RayTriangle(o, d, a + off, b + off, c + off, out float th) && th < t) { t = th; normal = n; }
                    }
                }
            return t <= maxDist;
        }

        static bool SlabRange(Vector3 o, Vector3 d, Vector3 lo, Vector3 hi, out float t0, out float t1)
        {
            t0 = float.NegativeInfinity; t1 = float.PositiveInfinity;
            for (int a = 0; a < 3; a++)
            {
                if (MathF.Abs(d[a]) < 1e-12f) { if (o[a] < lo[a] || o[a] > hi[a]) return false; continue; }
                float u = (lo[a] - o[a]) / d[a], v = (hi[a] - o[a]) / d[a];
                t0 = MathF.Max(t0, MathF.Min(u, v)); t1 = MathF.Min(t1, MathF.Max(u, v));
            }
            return t0 <= t1 && t1 >= 0f;
        }

        static bool RayTriangle(Vector3 o, Vector3 d, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0f;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(d, e2);
            float det = Vector3.Dot(e1, p);
            if (MathF.Abs(det) < 1e-10f) return false;
            float inv = 1f / det; Vector3 s = o - a;
            float u = Vector3.Dot(s, p) * inv;
            if (u < 0f || u > 1f) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(d, q) * inv;
            if (v < 0f || u + v > 1f) return false;
            t = Vector3.Dot(e2, q) * inv;
            return t >= 0f;
        }

        static Vector3 ClosestOnTriangle(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
        {
            Vector3 ab = b - a, ac = c - a, ap = p - a;
            float d1 = Vector3.Dot(ab, ap), d2 = Vector3.Dot(ac, ap);
            if (d1 <= 0f && d2 <= 0f) return a;
            Vector3 bp = p - b; float d3 = Vector3.Dot(ab, bp), d4 = Vector3.Dot(ac, bp);
            if (d3 >= 0f && d4 <= d3) return b;
            float vc = d1 * d4 - d3 * d2;
            if (vc <= 0f && d1 >= 0f && d3 <= 0f) return a + ab * (d1 / (d1 - d3));
            Vector3 cp = p - c; float d5 = Vector3.Dot(ab, cp), d6 = Vector3.Dot(ac, cp);
            if (d6 >= 0f && d5 <= d6) return c;
            float vb = d5 * d2 - d1 * d6;
            if (vb <= 0f && d2 >= 0f && d6 <= 0f) return a + ac * (d2 / (d2 - d6));
            float va = d3 * d6 - d5 * d4;
            if (va <= 0f && d4 - d3 >= 0f && d5 - d6 >= 0f) return b + (c - b) * ((d4 - d3) / (d4 - d3 + d5 - d6));
            float den = 1f / (va + vb + vc);
            return a + ab * (vb * den) + ac * (vc * den);
        }
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        /// <summary>
        /// Stored only; nothing reads it, whereas Unity uses it to smooth the drawn motion between
        /// physics steps.
        /// </summary>
        public RigidbodyInterpolation interpolation { get; set; }
        /// <summary>
        /// Setting this writes the transform at once; in Unity, Rigidbody.position moves the
        /// physics body and the transform follows at the next simulation step.
        /// </summary>
        public Vector3 position { get => transform.position; set => transform.position = value; }
        public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
        /// <summary>
        /// Sets the rotation at once, whereas Unity applies MoveRotation during the next physics
        /// step.
        /// </summary>
        public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    }

    public static class Physics
    {
        /// <summary>
        /// Fixed here; Unity's Physics.gravity has this same default but can be changed.
        /// </summary>
        internal static readonly Vector3 Gravity = new Vector3(0f, -9.81f, 0f);
        internal static readonly List<Collider> s_Colliders = new List<Collider>();
        internal static readonly List<Rigidbody> s_Bodies = new List<Rigidbody>();
        // The engine's default: queries hit triggers unless told to ignore them.
        const bool QueriesHitTriggers = true;

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null, out _);

        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, 0f, maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = new List<RaycastHit>();
            if ((layerMask & 1) == 0) return hits.ToArray();
            foreach (var c in Candidates(queryTriggerInteraction, null))
                if (c.Cast(ray.origin, ray.direction, 0f, maxDistance, out float t, out Vector3 n))
                    hits.Add(new RaycastHit { point = ray.origin + ray.direction * t, normal = n, distance = t, collider = c });
            return hits.ToArray();
        }

        public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = ~0, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) =>
            Cast(origin, direction, Math.Max(0f, radius), maxDistance, layerMask, queryTriggerInteraction, null, out hitInfo);

        static IEnumerable<Collider> Candidates(QueryTriggerInteraction q, Rigidbody skip)
        {
            bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && QueriesHitTriggers);
            for (int i = 0; i < s_Colliders.Count; i++)
            {
                var c = s_Colliders[i];
                if (!c.Live || (c.isTrigger && !triggers)) continue;
                if (skip != null && c.transform.IsChildOf(skip.transform)) continue;
                yield return c;
            }
        }

        // All objects sit on the default layer 0, so a mask either has it or hits nothing.
        static bool Cast(Vector3 origin, Vector3 direction, float radius, float maxDistance, int layerMask,
            QueryTriggerInteraction q, Rigidbody skip, out RaycastHit hit)
        {
            hit = default;
            Vector3 d = direction.normalized;
            if ((layerMask & 1) == 0 || d.sqrMagnitude == 0f || maxDistance < 0f) return false;
            float best = float.PositiveInfinity;
            foreach (var c in Candidates(q, skip))
            {
                if (!c.Cast(origin, d, radius, maxDistance, out float t, out Vector3 n) || t >= best) continue;
                best = t;
                hit = new RaycastHit { point = origin + d * t - n * radius, normal = n, distance = t, collider = c };
            }
            return best <= maxDistance;
        }

        // One fixed step: each dynamic body falls and stops on the first collider below it.
        internal static void Step(float dt)
        {
            for (int i = 0; i < s_Bodies.Count; i++)
            {
                var rb = s_Bodies[i];
                if (rb.m_Destroyed || rb.isKinematic || !rb.m_GameObject.activeInHierarchy) continue;
                var tr = rb.transform;
                Vector3 pos = tr.position, vel = rb.linearVelocity;
                if (rb.useGravity) vel += Gravity * dt;
                Vector3 next = pos + vel * dt;
                if (vel.y <= 0f)
                {
                    // The body's own extent: from its centre down to its lowest point.
                    float foot = 0f, centre = 0f; bool any = false; Bounds b = default;
                    foreach (var c in rb.GetComponentsInChildren<Collider>())
                    {
                        if (!c.Live || c.isTrigger) continue;
                        if (!any) { b = c.bounds; any = true; } else b.Encapsulate(c.bounds);
                    }
                    if (any) { foot = pos.y - b.min.y; centre = Math.Max(0f, b.center.y - pos.y); }
                    float top = Math.Max(pos.y, next.y) + centre, bottom = next.y - foot;
                    var from = new Vector3(next.x, top, next.z);
                    if (Cast(from, Vector3.down, 0f, top - bottom + 1e-4f, ~0, QueryTriggerInteraction.Ignore, rb, out var hit))
                    {
                        next.y = hit.point.y + foot;
                        vel.y = 0f;
                    }
                }
                tr.position = next;
                rb.linearVelocity = vel;
            }
        }
    }
}
