/*
 * Cuts skinned meshes at a horizontal plane in local z, keeping the triangles on one side and
 * rebuilding every vertex attribute at the cut. Clip clips each triangle of a list and makes new
 * corners through Lerp, which merges bone influences with Blend. ClipWaist runs Clip over each
 * submesh and joins the pieces back together with the same submesh layout. Arm separately tests
 * whether a bone weight leans mostly on arm bones.
 */
namespace NovaChitinArmor;
using System.Linq;
internal static class MeshCut
{
    /// <summary>
    /// Carries every per-vertex stream the clipper copies, so a cut corner can be interpolated as
    /// one unit.
    /// </summary>
    private struct Vertex { public UnityEngine.Vector3 p,n; public UnityEngine.Vector2 uv; public UnityEngine.Vector4 tangent; public UnityEngine.BoneWeight w; }
    /// <summary>
    /// Mixes a·(1−t) with b·t, summing influences that share a bone index, then keeps the four
    /// largest rescaled to sum to 1. Example: bone 3 at 1.0 in a and bone 5 at 1.0 in b with t =
    /// 0.25 give bone 3 at 0.75 and bone 5 at 0.25; slots left unfilled stay bone 0 at weight 0.
    /// </summary>
    private static UnityEngine.BoneWeight Blend(UnityEngine.BoneWeight a, UnityEngine.BoneWeight b, float t)
    {
        var map = new System.Collections.Generic.Dictionary<int,float>();
        void Add(int i,float w){ if(!map.ContainsKey(i))map[i]=0; map[i]+=w; }
        Add(a.boneIndex0,a.weight0*(1-t)); Add(a.boneIndex1,a.weight1*(1-t)); Add(a.boneIndex2,a.weight2*(1-t)); Add(a.boneIndex3,a.weight3*(1-t));
        Add(b.boneIndex0,b.weight0*t); Add(b.boneIndex1,b.weight1*t); Add(b.boneIndex2,b.weight2*t); Add(b.boneIndex3,b.weight3*t);
        var top=map.OrderByDescending(x=>x.Value).Take(4).ToArray(); float sum=top.Sum(x=>x.Value);
        var i=new int[4]; var w=new float[4];
        for(int k=0;k<top.Length;k++){i[k]=top[k].Key;w[k]=top[k].Value/sum;}
        return new UnityEngine.BoneWeight{boneIndex0=i[0],weight0=w[0],boneIndex1=i[1],weight1=w[1],boneIndex2=i[2],weight2=w[2],boneIndex3=i[3],weight3=w[3]};
    }
    /// <summary>
    /// Normals are renormalized after interpolation; tangents, including w, are lerped
    /// componentwise.
    /// </summary>
    private static Vertex Lerp(Vertex a,Vertex b,float t)=>new Vertex{p=UnityEngine.Vector3.Lerp(a.p,b.p,t),n=UnityEngine.Vector3.Lerp(a.n,b.n,t).normalized,uv=UnityEngine.Vector2.Lerp(a.uv,b.uv,t),tangent=UnityEngine.Vector4.Lerp(a.tangent,b.tangent,t),w=Blend(a.w,b.w,t)};
    /// <summary>
    /// Every output triangle gets its own three vertices, so no vertex is shared between triangles.
    /// </summary>
    internal static UnityEngine.Mesh Clip(UnityEngine.Mesh src,int[] triangles,float height,bool above,bool rim=false,bool trunkOnly=false,bool neckOnly=false)
    {
        var v=src.vertices;var n=src.normals;var u=src.uv;var t=src.tangents;var bw=src.boneWeights;var verts=new System.Collections.Generic.List<Vertex>();var idx=new System.Collections.Generic.List<int>();
        void Add(Vertex a,Vertex b,Vertex c){int start=verts.Count;verts.Add(a);verts.Add(b);verts.Add(c);idx.Add(start);idx.Add(start+1);idx.Add(start+2);}
        for(int ti=0;ti<triangles.Length;ti+=3)
        {
            var corners=new System.Collections.Generic.List<Vertex>();
            for(int k=0;k<3;k++){int i=triangles[ti+k];corners.Add(new Vertex{p=v[i],n=n[i],uv=u[i],tangent=t[i],w=bw[i]});}
            // Triangles with any corner outside the band |x| < 0.0035, or for neckOnly any corner
            // below z = 0.014, are copied unclipped.
            if(neckOnly && corners.Any(x=>System.Math.Abs(x.p.x)>=0.0035f || x.p.z<0.014f)) { Add(corners[0],corners[1],corners[2]); continue; }
            if(trunkOnly && corners.Any(x=>System.Math.Abs(x.p.x)>=0.0035f)) { Add(corners[0],corners[1],corners[2]); continue; }
            var kept=new System.Collections.Generic.List<Vertex>();var cut=new System.Collections.Generic.List<Vertex>();
            for(int k=0;k<3;k++)
            {
                // Clips the triangle as a polygon against the plane: each inside corner is kept
                // and each crossing edge adds a point on it. The divisor is nonzero because a
                // crossing needs the two z values to differ. Example: z = 0.1, 0, 0 with height
                // 0.05 and above gives t = 0.5 on two edges, keeping one corner and two cut
                // points.
                var a=corners[k]; var b=corners[(k+1)%3]; bool ai=above?a.p.z>=height:a.p.z<=height; bool bi=above?b.p.z>=height:b.p.z<=height;
                if(ai)kept.Add(a);
                if(ai!=bi){var p=Lerp(a,b,(height-a.p.z)/(b.p.z-a.p.z));p.p.z=height;kept.Add(p);cut.Add(p);}
            }
            // The kept polygon has 0, 3 or 4 corners, fanned into 0, 1 or 2 triangles.
            for(int k=1;k+1<kept.Count;k++)Add(kept[0],kept[k],kept[k+1]);
            if(rim && cut.Count==2)
            {
                // Builds a thin band inward from the cut edge: the inner copies are scaled to 94%
                // in x and y and dropped by 0.00012, and each half is added in both windings so it
                // shows from either side.
                var a=cut[0]; var b=cut[1]; var o=a; var p=b; o.p.x*=.94f; o.p.y*=.94f; p.p.x*=.94f; p.p.y*=.94f; o.p.z-=.00012f; p.p.z-=.00012f;
                Add(a,b,o); Add(b,p,o); Add(o,b,a); Add(o,p,b);
            }
        }
        // 32-bit indices are used because unshared vertices can exceed 65535.
        var m=new UnityEngine.Mesh(); m.name=src.name+"_Clipped"; m.indexFormat=UnityEngine.Rendering.IndexFormat.UInt32;
        m.vertices=verts.Select(v=>v.p).ToArray(); m.normals=verts.Select(v=>v.n).ToArray(); m.uv=verts.Select(v=>v.uv).ToArray(); m.tangents=verts.Select(v=>v.tangent).ToArray(); m.boneWeights=verts.Select(v=>v.w).ToArray(); m.bindposes=src.bindposes; m.triangles=idx.ToArray(); m.RecalculateBounds(); return m;
    }
    internal static UnityEngine.Mesh ClipWaist(UnityEngine.Mesh src,float height,bool neckOnly=false)
    {
        var vertices=new System.Collections.Generic.List<UnityEngine.Vector3>();
        var normals=new System.Collections.Generic.List<UnityEngine.Vector3>();
        var uv=new System.Collections.Generic.List<UnityEngine.Vector2>();
        var tangents=new System.Collections.Generic.List<UnityEngine.Vector4>();
        var weights=new System.Collections.Generic.List<UnityEngine.BoneWeight>();
        var submeshes=new System.Collections.Generic.List<int[]>();
        for(int s=0;s<src.subMeshCount;s++)
        {
            // Exactly one of trunkOnly and neckOnly is true here.
            var part=Clip(src,src.GetTriangles(s),height,true,false,!neckOnly,neckOnly);
            int offset=vertices.Count;
            vertices.AddRange(part.vertices); normals.AddRange(part.normals); uv.AddRange(part.uv); tangents.AddRange(part.tangents); weights.AddRange(part.boneWeights);
            // Indices are shifted past the vertices already gathered from earlier submeshes.
            submeshes.Add(part.triangles.Select(x=>x+offset).ToArray());
            UnityEngine.Object.Destroy(part);
        }
        var mesh=new UnityEngine.Mesh{name=src.name+"_Waist",indexFormat=UnityEngine.Rendering.IndexFormat.UInt32};
        mesh.SetVertices(vertices);mesh.SetNormals(normals);mesh.SetUVs(0,uv);mesh.SetTangents(tangents);mesh.boneWeights=weights.ToArray();
        mesh.bindposes=src.bindposes;mesh.subMeshCount=submeshes.Count;
        for(int s=0;s<submeshes.Count;s++)mesh.SetTriangles(submeshes[s],s);
        mesh.RecalculateBounds();return mesh;
    }
    /// <summary>
    /// Returns true when more than 0.45 of the weight lies on bones whose names contain Arm, Hand
    /// or Shoulder (case-sensitive). Example: 0.5 on LeftArm and 0.5 on Spine sum to 0.5, so true.
    /// </summary>
    internal static bool Arm(UnityEngine.BoneWeight w,string[]names)
    {
        float arm=0;
        int[] bones={w.boneIndex0,w.boneIndex1,w.boneIndex2,w.boneIndex3};
        float[] weights={w.weight0,w.weight1,w.weight2,w.weight3};
        for(int i=0;i<4;i++)
        {
            var n=names[bones[i]];
            if(n.Contains("Arm")||n.Contains("Hand")||n.Contains("Shoulder"))arm+=weights[i];
        }
        return arm>.45f;
    }
}
