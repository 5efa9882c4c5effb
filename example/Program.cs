// The host: what Unity's player does when the scene that holds UpdateWorker loads. It creates a GameObject,
// adds UpdateWorker to it by its type from the Assembly-CSharp assembly, and runs the frame loop.
using System.Reflection;
using UnityEngine;

GameObject updateWorkerGo = new GameObject("UpdateWorker");
// Passing true makes GetType throw when the type is missing instead of returning null.
updateWorkerGo.AddComponent(Assembly.Load("Assembly-CSharp").GetType("UpdateWorker", true));
Player.Run();
