// Stand-in for the game (assembly_valheim): a platform user id.
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
    }
}
