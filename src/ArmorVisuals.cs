/*
 * Builds the chitin armor visuals for dropped items and for characters wearing them. Embedded
 * binary model data is parsed once per body variant into skinned meshes, with helmet and leg
 * geometry reshaped as it loads. Embedded images are downsampled into cached textures, which feed
 * opaque materials cloned from a template. PrepareItem must run first: it picks that template,
 * which MaterialFor and AttachLining clone, and it registers each item's name hash and slot, which
 * IsArmor, Attach, UpdateLegFit and MaskBody consult later. On a character, Attach builds
 * renderers on the body's bones. MaskBody, UpdateLegFit and UpdateUtilityVisibility read the
 * equipment hash fields by reflection to swap meshes or toggle renderers, and return to the
 * earlier state once the armor is gone.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace NovaChitinArmor;

/// <summary>
/// Apart from HiddenUtilities, no cache here is ever cleared, so meshes, textures and materials
/// built here are shared by every character and item for the life of the process.
/// </summary>
internal static class ArmorVisuals {
  /// <summary>
  /// Parsed models keyed by the name passed to Load, "m" or "f"; each entry's meshes are shared by
  /// every renderer built from it.
  /// </summary>
  private static readonly Dictionary<string, Model> Models = [];
  /// <summary>
  /// Textures keyed by resource name, covering diffuse maps, normal maps and icons.
  /// </summary>
  private static readonly Dictionary<string, Texture2D> Textures = [];
  /// <summary>
  /// Materials keyed by a part's diffuse texture name only, so a later part with the same diffuse
  /// reuses the first part's normal map.
  /// </summary>
  private static readonly Dictionary<string, Material> Materials = [];
  /// <summary>
  /// Masked body meshes keyed by the native mesh and the concealed-region bit set built in
  /// MaskBody.
  /// </summary>
  private static readonly Dictionary<(Mesh,int), Mesh> Masks = [];
  /// <summary>
  /// Maps each masked mesh back to the native mesh it was cut from, so a mask can be told apart
  /// from a native body mesh.
  /// </summary>
  private static readonly Dictionary<Mesh, Mesh> MaskSources = [];
  /// <summary>
  /// Private hash fields are reached by reflection; AccessTools.Field yields null when a field is
  /// absent, and the readers below check for that before use.
  /// </summary>
  private static readonly FieldInfo ShoulderHash = AccessTools.Field(typeof(VisEquipment), "m_currentShoulderItemHash");
  /// <summary>
  /// Hash of the cape's item name, made with the same StableHash as armor names so
  /// RefreshCustomAttachments can match it.
  /// </summary>
  private static readonly int CapeHash = StableHash(CrimsonCape.ItemName);
  /// <summary>
  /// Arm lining meshes keyed by the instance ID of the native body mesh they were cut from.
  /// </summary>
  private static readonly Dictionary<int, Mesh> Linings = [];
  /// <summary>
  /// Maps StableHash of a prepared item's name to its slot string; filled only by PrepareItem and
  /// read by IsArmor, Attach and UpdateLegFit.
  /// </summary>
  private static readonly Dictionary<int, string> Slots = [];
  private static readonly FieldInfo ChestHash = AccessTools.Field(typeof(VisEquipment), "m_currentChestItemHash");
  private static readonly FieldInfo LegsHash = AccessTools.Field(typeof(VisEquipment), "m_currentLegItemHash");
  private static readonly FieldInfo HelmetHash = AccessTools.Field(typeof(VisEquipment), "m_currentHelmetItemHash");
  /// <summary>
  /// Tucked copies of a joined leg mesh, keyed by that joined mesh, used while a chest piece is
  /// worn.
  /// </summary>
  private static readonly Dictionary<Mesh, Mesh> CoveredLegs = [];
  /// <summary>
  /// One joined leg mesh per model, with one submesh per leg part.
  /// </summary>
  private static readonly Dictionary<Model, Mesh> JoinedLegs = [];
  /// <summary>
  /// Per-character record of utility renderers hidden by UpdateUtilityVisibility; the weak table
  /// does not keep a VisEquipment alive.
  /// </summary>
  private static readonly ConditionalWeakTable<VisEquipment, HiddenUtility> HiddenUtilities = new();
  private static readonly FieldInfo UtilityHash = AccessTools.Field(typeof(VisEquipment), "m_currentUtilityItemHash");
  private static readonly FieldInfo UtilityInstances = AccessTools.Field(typeof(VisEquipment), "m_utilityItemInstances");
  /// <summary>
  /// Material cloned for every armor and lining material; set by the first PrepareItem call that
  /// finds a usable one.
  /// </summary>
  private static Material template;
  /// <summary>
  /// One lining material shared by every chest lining, created on first use.
  /// </summary>
  private static Material liningMaterial;

  /// <summary>
  /// One mesh from the model file, with its slot and the resource names of its diffuse and normal
  /// textures.
  /// </summary>
  internal sealed class Part {
    internal string Slot;
    internal string Diffuse;
    internal string Normal;
    internal Mesh Mesh;
  }

  /// <summary>
  /// A parsed model: bone names in file order, which index into every part's bone weights and bind
  /// poses, plus its parts.
  /// </summary>
  internal sealed class Model {
    internal string[] Bones;
    internal List<Part> Parts = [];
  }

  /// <summary>
  /// Remembers which utility renderers were hidden and how they were enabled before, plus the
  /// utility roots that were processed, so a change in those roots can be detected.
  /// </summary>
  private sealed class HiddenUtility {
    internal readonly Dictionary<Renderer, bool> Renderers = [];
    internal readonly HashSet<GameObject> Roots = [];

    internal void Restore() {
      // Destroyed Unity objects compare equal to null, so renderers removed since hiding are
      // skipped.
      foreach (KeyValuePair<Renderer,bool> item in Renderers) if (item.Key != null) item.Key.enabled = item.Value;
      Renderers.Clear();
      Roots.Clear();
    }
  }

  /// <summary>
  /// Embedded resources are looked up with the "NCA." prefix; a missing one throws instead of
  /// returning null.
  /// </summary>
  private static Stream Resource(string name)
    => typeof(ArmorVisuals).Assembly.GetManifestResourceStream("NCA." + name)
      ?? throw new FileNotFoundException("Missing armor asset: " + name);

  /// <summary>
  /// Strings are stored as an Int32 byte count followed by that many UTF-8 bytes.
  /// </summary>
  private static string ReadString(BinaryReader r) => System.Text.Encoding.UTF8.GetString(r.ReadBytes(r.ReadInt32()));
  private static Vector3 ReadVector(BinaryReader r) => new(r.ReadSingle(),r.ReadSingle(),r.ReadSingle());

  /// <summary>
  /// Parses a model once per name and caches it; later calls return the same Model and meshes. The
  /// stream holds a magic number, a bone count, each bone's name and 4x4 bind matrix, a part count,
  /// then each part's slot, texture names, vertex records and triangle indices. Nothing is cached
  /// if parsing throws, so a retry reads the resource again.
  /// </summary>
  internal static Model Load(string sex) {
    if (Models.TryGetValue(sex, out Model cached)) return cached;
    using var r = new BinaryReader(Resource(sex + ".bin"));
    // Any other leading value is rejected before anything else is read.
    if (r.ReadInt32() != 0x50434C31) throw new InvalidDataException("Invalid armor data");
    int bones = r.ReadInt32();
    var model = new Model { Bones = new string[bones] };
    var bind = new Matrix4x4[bones];
    for (int i = 0; i < bones; ++i) {
      model.Bones[i] = ReadString(r);
      // Matrix values are read row by row: y selects the row and x the column.
      for (int y = 0; y < 4; ++y)
        for (int x = 0; x < 4; ++x) bind[i][y,x] = r.ReadSingle();
    }
    int parts = r.ReadInt32();
    for (int p = 0; p < parts; ++p) {
      var part = new Part { Slot = ReadString(r), Diffuse = ReadString(r), Normal = ReadString(r) };
      int count = r.ReadInt32();
      // Each vertex record holds a position, a UV pair and four bone index and weight pairs, read
      // in that order.
      var vertices = new Vector3[count]; var uvs = new Vector2[count]; var weights = new BoneWeight[count];
      for (int i = 0; i < count; ++i) {
        vertices[i] = ReadVector(r); uvs[i] = new Vector2(r.ReadSingle(),r.ReadSingle());
        weights[i] = new BoneWeight { boneIndex0 = r.ReadInt32(),weight0 = r.ReadSingle(),boneIndex1 = r.ReadInt32(),weight1 = r.ReadSingle(),
          boneIndex2 = r.ReadInt32(),weight2 = r.ReadSingle(),boneIndex3 = r.ReadInt32(),weight3 = r.ReadSingle() };
      }
      var triangles = new int[r.ReadInt32()];
      for (int i = 0; i < triangles.Length; ++i) triangles[i] = r.ReadInt32();
      // Swaps the second and third index of every triangle, which reverses its winding. The index
      // count must be a multiple of three, or the last swap reads past the end.
      for (int i = 0; i < triangles.Length; i += 3) (triangles[i + 1],triangles[i + 2]) = (triangles[i + 2],triangles[i + 1]);
      // Leg vertices are reshaped here, so every leg mesh joined or tucked later starts from the
      // fitted shape.
      if (part.Slot == "Legs") for (int i = 0; i < vertices.Length; ++i) vertices[i] = FitBody(vertices[i]);
      if (part.Slot == "Helmet") {
        // IndexOf returns -1 for a missing bone name, and in that case the rebinding below is
        // skipped.
        int head = Array.IndexOf(model.Bones, "Head"), neck = Array.IndexOf(model.Bones, "Neck");
        for (int i = 0; i < vertices.Length; ++i) {
          var w = weights[i];
          // headness is the summed weight on the Head and Neck bones: 0 leaves a vertex unchanged
          // and 1 applies the full effect.
          float headness = 0f;
          if (w.boneIndex0 == head || w.boneIndex0 == neck) headness += w.weight0;
          if (w.boneIndex1 == head || w.boneIndex1 == neck) headness += w.weight1;
          if (w.boneIndex2 == head || w.boneIndex2 == neck) headness += w.weight2;
          if (w.boneIndex3 == head || w.boneIndex3 == neck) headness += w.weight3;
          // At headness 1, x grows by 20 percent and y by 15 percent; a vertex weighted 0.5 to
          // Head grows by 10 and 7.5 percent.
          vertices[i].x *= 1f + .20f * headness;
          vertices[i].y *= 1f + .15f * headness;
          // z is pushed away from the height .0176 by 10 percent of its distance, plus a lift
          // derived from Plugin.HelmetLiftMeters, with both scaled by headness.
          vertices[i].z += ((vertices[i].z - .01760f) * .10f + (Plugin.HelmetLiftMeters + .01f) * .01f) * headness;
          // Below the neck band, pull vertices in toward a narrow throat ring
          // and rebind them between neck and head.
          float gap = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.01670f, .01750f, vertices[i].z));
          // gap is 1 at or below z .0167 and 0 at or above .0175. The horizontal radius eases
          // toward .00105 by gap: with gap 1 a vertex at radius .004 moves to .00105, and with gap
          // .5 it moves to about .0025.
          Vector2 side = new(vertices[i].x, vertices[i].y);
          float max = side.magnitude;
          // Vertices already inside the ring radius are left alone, which also rules out dividing
          // by a zero radius.
          if (max > .00105f) {
            float target = Mathf.Lerp(max, .00105f, gap);
            vertices[i].x *= target / max;
            vertices[i].y *= target / max;
          }
          // Rebinding needs both bones. With gap .25 the new weights are .25 Neck and .75 Head,
          // and the original four-bone weights are discarded.
          if (gap > .01f && neck >= 0 && head >= 0)
            weights[i] = new BoneWeight { boneIndex0 = neck, weight0 = gap, boneIndex1 = head, weight1 = 1f - gap };
        }
      }
      // A fitted mesh per equipment slot.
      part.Mesh = new Mesh { name = "Chitin_" + sex + "_" + part.Slot + "_" + p, vertices = vertices, uv = uvs, boneWeights = weights,
        bindposes = bind, triangles = triangles };
      // RecalculateTangents uses the normals, so it must follow RecalculateNormals, and both run
      // after the winding swap and reshaping so they match the final geometry.
      part.Mesh.RecalculateNormals(); part.Mesh.RecalculateTangents(); part.Mesh.RecalculateBounds();
      if (part.Slot == "Helmet")
        // Clip the helmet below the neck band before it is cached.
        part.Mesh = MeshCut.Clip(part.Mesh, part.Mesh.triangles, .01635f, true, false, false, false);
      model.Parts.Add(part);
    }
    Models.Add(sex, model);
    return model;
  }

  /// <summary>
  /// Returns 1 between low and high and 0 below low - feather or above high + feather, easing
  /// smoothly across each feather; with low .009, high .0115 and feather .0018, a value of .0081
  /// gives 0.5.
  /// </summary>
  private static float SmoothBand(float value, float low, float high, float feather)
    => Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(low-feather,low,value))
       * (1f-Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(high,high+feather,value)));

  // Widens the waist band slightly and draws the core inward near the midline.
  private static Vector3 FitBody(Vector3 v) {
    // sideCap fades the widening out as |x| goes from .003 to .006, so vertices far from the
    // midline keep their width.
    float sideCap = 1f-Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.00300f,.00600f,Mathf.Abs(v.x)));
    // waist is 1 for z between .009 and .0115 and fades over .0018 on each side; at full strength
    // x grows 6 percent and y 5 percent.
    float waist = SmoothBand(v.z,.00900f,.01150f,.00180f);
    v.x *= 1f+.06f*waist*sideCap;
    v.y *= 1f+.05f*waist*sideCap;
    float waistCore = SmoothBand(v.z,.00650f,.00900f,.00150f);
    // Mathf.Sign returns 1 for zero, so a vertex at x 0 uses +.0011.
    float halfWidth = Mathf.Sign(v.x)*.0011f;
    // Within |x| < .0035, at full waistCore each vertex moves away from ±.0011 by 16 percent of
    // its distance: x .0005 becomes .000404, x .0011 is unchanged and x .002 becomes .002144.
    if (Mathf.Abs(v.x)<.0035f)
      v.x += (v.x-halfWidth)*.16f*waistCore;
    return v;
  }

  /// <summary>
  /// Loads an embedded image once per name and caches it. Names starting with icon_ keep their
  /// loaded size; all others are box-downsampled and quantized. linear is passed for normal maps
  /// and also creates the texture as linear.
  /// </summary>
  private static Texture2D Texture(string name, bool linear = false) {
    if (Textures.TryGetValue(name, out Texture2D cached)) return cached;
    using var stream = Resource(name);
    using var memory = new MemoryStream();
    stream.CopyTo(memory);
    // LoadImage replaces the 2x2 placeholder size with the image's own size.
    var source = new Texture2D(2, 2, TextureFormat.RGBA32, true, linear) {
      name = name, filterMode = FilterMode.Bilinear, anisoLevel = 4
    };
    if (!ImageConversion.LoadImage(source, memory.ToArray()))
      throw new InvalidDataException(name);

    // Average-downsample to a small budget: 64px for normal maps, 128px for
    // the helmet and 256px otherwise.
    // Icons are item UI assets: keep their full source resolution.
    if (!name.StartsWith("icon_")) {
      bool helmet = name.Contains("helmet");
      int limit = linear ? 64 : helmet ? 128 : 256;
      // scale never exceeds 1, so images already within the limit keep their size; a 1024x512
      // diffuse gets scale .25 and becomes 256x128.
      float scale = Mathf.Min(1f, (float)limit / Mathf.Max(source.width, source.height));
      // The Max with 1 keeps rounding from producing a zero dimension.
      int width = Mathf.Max(1, Mathf.RoundToInt(source.width*scale)), height = Mathf.Max(1, Mathf.RoundToInt(source.height*scale));
      // Diffuse results use point filtering and linear ones bilinear; the new texture is created
      // with mip maps.
      var target = new Texture2D(width, height, TextureFormat.RGBA32, true, linear) {
        name = name, filterMode = linear ? FilterMode.Bilinear : FilterMode.Point, anisoLevel = 1
      };
      var pixels = new Color[width*height];
      Color32[] source32 = source.GetPixels32();
      for (int y = 0; y < height; ++y) {
        // Each target pixel averages a block of source pixels: from 1024x512 to 256x128, pixel (x,
        // y) covers source columns 4x to 4x+3 and rows 4y to 4y+3. The target is never larger than
        // the source, so every block holds at least one pixel and the division below never divides
        // by zero.
        int y0 = y*source.height/height, y1 = (y+1)*source.height/height;
        for (int x = 0; x < width; ++x) {
          int x0 = x*source.width/width, x1 = (x+1)*source.width/width;
          Color color = Color.clear;
          // color starts clear, and each Color32 is added after Unity's implicit conversion to
          // 0..1 floats.
          for (int ay = y0; ay < y1; ++ay)
            for (int ax = x0; ax < x1; ++ax) color += source32[ay*source.width + ax];
          color /= (x1-x0)*(y1-y0);
          // Normal maps pull alpha and green to 12 percent of their distance from .5, so a stored
          // 1.0 becomes .56. Diffuse maps round each channel to 32 levels and force full alpha.
          if (linear) { color.a = Mathf.Lerp(.5f,color.a,.12f); color.g = Mathf.Lerp(.5f,color.g,.12f); }
          else { float levels = 31f; color.r=Mathf.Round(color.r*levels)/levels; color.g=Mathf.Round(color.g*levels)/levels; color.b=Mathf.Round(color.b*levels)/levels; color.a=1f; }
          pixels[y*width + x] = color;
        }
      }
      target.SetPixels(pixels);
      // Apply(true, false) regenerates mip maps and keeps the pixel data readable.
      target.Apply(true, false);
      // The full-size load is destroyed, so only the reduced texture stays in memory and in the
      // cache.
      UnityEngine.Object.Destroy(source);
      source = target;
    }
    Textures.Add(name, source);
    return source;
  }

  private static Color Opaque(Color color) { color.a = 1f; return color; }

  /// <summary>
  /// Writes only properties the shader declares, so the same calls work across different shaders.
  /// </summary>
  private static void SetOpaqueFloat(Material material, string property, float value) {
    if (material.HasProperty(property)) material.SetFloat(property, value);
  }

  /// <summary>
  /// Keeps the template's tint colour but forces its alpha to 1.
  /// </summary>
  private static void SetOpaqueColor(Material material, string property) {
    if (material.HasProperty(property)) material.SetColor(property, Opaque(material.GetColor(property)));
  }

  /// <summary>
  /// Clones the template into an opaque material for a part's textures and caches it under the
  /// diffuse name. Each property is written only when present, so templates using either
  /// _MainTex/_BumpMap or _BaseMap/_NormalMap naming are covered. Throws if no template has been
  /// found by PrepareItem yet.
  /// </summary>
  private static Material MaterialFor(Part part) {
    if (Materials.TryGetValue(part.Diffuse, out Material cached)) return cached;
    if (template == null || template.shader == null)
      throw new InvalidOperationException("Valheim armor material template is unavailable");
    var material = new Material(template) { name = "Chitin_Opaque_" + part.Diffuse };
    Texture2D diffuse = Texture(part.Diffuse);
    material.mainTexture = diffuse;
    if (material.HasProperty("_MainTex")) material.SetTexture("_MainTex", diffuse);
    if (material.HasProperty("_BaseMap")) material.SetTexture("_BaseMap", diffuse);
    Texture2D normal = Texture(part.Normal, linear: true);
    if (material.HasProperty("_BumpMap")) material.SetTexture("_BumpMap", normal);
    if (material.HasProperty("_NormalMap")) material.SetTexture("_NormalMap", normal);
    if (material.HasProperty("_BumpMap")) material.EnableKeyword("_NORMALMAP");
    foreach (string property in new[] { "_Color","_BaseColor","_TintColor","_MainColor" })
      SetOpaqueColor(material, property);
    // Remove any inherited transparency/fade.
    foreach (string property in new[] { "_Opacity","_Alpha","_Transparency","_Fade","_FadeAmount" })
      SetOpaqueFloat(material, property, 1f);
    SetOpaqueFloat(material,"_Mode",0);
    SetOpaqueFloat(material,"_Surface",0);
    SetOpaqueFloat(material,"_AlphaClip",0);
    SetOpaqueFloat(material,"_Cutoff",0);
    material.SetOverrideTag("RenderType","Opaque");
    SetOpaqueFloat(material,"_Glossiness",.12f);
    SetOpaqueFloat(material,"_Smoothness",.12f);
    SetOpaqueFloat(material,"_Metallic",.05f);
    if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", new Color(.12f,.12f,.12f,1f));
    // Queue 2000 is Unity's geometry queue, drawn together with opaque objects.
    material.renderQueue = 2000;
    foreach (string keyword in new[] { "_ALPHATEST_ON","_ALPHABLEND_ON","_ALPHAPREMULTIPLY_ON","_ALPHAMODULATE_ON","_SURFACE_TYPE_TRANSPARENT","_ALPHATEST" })
      material.DisableKeyword(keyword);
    // Blend One/Zero with depth writes on, the usual opaque blend state, for shaders that expose
    // these controls.
    SetOpaqueFloat(material,"_SrcBlend",1); SetOpaqueFloat(material,"_DstBlend",0); SetOpaqueFloat(material,"_ZWrite",1);
    Materials.Add(part.Diffuse, material);
    return material;
  }

  /// <summary>
  /// Accepts a material only if its shader name contains none of particle, ui/ or unlit, ignoring
  /// case, and it has _Color plus _MainTex or _BaseMap.
  /// </summary>
  private static bool IsUsableArmorMaterial(Material material) {
    if (material == null || material.shader == null) return false;
    string shader = material.shader.name ?? string.Empty;
    if (shader.IndexOf("particle", StringComparison.OrdinalIgnoreCase) >= 0
        || shader.IndexOf("ui/", StringComparison.OrdinalIgnoreCase) >= 0
        || shader.IndexOf("unlit", StringComparison.OrdinalIgnoreCase) >= 0) return false;
    return material.HasProperty("_Color") && (material.HasProperty("_MainTex") || material.HasProperty("_BaseMap"));
  }

  private static Material FindArmorMaterialTemplate(GameObject source) {
    // Prefer the item's designated armor material, then fall back to the
    // first usable material on the source prefab's renderers.
    ItemDrop item = source != null ? source.GetComponent<ItemDrop>() : null;
    if (item != null && item.m_itemData != null && item.m_itemData.m_shared != null) {
      // If the field doesn't exist, the method falls through to the renderer search.
      FieldInfo field = AccessTools.Field(typeof(ItemDrop.ItemData.SharedData), "m_armorMaterial");
      var shared = field != null ? field.GetValue(item.m_itemData.m_shared) as Material : null;
      if (IsUsableArmorMaterial(shared)) return shared;
    }

    var candidates = new List<Material>();
    if (source != null) {
      foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true)) {
        if (renderer == null || renderer.sharedMaterials == null) continue;
        foreach (Material material in renderer.sharedMaterials) {
          // Duplicates are skipped and only the first candidate in renderer and material order is
          // returned; the result is null when none qualify.
          if (IsUsableArmorMaterial(material) && !candidates.Contains(material)) candidates.Add(material);
        }
      }
    }
    return candidates.FirstOrDefault();
  }

  /// <summary>
  /// Turns an item prefab into a chitin item: hides its own renderers, adds a new attach child
  /// holding the ground visuals, swaps the icon and registers the item's name hash under slot.
  /// source supplies the material template on the first successful call and the mesh placement to
  /// copy.
  /// </summary>
  internal static void PrepareItem(GameObject item, string slot, GameObject source) {
    if (template == null) {
      // The template is picked once, from the first source that yields one, and reused for every
      // later item.
      template = FindArmorMaterialTemplate(source);
      if (template != null) BepInEx.Logging.Logger.CreateLogSource("NovaChitinArmor")
        .LogInfo("Using Valheim armor shader: " + template.shader.name
                 + " (material " + template.name + ")");
    }
    if (template == null) {
      // Without a template no material can be made, so this throws with a list of the source's
      // material and shader names.
      var seen = new List<string>();
      if (source != null) foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true)) {
        if (renderer == null || renderer.sharedMaterials == null) continue;
        foreach (Material material in renderer.sharedMaterials) if (material != null) seen.Add(material.name + " [" + (material.shader != null ? material.shader.name : "no shader") + "]");
      }
      throw new InvalidOperationException("No usable opaque armor material found on source prefab. Materials: " + string.Join("; ", seen.ToArray()));
    }
    // Every existing renderer, inactive ones included, is disabled so that only the new geometry
    // shows.
    foreach (Renderer renderer in item.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
    // Retire existing attach points before adding a new one.
    foreach (Transform child in item.transform)
      if (child.name == "attach" || child.name.StartsWith("attach_"))
        child.name = "old_" + child.name;
    // SetParent with false keeps the new child's local transform at identity relative to the item.
    var attach = new GameObject("attach"); attach.transform.SetParent(item.transform, false);

    // Ground visuals always come from the "m" model, whatever character later wears the item.
    Model model = Load("m");
    Part[] parts = model.Parts.Where(p => p.Slot == slot).ToArray();
    if (parts.Length == 0) throw new InvalidDataException("No converted mesh parts for equipment slot: " + slot);

    // encapsulated is the combined local bounds of this slot's parts, used below to centre and
    // scale them.
    Bounds encapsulated = parts[0].Mesh.bounds;
    foreach (Part part in parts) encapsulated.Encapsulate(part.Mesh.bounds);

    // Measure the source prefab's visible meshes in its local space.
    MeshFilter[] sourceMeshes = source.GetComponentsInChildren<MeshFilter>(true)
      .Where(f => f.sharedMesh != null && f.GetComponent<MeshRenderer>() != null && f.GetComponent<MeshRenderer>().enabled).ToArray();
    Bounds sourceBounds = default;
    bool hasSourceBounds = false;
    foreach (MeshFilter filter in sourceMeshes) {
      // Maps each filter's local space into the source root's local space, so nested offsets,
      // rotations and scales are kept.
      Matrix4x4 toItem = source.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
      Bounds local = filter.sharedMesh.bounds;
      // The three low bits of i pick minus or plus extent on each axis, giving the eight box
      // corners; transforming the corners instead of the box keeps rotated children correct.
      for (int i = 0; i < 8; ++i) {
        Vector3 corner = toItem.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
          new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1)));
        if (!hasSourceBounds) { sourceBounds = new Bounds(corner,Vector3.zero); hasSourceBounds = true; }
        else sourceBounds.Encapsulate(corner);
      }
    }

    // Non-helmet items reuse the source meshes when any are visible; helmets, and items with no
    // visible source mesh, show the chitin parts instead.
    if (slot != "Helmet" && sourceMeshes.Length > 0) {
      // Ground model: reuse the source prefab's meshes and placement with the
      // armor material.
      foreach (MeshFilter filter in sourceMeshes) {
        Mesh mesh = filter.sharedMesh;
        Matrix4x4 local = source.transform.worldToLocalMatrix * filter.transform.localToWorldMatrix;
        var piece = new GameObject("Chitin_FoldedGroundItem");
        piece.transform.SetParent(attach.transform, false);
        piece.transform.localPosition = local.GetColumn(3);
        piece.transform.localRotation = local.rotation;
        piece.transform.localScale = local.lossyScale;
        piece.AddComponent<MeshFilter>().sharedMesh = mesh;
        // Every submesh gets the first part's material, because the source meshes have no chitin
        // parts of their own.
        piece.AddComponent<MeshRenderer>().sharedMaterials = Enumerable.Repeat(MaterialFor(parts[0]), mesh.subMeshCount).ToArray();
      }
    } else {
      // fit scales the parts so their largest dimension matches the source's largest, or .28 when
      // no source mesh is visible, with helmets 12 percent larger. A source extent of .4 and a
      // part extent of .02 give 20, or 22.4 for a helmet. The 1e-6 floor guards against a
      // zero-size bounds.
      float fit = (hasSourceBounds ? Mathf.Max(sourceBounds.size.x,sourceBounds.size.y,sourceBounds.size.z) : .28f)
        * (slot == "Helmet" ? 1.12f : 1f) / Mathf.Max(1e-6f,Mathf.Max(encapsulated.size.x,encapsulated.size.y,encapsulated.size.z));
      foreach (Part part in parts) {
        var holder = new GameObject("ChitinMesh"); holder.transform.SetParent(attach.transform, false);
        holder.AddComponent<MeshFilter>().sharedMesh = part.Mesh;
        holder.AddComponent<MeshRenderer>().sharedMaterial = MaterialFor(part);
        // Offsetting by -center*fit puts the combined centre of the scaled parts at the attach
        // origin.
        holder.transform.localPosition = -encapsulated.center*fit; holder.transform.localScale = Vector3.one*fit;
      }
      // The group is rotated -90 degrees about X and centred on the source bounds, or on the item
      // origin when there are none.
      attach.transform.localRotation = Quaternion.Euler(-90,0,0);
      attach.transform.localPosition = hasSourceBounds ? sourceBounds.center : Vector3.zero;
    }

    var drop = item.GetComponent<ItemDrop>();
    // The icon is read at full size because Texture skips downsampling for names starting with
    // icon_.
    Texture2D icon = Texture("icon_" + slot + ".png");
    drop.m_itemData.m_shared.m_icons = [Sprite.Create(icon,new Rect(0,0,icon.width,icon.height),new Vector2(.5f,.5f))];
    drop.m_itemData.m_shared.m_armorMaterial = null;
    // This registration is what lets IsArmor, Attach and the mask logic recognise the item by the
    // hash of its name.
    Slots[StableHash(item.name)] = slot;
  }

  /// <summary>
  /// Hashes alternating characters into two running values, a from even indexes and b from odd
  /// ones; each step multiplies by 33 through shift-and-add and XORs in the character. A null
  /// character ends the input early, and for a one-character string b keeps its seed 5381. The same
  /// function produces the values compared against the reflected equipment hash fields.
  /// </summary>
  internal static int StableHash(string text) {
    int a = 5381, b = a;
    for (int i = 0; i < text.Length && text[i] != '\0'; i += 2) {
      a = ((a << 5) + a) ^ text[i];
      if (i == text.Length - 1 || text[i + 1] == '\0') break;
      b = ((b << 5) + b) ^ text[i + 1];
    }
    return a + b * 1566083941;
  }

  /// <summary>
  /// True only for item names registered by PrepareItem; the cape hash is not among them.
  /// </summary>
  internal static bool IsArmor(int hash) => Slots.ContainsKey(hash);

  /// <summary>
  /// Builds skinned renderers for a registered item on a character's body and returns their root,
  /// or null when the hash isn't registered or the body has no root bone. Model index 1 uses the
  /// "f" model and every other index the "m" model.
  /// </summary>
  internal static GameObject Attach(VisEquipment vis, int hash) {
    if (!Slots.TryGetValue(hash, out string slot) || vis.m_bodyModel == null || vis.m_bodyModel.rootBone == null) return null;
    Model model = Load(vis.GetModelIndex() == 1 ? "f" : "m");
    // Bones are matched by name, and the first one wins when names repeat; any model bone absent
    // from the body is bound to the root bone, so every index stays valid.
    var bones = vis.m_bodyModel.bones.GroupBy(b => b.name).ToDictionary(g => g.Key, g => g.First());
    Transform[] assigned = model.Bones.Select(name => bones.TryGetValue(name, out Transform bone) ? bone : vis.m_bodyModel.rootBone).ToArray();
    var root = new GameObject("NovaChitin_" + slot);
    root.transform.SetParent(vis.m_bodyModel.transform, false);

    if (slot == "Legs") {
      Part[] parts = model.Parts.Where(p => p.Slot == "Legs").ToArray();
      // Join the leg parts into one mesh with a submesh per part.
      if (!JoinedLegs.TryGetValue(model, out Mesh mesh)) {
        var vertices = new List<Vector3>(); var normals = new List<Vector3>();
        var uvs = new List<Vector2>(); var tangents = new List<Vector4>();
        var weights = new List<BoneWeight>(); var triangles = new List<int[]>();
        foreach (Part part in parts) {
          // Each part's indices are shifted by the vertices already added: if the first part has
          // 500 vertices, index 0 of the second part becomes 500.
          int offset = vertices.Count;
          vertices.AddRange(part.Mesh.vertices); normals.AddRange(part.Mesh.normals);
          uvs.AddRange(part.Mesh.uv); tangents.AddRange(part.Mesh.tangents);
          weights.AddRange(part.Mesh.boneWeights);
          triangles.Add(part.Mesh.triangles.Select(i => i + offset).ToArray());
        }
        mesh = new Mesh { name = "Chitin_PantsAndBoots_" + (vis.GetModelIndex() == 1 ? "f" : "m") };
        mesh.SetVertices(vertices); mesh.SetNormals(normals); mesh.SetUVs(0, uvs); mesh.SetTangents(tangents);
        // All parts share the bind poses read in Load, so the first part's poses are valid for the
        // whole mesh.
        mesh.boneWeights = weights.ToArray(); mesh.bindposes = parts[0].Mesh.bindposes;
        // Submesh i holds part i's triangles, matching the material order set on the renderer
        // below.
        mesh.subMeshCount = triangles.Count;
        for (int i = 0; i < triangles.Count; ++i) mesh.SetTriangles(triangles[i], i);
        mesh.RecalculateBounds(); JoinedLegs.Add(model, mesh);
      }
      var legs = root.AddComponent<SkinnedMeshRenderer>();
      legs.sharedMesh = mesh; legs.sharedMaterials = parts.Select(MaterialFor).ToArray();
      legs.rootBone = vis.m_bodyModel.rootBone; legs.bones = assigned; legs.quality = SkinQuality.Bone4;
      // Bounds are fixed and updateWhenOffscreen is off, so AnimationBounds has to be large enough
      // for every pose.
      legs.localBounds = AnimationBounds(vis, mesh); legs.updateWhenOffscreen = false;
      return root;
    }

    // Every other slot gets one child renderer per part, all sharing the same bone array.
    foreach (Part part in model.Parts.Where(p => p.Slot == slot)) {
      var child = new GameObject(part.Mesh.name); child.transform.SetParent(root.transform, false);
      var skin = child.AddComponent<SkinnedMeshRenderer>();
      skin.sharedMesh = part.Mesh; skin.sharedMaterial = MaterialFor(part);
      skin.rootBone = vis.m_bodyModel.rootBone; skin.bones = assigned; skin.quality = SkinQuality.Bone4;
      skin.localBounds = AnimationBounds(vis, part.Mesh); skin.updateWhenOffscreen = false;
    }
    // Only chest pieces add the fabric lining cut from the native body mesh.
    if (slot == "Chest") AttachLining(vis, root);
    return root;
  }

  /// <summary>
  /// Starts from the body's own bounds, takes in the mesh, then grows each axis by half its size,
  /// so an axis 2 units long becomes 3.
  /// </summary>
  private static Bounds AnimationBounds(VisEquipment vis, Mesh mesh) {
    Bounds bounds = vis.m_bodyModel.localBounds;
    bounds.Encapsulate(mesh.bounds);
    // Expand in all axes so animated armor is not culled.
    bounds.Expand(bounds.size * .5f);
    return bounds;
  }

  /// <summary>
  /// Keeps the legs renderer on the joined mesh, or on a tucked copy while a registered chest piece
  /// is worn. Returns early if the legs aren't chitin, the legs object isn't found, or Attach
  /// hasn't built the joined mesh yet.
  /// </summary>
  internal static void UpdateLegFit(VisEquipment vis) {
    if (vis.m_bodyModel == null || LegsHash == null || !IsArmor((int)LegsHash.GetValue(vis))) return;
    Transform attach = vis.m_bodyModel.transform.Find("NovaChitin_Legs");
    if (attach == null) return;
    var renderer = attach.GetComponent<SkinnedMeshRenderer>();
    if (renderer == null) return;
    Model model = Load(vis.GetModelIndex() == 1 ? "f" : "m");
    if (!JoinedLegs.TryGetValue(model, out Mesh authored)) return;

    // covered requires the chest hash to be registered with the slot string Chest.
    bool covered = ChestHash != null && Slots.TryGetValue((int)ChestHash.GetValue(vis), out string chest) && chest == "Chest";
    Mesh target = authored;
    // The tucked copy is made once per joined mesh and then reused.
    if (covered && !CoveredLegs.TryGetValue(authored, out target)) {
      target = UnityEngine.Object.Instantiate(authored);
      target.name = authored.name + "_UnderChest";
      Vector3[] vertices = target.vertices;
      for (int i = 0; i < vertices.Length; ++i) {
        Vector3 v = vertices[i];
        // cuff is 0 below z .0107 and 1 above .0121; tuck shrinks x, and y about .00015, to 55
        // percent at the top, so x .004 becomes .0022 there.
        float cuff = Mathf.SmoothStep(0f,1f,Mathf.InverseLerp(.01070f,.01210f,v.z));
        float tuck = Mathf.Lerp(1f,.55f,cuff);
        v.x *= tuck; v.y = .00015f + (v.y-.00015f)*tuck; vertices[i] = v;
      }
      target.vertices = vertices; target.RecalculateNormals(); target.RecalculateTangents();
      target.RecalculateBounds(); CoveredLegs.Add(authored, target);
    }
    if (renderer.sharedMesh != target) renderer.sharedMesh = target;
  }

  /// <summary>
  /// Hides every renderer under the utility item instances while the hashes match ChitinChest and
  /// BeltStrength, and restores their earlier enabled states once that stops.
  /// </summary>
  internal static void UpdateUtilityVisibility(VisEquipment vis) {
    bool chitinHidesUtility = ChestHash != null && (int)ChestHash.GetValue(vis) == StableHash("ChitinChest")
      && UtilityHash != null && (int)UtilityHash.GetValue(vis) == StableHash("BeltStrength");
    if (!chitinHidesUtility) {
      if (HiddenUtilities.TryGetValue(vis, out HiddenUtility previous)) { previous.Restore(); HiddenUtilities.Remove(vis); }
      return;
    }
    if (!(UtilityInstances?.GetValue(vis) is List<GameObject> current)) return;
    // GetValue creates the record the first time it is needed.
    HiddenUtility state = HiddenUtilities.GetValue(vis, _ => new HiddenUtility());
    // The current utility roots are compared with the remembered set; if they are unchanged, the
    // renderers are already hidden and nothing is redone.
    bool same = current.Count == state.Roots.Count;
    if (same) foreach (GameObject root in current) if (!state.Roots.Contains(root)) { same = false; break; }
    if (same) return;
    // On any change the old renderers are restored first, so states are never recorded while
    // already hidden.
    state.Restore();
    foreach (GameObject root in current) {
      // Null roots are still remembered so that the count comparison above stays consistent.
      state.Roots.Add(root);
      if (root == null) continue;
      foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true)) {
        // The enabled state is saved before hiding so that Restore can put it back.
        state.Renderers[renderer] = renderer.enabled;
        renderer.enabled = false;
      }
    }
  }

  /// <summary>
  /// Adds a dark fabric renderer, made from the arm part of the character's native body mesh, under
  /// the chest root. The lining mesh is cut once per native mesh and the material is built once
  /// from the template, so PrepareItem must have found a template first.
  /// </summary>
  private static void AttachLining(VisEquipment vis, GameObject root) {
    Mesh source = vis.m_models[vis.GetModelIndex()].m_mesh;
    int key = source.GetInstanceID();
    if (!Linings.TryGetValue(key, out Mesh lining)) {
      BoneWeight[] weights = source.boneWeights;
      Vector3[] vertices = source.vertices;
      Transform[] bones = vis.m_bodyModel.bones;
      // Select vertices weighted to arm bones and away from the body centre.
      var armVertex = new bool[weights.Length];
      for (int i = 0; i < weights.Length; ++i) {
        BoneWeight w = weights[i];
        int[] indices = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
        float[] values = { w.weight0, w.weight1, w.weight2, w.weight3 };
        float arm = 0f;
        // Bone indices are used directly on the body's bone array, so every weight's index must
        // lie inside it.
        for (int j = 0; j < 4; ++j) if (bones[indices[j]].name.Contains("Arm")) arm += values[j];
        // A vertex counts as arm when more than 10 percent of its weight is on bones whose names
        // contain Arm and |x| exceeds .0024.
        armVertex[i] = arm > .10f && Mathf.Abs(vertices[i].x) > .00240f;
      }
      var kept = new List<int>();
      int[] triangles = source.triangles;
      // A triangle is kept only if all three of its corners are arm vertices.
      for (int i = 0; i < triangles.Length; i += 3)
        if (armVertex[triangles[i]] && armVertex[triangles[i+1]] && armVertex[triangles[i+2]]) {
          kept.Add(triangles[i]); kept.Add(triangles[i+1]); kept.Add(triangles[i+2]);
        }
      // Clip the selection to the band between the two cut heights.
      Mesh clippedTorso = MeshCut.Clip(source, kept.ToArray(), .01060f, true, false, false, false);
      lining = MeshCut.Clip(clippedTorso, clippedTorso.triangles, .01685f, false, false, false, false);
      // The intermediate mesh is destroyed once the second cut has produced the lining.
      UnityEngine.Object.Destroy(clippedTorso);
      lining.name = "Chitin_NativeFabricLining";
      Linings.Add(key, lining);
    }
    if (liningMaterial == null) {
      liningMaterial = new Material(template) { name = "Chitin_DarkFabricLining" };
      // Plain white texture tinted to a dark fabric colour.
      liningMaterial.mainTexture = Texture2D.whiteTexture;
      liningMaterial.renderQueue = 2000;
      foreach (string prop in new[] { "_MainTex", "_BaseMap" })
        if (liningMaterial.HasProperty(prop))
          liningMaterial.SetTexture(prop, Texture2D.whiteTexture);
      foreach (string prop in new[] { "_BumpMap", "_NormalMap" })
        if (liningMaterial.HasProperty(prop))
          liningMaterial.SetTexture(prop, null);
      liningMaterial.DisableKeyword("_NORMALMAP");
      foreach (string prop in new[] { "_Color", "_BaseColor" })
        if (liningMaterial.HasProperty(prop))
          liningMaterial.SetColor(prop, new Color(.24f,.16f,.10f,1f));
      SetOpaqueFloat(liningMaterial,"_Glossiness",0); SetOpaqueFloat(liningMaterial,"_Metallic",0);
      SetOpaqueFloat(liningMaterial,"_Smoothness",0); SetOpaqueFloat(liningMaterial,"_Mode",0); SetOpaqueFloat(liningMaterial,"_ZWrite",1);
      SetOpaqueFloat(liningMaterial,"_SrcBlend",1); SetOpaqueFloat(liningMaterial,"_DstBlend",0);
      liningMaterial.SetOverrideTag("RenderType","Opaque");
      foreach (string keyword in new[] { "_ALPHATEST_ON","_ALPHABLEND_ON","_ALPHAPREMULTIPLY_ON" })
        liningMaterial.DisableKeyword(keyword);
    }
    var liningObject = new GameObject("Chitin_FabricLining");
    liningObject.transform.SetParent(root.transform, false);
    var skin = liningObject.AddComponent<SkinnedMeshRenderer>();
    // The lining uses the body's own bone array because its weights come from the native body
    // mesh.
    skin.sharedMesh = lining; skin.sharedMaterial = liningMaterial; skin.bones = vis.m_bodyModel.bones;
    skin.rootBone = vis.m_bodyModel.rootBone; skin.quality = SkinQuality.Bone4;
    // Small placeholder bounds; the renderer updates even when offscreen.
    skin.localBounds = new Bounds(Vector3.zero, Vector3.one * .05f);
    skin.updateWhenOffscreen = true;
  }

  /// <summary>
  /// True only when the body renderer currently shows a mask built from that model index's mesh;
  /// false for invalid indices or missing models.
  /// </summary>
  internal static bool HasBodyMask(VisEquipment vis, int modelIndex) {
    if (vis.m_bodyModel == null || vis.m_models == null || modelIndex < 0 || modelIndex >= vis.m_models.Length || vis.m_models[modelIndex] == null) return false;
    Mesh visibleMesh = vis.m_bodyModel.sharedMesh;
    return visibleMesh != null && MaskSources.TryGetValue(visibleMesh, out Mesh source)
      && source == vis.m_models[modelIndex].m_mesh;
  }

  /// <summary>
  /// Replaces each chest, legs, helmet or shoulder hash holding a registered armor or the cape hash
  /// with int.MinValue, so later comparisons of these fields with those item hashes find them
  /// unequal.
  /// </summary>
  internal static void RefreshCustomAttachments(VisEquipment vis) {
    foreach (FieldInfo hash in new[] { ChestHash, LegsHash, HelmetHash, ShoulderHash }) {
      if (hash == null) continue;
      int value = (int)hash.GetValue(vis);
      if (IsArmor(value) || value == CapeHash) hash.SetValue(vis, int.MinValue);
    }
  }

  /// <summary>
  /// Hides body geometry under worn chitin pieces by swapping the body renderer's mesh for a masked
  /// copy. It runs only for a player whose native mesh is readable. Region bits are 1 for chest, 2
  /// for legs and 4 for helmet, so chest plus legs gives 3. Masks are cached per native mesh and
  /// bit set, so returning to a combination reuses the earlier result.
  /// </summary>
  internal static void MaskBody(VisEquipment vis) {
    if (vis.GetComponentInParent<Player>() == null) return;
    if (!vis.m_isPlayer || vis.m_bodyModel == null || vis.m_models == null || vis.m_models.Length == 0) return;
    int modelIndex = vis.GetModelIndex();
    if (modelIndex < 0 || modelIndex >= vis.m_models.Length || vis.m_models[modelIndex] == null) return;
    Mesh mesh = vis.m_models[modelIndex].m_mesh;
    if (mesh == null || !mesh.isReadable) return;
    int concealedRegions = 0;
    if (ChestHash != null && IsArmor((int)ChestHash.GetValue(vis))) concealedRegions |= 1;
    if (LegsHash != null && IsArmor((int)LegsHash.GetValue(vis))) concealedRegions |= 2;
    if (HelmetHash != null && IsArmor((int)HelmetHash.GetValue(vis))) concealedRegions |= 4;

    // With nothing concealed, the native mesh is put back only if the renderer shows a mask of it;
    // any other mesh is left alone.
    if (concealedRegions == 0) {
      Mesh previous = vis.m_bodyModel.sharedMesh;
      if (previous != null && MaskSources.TryGetValue(previous, out Mesh previousSource) && previousSource == mesh)
        vis.m_bodyModel.sharedMesh = mesh;
      return;
    }
    var key = (mesh,concealedRegions);
    if (!Masks.TryGetValue(key, out Mesh masked)) {
      // Always derive the mask from the untouched native mesh, never from a
      // previously masked visible mesh.
      BoneWeight[] weights = mesh.boneWeights;
      Vector3[] sourceVertices = mesh.vertices;
      Transform[] bones = vis.m_bodyModel.bones;
      // Reject meshes whose channels do not match the vertex count.
      if (weights.Length != sourceVertices.Length || weights.Length != mesh.vertexCount ||
          bones == null || bones.Length == 0 || mesh.normals.Length != mesh.vertexCount ||
          mesh.uv.Length != mesh.vertexCount || mesh.tangents.Length != mesh.vertexCount) {
        // Mismatched channels return without caching anything, so the check repeats on later calls
        // and the current mesh stays.
        return;
      }
      // An out-of-range index in any submesh also aborts before a copy is made.
      for (int s = 0; s < mesh.subMeshCount; ++s)
        if (mesh.GetTriangles(s).Any(index => index < 0 || index >= sourceVertices.Length)) return;
      // Duplicate the complete native mesh so every vertex channel stays in
      // sync; only the triangle lists are changed below.
      masked = UnityEngine.Object.Instantiate(mesh); masked.name = "ChitinBodyMask";
      // Classify each vertex by its strongest-weighted bone.
      var deletedVertex = new bool[weights.Length];
      for (int i = 0; i < weights.Length; ++i) {
        BoneWeight weight = weights[i];
        // Ties keep the earlier slot, so equal weights of 0.5 and 0.5 pick boneIndex0.
        int controller = weight.boneIndex0;
        float strongest = weight.weight0;
        if (weight.weight1 > strongest) { controller = weight.boneIndex1; strongest = weight.weight1; }
        if (weight.weight2 > strongest) { controller = weight.boneIndex2; strongest = weight.weight2; }
        if (weight.weight3 > strongest) controller = weight.boneIndex3;
        // Vertices whose strongest bone is missing or out of range are never concealed.
        if (bones != null && bones.Length > 0 && controller >= 0 &&
            controller < bones.Length && bones[controller] != null) {
          string name = bones[controller].name;
          bool headBone = name == "Head" || name == "Jaw";
          bool lowerLimb = name == "Hips" || name.Contains("Leg") || name.Contains("Foot") || name.Contains("Toe");
          bool upperBody = name.StartsWith("Spine") || name.Contains("Arm") || name.Contains("Hand") || name.Contains("Shoulder");
          deletedVertex[i] = (headBone && (concealedRegions & 4) != 0)
            || (lowerLimb && (concealedRegions & 2) != 0) || (upperBody && (concealedRegions & 1) != 0);
          // Hips counts as a lower limb but is also concealed by the chest bit alone.
          if ((concealedRegions & 1) != 0 && name == "Hips") deletedVertex[i] = true;
          if ((concealedRegions & 2) != 0 && lowerLimb)
            deletedVertex[i] = true;
          // With legs concealed, vertices near the midline (|x| < .0033) between z .008 and .01195
          // are removed too, whatever their bone.
          if ((concealedRegions & 2) != 0 && Mathf.Abs(sourceVertices[i].x) < .00330f
              && sourceVertices[i].z >= .00800f && sourceVertices[i].z < .01195f)
            deletedVertex[i] = true;
          // Neck is concealed only with the helmet; the Head and Jaw rule above covers the rest of
          // the head.
          if (name == "Neck" && (concealedRegions & 4) != 0) deletedVertex[i] = true;
        }
      }
      // Drop triangles whose three vertices are all concealed.
      for (int s = 0; s < masked.subMeshCount; ++s) {
        // Triangles are read from the native mesh, so their indices refer to the full vertex set
        // copied into masked.
        int[] triangles = mesh.GetTriangles(s);
        var kept = new List<int>();
        // A triangle with even one visible corner is kept whole.
        for (int i = 0; i < triangles.Length; i += 3)
          if (!deletedVertex[triangles[i]] || !deletedVertex[triangles[i+1]]
              || !deletedVertex[triangles[i+2]]) {
            kept.Add(triangles[i]); kept.Add(triangles[i+1]); kept.Add(triangles[i+2]);
          }
        masked.SetTriangles(kept, s);
      }
      // Cut the remaining geometry at the waist and torso heights.
      if ((concealedRegions & 2) != 0) {
        // Each cut returns a new mesh, and the previous intermediate is destroyed.
        Mesh waistMasked = MeshCut.ClipWaist(masked, .01195f, false);
        UnityEngine.Object.Destroy(masked); masked = waistMasked;
      }
      if ((concealedRegions & 1) != 0) {
        Mesh torsoMasked = MeshCut.ClipWaist(masked, .01740f, true);
        UnityEngine.Object.Destroy(masked); masked = torsoMasked;
      }
      // MaskSources lets HasBodyMask and the restore branch above recognise this mask later.
      Masks.Add(key, masked); MaskSources.Add(masked, mesh);
    }
    if (vis.m_bodyModel.sharedMesh != masked) vis.m_bodyModel.sharedMesh = masked;
  }
}
