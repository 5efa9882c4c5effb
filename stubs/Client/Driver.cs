// Stand-in for the game's client: the Driver that UpdateWorker adds once the update is done.
using UnityEngine;

public class Driver : MonoBehaviour
{
    void Start()
    {
        Debug.Log("[Driver] the game started");
    }
}
