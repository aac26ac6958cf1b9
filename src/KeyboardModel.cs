/*
 * Builds a keyboard under parent from a PNG embedded in the assembly. The texture goes on a
 * material that borrows the side material's shader. One mesh carries a textured base quad over the
 * whole image plus a textured quad on each key. Each key also gets a collider-free cube drawn with
 * the side material. Point maps image pixels to local space: x spans 0.5 units and z spans depth,
 * so the image's aspect ratio is kept.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PortableTerminal {
    // Embedded image of the ship keyboard, laid over a base plate and raised
    // key tops placed at measured pixel offsets.
    internal static class KeyboardModel {
        internal static void Build(Transform parent, Material sides) {
            using (var stream = typeof(Plugin).Assembly.GetManifestResourceStream("PortableTerminal.keyboard.png")) {
                var data = new byte[stream.Length];
                // Stream.Read may return fewer bytes than asked, so reads repeat until the buffer
                // is full; a zero-byte read means the stream ended early.
                for (int offset = 0; offset < data.Length;) {
                    int read = stream.Read(data, offset, data.Length - offset);
                    if (read == 0) throw new InvalidOperationException("Incomplete keyboard resource.");
                    offset += read;
                }
                // The 2 by 2 size is only initial; LoadImage resizes the texture to the PNG's
                // dimensions.
                var atlas = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(atlas, data)) throw new InvalidOperationException("Could not load keyboard texture.");
                atlas.wrapMode = TextureWrapMode.Clamp;
                atlas.filterMode = FilterMode.Point;

                // Reuse the shader of the side material for the lettered face.
                var face = new Material(sides.shader);
                // A white tint makes the shader's colour multiply leave the atlas colours
                // unchanged.
                foreach (var property in new[] { "_BaseColor", "_UnlitColor", "_Color" }) if (face.HasProperty(property)) face.SetColor(property, Color.white);
                // Put the atlas into whichever colour map the shader exposes.
                if (face.HasProperty("_BaseColorMap")) face.SetTexture("_BaseColorMap", atlas);
                else if (face.HasProperty("_UnlitColorMap")) face.SetTexture("_UnlitColorMap", atlas);
                else face.mainTexture = atlas;
                if (face.HasProperty("_Smoothness")) face.SetFloat("_Smoothness", .15f);
                face.renderQueue = (int)UnityEngine.Rendering.RenderQueue.Geometry;

                var vertices = new List<Vector3>();
                var uv = new List<Vector2>();
                var triangles = new List<int>();
                // depth is half the height-to-width ratio. For example, a 640 by 240 image gives
                // depth 0.1875, which matches x's 0.5 span at the same aspect.
                float width = atlas.width, height = atlas.height, depth = .5f * height / width;
                // A base quad across the whole image, then one raised quad per key.
                Quad(0, 0, width, height, .848f);
                // Top row: Esc plus twelve keys.
                Row(15, 46, new[] { 16f, 46, 62, 89, 105, 131, 148, 175, 191, 217, 234, 260, 277, 304, 320, 346, 363, 390, 406, 432, 449, 476, 492, 518, 534, 602 });
                // 26 edges, so 13 keys.
                Row(60, 90, new[] { 16f, 60, 77, 104, 120, 147, 164, 190, 207, 234, 251, 278, 294, 321, 338, 365, 381, 408, 425, 452, 468, 495, 512, 539, 556, 601 });
                // 24 edges, so 12 keys.
                Row(106, 135, new[] { 16f, 85, 102, 129, 146, 173, 190, 217, 234, 261, 278, 305, 322, 349, 366, 393, 410, 437, 454, 481, 498, 525, 542, 600 });
                // 20 edges, so 10 keys.
                Row(151, 180, new[] { 16f, 107, 124, 151, 168, 195, 212, 239, 256, 283, 300, 327, 344, 371, 388, 415, 432, 459, 476, 600 });
                // 18 edges, so 9 keys.
                Row(196, 225, new[] { 16f, 60, 77, 104, 122, 151, 170, 396, 405, 432, 449, 479, 496, 523, 540, 564, 582, 602 });
                var mesh = new Mesh { name = "Ship keyboard lettering and key tops" };
                mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
                // Normals come from the triangle winding, since none are supplied.
                mesh.RecalculateNormals(); mesh.RecalculateBounds();
                var piece = new GameObject("Ship-style keyboard surface");
                piece.transform.SetParent(parent, false);
                piece.layer = LayerMask.NameToLayer("Props");
                piece.AddComponent<MeshFilter>().sharedMesh = mesh;
                piece.AddComponent<MeshRenderer>().sharedMaterial = face;

                // x 0 maps to -0.25 and x width to 0.25. y is flipped, so the image's top row lies
                // at -0.055 + depth/2 in z and its bottom row at -0.055 - depth/2. elevation is
                // used directly as local y.
                Vector3 Point(float x, float y, float elevation) =>
                    new Vector3((x / width - .5f) * .5f, elevation, -.055f + (.5f - y / height) * depth);
                // The v coordinate is flipped because image rows count down from the top while
                // texture v counts up. Both triangles share the 1 to 2 edge.
                void Quad(float x0, float y0, float x1, float y1, float elevation) {
                    int start = vertices.Count;
                    vertices.Add(Point(x0, y0, elevation)); vertices.Add(Point(x1, y0, elevation));
                    vertices.Add(Point(x0, y1, elevation)); vertices.Add(Point(x1, y1, elevation));
                    uv.Add(new Vector2(x0 / width, 1 - y0 / height)); uv.Add(new Vector2(x1 / width, 1 - y0 / height));
                    uv.Add(new Vector2(x0 / width, 1 - y1 / height)); uv.Add(new Vector2(x1 / width, 1 - y1 / height));
                    triangles.AddRange(new[] { start, start + 1, start + 2, start + 2, start + 1, start + 3 });
                }
                void Row(float y0, float y1, float[] edges) {
                    for (int i = 0; i < edges.Length; i += 2) {
                        float x0 = edges[i], x1 = edges[i + 1];
                        // Collider-free raised block under each key top.
                        var raised = GameObject.CreatePrimitive(PrimitiveType.Cube);
                        raised.name = "Ship-style raised key";
                        raised.transform.SetParent(parent, false);
                        // The cube is centred on the key at 0.852 with a height of 0.008, so its
                        // top sits at 0.856, just under the key-top quad at 0.8561.
                        raised.transform.localPosition = Point((x0 + x1) * .5f, (y0 + y1) * .5f, .852f);
                        raised.transform.localScale = new Vector3((x1 - x0) / width * .5f, .008f, (y1 - y0) / height * depth);
                        raised.layer = LayerMask.NameToLayer("Props");
                        // The collider is disabled first because Destroy only takes effect at the
                        // end of the frame.
                        var collider = raised.GetComponent<Collider>(); collider.enabled = false; UnityEngine.Object.Destroy(collider);
                        raised.GetComponent<MeshRenderer>().sharedMaterial = sides;
                        // Textured key top just above the block.
                        Quad(x0, y0, x1, y1, .8561f);
                    }
                }
            }
        }
    }
}
