using Rift.Util;
using UnityEngine;

namespace Rift.Boss.Skills;

/// <summary>단계 진행 힌트를 전원에게 보내는 단일 지점.
/// 텍스트 키를 인덱스로 바꿔 "Rift_FrostEvt" RPC로 보낸다.</summary>
internal static class PlainsHint
{
    /// <summary>
    /// An unknown key or an invalid view drops the hint without sending.
    /// </summary>
    internal static void Send(ZNetView nview, Vector3 pos, string key, float arg = -1f)
    {
        var i = RiftPlainsTexts.FrostIndexOf(key);
        if (i >= 0 && nview != null && nview.IsValid())
            nview.InvokeRPC(ZNetView.Everybody, "Rift_FrostEvt",
                new object[] { i, 15, pos, arg });
    }
}
