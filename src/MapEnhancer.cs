using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Model.Ops;
using Network;
using Network.Messages;
using Newtonsoft.Json;
using Serilog;
using Track;
using UI.Builder;
using UI.CommsRadio;
using UI.Common;
using UI.EngineControls;
using UI.Map;
using UI.Menu;
using UnityEngine;
using UnityEngine.UI;
using Formatting = Newtonsoft.Json.Formatting;
using Object = UnityEngine.Object;

namespace MapEnhancer;

/// <summary>
/// Renaming a public field in these classes changes the key it is stored under when serialized, so
/// saved spawn points would stop matching.
/// </summary>
[Serializable]
internal class SpawnPointData
{
	public string name;
	public PositionData position;
}

[Serializable]
internal class PositionData
{
	public float x;
	public float y;
	public float z;
}

[Serializable]
internal class SpawnPointsFile
{
	public List<SpawnPointData> spawnPoints;
}
