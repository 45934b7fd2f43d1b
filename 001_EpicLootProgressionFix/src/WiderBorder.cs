/*
 * Keeps the graphic's own triangles and appends an inset copy after them in the same triangle
 * stream.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace EpicLootProgressionFix;

/// <summary>
/// Adds a copy of the mesh with every vertex moved one unit toward the rect center on each axis.
/// </summary>
internal sealed class WiderBorder : BaseMeshEffect
{
    /// <summary>
    /// One buffer shared by every instance and reused on each rebuild.
    /// </summary>
    private static readonly List<UIVertex> vertices = [];

    public override void ModifyMesh(VertexHelper mesh)
    {
        if (!IsActive()) return;
        Vector2 center = graphic.rectTransform.rect.center;
        vertices.Clear();
        mesh.GetUIVertexStream(vertices);
        // The count is fixed before the loop, so appended vertices are never revisited. Each
        // vertex is a struct copy, so the originals stay in place.
        for (int i = 0, count = vertices.Count; i < count; i++)
        {
            UIVertex vertex = vertices[i];
            // A vertex exactly on the center moves by -1.
            vertex.position.x += vertex.position.x < center.x ? 1 : -1;
            vertex.position.y += vertex.position.y < center.y ? 1 : -1;
            vertices.Add(vertex);
        }
        mesh.Clear();
        mesh.AddUIVertexTriangleStream(vertices);
    }
}
