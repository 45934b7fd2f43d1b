// Stand-in for the game (assembly_valheim): a platform user id.
using UnityEngine;

namespace Splatform
{
    public struct PlatformUserID
    {
        public string m_platform;
        public string m_userID;

        public PlatformUserID(string platform, string userID)
        {
            m_platform = platform;
            m_userID = userID;
        }

        // Printed as the game prints a user: the platform, an underscore, then the id on that platform.
        public override string ToString() => m_platform + "_" + m_userID;
    }
}
