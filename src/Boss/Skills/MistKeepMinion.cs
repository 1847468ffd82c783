using UnityEngine;

namespace Rift.Boss.Skills;

/// <summary>Tag on a monster summoned by the mist boss.</summary>
internal sealed class MistKeepMinion : MonoBehaviour
{
}
