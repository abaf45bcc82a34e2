// Stand-in for UnityEngine's Rect: a 2D area (only src/Dev's texture read-back builds one).
namespace UnityEngine;

public struct Rect
{
    public float x;
    public float y;
    public float width;
    public float height;

    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
}
