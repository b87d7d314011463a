/* Stand-in for the game's tk2d tile map: a scene's size, which GameManager reads on entering it. */
using UnityEngine;

public class tk2dTileMap : MonoBehaviour
{
    public int width, height;
}
