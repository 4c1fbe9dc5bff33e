using UnityEngine;

/// <summary>
/// Client of the PvP mode, which is still under development: no search is ever started, so a
/// cancel has nothing to end.
/// </summary>
public class PvpClient : MonoBehaviour
{
    public void FindOpponentCancel()
    {
    }
}
