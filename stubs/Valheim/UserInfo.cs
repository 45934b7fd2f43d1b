// Stand-in for the game (assembly_valheim): a chat sender.
using UnityEngine;

public class UserInfo
{
}
