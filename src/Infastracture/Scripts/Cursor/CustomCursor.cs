/*
 * Replaces the system cursor with the assigned texture and hotspot once, at Start.
 */
using UnityEngine;


public class CustomCursor : MonoBehaviour
{
    public Texture2D cursorTexture;
    public Vector2 hotspot = Vector2.zero;
    

    void Start()
    {
        Cursor.SetCursor(cursorTexture, hotspot, CursorMode.Auto);
    }
    
}
