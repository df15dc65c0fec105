// Stand-in for the game's IngamePlayerSettings (Assembly-CSharp): the player's settings and input.
using UnityEngine;
using UnityEngine.InputSystem;

public partial class IngamePlayerSettings : MonoBehaviour
{
    public static IngamePlayerSettings Instance;

    public PlayerInput playerInput;

    private void Awake()
    {
        Instance = this;
    }
}
