// Stand-in for the game's level: the generator with its path points, modules, room volumes (truck,
// extraction point) and the valuable switches the level's props may carry.
using System.Collections.Generic;
using UnityEngine;

public class LevelGenerator : MonoBehaviour
{
    public static LevelGenerator Instance;
    public bool Generated;
    public List<LevelPoint> LevelPathPoints = new List<LevelPoint>();
    private void Awake() { Instance = this; }
}

public class LevelPoint : MonoBehaviour
{
    public bool Truck;
}

public class Module : MonoBehaviour { }

public class ValuablePropSwitch : MonoBehaviour { }

public class RoomVolume : MonoBehaviour
{
    public bool Truck, Extraction;
}
