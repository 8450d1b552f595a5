// Stand-in for the MagicaCloth 2 cloth simulation: the component with its two serialize-data parts, the
// selection data and vertex attributes, and collider components. The cloth holds its set-up; BuildAndRun
// simulates nothing.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Unity.Mathematics;
using UnityEngine;

namespace MagicaCloth2
{
    public class MagicaCloth : MonoBehaviour
    {
        public ClothSerializeData SerializeData = new();
        private ClothSerializeData2 serializeData2 = new();
        public ClothSerializeData2 GetSerializeData2() => serializeData2;

        /// <summary>
        /// BuildAndRun does nothing here. In MagicaCloth 2 it builds the cloth from its serialize
        /// data and starts the simulation.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void BuildAndRun() { }
    }

    public class ClothSerializeData
    {
        public ColliderCollisionConstraint.SerializeData colliderCollisionConstraint = new();
    }

    public static class ColliderCollisionConstraint
    {
        public class SerializeData
        {
            public List<ColliderComponent> colliderList = new();
        }
    }

    public class ClothSerializeData2
    {
        public ClothInitSerializeData initData = new();
        public PreBuildSerializeData preBuildData = new();
        public SelectionData selectionData = new(0);
        public List<VertexAttribute[]> vertexAttributeList = new();
    }

    public class ClothInitSerializeData
    {
        public List<RenderSetupSerializeData> clothSetupDataList = new();
        public bool HasData() => clothSetupDataList.Count > 0;
    }

    public class RenderSetupSerializeData
    {
        public Mesh originalMesh;
        public int vertexCount;
    }

    public class PreBuildSerializeData
    {
        public bool enabled;
    }

    public class SelectionData(int count)
    {
        public float3[] positions = new float3[count];
        public VertexAttribute[] attributes = new VertexAttribute[count];
        public float maxConnectionDistance;
        public bool userEdit;
    }

    public struct VertexAttribute(byte value)
    {
        public byte Value = value;
    }

    public class ColliderComponent : MonoBehaviour { }
}
