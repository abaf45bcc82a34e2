// Stand-in for the game's PlayerController: turns the keyboard and mouse into the local player's
// controls. The host sends the controls itself here, so this only exists to be switched off.
using UnityEngine;

public class PlayerController : MonoBehaviour
{
}
