/*
 * Builds the UI mesh for a map edge. SetPoints samples four control points into segments+1 points
 * on a cubic Bézier curve, or keeps any other count as they are, and marks the vertices dirty.
 * OnPopulateMesh then extrudes those points into a strip of quads of the set thickness in the
 * graphic's colour. SetStyle rebuilds vertices only when the thickness actually changes.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// UI-линия ребра карты.
/// Четыре точки — контрольные точки кубической кривой Безье, кривая делится на отрезки;
/// другое число точек соединяется ломаной. Точки — в локальных координатах RectTransform.
/// </summary>
public class MapPolylineGraphic : MaskableGraphic
{
    [Tooltip("Число отрезков, на которые делится кривая.")]
    [SerializeField, Min(1f)] private int _segments = 24;
    [Tooltip("Толщина линии.")]
    [SerializeField, Min(0f)] private float _thickness = 2f;

    private readonly List<Vector2> _points = new List<Vector2>();

    public float Thickness => _thickness;

    public void SetPoints(Vector2[] points)
    {
        // Линия не перехватывает клики по карте
        raycastTarget = false;
        _points.Clear();

        if (points != null && points.Length == 4)
        {
            // Max guards a serialized value below 1. With 24 segments there are 25 points at t =
            // 0, 1/24, …, 1, so the curve starts exactly at points[0] and ends exactly at
            // points[3].
            int segments = Mathf.Max(1, _segments);
            for (int i = 0; i <= segments; i++)
            {
                _points.Add(Bezier(points[0], points[1], points[2], points[3], i / (float)segments));
            }
        }
        else if (points != null)
        {
            _points.AddRange(points);
        }

        SetVerticesDirty();
    }

    public void SetStyle(Color lineColor, float thickness)
    {
        thickness = Mathf.Max(0f, thickness);

        if (color != lineColor)
            color = lineColor;

        if (!Mathf.Approximately(_thickness, thickness))
        {
            _thickness = thickness;
            SetVerticesDirty();
        }
    }

    /// <summary>Полоса вдоль точек: по две вершины на точку, смещённые по нормали.</summary>
    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();

        // Fewer than two points, or zero thickness, leaves the mesh empty.
        if (_points.Count < 2 || _thickness <= 0f)
            return;

        float half = _thickness * 0.5f;
        Color32 vertexColor = color;
        int last = _points.Count - 1;

        for (int i = 0; i <= last; i++)
        {
            // The direction runs from the previous point to the next one, or uses only one
            // neighbour at the ends, which bends the strip smoothly at joints. Example: points
            // (0,0) and (10,0) with thickness 2 give vertices (0,1), (0,-1), (10,1) and (10,-1).
            Vector2 direction = (_points[Mathf.Min(last, i + 1)] - _points[Mathf.Max(0, i - 1)]).normalized;
            Vector2 normal = new Vector2(-direction.y, direction.x) * half;
            // u runs from 0 to 1 along the line, and the second UV coordinate is 0 on one edge and
            // 1 on the other.
            float u = i / (float)last;

            vh.AddVert(_points[i] + normal, vertexColor, new Vector4(u, 0f, 0f, 0f));
            vh.AddVert(_points[i] - normal, vertexColor, new Vector4(u, 1f, 0f, 0f));

            if (i > 0)
            {
                // Joins the previous vertex pair to this one; e.g. i = 1 gives triangles (0,1,3)
                // and (0,3,2).
                int v = i * 2;
                vh.AddTriangle(v - 2, v - 1, v + 1);
                vh.AddTriangle(v - 2, v + 1, v);
            }
        }
    }

    private static Vector2 Bezier(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        float u = 1f - t;
        return u * u * u * p0
            + 3f * u * u * t * p1
            + 3f * u * t * t * p2
            + t * t * t * p3;
    }
}
